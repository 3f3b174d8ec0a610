/*
 * Holds the voltage, optional second voltage, current, setpoint and compliance and overload flags
 * of one excitation step as a script-visible value, which FourWireMeasurementSample collects in
 * its Excitations list.
 */
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Immutable reading for one excitation step; properties with private setters are filled by the
    /// constructor, and on deserialization by the data contract serializer, which bypasses the
    /// constructor.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class FourWireMeasurementExcitation
    {
        /// <summary>
        /// Arguments are positional and the three bools sit side by side, so they must come as
        /// inCompliance, voltageOverload, currentOverload; this differs from the serialized Order
        /// sequence below.
        /// </summary>
        public FourWireMeasurementExcitation(double voltageInVolts, double? voltageYInVolts, double currentInAmps, bool inCompliance, bool voltageOverload,
                bool currentOverload, double excitationSetpoint)
        {
            VoltageInVolts = voltageInVolts;
            VoltageYInVolts = voltageYInVolts;
            CurrentInAmps = currentInAmps;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            ExcitationSetpoint = excitationSetpoint;
        }

        /// <summary>
        /// The Order values fix the element sequence in serialized output, so renumbering them
        /// changes the stored format.
        /// </summary>
        [DataMember(Order = 1), Scriptable]
        public double VoltageInVolts
        {
            get; private set;
        }

        /// <summary>
        /// With EmitDefaultValue false, a null value is left out on serializing, and a missing
        /// element reads back as null.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false), Scriptable]
        public double? VoltageYInVolts
        {
            get; private set;
        }

        [DataMember(Order = 3), Scriptable]
        public double CurrentInAmps
        {
            get; private set;
        }

        [DataMember(Order = 4), Scriptable]
        public double ExcitationSetpoint
        {
            get; private set;
        }

        [DataMember(Order = 5), Scriptable]
        public bool InCompliance
        {
            get; private set;
        }

        [DataMember(Order = 6), Scriptable]
        public bool CurrentOverload
        {
            get; private set;
        }

        [DataMember(Order = 7), Scriptable]
        public bool VoltageOverload
        {
            get; private set;
        }
    }
}
