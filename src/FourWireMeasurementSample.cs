/*
 * Carries one four-wire reading: the voltage, optional second voltage, current, resistance and
 * status flags, plus the per-step FourWireMeasurementExcitation readings, all open to
 * serialization and scripting but with setters closed to outside code.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public class FourWireMeasurementSample
    {
        /// <summary>
        /// The excitations list is stored as the reference passed in, with no null check, so later
        /// changes the caller makes to that list show through Excitations.
        /// </summary>
        public FourWireMeasurementSample(double voltageInVolts, double? voltageYInVolts, double currentInAmps, double resistanceInOhms, bool inCompliance, bool voltageOverload,
                bool currentOverload, List<FourWireMeasurementExcitation> excitations)
        {
            VoltageInVolts = voltageInVolts;
            VoltageYInVolts = voltageYInVolts;
            CurrentInAmps = currentInAmps;
            ResistanceInOhms = resistanceInOhms;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            Excitations = excitations;
        }

        /// <summary>
        /// Excitations is serialized first, ahead of the scalar values; the private setter blocks
        /// reassignment but not adding or removing items.
        /// </summary>
        [DataMember(Order = 1), Scriptable]
        public List<FourWireMeasurementExcitation> Excitations
        {
            get; private set;
        }

        [DataMember(Order = 2), Scriptable]
        public double VoltageInVolts
        {
            get; private set;
        }

        [DataMember(Order = 3, EmitDefaultValue = false), Scriptable]
        public double? VoltageYInVolts
        {
            get; private set;
        }

        [DataMember(Order = 4), Scriptable]
        public double CurrentInAmps
        {
            get; private set;
        }

        [DataMember(Order = 5), Scriptable]
        public double ResistanceInOhms
        {
            get; private set;
        }

        [DataMember(Order = 6), Scriptable]
        public bool InCompliance
        {
            get; private set;
        }

        /// <summary>
        /// Here VoltageOverload comes before CurrentOverload, the reverse of their order in
        /// FourWireMeasurementExcitation.
        /// </summary>
        [DataMember(Order = 7), Scriptable]
        public bool VoltageOverload
        {
            get; private set;
        }

        [DataMember(Order = 8), Scriptable]
        public bool CurrentOverload
        {
            get; private set;
        }
    }
}
