using System;
using System.Collections.Generic;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MeasurementNodes.ViewModels
{
    /// <summary>
    /// The view model of the FastHall voltage vs. settle time node's view.
    /// </summary>
    public class M91VoltageVsSettleNodeViewModel : NodeViewModelBase<M91VoltageVsSettleNode>
    {
        /// <summary>
        /// The excitation types the user chooses from.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableExcitationTypes { get; } = typeof(ExcitationType).ToKeyValueList(Array.Empty<Enum>());

        /// <summary>
        /// The voltage ranges the user chooses from.
        /// </summary>
        public Dictionary<string, double> VoltageRangeChoices => M91DesignResources.VoltageRangeChoices;

        /// <summary>
        /// The current ranges the user chooses from.
        /// </summary>
        public Dictionary<string, double> CurrentRangeChoices => M91DesignResources.CurrentRangeChoices;
    }
}
