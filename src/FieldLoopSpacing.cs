namespace PrisaDex
{
    /// <summary>
    /// How the values of a discrete field loop are spaced between its start and end field.
    /// </summary>
    public enum FieldLoopSpacing
    {
        /// <summary>Equal field steps, from the number of points.</summary>
        Linear,

        /// <summary>Equal steps on a logarithmic scale, from the points per decade.</summary>
        Log
    }
}
