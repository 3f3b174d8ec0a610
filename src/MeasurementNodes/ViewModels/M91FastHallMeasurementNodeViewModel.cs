using System;
using System.Collections.Generic;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MeasurementNodes.ViewModels
{
    /// <summary>
    /// The view model of the FastHall measurement node's view.
    /// </summary>
    public class M91FastHallMeasurementNodeViewModel : NodeViewModelBase<M91FastHallMeasurementNode>
    {
        /// <summary>
        /// The Hall sample modes the user chooses from.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableHallSampleModes { get; } = typeof(HallSampleMode).ToKeyValueList(Array.Empty<Enum>());

        /// <summary>
        /// The sample geometries the user chooses from.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableSampleGeometries { get; } = typeof(SampleType).ToKeyValueList(Array.Empty<Enum>());

        /// <summary>
        /// The measurement modes the user chooses from.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableMeasurementModes { get; } = typeof(HallMeasurementMode).ToKeyValueList(Array.Empty<Enum>());
    }
}
