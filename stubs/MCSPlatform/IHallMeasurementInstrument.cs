// Stand-in for the host application's SDK (PrisaDex.MCSPlatform): the script functions of a Hall measurement instrument.
namespace PrisaDex.MCSPlatform
{
    /// <summary>
    /// What scripts call on an instrument that measures DC Hall (the script passes the setup and
    /// reads the result object).
    /// </summary>
    public interface IHallMeasurementInstrument
    {
        /// <summary>Starts a DC Hall measurement with the given setup at the present field.</summary>
        void MeasureDcHall(object setup);

        /// <summary>Completes a DC Hall measurement after the field was reversed and returns its result.</summary>
        object MeasureDcHallContinue();

        /// <summary>Returns the result of the last DC Hall measurement.</summary>
        object GetDcHallMeasurementResults();
    }
}
