namespace PrisaDex
{
    /// <summary>
    /// What sets the interval between the readings of a continuous field loop.
    /// </summary>
    public enum FieldLoopIntervalType
    {
        /// <summary>A reading every time interval.</summary>
        Time,

        /// <summary>A reading every field interval.</summary>
        Field
    }
}
