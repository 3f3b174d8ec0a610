namespace M91FastHallDriverModule.Plugin
{
    /// <summary>
    /// Names the M91 nodes write into their generated scripts.
    /// </summary>
    public static class M91FastHallSourceBuilder
    {
        /// <summary>
        /// Names of the script types.
        /// </summary>
        public static class StandardTypeNames
        {
            /// <summary>The script's field type (and the field controller's field reading).</summary>
            public const string Field = "Field";

            /// <summary>The script's date and time type.</summary>
            public const string DateTime = "DateTime";
        }

        /// <summary>
        /// Names of variables the script runtime provides.
        /// </summary>
        public static class CommonVariableNames
        {
            /// <summary>The field units enumeration.</summary>
            public const string FieldUnits = "FieldUnits";
        }
    }
}
