namespace PrisaDex
{
    /// <summary>
    /// Where in the field loop a measurement (contact check, resistivity) runs.
    /// </summary>
    public enum FieldLoopMeasurementBehavior
    {
        /// <summary>Once, at zero field, before the loop.</summary>
        MeasureAtZeroField,

        /// <summary>At each loop value.</summary>
        MeasureAtLoopValues,

        /// <summary>At zero field and at each loop value.</summary>
        MeasureAtZeroFieldAndLoopValues
    }
}
