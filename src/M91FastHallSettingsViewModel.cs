/*
 * Presents the operation frequency of a device settings object as a bindable tab property.
 * Navigation supplies the settings object and builds the list of frequency choices. The selected
 * value reads and writes straight through to that settings object, so OnNavigatedTo must run
 * before the property is used.
 */
using System;
using System.Collections.Generic;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;
using Prism.Events;
using Prism.Regions;

namespace PrisaDex
{
    /// <summary>
    /// The view model of the 91 Fast Hall device settings.
    /// </summary>
    public class M91FastHallSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        /// <inheritdoc />
        public M91FastHallSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
            : base(eventAggregator, globalExecutionService)
        {
            Title = "Measurement";
        }
        
        /// <summary>
        /// A list of available high frequency settings.
        /// </summary>
        public List<KeyValuePair<string, System.Enum>> AvailableOperationFrequencies { get; private set; }

        /// <summary>
        /// The selected high frequency setting
        /// </summary>
        public OperationFrequency SelectedOperationFrequency
        {
            get => m91Settings.OperationFrequency;
            set
            {
                // Skips the change notice when the value is unchanged, so setting the same choice
                // again raises no event.
                if (m91Settings.OperationFrequency != value)
                {
                    m91Settings.OperationFrequency = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <inheritdoc />
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            m91Settings = (M91FastHallSettings)navigationContext.Parameters["DeviceSettings"];
            AvailableOperationFrequencies = typeof(OperationFrequency).ToKeyValueList(Array.Empty<System.Enum>());

            // Base navigation runs only after the settings and choice list are set.
            base.OnNavigatedTo(navigationContext);
        }

        /// <summary>
        /// Holds the settings object received on navigation; writes to the property go straight to
        /// it.
        /// </summary>
        private M91FastHallSettings m91Settings;
    }
}
