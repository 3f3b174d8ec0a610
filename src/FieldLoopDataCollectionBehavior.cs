namespace PrisaDex
{
    /// <summary>
    /// When a continuous field loop stops collecting data.
    /// </summary>
    public enum FieldLoopDataCollectionBehavior
    {
        /// <summary>Data is collected until the ramp ends.</summary>
        CollectDataUntilRampEnds,

        /// <summary>Data is collected for a set number of points.</summary>
        CollectDataForNumberOfPoints,

        /// <summary>Data is collected until the measurement is stopped.</summary>
        CollectForever
    }
}
