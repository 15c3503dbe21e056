/*
 * Backs the M91 settings tab by exposing the settings model's OperationFrequency for binding. It
 * rebuilds the list of choices on each navigation to the tab, before the base class handles the
 * navigation.
 */
using System.Collections.Generic;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using Prism.Regions;

namespace  PrisaDex
{
    public class M91FastHallSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        public M91FastHallSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService) 
            : base(eventAggregator, globalExecutionService)
        {
            Title = "Measurement";
            Model = new M91FastHallSettings();
        }

        /// <summary>
        /// Null until the first OnNavigatedTo, which builds it from the OperationFrequency enum.
        /// </summary>
        public List<KeyValuePair<string, System.Enum>> AvailableOperationFrequencies { get; private set; }

        public OperationFrequency SelectedOperationFrequency
        {
            get => M91Settings.OperationFrequency;
            set
            {
                // A change notification is raised only when the value actually differs.
                if (M91Settings.OperationFrequency != value)
                {
                    M91Settings.OperationFrequency = value;
                    RaisePropertyChanged("SelectedOperationFrequency");
                }
            }
        }

        /// <summary>
        /// Throws InvalidCastException if Model holds any other settings type.
        /// </summary>
        private M91FastHallSettings M91Settings => (M91FastHallSettings)Model;

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            AvailableOperationFrequencies = typeof(OperationFrequency).ToKeyValueList();

            base.OnNavigatedTo(navigationContext);
        }
    }
}
