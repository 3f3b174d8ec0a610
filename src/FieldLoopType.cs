namespace PrisaDex
{
    /// <summary>
    /// How the variable-field node runs its field loop.
    /// </summary>
    public enum FieldLoopType
    {
        /// <summary>The field is set to each loop value in turn and the measurements run there.</summary>
        Discrete,

        /// <summary>The field ramps from the start to the end field while data is collected.</summary>
        Continuous
    }
}
