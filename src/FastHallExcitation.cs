/*
 * Holds one excitation reading: measured voltage and current, the setpoint used, and compliance
 * and overload flags.
 */
using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class FastHallExcitation
    {
        /// <summary>
        /// Every parameter defaults to zero or false, so new FastHallExcitation() yields an
        /// all-zero reading with no flags set. Setters are private, leaving this constructor and
        /// deserialization as the only ways to set values.
        /// </summary>
        public FastHallExcitation(double voltageInVolts = 0.0, double currentInAmps = 0.0, double excitationSetpoint = 0.0,
            bool inCompliance = false, bool voltageOverload = false, bool currentOverload = false)
        {
            VoltageInVolts = voltageInVolts;
            CurrentInAmps = currentInAmps;
            ExcitationSetpoint = excitationSetpoint;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
        }

        [DataMember]
        [Scriptable]
        public double VoltageInVolts { get; private set; }

        [DataMember]
        [Scriptable]
        public double CurrentInAmps { get; private set; }

        [DataMember]
        [Scriptable]
        public double ExcitationSetpoint { get; private set; }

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
