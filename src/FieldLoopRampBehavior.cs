namespace PrisaDex
{
    /// <summary>
    /// How a continuous field loop gets from its start to its end field.
    /// </summary>
    public enum FieldLoopRampBehavior
    {
        /// <summary>The field goes to the start field first and ramps from there to the end field.</summary>
        RampFromStartField,

        /// <summary>The field goes to the end field and holds there.</summary>
        GoToHold
    }
}
