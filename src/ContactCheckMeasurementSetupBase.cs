using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// Contains Measurement Setup common elements
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public abstract class ContactCheckMeasurementSetupBase : MeasurementSetupBase
    {
        /// <summary>
        /// Constructor, ensures Defaults are applied
        /// </summary>
        public ContactCheckMeasurementSetupBase()
        {
            // These defaults are set before any derived constructor body runs, so derived
            // constructors can rely on them or overwrite them.
            NumberOfPoints = SpecialInteger.Default;
            // The [0.0 - 1.0] range in the property summary is not enforced here. Any value is
            // stored.
            MinimumRSquared = SpecialDouble.Default;
        }

        /// <summary>
        /// The number of points to take during each curve
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialInteger NumberOfPoints { get; set; }

        /// <summary>
        /// Gets or sets the minimum R^2 [0.0 - 1.0].
        /// </summary>
        [DataMember]
        [Scriptable]
        public SpecialDouble MinimumRSquared { get; set; }
    }
}
