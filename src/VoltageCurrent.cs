/*
 * Holds one voltage and current reading together with its compliance and overload flags. Values
 * are fixed at construction, and every argument has a default, so an empty call gives zeros and
 * false. DataMember Order fixes the element order in serialized output.
 */
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class VoltageCurrent
    {
        public VoltageCurrent(double voltageInVolts = 0.0, 
                              double currentInAmps = 0.0, 
                              bool inCompliance = false,
                              bool voltageOverload = false, 
                              bool currentOverload = false,
                              double? voltageYInVolts = null)
        {
            VoltageInVolts = voltageInVolts;
            VoltageYInVolts = voltageYInVolts;
            CurrentInAmps = currentInAmps;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
        }

        [DataMember(Order = 1)]
        [Scriptable]
        public double VoltageInVolts { get; private set; }

        /// <summary>
        /// Optional second voltage, omitted from serialized output while null.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        [Scriptable]
        public double? VoltageYInVolts { get; private set; }

        [DataMember(Order = 3)]
        [Scriptable]
        public double CurrentInAmps { get; private set; }

        [DataMember(Order = 4)]
        [Scriptable]
        public bool InCompliance { get; private set; }

        [DataMember(Order = 5)]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        [DataMember(Order = 6)]
        [Scriptable]
        public bool CurrentOverload { get; private set; }
    }
}
