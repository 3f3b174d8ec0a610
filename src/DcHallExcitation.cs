using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// The measured Hall voltage, calculated current, and related values at a specific excitation level
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class DcHallExcitation
    {
        /// <summary>
        /// Constructor for a DC Hall excitation where the voltage is the Y-channel value.
        /// </summary>
        /// <param name="voltageYInVolts">The measured Hall voltage (Y-Channel).</param>
        /// <param name="currentInAmps">The calculated current in amperes.</param>
        /// <param name="excitationSetpoint">The excitation setpoint used in percentage.</param>
        /// <param name="inCompliance">Indicates whether the instrument was in compliance</param>
        /// <param name="voltageOverload">Indicates whether the Hall voltage channel was overloaded</param>
        /// <param name="currentOverload">Indicates whether the excitation current was overloaded</param>
        [JsonConstructor]
        public DcHallExcitation(double voltageXInVolts, double? voltageYInVolts, double currentInAmps, double excitationSetpoint, bool inCompliance, bool voltageOverload, bool currentOverload)
        {
            // The first parameter, the X-channel voltage, is stored in VoltageInVolts. There is no
            // separate X property.
            VoltageInVolts = voltageXInVolts;
            // Null means no Y-channel reading. With EmitDefaultValue = false, a null value is left
            // out of the serialized data.
            VoltageYInVolts = voltageYInVolts;
            CurrentInAmps = currentInAmps;
            // The setpoint is a percentage and is stored without a range check.
            ExcitationSetpoint = excitationSetpoint;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            // The three flags are independent. Nothing here ties overload to compliance.
            CurrentOverload = currentOverload;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="voltageInVolts">The measured Hall voltage.</param>
        /// <param name="currentInAmps">The calculated current in amperes.</param>
        /// <param name="excitationSetpoint">The excitation setpoint used in percentage.</param>
        /// <param name="inCompliance">Indicates whether the instrument was in compliance</param>
        /// <param name="voltageOverload">Indicates whether the Hall voltage channel was overloaded</param>
        /// <param name="currentOverload">Indicates whether the excitation current was overloaded</param>
        public DcHallExcitation(double voltageInVolts, double currentInAmps, double excitationSetpoint, bool inCompliance, bool voltageOverload, bool currentOverload)
            : this(voltageInVolts, null, currentInAmps, excitationSetpoint, inCompliance, voltageOverload, currentOverload) { }

        /// <summary>
        /// The measured Hall voltage.
        /// </summary>
        [DataMember(Order = 1)]
        [JsonProperty("VoltageXInVolts")]
        [Scriptable]
        public double VoltageInVolts { get; private set; }

        /// <summary>
        /// The measured Hall voltage (Y-Channel)
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        [Scriptable]
        public double? VoltageYInVolts { get; private set; }

        /// <summary>
        /// The calculated current in amperes.
        /// </summary>
        [DataMember(Order = 3)]
        [Scriptable]
        public double CurrentInAmps { get; private set; }

        /// <summary>
        /// The excitation setpoint used in percentage.
        /// </summary>
        [DataMember(Order = 4)]
        [Scriptable]
        public double ExcitationSetpoint { get; private set; }

        /// <summary>
        /// Indicates whether the instrument was in compliance
        /// </summary>
        [DataMember(Order = 5)]
        [Scriptable]
        public bool InCompliance { get; private set; }

        /// <summary>
        /// Indicates whether the Hall voltage channel was overloaded
        /// </summary>
        [DataMember(Order = 6)]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        /// <summary>
        /// Indicates whether the excitation current was overloaded
        /// </summary>
        [DataMember(Order = 7)]
        [Scriptable]
        public bool CurrentOverload { get; private set; }
    }
}
