using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class IvCurvePoint
    {
        /// <summary>
        /// The defaults let a point be built from only the fields that are known; the remaining
        /// numbers are zero and the flags are false.
        /// </summary>
        public IvCurvePoint(double source = 0.0, double resistanceInOhms = 0.0, double voltageInVolts = 0.0,
            double currentInAmps = 0.0, bool inCompliance = false, bool voltageOverload = false, bool currentOverload = false)
        {
            Source = source;
            ResistanceInOhms = resistanceInOhms;
            VoltageInVolts = voltageInVolts;
            CurrentInAmps = currentInAmps;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
        }


        /// <summary>
        /// Returns the source voltage or current number
        /// </summary>
        [DataMember]
        [Scriptable]
        public double Source { get; private set; }

        /// <summary>
        /// Returns the resistance number
        /// </summary>
        [DataMember]
        [Scriptable]
        public double ResistanceInOhms { get; private set; }

        /// <summary>
        /// Returns the voltage number
        /// </summary>
        [DataMember]
        [Scriptable]
        public double VoltageInVolts { get; private set; }

        /// <summary>
        /// Returns the current number
        /// </summary>
        [DataMember]
        [Scriptable]
        public double CurrentInAmps { get; private set; }

        /// <summary>
        /// Indicates that the device was in compliance
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool InCompliance { get; private set; }

        /// <summary>
        /// Indicates that voltage overload occurred
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        /// <summary>
        /// Indicates that current overload occurred
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; private set; }
    }
}
