// Stand-in for the host's screen framework: the base classes of a step's view model
// (ProfileNodeViewModelBase) and of a device settings tab (DeviceSettingsTabViewModelBase), the
// help service, the region-scope and navigation-return helpers, the enum lists that fill combo
// boxes, the results tab manager, and the two WPF controls the views use (GenericUnitsEntryControl
// and DeviceSelectionComboBox). Only the members the module uses; nothing here but those controls
// touches WPF, so view models run without it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace PrisaDex.MCSPlatform.Interfaces
{
    /// <summary>Opens the help pages (a help target and a page within it).</summary>
    public interface IHelpService
    {
    }
}

namespace MCSPlatformCommon.Interfaces
{
    /// <summary>Tells whether a sequence or script is running.</summary>
    public interface IGlobalExecutionService
    {
    }
}

namespace PrisaDex.MLInfrastructure.PrismExtensions
{
    /// <summary>A view model whose view gets its own region manager (with its own regions).</summary>
    public interface ICreateRegionManagerScope
    {
        bool CreateRegionManagerScope { get; }
    }

    /// <summary>What a screen hands back to the one that navigated to it.</summary>
    public class NavigationReturnParameter
    {
        public object ReturnValue { get; set; }
    }

    public static class RegionNames
    {
        /// <summary>The region of a step's screen where its results tabs show.</summary>
        public const string NodeWorkspaceRegion = "NodeWorkspaceRegion";
    }
}

namespace PrisaDex.MLInfrastructure
{
    public static class EnumListExtensions
    {
        /// <summary>
        /// The values of the enum type, each keyed by its description, in declaration order; values
        /// marked [Browsable(false)] are left out unless given in <paramref name="include"/>.
        /// </summary>
        public static List<KeyValuePair<string, Enum>> ToKeyValueList(this Type enumType, params Enum[] include)
        {
            return Enum.GetValues(enumType).Cast<Enum>()
                .Where(v => include.Contains(v) || enumType.GetField(v.ToString())?.GetCustomAttributes(typeof(BrowsableAttribute), false).Cast<BrowsableAttribute>().FirstOrDefault()?.Browsable != false)
                .Select(v => new KeyValuePair<string, Enum>(v.GetDescription(), v))
                .ToList();
        }
    }
}

namespace PrisaDex.ResultsDisplay.Tabs
{
    using PrisaDex.MLInfrastructure;

    /// <summary>Shows a step's results tabs in its screen's result region.</summary>
    public class ResultsTabManager
    {
        /// <summary>The region the tabs show in: one navigation entry a tab.</summary>
        public List<NavigationContext> ResultRegion { get; set; }

        public IRegionManager RegionManager { get; set; }

        /// <summary>Shows a tab for each saved caption, with the step's results.</summary>
        public void LoadAndDisplay(ResultsTabCollection tabs, List<MeasurementResults> results, int selectedIndex)
        {
            foreach (string tab in tabs)
            {
                ResultRegion.Add(new NavigationContext(tab, new NavigationParameters { ["MeasurementResults"] = results }));
            }
        }
    }
}

namespace PrisaDex.MCSPlatform.Sequence.ViewModels
{
    /// <summary>
    /// The view model of a step's screen: it edits <see cref="Model"/>, the node the host gives it
    /// through <see cref="SetModel"/>. The host gives the screen a region manager of its own
    /// (<see cref="ICreateRegionManagerScope"/>), with the view's regions in it.
    /// </summary>
    public abstract class ProfileNodeViewModelBase<T> : BindableBase where T : Node
    {
        private bool isEnabled = true;

        protected ProfileNodeViewModelBase(IHelpService helpService, Node model = null)
        {
            HelpService = helpService;
            Model = model as T;
        }

        public IHelpService HelpService { get; }

        public T Model { get; private set; }

        public IRegionManager RegionManager { get; set; }

        /// <summary>Follows the node's IsEnabled once there is a node.</summary>
        public bool IsEnabled
        {
            get => Model?.IsEnabled ?? isEnabled;
            set => SetProperty(ref isEnabled, value);
        }

        public abstract string HelpTarget { get; }

        public abstract string HelpContext { get; }

        public virtual void SetModel(Node node)
        {
            if (Model != null)
            {
                UnMapNodeEvents();
            }

            Model = (T)node;
            HandleSetModel();
            RaisePropertyChanged(string.Empty);
        }

        protected virtual void HandleSetModel()
        {
        }

        protected virtual void UnMapNodeEvents()
        {
        }

        protected abstract void SetNavigationReturnValue(NavigationReturnParameter navigationReturn);
    }
}

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    /// <summary>The view model of a tab of a device's settings; <see cref="Model"/> is the device's settings.</summary>
    public abstract class DeviceSettingsTabViewModelBase : BindableBase
    {
        protected DeviceSettingsTabViewModelBase(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        {
        }

        public string Title { get; set; }

        public DeviceSettings Model { get; set; }

        /// <summary>Takes the settings being edited from the navigation ("DeviceSettings") and refreshes every binding.</summary>
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters.TryGetValue("DeviceSettings", out object settings))
            {
                Model = (DeviceSettings)settings;
            }

            RaisePropertyChanged(string.Empty);
        }
    }
}

namespace PrisaDex.WpfControls
{
    /// <summary>The host's entry box for a value with units (a text box here).</summary>
    public class GenericUnitsEntryControl : System.Windows.Controls.TextBox
    {
    }

    /// <summary>
    /// The host's device selection box: it offers the connected devices (as the step's device
    /// entries) whose driver is of <see cref="DeviceFilterType"/> (a combo box here).
    /// </summary>
    public class DeviceSelectionComboBox : System.Windows.Controls.ComboBox
    {
        public static readonly System.Windows.DependencyProperty DeviceFilterTypeProperty =
            System.Windows.DependencyProperty.Register(nameof(DeviceFilterType), typeof(Type), typeof(DeviceSelectionComboBox));

        public Type DeviceFilterType
        {
            get => (Type)GetValue(DeviceFilterTypeProperty);
            set => SetValue(DeviceFilterTypeProperty, value);
        }
    }
}
