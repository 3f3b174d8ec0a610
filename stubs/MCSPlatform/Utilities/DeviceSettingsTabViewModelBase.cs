// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Utilities.ViewModels): the base of a device settings tab's view model.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrisaDex.MCSPlatformCommon.Interfaces;
using Prism.Events;
using Prism.Regions;

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    /// <summary>A titled tab of the device settings that is navigated to with the settings.</summary>
    public abstract class DeviceSettingsTabViewModelBase : INotifyPropertyChanged, INavigationAware
    {
        private string title;

        protected DeviceSettingsTabViewModelBase(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The tab's title.</summary>
        public string Title
        {
            get => title;
            set
            {
                title = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>Called when the tab is navigated to; the default does nothing.</summary>
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
