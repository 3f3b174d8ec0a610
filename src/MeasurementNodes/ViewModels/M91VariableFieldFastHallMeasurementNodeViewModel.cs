using System;
using System.Collections.Generic;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MeasurementNodes.ViewModels
{
    /// <summary>
    /// The view model of the variable-field FastHall measurement node's view.
    /// </summary>
    public class M91VariableFieldFastHallMeasurementNodeViewModel : NodeViewModelBase<M91VariableFieldFastHallMeasurementNode>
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

        /// <summary>
        /// The field loop types the user chooses from.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableFieldLoopTypes { get; } = typeof(FieldLoopType).ToKeyValueList(Array.Empty<Enum>());

        /// <summary>
        /// The field loop spacings the user chooses from.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableFieldLoopSpacings { get; } = typeof(FieldLoopSpacing).ToKeyValueList(Array.Empty<Enum>());

        /// <summary>
        /// The ramp behaviours the user chooses from.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableRampBehaviors { get; } = typeof(FieldLoopRampBehavior).ToKeyValueList(Array.Empty<Enum>());

        /// <summary>
        /// The data collection intervals the user chooses from.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableIntervalTypes { get; } = typeof(FieldLoopIntervalType).ToKeyValueList(Array.Empty<Enum>());

        /// <summary>
        /// The data collection behaviours the user chooses from.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableDataCollectionBehaviors { get; } = typeof(FieldLoopDataCollectionBehavior).ToKeyValueList(Array.Empty<Enum>());

        /// <summary>
        /// Where contact check and resistivity are measured: at zero field, at the loop values or both.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableMeasurementBehaviors { get; } = typeof(FieldLoopMeasurementBehavior).ToKeyValueList(Array.Empty<Enum>());
    }
}
