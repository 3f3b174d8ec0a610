/*
 * Carries a voltage, current and resistance value with compliance and overload flags for
 * serialization and scripting. All of them are set once in the constructor and have private
 * setters.
 */
using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public class VoltageCurrentBlankingTimeData
    {
        /// <summary>
        /// Every parameter defaults to zero or false, so a parameterless call yields an all-zero
        /// reading. Resistance is stored as given and is not derived from voltage and current.
        /// </summary>
        public VoltageCurrentBlankingTimeData(double voltage = 0, 
                                              double current = 0, 
                                              double resistance = 0, 
                                              bool inCompliance = false, 
                                              bool voltageOverload = false, 
                                              bool currentOverload = false)
        {
            Voltage = voltage;
            Current = current;
            Resistance = resistance;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
        }

        [DataMember]
        [Scriptable]
        public double Voltage { get; private set; }

        [DataMember]
        [Scriptable]
        public double Current { get; private set; }

        [DataMember]
        [Scriptable]
        public double Resistance { get; private set; }

        [DataMember]
        [Scriptable]
        public bool InCompliance { get; private set; }

        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; private set; }
    }
}
