/*
 * Backs the editor for the M91 fast Hall measurement step. It exposes the node's settings to the
 * view, derives enable and visibility flags from them, offers the combo-box choices and estimates
 * the run time. It also flags a Hall field above the node's MaximumSupportedField. The constructor
 * fills the choice dictionaries. HandleSetModel then binds Node, points the node's results tab
 * manager at this view's workspace region, subscribes to node changes, and computes validation,
 * the range flag, the time estimate and the results tabs once. After that, Node_PropertyChanged
 * turns each node property change into notifications for the derived properties and reruns the
 * estimate or range check where they depend on it. Most derived properties read Node or Model, so
 * they are only usable after HandleSetModel.
 */
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PrisaDex.MeasurementNodes.ViewModels
{
    public class M91FastHallMeasurementNodeViewModel : ProfileNodeViewModelBase<M91FastHallMeasurementNode>, ICreateRegionManagerScope
    {
        /// <summary>
        /// The four-wire and I-V curve view models declare the same help target string, while each
        /// of the three has its own HelpContext page.
        /// </summary>
        public const string M91HelpTarget = "M91FastHallDriverModule";
        private const string M91HelpContext = "topic2.html";

        /// <summary>
        /// Backing fields for the Hall field range warning. They are written only by
        /// RefreshHallFieldRangeFlag through the private setters, which raise change notifications
        /// via SetProperty.
        /// </summary>
        private bool hallFieldOutOfRange;
        private string hallFieldOutOfRangeTooltip;

        /// <summary>
        /// The choice dictionaries are built here because none of them reads the model; the node
        /// itself arrives later through HandleSetModel.
        /// </summary>
        public M91FastHallMeasurementNodeViewModel(IHelpService helpService)
            : base(helpService, null)
        {
            this.PopulateComboBoxCollections();
        }

        /// <summary>
        /// True once the node holds at least one results tab; it is re-raised by
        /// ResultsTabCollection_CollectionChanged.
        /// </summary>
        public bool ResultsVisible => this.Node.ResultsTabCollection.Count > 0;

        public M91FastHallMeasurementNode Node { get; private set; }

        /// <summary>
        /// Returning true asks for a region manager scope of this view's own; its
        /// NodeWorkspaceRegion is where HandleSetModel places this node's results tabs.
        /// </summary>
        public bool CreateRegionManagerScope => true;

        public override string HelpTarget => M91HelpTarget;

        public override string HelpContext => M91HelpContext;

        /// <summary>
        /// Driver types exposed as Type values for the view: M91FastHallDriver for the instrument
        /// and IFieldController for the field controller.
        /// </summary>
        public Type M91InstrumentFilterType => typeof(M91FastHallDriver);

        public Type FieldControllerFilterType => typeof(global::MCSPlatformCommon.Drivers.IFieldController);

        /// <summary>
        /// Each choice dictionary maps a display label to the value stored on the node. Keys come
        /// from GetDescription on the enum member, and the indexer initializer overwrites on a
        /// repeated key, so two members sharing a description would leave only the later one.
        /// </summary>
        public Dictionary<string, SampleType> SampleGeometryChoices { get; private set; }

        public Dictionary<string, HallMeasurementMode> MeasurementModeChoices { get; private set; }

        public Dictionary<string, HallSampleMode> SampleModeChoices { get; private set; }

        public Dictionary<string, AcFieldExcitationFrequency> ExcitationFieldFrequencyChoices { get; private set; }

        public Dictionary<string, HallLiaResponse> LiaResponseChoices { get; private set; }

        public Dictionary<string, double> ContactCheckVoltageRangeChoices { get; private set; }

        public Dictionary<string, double> ContactCheckCurrentRangeChoices { get; private set; }

        public Dictionary<string, double> ResistivityVoltageRangeChoices { get; private set; }

        public Dictionary<string, double> ResistivityCurrentRangeChoices { get; private set; }

        public Dictionary<string, double> HallVoltageRangeChoices { get; private set; }

        public Dictionary<string, double> HallCurrentRangeChoices { get; private set; }

        /// <summary>
        /// Read-only text taken from the description of the model's OperationFrequency value.
        /// Node_PropertyChanged re-raises it when the node reports that property.
        /// </summary>
        public string OperationFrequency
        {
            get
            {
                return this.Model.OperationFrequency.GetDescription();
            }
        }

        /// <summary>
        /// The setter writes straight to the model and returns early when the value is unchanged,
        /// so a no-op fires no notifications. Otherwise it raises the three derived properties that
        /// depend on the mode.
        /// </summary>
        public HallMeasurementMode MeasurementMode
        {
            get { return Model.MeasurementMode; }
            set
            {
                if (Model.MeasurementMode == value) { return; }

                Model.MeasurementMode = value;
                this.RaisePropertyChanged(nameof(MeasurementMode));
                this.RaisePropertyChanged(nameof(IsVoltageExcitation));
                this.RaisePropertyChanged(nameof(IsCurrentExcitation));
                this.RaisePropertyChanged(nameof(RmsLabel));
            }
        }

        /// <summary>
        /// Example: FullOptimization off with mode LowResistance gives " (RMS):"; any other mode,
        /// or FullOptimization on, gives a plain colon.
        /// </summary>
        public string RmsLabel => IsLowResistance ? " (RMS):" : ":";

        /// <summary>
        /// With FullOptimization on, both excitation flags are false whatever the mode. Otherwise
        /// HighResistance selects voltage excitation, and StandardResistance or LowResistance
        /// selects current excitation.
        /// </summary>
        public bool IsVoltageExcitation => !Model.FullOptimization && Model.MeasurementMode == HallMeasurementMode.HighResistance;

        public bool IsCurrentExcitation => IsStandardResistance || IsLowResistance;

        public bool HallFieldOutOfRange
        {
            get { return this.hallFieldOutOfRange; }
            private set { this.SetProperty(ref this.hallFieldOutOfRange, value); }
        }

        public string HallFieldOutOfRangeTooltip
        {
            get { return this.hallFieldOutOfRangeTooltip; }
            private set { this.SetProperty(ref this.hallFieldOutOfRangeTooltip, value); }
        }

        private TimeSpan estimatedTime;

        /// <summary>
        /// Setting a new estimate also decides whether the node shows a progress dialog: more than
        /// 10 seconds turns it on, so 10.5 s gives true and exactly 10 s gives false. The node flag
        /// is only written when SetProperty reports a change, so assigning the same estimate again
        /// leaves IncludeProgressDialog as it is.
        /// </summary>
        public TimeSpan EstimatedTime
        {
            get { return this.estimatedTime; }
            set
            {
                if (SetProperty(ref estimatedTime, value))
                {
                    this.Node.IncludeProgressDialog = value.TotalSeconds > 10;
                }
            }
        }

        /// <summary>
        /// True for both DC Hall modes, with or without reversal, and false for FastHall; it is
        /// re-raised when SelectedHallSampleMode changes.
        /// </summary>
        public bool DcHallVisible => this.Node.SelectedHallSampleMode == HallSampleMode.DcHall || this.Node.SelectedHallSampleMode == HallSampleMode.DcHallNoReversal;

        /// <summary>
        /// This reduces to IsEnabled &amp;&amp; (EnableContactCheck || FullOptimization), so full
        /// optimization enables the contact check section even when the check itself is off.
        /// </summary>
        public bool EnableContactCheck => IsEnabled && (UseNormalContactCheck || this.Node.FullOptimization);

        public bool EnableResistivity => IsEnabled && this.Node.EnableResistivity;

        /// <summary>
        /// The NPLC enable flags simply follow their section flags, while the SNR flags also need
        /// the custom-SNR option.
        /// </summary>
        public bool EnableResistivityNplc => EnableResistivity;

        public bool EnableResistivitySnr => EnableResistivity && this.Node.UseCustomResistivitySnrValue;

        public bool EnableHall => IsEnabled && this.Node.EnableHall;

        public bool EnableFieldControl => EnableHall && this.Node.EnableFieldControl;

        public bool EnableHallSnr => EnableHall && this.Node.UseCustomHallSnrValue;

        public bool EnableHallNplc => EnableHall;

        public bool EnableThickness => IsEnabled && this.Node.SpecifySampleThickness;

        /// <summary>
        /// The contact check in its normal form: requested on the model and not overridden by full
        /// optimization.
        /// </summary>
        public bool UseNormalContactCheck => this.Model.EnableContactCheck && !this.Model.FullOptimization;

        public bool IsHallBarSampleType => this.Model.SampleGeometry == SampleType.HallBar;

        /// <summary>
        /// Always false, so this view model never hides CGS units.
        /// </summary>
        public bool HideCgsUnits => false;

        public bool IsVanDerPauwSampleType => this.Model.SampleGeometry == SampleType.VanDerPauw;

        /// <summary>
        /// Both helpers return false under FullOptimization, which is how full optimization clears
        /// RmsLabel and IsCurrentExcitation.
        /// </summary>
        private bool IsLowResistance => !Model.FullOptimization && Model.MeasurementMode == HallMeasurementMode.LowResistance;

        private bool IsStandardResistance => !Model.FullOptimization && Model.MeasurementMode == HallMeasurementMode.StandardResistance;

        /// <summary>
        /// The order matters here. Node is assigned first because every later step and most derived
        /// properties read it. The results tab manager also receives its region and region manager
        /// before LoadResultsTabs asks it to display the tabs.
        /// </summary>
        protected override void HandleSetModel()
        {
            base.HandleSetModel();

            this.Node = this.Model;
            this.Node.ResultsTabManager.ResultRegion = this.RegionManager.Regions[RegionNames.NodeWorkspaceRegion];
            this.Node.ResultsTabManager.RegionManager = this.RegionManager;
            Utilities.AddWeakPropertyChangedHandler(this.Node, this.Node_PropertyChanged);

            // Raised once here so the view picks up the bound node's frequency text; later changes
            // arrive through Node_PropertyChanged.
            this.RaisePropertyChanged(nameof(OperationFrequency));
            this.Node.ValidateModel();
            this.RefreshHallFieldRangeFlag();
            this.CalculateTimeEstimate();
            this.LoadResultsTabs();
        }

        /// <summary>
        /// Detaches the strongly held collection handler added in LoadResultsTabs. It reads Model,
        /// so it has to run while a model is still set.
        /// </summary>
        protected override void UnMapNodeEvents()
        {
            base.UnMapNodeEvents();
            this.Model.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
        }

        /// <summary>
        /// Hands this view model back as the navigation result.
        /// </summary>
        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }

        private void CalculateTimeEstimate()
        {
            // Recomputed from the whole model on each relevant change; the EstimatedTime setter
            // then updates the progress dialog flag.
            this.EstimatedTime = M91HallTimeEstimator.Calculate(this.Model);
        }

        /// <summary>
        /// Sets HallFieldOutOfRange when the Hall field exceeds the node's maximum supported field,
        /// comparing both values in tesla. Any case where the comparison cannot be made clears the
        /// flag instead of raising a warning.
        /// </summary>
        private void RefreshHallFieldRangeFlag()
        {
            Field maximumField;

            // A failed unit conversion of the maximum clears the flag rather than propagating, and
            // the exception is discarded.
            try
            {
                maximumField = this.Node.MaximumSupportedField?.ConvertTo(FieldUnits.Tesla);
            }
            catch (Exception)
            {
                this.HallFieldOutOfRange = false;
                return;
            }

            // A null, valueless, NaN or zero maximum is treated as no known limit, so the flag is
            // cleared.
            if (maximumField?.Value.HasValue != true || Double.IsNaN(maximumField.Value.Value) || maximumField.Value.Value == 0)
            {
                this.HallFieldOutOfRange = false;
                return;
            }

            Field hallField = this.Node.HallField?.ConvertTo(FieldUnits.Tesla);

            // A missing or NaN Hall field likewise clears the flag. The HallField conversion above
            // sits outside the try block, so an exception from it reaches the caller.
            if (hallField?.Value.HasValue != true || Double.IsNaN(hallField.Value.Value))
            {
                this.HallFieldOutOfRange = false;
                return;
            }

            // The comparison is strictly greater: with a 1 T maximum, a 1 T field stays in range
            // and 1.2 T is flagged. The tooltip is only rewritten when the flag is set, so
            // clearing the flag leaves the last text in place.
            if (hallField.Value.Value > maximumField.Value.Value)
            {
                this.HallFieldOutOfRange = true;
                // The converted maximumField is formatted into the message through its string
                // form.
                this.HallFieldOutOfRangeTooltip = $"The specified Hall Field is out of range (maximum field: {maximumField}).";
            }
            else
            {
                this.HallFieldOutOfRange = false;
            }
        }

        /// <summary>
        /// Relays node property changes to this view model's derived properties. Several blocks can
        /// match one name; EnableHall, for example, raises its enable flags, reruns the time
        /// estimate and rechecks the Hall field range.
        /// </summary>
        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // nameof yields only the final identifier, so each test compares the node's reported
            // name with a plain name such as "OperationFrequency" or "EnableResistivity",
            // whichever object the nameof expression names.
            if(e.PropertyName == nameof(OperationFrequency))
            {
                this.RaisePropertyChanged(nameof(OperationFrequency));
            }

            // IsEnabled feeds every section enable flag, so all of them are raised; DcHallVisible
            // and the excitation flags do not depend on it.
            if (e.PropertyName == nameof(M91FastHallMeasurementNode.IsEnabled))
            {
                this.RaisePropertyChanged(nameof(this.EnableContactCheck));
                this.RaisePropertyChanged(nameof(this.EnableResistivity));
                this.RaisePropertyChanged(nameof(this.EnableResistivityNplc));
                this.RaisePropertyChanged(nameof(this.EnableHall));
                this.RaisePropertyChanged(nameof(this.EnableFieldControl));
                this.RaisePropertyChanged(nameof(this.EnableThickness));
                this.RaisePropertyChanged(nameof(this.EnableResistivitySnr));
                this.RaisePropertyChanged(nameof(this.EnableHallSnr));
                this.RaisePropertyChanged(nameof(this.EnableHallNplc));
            }

            // Both settings feed UseNormalContactCheck and EnableContactCheck. Through
            // FullOptimization they also feed the excitation flags and RmsLabel. The time estimate
            // for these two names is rerun by the block further down.
            if (e.PropertyName == nameof(Model.EnableContactCheck) || e.PropertyName == nameof(Model.FullOptimization))
            {
                this.RaisePropertyChanged(nameof(this.UseNormalContactCheck));
                this.RaisePropertyChanged(nameof(this.EnableContactCheck));
                this.RaisePropertyChanged(nameof(this.IsVoltageExcitation));
                this.RaisePropertyChanged(nameof(this.IsCurrentExcitation));
                this.RaisePropertyChanged(nameof(this.RmsLabel));
            }

            if (e.PropertyName == nameof(this.Node.EnableResistivity))
            {
                this.RaisePropertyChanged(nameof(this.EnableResistivity));
                this.RaisePropertyChanged(nameof(this.EnableResistivityNplc));
                this.RaisePropertyChanged(nameof(this.EnableResistivitySnr));
                this.CalculateTimeEstimate();
            }

            if (e.PropertyName == nameof(this.Node.UseCustomResistivitySnrValue))
            {
                this.RaisePropertyChanged(nameof(this.EnableResistivitySnr));
            }

            if (e.PropertyName == nameof(this.Node.EnableHall))
            {
                this.RaisePropertyChanged(nameof(this.EnableHall));
                this.RaisePropertyChanged(nameof(this.EnableFieldControl));
                this.RaisePropertyChanged(nameof(this.EnableHallSnr));
                this.RaisePropertyChanged(nameof(this.EnableHallNplc));
                this.CalculateTimeEstimate();
            }

            if (e.PropertyName == nameof(this.Node.EnableFieldControl))
            {
                this.RaisePropertyChanged(nameof(this.EnableFieldControl));
            }

            if (e.PropertyName == nameof(this.Node.UseCustomHallSnrValue))
            {
                this.RaisePropertyChanged(nameof(this.EnableHallSnr));
            }

            if (e.PropertyName == nameof(this.Node.SpecifySampleThickness))
            {
                this.RaisePropertyChanged(nameof(this.EnableThickness));
            }

            if (e.PropertyName == nameof(this.Node.SampleGeometry))
            {
                this.RaisePropertyChanged(nameof(this.IsHallBarSampleType));
                this.RaisePropertyChanged(nameof(this.IsVanDerPauwSampleType));
            }

            // Recomputes the range flag whenever the Hall field value or the Hall enable setting
            // changes.
            if (e.PropertyName == nameof(this.Node.HallField) || e.PropertyName == nameof(this.Node.EnableHall))
            {
                this.RefreshHallFieldRangeFlag();
            }

            // These settings affect run time, and each one triggers a full recalculation.
            // EnableResistivity and EnableHall are recalculated by their own blocks above.
            if (e.PropertyName == nameof(this.Node.HallMaxNumberOfSamples) ||
                e.PropertyName == nameof(this.Node.ResistivityMaxNumberOfSamples) ||
                e.PropertyName == nameof(this.Node.SelectedHallSampleMode) ||
                e.PropertyName == nameof(this.Node.AdditionalHallFieldWaitTime) ||
                e.PropertyName == nameof(this.Node.UseFieldReversal) ||
                e.PropertyName == nameof(this.Node.BlankingTime) ||
                e.PropertyName == nameof(this.Node.HallVoltageAutoRange) ||
                e.PropertyName == nameof(this.Node.ResistivityVoltageAutoRange) ||
                e.PropertyName == nameof(this.Node.ContactCheckNumberOfPoints) ||
                e.PropertyName == nameof(this.Node.ContactCheckVoltageAutoRange) ||
                e.PropertyName == nameof(this.Node.EnableContactCheck) ||
                e.PropertyName == nameof(this.Node.FullOptimization))
            {
                this.CalculateTimeEstimate();
            }

            if (e.PropertyName == nameof(this.Node.SelectedHallSampleMode))
            {
                this.RaisePropertyChanged(nameof(this.DcHallVisible));
            }
        }

        private void LoadResultsTabs()
        {
            // Tabs are built from the node's stored results and saved tab index. The collection
            // handler is attached only afterwards, so changes made during this load do not raise
            // ResultsVisible through it.
            this.Node.ResultsTabManager.LoadAndDisplay(this.Node.ResultsTabCollection, this.Node.MeasurementResultsCollection, this.Node.ResultsTabIndex);
            // This handler is attached with a strong reference; UnMapNodeEvents removes it.
            this.Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;
        }

        /// <summary>
        /// Each call replaces its dictionaries outright. None of them reads the model, so this can
        /// run from the constructor before a model is bound.
        /// </summary>
        private void PopulateComboBoxCollections()
        {
            this.PopulateSampleGeometryChoices();
            this.PopulateMeasurementModeChoices();
            this.PopulateContactCheckRangeChoices();
            this.PopulateResistivityRangeChoices();
            this.PopulateHallRangeChoices();
            this.PopulateSampleModeChoices();
        }

        private void PopulateSampleGeometryChoices()
        {
            this.SampleGeometryChoices = new Dictionary<string, SampleType>()
            {
                [SampleType.VanDerPauw.GetDescription()] = SampleType.VanDerPauw,
                [SampleType.HallBar.GetDescription()] = SampleType.HallBar
            };
        }

        /// <summary>
        /// Offers StandardResistance and HighResistance, keyed by their enum descriptions.
        /// </summary>
        private void PopulateMeasurementModeChoices()
        {
            this.MeasurementModeChoices = new Dictionary<string, HallMeasurementMode>()
            {
                [HallMeasurementMode.StandardResistance.GetDescription()] = HallMeasurementMode.StandardResistance,
                [HallMeasurementMode.HighResistance.GetDescription()] = HallMeasurementMode.HighResistance
            };
        }

        private void PopulateSampleModeChoices()
        {
            this.SampleModeChoices = new Dictionary<string, HallSampleMode>()
            {
                [HallSampleMode.FastHall.GetDescription()] = HallSampleMode.FastHall,
                [HallSampleMode.DcHall.GetDescription()] = HallSampleMode.DcHall,
                [HallSampleMode.DcHallNoReversal.GetDescription()] = HallSampleMode.DcHallNoReversal
            };
        }

        /// <summary>
        /// Range values are in volts and amps: "100 mV" maps to 0.1 and "10 µA" to 0.00001. "Auto"
        /// maps to NaN, which compares unequal to every value including itself, so code looking for
        /// the auto choice has to use double.IsNaN.
        /// </summary>
        private void PopulateContactCheckRangeChoices()
        {
            this.ContactCheckVoltageRangeChoices = new Dictionary<string, double>()
            {
                ["10 V"] = 10,
                ["1 V"] = 1,
                ["100 mV"] = 0.1,
                ["10 mV"] = 0.01,
                ["1 mV"] = 0.001,
                ["Auto"] = double.NaN
            };

            this.ContactCheckCurrentRangeChoices = new Dictionary<string, double>()
            {
                ["100 mA"] = 0.1,
                ["10 mA"] = 0.01,
                ["10 µA"] = 0.00001,
                ["10 nA"] = 0.00000001,
                ["Auto"] = double.NaN
            };
        }

        /// <summary>
        /// Same labels and values as the contact check ranges, held in separate dictionaries for
        /// the resistivity settings.
        /// </summary>
        private void PopulateResistivityRangeChoices()
        {
            this.ResistivityVoltageRangeChoices = new Dictionary<string, double>()
            {
                ["10 V"] = 10,
                ["1 V"] = 1,
                ["100 mV"] = 0.1,
                ["10 mV"] = 0.01,
                ["1 mV"] = 0.001,
                ["Auto"] = double.NaN
            };

            this.ResistivityCurrentRangeChoices = new Dictionary<string, double>()
            {
                ["100 mA"] = 0.1,
                ["10 mA"] = 0.01,
                ["10 µA"] = 0.00001,
                ["10 nA"] = 0.00000001,
                ["Auto"] = double.NaN
            };
        }

        /// <summary>
        /// The same tables again, for the Hall voltage and current ranges.
        /// </summary>
        private void PopulateHallRangeChoices()
        {
            this.HallVoltageRangeChoices = new Dictionary<string, double>()
            {
                ["10 V"] = 10,
                ["1 V"] = 1,
                ["100 mV"] = 0.1,
                ["10 mV"] = 0.01,
                ["1 mV"] = 0.001,
                ["Auto"] = double.NaN
            };

            this.HallCurrentRangeChoices = new Dictionary<string, double>()
            {
                ["100 mA"] = 0.1,
                ["10 mA"] = 0.01,
                ["10 µA"] = 0.00001,
                ["10 nA"] = 0.00000001,
                ["Auto"] = double.NaN
            };
        }

        /// <summary>
        /// Other actions, such as Replace or Move, leave the count unchanged and are ignored.
        /// </summary>
        private void ResultsTabCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Add, Remove and Reset refresh ResultsVisible, so removing the last tab hides the results.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                this.RaisePropertyChanged(nameof(this.ResultsVisible));
            }
        }
    }
}
