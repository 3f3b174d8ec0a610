using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// Summarized Hall Voltage, Current, and related values measured at the positive and (optionally) negative excitation setpoints for a specific magnetic field setup
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class DcHallFieldResultSummary
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="positiveExcitationHallVoltageAverageInVolts">The averaged Hall voltage (Y-Channel) measured at the positive excitation setpoint in volts.</param>
        /// <param name="positiveExcitationHallVoltageStandardErrorInVolts">The standard error of the Hall voltage (Y-Channel) measured at the positive excitation setpoint in volts.</param>
        /// <param name="positiveExcitationCurrentAverageInAmps">The averaged calculated current in amperes at the positive excitation setpoint.</param>
        /// <param name="positiveExcitationInCompliance">Indicates whether the instrument was in compliance during all positive excitation measurements.</param>
        /// <param name="positiveExcitationVoltageOverload">Indicates whether the Hall voltage channel was overloaded during at least one positive excitation measurement.</param>
        /// <param name="positiveExcitationCurrentOverload">Indicates whether the excitation current was overloaded during at least one positive excitation measurement.</param>
        /// <param name="negativeExcitationHallVoltageAverageInVolts">
        ///     <para>The averaged Hall voltage (Y-Channel) measured at the negative excitation setpoint (AC Hall ONLY) in volts.</para>
        ///     <para>Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint</para>
        /// </param>
        /// <param name="negativeExcitationHallVoltageStandardErrorInVolts">
        ///     <para>The standard error of the Hall voltage (Y-Channel) measured at the negative excitation setpoint (AC Hall ONLY) in volts.</para>
        ///     <para>Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint</para>
        /// </param>
        /// <param name="negativeExcitationCurrentAverageInAmps">
        ///     <para>The averaged calculated current in amperes at the negative excitation setpoint (AC Hall ONLY).</para>
        ///     <para>Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint</para>
        /// </param>
        /// <param name="negativeExcitationInCompliance">
        ///     <para>Indicates whether the instrument was in compliance during all negative excitation measurements (AC Hall ONLY).</para>
        ///     <para>Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint</para>
        /// </param>
        /// <param name="negativeExcitationVoltageOverload">
        ///     <para>Indicates whether the Hall voltage channel was overloaded during at least one negative excitation measurement (AC Hall ONLY).</para>
        ///     <para>Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint</para>
        /// </param>
        /// <param name="negativeExcitationCurrentOverload">
        ///     <para>Indicates whether the excitation current was overloaded during at least one negative excitation measurement (AC Hall ONLY).</para>
        ///     <para>Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint</para>
        /// </param>
        public DcHallFieldResultSummary(double positiveExcitationHallVoltageAverageInVolts, double positiveExcitationHallVoltageStandardErrorInVolts, double positiveExcitationCurrentAverageInAmps, bool positiveExcitationInCompliance, bool positiveExcitationVoltageOverload, bool positiveExcitationCurrentOverload,
            double? negativeExcitationHallVoltageAverageInVolts, double? negativeExcitationHallVoltageStandardErrorInVolts, double? negativeExcitationCurrentAverageInAmps, bool? negativeExcitationInCompliance, bool? negativeExcitationVoltageOverload, bool? negativeExcitationCurrentOverload)
        {
            // The positive-excitation values are always present, as non-nullable members.
            PositiveExcitationHallVoltageAverageInVolts = positiveExcitationHallVoltageAverageInVolts;
            PositiveExcitationHallVoltageStandardErrorInVolts = positiveExcitationHallVoltageStandardErrorInVolts;
            PositiveExcitationCurrentAverageInAmps = positiveExcitationCurrentAverageInAmps;
            PositiveExcitationInCompliance = positiveExcitationInCompliance;
            PositiveExcitationVoltageOverload = positiveExcitationVoltageOverload;
            PositiveExcitationCurrentOverload = positiveExcitationCurrentOverload;

            // The negative-excitation values are nullable when there is no negative setpoint. Each
            // null one is omitted from serialized output because of EmitDefaultValue = false.
            NegativeExcitationHallVoltageAverageInVolts = negativeExcitationHallVoltageAverageInVolts;
            NegativeExcitationHallVoltageStandardErrorInVolts = negativeExcitationHallVoltageStandardErrorInVolts;
            NegativeExcitationCurrentAverageInAmps = negativeExcitationCurrentAverageInAmps;
            NegativeExcitationInCompliance = negativeExcitationInCompliance;
            NegativeExcitationVoltageOverload = negativeExcitationVoltageOverload;
            // The six negative values are not checked against each other, so a mix of null and
            // non-null is stored as given.
            NegativeExcitationCurrentOverload = negativeExcitationCurrentOverload;
        }

        /// <summary>
        /// The averaged Hall voltage (Y-Channel) measured at the positive excitation setpoint in volts.
        /// </summary>
        [DataMember(Order = 1)]
        [Scriptable]
        public double PositiveExcitationHallVoltageAverageInVolts { get; private set; }

        /// <summary>
        /// The standard error of the Hall voltage (Y-Channel) measured at the positive excitation setpoint in volts.
        /// </summary>
        [DataMember(Order = 2)]
        [Scriptable]
        public double PositiveExcitationHallVoltageStandardErrorInVolts { get; private set; }

        /// <summary>
        /// The averaged calculated current in amperes at the positive excitation setpoint.
        /// </summary>
        [DataMember(Order = 3)]
        [Scriptable]
        public double PositiveExcitationCurrentAverageInAmps { get; private set; }

        /// <summary>
        /// Indicates whether the instrument was in compliance during all positive excitation measurements.
        /// </summary>
        [DataMember(Order = 4)]
        [Scriptable]
        public bool PositiveExcitationInCompliance { get; private set; }

        /// <summary>
        /// Indicates whether the Hall voltage channel was overloaded during at least one positive excitation measurement.
        /// </summary>
        [DataMember(Order = 5)]
        [Scriptable]
        public bool PositiveExcitationVoltageOverload { get; private set; }

        /// <summary>
        /// Indicates whether the excitation current was overloaded during at least one positive excitation measurement.
        /// </summary>
        [DataMember(Order = 6)]
        [Scriptable]
        public bool PositiveExcitationCurrentOverload { get; private set; }

        /// <summary>
        /// The averaged Hall voltage (Y-Channel) measured at the negative excitation setpoint (AC Hall ONLY) in volts.
        /// Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint
        /// </summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        [Scriptable]
        public double? NegativeExcitationHallVoltageAverageInVolts { get; private set; }

        /// <summary>
        /// The standard error of the Hall voltage (Y-Channel) measured at the negative excitation setpoint (AC Hall ONLY) in volts.
        /// Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        [Scriptable]
        public double? NegativeExcitationHallVoltageStandardErrorInVolts { get; private set; }

        /// <summary>
        /// The averaged calculated current in amperes at the negative excitation setpoint (AC Hall ONLY).
        /// Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint
        /// </summary>
        [DataMember(Order = 9, EmitDefaultValue = false)]
        [Scriptable]
        public double? NegativeExcitationCurrentAverageInAmps { get; private set; }

        /// <summary>
        /// Indicates whether the instrument was in compliance during all negative excitation measurements (AC Hall ONLY).
        /// Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint
        /// </summary>
        [DataMember(Order = 10, EmitDefaultValue = false)]
        [Scriptable]
        public bool? NegativeExcitationInCompliance { get; private set; }

        /// <summary>
        /// Indicates whether the Hall voltage channel was overloaded during at least one negative excitation measurement (AC Hall ONLY).
        /// Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint
        /// </summary>
        [DataMember(Order = 11, EmitDefaultValue = false)]
        [Scriptable]
        public bool? NegativeExcitationVoltageOverload { get; private set; }

        /// <summary>
        /// Indicates whether the excitation current was overloaded during at least one negative excitation measurement (AC Hall ONLY).
        /// Will be NULL if the <see cref="DcHallSetup" /> does not have a negative excitation setpoint
        /// </summary>
        [DataMember(Order = 12, EmitDefaultValue = false)]
        [Scriptable]
        public bool? NegativeExcitationCurrentOverload { get; private set; }
    }
}
