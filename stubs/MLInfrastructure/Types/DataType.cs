// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.Types): the data type of a result column.
namespace PrisaDex.MLInfrastructure.Types
{
    /// <summary>
    /// Data type of a results column; the host's names, several of them spellings of the same type.
    /// </summary>
    public enum DataType
    {
        Boolean,
        Double,
        DOUBLE,
        Channel,
        ChannelValue,
        VOLTAGE,
        Bool,
        ChannelResistivity,
        ChannelV,
        INT,
        ChannelField,
        Field,
        FieldQmsaPreference,
        Voltage,
        Current,
        BOOLEAN,
        CurrentValue,
        VoltageValue,
        ChannelString,
        STRING,
        time,
        ResistanceValue,
        ChannelA,
        Float,
        CURRENT,
        Resistance,
        volt,
        MeasuredCurrent,
        MeasuredVoltage,
        MeasuredResistance,
        Int64,
        Int,
        String,
        Integer,
        DateTime
    }
}
