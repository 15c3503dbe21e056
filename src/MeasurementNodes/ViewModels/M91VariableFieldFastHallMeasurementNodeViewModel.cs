/*
 * Backs the editor for a variable-field Hall measurement node, exposing the node's settings,
 * derived enable and visibility flags, choice lists and an estimated run time to a bound view. The
 * constructor fills every choice dictionary before any model exists, so Node and everything read
 * through it stay null until HandleSetModel runs. HandleSetModel hands the results tab manager its
 * region, subscribes to change events from the node and its data writer, validates the node,
 * computes the first time estimate and loads the result tabs, in that order. From then on
 * Node_PropertyChanged turns node property names into change notifications for the derived
 * properties and recomputes EstimatedTime through M91HallTimeEstimator. UnMapNodeEvents removes
 * the results-tab subscription that LoadResultsTabs adds.
 */
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using MCSPlatformCommon.Drivers;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace PrisaDex.MeasurementNodes.ViewModels
{
    public class M91VariableFieldFastHallMeasurementNodeViewModel : ProfileNodeViewModelBase<M91VariableFieldFastHallMeasurementNode>, ICreateRegionManagerScope
    {
        /// <summary>
        /// Returned by the HelpTarget override; HelpContext pairs it with the topic page below.
        /// </summary>
        public const string M91HelpTarget = "M91FastHallDriverModule";
        const string M91HelpContext = "topic3.html";
        /// <summary>
        /// Backing field for EstimatedTime, written only through SetProperty in that property's
        /// setter.
        /// </summary>
        private TimeSpan estimatedTime;

        /// <summary>
        /// Node is still null here, so any binding that reads OperationFrequency, SaveExternalData,
        /// ResultsVisible or a Node-based flag before HandleSetModel throws a
        /// NullReferenceException.
        /// </summary>
        public M91VariableFieldFastHallMeasurementNodeViewModel(IHelpService helpService) : base(helpService)
        {
            PopulateComboBoxCollections();

            RestoreRampValuesCommand = new DelegateCommand(RestoreRampValues);
            HallFieldOutOfRange = false;
            HallFieldOutOfRangeTooltip = string.Empty;
        }

        /// <summary>
        /// Shows the description text of the node's frequency; Node_PropertyChanged raises this
        /// name when the node's OperationFrequency changes.
        /// </summary>
        public string OperationFrequency => Node.OperationFrequency.GetDescription();

        /// <summary>
        /// Kept current by NodeDataWriter_PropertyChanged, which forwards only this one property
        /// name from the data writer.
        /// </summary>
        public bool SaveExternalData => Node.DataWriter.SaveExternalData;

        /// <summary>
        /// False while the node has no result tabs; ResultsTabCollection_CollectionChanged raises
        /// it when tabs are added, removed or reset.
        /// </summary>
        public bool ResultsVisible => Node.ResultsTabCollection.Count > 0;

        /// <summary>
        /// Assigned from Model in HandleSetModel, so Node and Model refer to the same object and
        /// the code below reads either one.
        /// </summary>
        public M91VariableFieldFastHallMeasurementNode Node { get; private set; }

        public bool CreateRegionManagerScope => true;

        public override string HelpTarget => M91HelpTarget;
        public override string HelpContext => M91HelpContext;

        public Type M91InstrumentFilterType => typeof(M91FastHallDriver);

        public Type FieldControllerFilterType => typeof(IFieldController);

        /// <summary>
        /// Each choice dictionary maps the text shown in a combo box to the value stored on the
        /// node; the enum-keyed ones use GetDescription for the key.
        /// </summary>
        public Dictionary<string, SampleType> SampleGeometryChoices { get; private set; }

        public Dictionary<string, HallMeasurementMode> MeasurementModeChoices { get; private set; }

        public Dictionary<string, HallSampleMode> SampleModeChoices { get; private set; }

        /// <summary>
        /// Both this and LiaResponseChoices are set to null in the constructor, so a bound list
        /// gets null rather than an empty dictionary.
        /// </summary>
        public Dictionary<string, AcFieldExcitationFrequency> ExcitationFieldFrequencyChoices { get; private set; }

        public Dictionary<string, HallLiaResponse> LiaResponseChoices { get; private set; }

        /// <summary>
        /// Range values are in volts or amperes, and "Auto" is double.NaN; NaN never equals itself,
        /// so matching a stored Auto value needs double.IsNaN instead of ==.
        /// </summary>
        public Dictionary<string, double> ContactCheckVoltageRangeChoices { get; private set; }

        public Dictionary<string, double> ContactCheckCurrentRangeChoices { get; private set; }

        public Dictionary<string, double> ResistivityVoltageRangeChoices { get; private set; }

        public Dictionary<string, double> ResistivityCurrentRangeChoices { get; private set; }

        public Dictionary<string, double> HallVoltageRangeChoices { get; private set; }

        public Dictionary<string, double> HallCurrentRangeChoices { get; private set; }

        public Dictionary<string, FieldLoopType> FieldLoopTypeChoices { get; private set; }

        public Dictionary<string, FieldLoopSpacing> FieldLoopSpacingChoices { get; private set; }

        public Dictionary<string, FieldLoopRampBehavior> FieldLoopRampBehaviorChoices { get; private set; }

        public Dictionary<string, FieldLoopIntervalType> FieldLoopIntervalTypeChoices { get; private set; }

        public Dictionary<string, FieldLoopDataCollectionBehavior> FieldLoopDataCollectionBehaviorChoices { get; private set; }

        public Dictionary<string, FieldLoopMeasurementBehavior> FieldLoopMeasurementBehaviorChoices { get; private set; }

        public DelegateCommand RestoreRampValuesCommand { get; }
        /// <summary>
        /// Only StandardResistance and HighResistance are offered in MeasurementModeChoices, though
        /// IsLowResistance and RmsLabel also handle LowResistance.
        /// </summary>
        public HallMeasurementMode MeasurementMode
        {
            get => Model.MeasurementMode;

            set
            {
                // Returning on an unchanged value keeps the setter from raising notifications when
                // nothing changed.
                if (Model.MeasurementMode == value)
                    return;

                Model.MeasurementMode = value;

                // Raise property changed for all measurement mode-dependent properties.
                RaisePropertyChanged(nameof(MeasurementMode));
                // IsVoltageExcitation, IsCurrentExcitation and RmsLabel are computed from
                // Model.MeasurementMode and have no setters, so the bound view learns of their new
                // values only through these calls.
                RaisePropertyChanged(nameof(IsVoltageExcitation));
                RaisePropertyChanged(nameof(IsCurrentExcitation));
                RaisePropertyChanged(nameof(IsVoltageExcitation));
                RaisePropertyChanged(nameof(IsCurrentExcitation));
                RaisePropertyChanged(nameof(RmsLabel));
            }
        }

        /// <summary>
        /// True only when FullOptimization is off and the mode is HighResistance; with
        /// FullOptimization on, both this and IsCurrentExcitation are false.
        /// </summary>
        public bool IsVoltageExcitation => !Model.FullOptimization && Model.MeasurementMode == HallMeasurementMode.HighResistance;

        /// <summary>
        /// True for StandardResistance or LowResistance when FullOptimization is off, so it never
        /// holds together with IsVoltageExcitation.
        /// </summary>
        public bool IsCurrentExcitation => IsStandardResistance || IsLowResistance;

        /// <summary>
        /// Writes straight to the model and raises its own name after an equality guard, like
        /// MeasurementMode.
        /// </summary>
        public FieldLoopType FieldLoopType
        {
            get => Model.FieldLoopType;
            set
            {
                if (Model.FieldLoopType == value)
                {
                    return;
                }

                Model.FieldLoopType = value;
                RaisePropertyChanged(nameof(FieldLoopType)); 
            }
        }

        public bool HallFieldOutOfRange { get; set; }

        public string HallFieldOutOfRangeTooltip { get; set; }

        /// <summary>
        /// Recomputed by M91HallTimeEstimator.Calculate in HandleSetModel and whenever
        /// Node_PropertyChanged sees a property that feeds the estimate.
        /// </summary>
        public TimeSpan EstimatedTime { get => estimatedTime; set => SetProperty(ref estimatedTime, value); }

        /// <summary>
        /// True for DcHall and DcHallNoReversal, false for FastHall and DcHallOptimized.
        /// </summary>
        public bool DcHallVisible => Node.SelectedHallSampleMode == HallSampleMode.DcHall || Node.SelectedHallSampleMode == HallSampleMode.DcHallNoReversal;

        // Check enableds separately from visible.
        public bool EnableContactCheck => IsEnabled && (UseNormalContactCheck || Node.FullOptimization);
        /// <summary>
        /// Each Snr and Nplc flag depends on its section flag, so for example EnableHallSnr needs
        /// IsEnabled, Node.EnableHall and Node.UseCustomHallSnrValue all true.
        /// </summary>
        public bool EnableResistivity => IsEnabled && Node.EnableResistivity;
        public bool EnableResistivitySnr => EnableResistivity && Node.UseCustomResistivitySnrValue;
        public bool EnableResistivityNplc => EnableResistivity;
        public bool EnableHall => IsEnabled && Node.EnableHall;
        /// <summary>
        /// Constant, so it never needs a change notification.
        /// </summary>
        public bool EnableFieldControl => true;
        public bool EnableHallSnr => EnableHall && Node.UseCustomHallSnrValue;
        public bool EnableHallNplc => EnableHall;

        public bool EnableThickness => IsEnabled && Node.SpecifySampleThickness;

        /// <summary>
        /// EnableNumberOfPoints and EnablePointsPerDecade test the same spacing, so at most one of
        /// them is true; likewise EnableTimeInterval and EnableFieldInterval for the interval type.
        /// </summary>
        public bool EnableNumberOfPoints => IsEnabled && Node.FieldLoopSpacing == FieldLoopSpacing.Linear;

        public bool EnablePointsPerDecade => IsEnabled && Node.FieldLoopSpacing == FieldLoopSpacing.Log;

        public bool EnableTimeInterval => IsEnabled && Node.FieldLoopIntervalType == FieldLoopIntervalType.Time;

        public bool EnableFieldInterval => IsEnabled && Node.FieldLoopIntervalType == FieldLoopIntervalType.Field;

        public bool EnableDataCollectionNumberOfPoints => IsEnabled && Node.FieldLoopDataCollectionBehavior == FieldLoopDataCollectionBehavior.CollectDataForNumberOfPoints;

        /// <summary>
        /// Together with EnableContactCheck this means FullOptimization enables the contact-check
        /// section even when EnableContactCheck on the model is false.
        /// </summary>
        public bool UseNormalContactCheck => Model.EnableContactCheck && !Model.FullOptimization;

        public bool IsHallBarSampleType => Model.SampleGeometry == SampleType.HallBar;

        public bool IsVanDerPauwSampleType => Model.SampleGeometry == SampleType.VanDerPauw;

        public bool HideCgsUnits => false;

        /// <summary>
        /// Gives " (RMS):" only for LowResistance without FullOptimization, and ":" in every other
        /// case.
        /// </summary>
        public string RmsLabel => IsLowResistance ? " (RMS):" : ":";

        /// <summary>
        /// Both helpers check FullOptimization first, so with it on neither counts and no
        /// excitation flag is set.
        /// </summary>
        private bool IsStandardResistance => !Model.FullOptimization && Model.MeasurementMode == HallMeasurementMode.StandardResistance;

        private bool IsLowResistance => !Model.FullOptimization && Model.MeasurementMode == HallMeasurementMode.LowResistance;

        /// <summary>
        /// The base call has to run first because Node is then taken from Model.
        /// </summary>
        protected override void HandleSetModel()
        {
            base.HandleSetModel();
            Node = Model;

            // Normally the views create these and pass them into the result tab manager before LoadAndDisplay is called.
            Node.ResultsTabManager.ResultRegion = RegionManager.Regions[RegionNames.NodeWorkspaceRegion];
            Node.ResultsTabManager.RegionManager = RegionManager;

            // Subscribing before the first estimate makes later node edits refresh the derived
            // properties from here on.
            Utilities.AddWeakPropertyChangedHandler(Node, Node_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(Node.DataWriter, NodeDataWriter_PropertyChanged);

            // Validation runs before the estimate and the tab load so both see the checked
            // settings.
            Node.ValidateModel();
            EstimatedTime = M91HallTimeEstimator.Calculate(Node);
            LoadResultsTabs();
        }

        /// <summary>
        /// Removes the handler that LoadResultsTabs attaches; removing a handler that was never
        /// attached does nothing.
        /// </summary>
        protected override void UnMapNodeEvents()
        {
            base.UnMapNodeEvents();
            Node.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            // Returns the view model itself to the navigation caller.
            navigationReturn.ReturnValue = this;
        }

        /// <summary>
        /// Runs from RestoreRampValuesCommand, which is built without a can-execute check and so is
        /// always executable.
        /// </summary>
        private void RestoreRampValues()
        {
            Node.RestoreRampDefaults();
        }

        /// <summary>
        /// Sums a time in seconds over the enabled sections and stores it in EstimatedTime; with no
        /// BlankingTime it returns and leaves the previous estimate unchanged.
        /// </summary>
        private void CalculateTimeEstimate()
        {
            var blankingTime = Node.BlankingTime;

            if (!blankingTime.HasValue)
            {
                return;
            }

            double estimatedValue = 0.0;

            if (Node.EnableHall)
            {
                // Voltage auto-range adds one point to the count, for example 10 samples with
                // auto-range gives 11.
                int maxPoints = Node.HallMaxNumberOfSamples;

                if (Node.HallVoltageAutoRange)
                {
                    maxPoints += 1;
                }

                // FastHall, DcHallNoReversal and DcHall add sampling time. DcHallOptimized and any
                // other mode add nothing here, though the extra field wait below still counts.
                switch (Node.SelectedHallSampleMode)
                {
                    case HallSampleMode.FastHall:
                    case HallSampleMode.DcHallNoReversal:
                        // With a BlankingTime of 0.01 and 11 points this adds 11 × (0.04 + 0.0667)
                        // ≈ 1.17 seconds.
                        estimatedValue += maxPoints * (4.0 * blankingTime.Value + 1.0/15);
                        break;
                    case HallSampleMode.DcHall:
                        if (Node.UseFieldReversal)
                        {
                            // Field reversal doubles the per-point term, so the same 11 points add
                            // about 2.35 seconds.
                            estimatedValue += maxPoints * (8.0 * blankingTime.Value + 2.0/15);
                        }
                        else
                        {
                            estimatedValue += maxPoints * (4.0 * blankingTime.Value + 1.0/15);
                        }

                        break;
                    default:
                        break;
                }

                //additional wait time
                if (Node.AdditionalHallFieldWaitTime != null)
                {
                    // The extra field wait is counted only inside the Hall section, so it is
                    // ignored when EnableHall is false.
                    estimatedValue += (double)Node.AdditionalHallFieldWaitTime;
                }
            }

            if (Node.EnableResistivity)
            {
                int maxPoints = Node.ResistivityMaxNumberOfSamples;

                if (Node.ResistivityVoltageAutoRange)
                {
                    maxPoints += 1;
                }

                // Resistivity always uses the doubled per-point term, with no dependence on the
                // Hall sample mode.
                estimatedValue += maxPoints * (8.0 * blankingTime.Value + 2.0/15);
            }

            // Uses the same condition as EnableContactCheck, so FullOptimization adds
            // contact-check time even when contact checking is off.
            if (Node.EnableContactCheck || Node.FullOptimization)
            {
                int maxPoints = Node.ContactCheckNumberOfPoints;

                if (Node.ContactCheckVoltageAutoRange)
                {
                    maxPoints += 1;
                }

                estimatedValue += maxPoints * (8.0 * blankingTime.Value + 2.0/15);
            }

            // A negative total keeps the old estimate; the (int) cast drops the fraction, so 1.9
            // seconds becomes 1 second.
            if (estimatedValue >= 0.0)
            {
                EstimatedTime = TimeSpan.FromSeconds((int)estimatedValue);
            }
        }

        /// <summary>
        /// The handler is attached after LoadAndDisplay, so it does not run for tab changes made
        /// while the tabs load.
        /// </summary>
        private void LoadResultsTabs()
        {
            Node.ResultsTabManager.LoadAndDisplay(
                Node.ResultsTabCollection, Node.MeasurementResultsCollection, Node.ResultsTabIndex);

            Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;
        }

        /// <summary>
        /// The indexer-style initializers overwrite on a repeated key, so two enum values with the
        /// same description leave one entry; the Add-style range lists throw ArgumentException on a
        /// repeated key instead.
        /// </summary>
        private void PopulateComboBoxCollections()
        {
            void PopulateSampleGeometryChoices()
            {
                SampleGeometryChoices = new Dictionary<string, SampleType>()
                {
                    [SampleType.VanDerPauw.GetDescription()] = SampleType.VanDerPauw,
                    [SampleType.HallBar.GetDescription()] = SampleType.HallBar
                };
            }

            void PopulateMeasurementModeChoices()
            {
                MeasurementModeChoices = new Dictionary<string, HallMeasurementMode>()
                {
                    [HallMeasurementMode.StandardResistance.GetDescription()] = HallMeasurementMode.StandardResistance,
                    [HallMeasurementMode.HighResistance.GetDescription()] = HallMeasurementMode.HighResistance,
                };
            }

            void PopulateSampleModeChoices()
            {
                SampleModeChoices = new Dictionary<string, HallSampleMode>()
                {
                    [HallSampleMode.FastHall.GetDescription()] = HallSampleMode.FastHall,
                    [HallSampleMode.DcHall.GetDescription()] = HallSampleMode.DcHall,
                    [HallSampleMode.DcHallNoReversal.GetDescription()] = HallSampleMode.DcHallNoReversal,
                    [HallSampleMode.DcHallOptimized.GetDescription()] = HallSampleMode.DcHallOptimized,
                };
            }

            void PopulateContactCheckRangeChoices()
            {
                // Voltages are in volts, so "100 mV" is stored as 0.1.
                ContactCheckVoltageRangeChoices = new Dictionary<string, double>()
                {
                    { "10 V", 10.0 },
                    { "1 V", 1.0 },
                    { "100 mV", 0.1 },
                    { "10 mV", 0.01 },
                    { "1 mV", 0.001 },
                    { "Auto", double.NaN }
                };

                // Values are in amperes, for example "10 µA" is 1e-5 A. "Auto" is again NaN.
                ContactCheckCurrentRangeChoices = new Dictionary<string, double>()
                {
                    { "100 mA", 0.1 },
                    { "10 mA", 0.01 },
                    { "10 µA", 0.00001 },
                    { "10 nA", 0.00000001 },
                    { "Auto", double.NaN }
                };
            }

            void PopulateResistivityRangeChoices()
            {
                ResistivityVoltageRangeChoices = new Dictionary<string, double>()
                {
                    { "10 V", 10.0 },
                    { "1 V", 1.0 },
                    { "100 mV", 0.1 },
                    { "10 mV", 0.01 },
                    { "1 mV", 0.001 },
                    { "Auto", double.NaN }
                };

                // Each section gets its own dictionary instances with the same contents, so
                // editing one list leaves the others as they are.
                ResistivityCurrentRangeChoices = new Dictionary<string, double>()
                {
                    { "100 mA", 0.1 },
                    { "10 mA", 0.01 },
                    { "10 µA", 0.00001 },
                    { "10 nA", 0.00000001 },
                    { "Auto", double.NaN }
                };
            }

            void PopulateHallRangeChoices()
            {
                HallVoltageRangeChoices = new Dictionary<string, double>()
                {
                    { "10 V", 10.0 },
                    { "1 V", 1.0 },
                    { "100 mV", 0.1 },
                    { "10 mV", 0.01 },
                    { "1 mV", 0.001 },
                    { "Auto", double.NaN }
                };

                HallCurrentRangeChoices = new Dictionary<string, double>()
                {
                    { "100 mA", 0.1 },
                    { "10 mA", 0.01 },
                    { "10 µA", 0.00001 },
                    { "10 nA", 0.00000001 },
                    { "Auto", double.NaN }
                };
            }

            void PopulateFieldLoopTypeChoices()
            {
                // The enum is namespace-qualified because this view model has a FieldLoopType
                // property, which would otherwise be found first by name.
                FieldLoopTypeChoices = new Dictionary<string, FieldLoopType>()
                {
                    [PrisaDex.FieldLoopType.Discrete.GetDescription()] = PrisaDex.FieldLoopType.Discrete,
                    [PrisaDex.FieldLoopType.Continuous.GetDescription()] = PrisaDex.FieldLoopType.Continuous,
                };
            }

            void PopulateFieldLoopSpacingChoices()
            {
                FieldLoopSpacingChoices = new Dictionary<string, FieldLoopSpacing>()
                {
                    [FieldLoopSpacing.Linear.GetDescription()] = FieldLoopSpacing.Linear,
                    [FieldLoopSpacing.Log.GetDescription()] = FieldLoopSpacing.Log
                };
            }

            void PopulateFieldLoopRampBehaviorChoices()
            {
                FieldLoopRampBehaviorChoices = new Dictionary<string, FieldLoopRampBehavior>()
                {
                    [FieldLoopRampBehavior.RampFromStartField.GetDescription()] = FieldLoopRampBehavior.RampFromStartField,
                    [FieldLoopRampBehavior.RampFromCurrentField.GetDescription()] = FieldLoopRampBehavior.RampFromCurrentField,
                };
            }

            void PopulateFieldLoopIntervalTypeChoices()
            {
                FieldLoopIntervalTypeChoices = new Dictionary<string, FieldLoopIntervalType>()
                {
                    [FieldLoopIntervalType.Time.GetDescription()] = FieldLoopIntervalType.Time,
                    [FieldLoopIntervalType.Field.GetDescription()] = FieldLoopIntervalType.Field,
                };
            }

            void PopulateFieldLoopMeasurementBehaviorChoices()
            {
                FieldLoopMeasurementBehaviorChoices = new Dictionary<string, FieldLoopMeasurementBehavior>()
                {
                    [FieldLoopMeasurementBehavior.MeasureAtZeroField.GetDescription()] = FieldLoopMeasurementBehavior.MeasureAtZeroField,
                    [FieldLoopMeasurementBehavior.MeasureAtLoopValues.GetDescription()] = FieldLoopMeasurementBehavior.MeasureAtLoopValues,
                    [FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues.GetDescription()] = FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues,

                };
            }

            void PopulateFieldLoopDataCollectionBehaviorChoices()
            {
                FieldLoopDataCollectionBehaviorChoices = new Dictionary<string, FieldLoopDataCollectionBehavior>()
                {
                    [FieldLoopDataCollectionBehavior.CollectDataUntilRampEnds.GetDescription()] = FieldLoopDataCollectionBehavior.CollectDataUntilRampEnds,
                    [FieldLoopDataCollectionBehavior.CollectDataForNumberOfPoints.GetDescription()] = FieldLoopDataCollectionBehavior.CollectDataForNumberOfPoints,
                };
            }

            // Runs after all the populate calls and sets the two dictionaries no populate call
            // fills.
            void NullUnusedDictionaries()
            {
                ExcitationFieldFrequencyChoices = null;
                LiaResponseChoices = null;
            }

            PopulateSampleGeometryChoices();
            PopulateMeasurementModeChoices();
            PopulateContactCheckRangeChoices();
            PopulateResistivityRangeChoices();
            PopulateHallRangeChoices();
            PopulateSampleModeChoices();

            PopulateFieldLoopTypeChoices();
            PopulateFieldLoopSpacingChoices();
            PopulateFieldLoopRampBehaviorChoices();
            PopulateFieldLoopIntervalTypeChoices();
            PopulateFieldLoopDataCollectionBehaviorChoices();
            PopulateFieldLoopMeasurementBehaviorChoices();

            NullUnusedDictionaries();
        }

        /// <summary>
        /// The checks are separate ifs rather than else-ifs, so one name can hit several blocks;
        /// EnableContactCheck, for example, raises its flags and also recomputes the estimate.
        /// </summary>
        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(M91VariableFieldFastHallMeasurementNode.OperationFrequency))
            {
                RaisePropertyChanged(nameof(OperationFrequency));
            }

            // IsEnabled appears in every Enable flag except EnableFieldControl, so all of them are
            // raised together.
            if (e.PropertyName == nameof(Node.IsEnabled))
            {
                RaisePropertyChanged(nameof(EnableContactCheck));
                RaisePropertyChanged(nameof(EnableResistivity));
                RaisePropertyChanged(nameof(EnableResistivityNplc));
                RaisePropertyChanged(nameof(EnableHall));
                RaisePropertyChanged(nameof(EnableThickness));
                RaisePropertyChanged(nameof(EnableResistivitySnr));
                RaisePropertyChanged(nameof(EnableHallSnr));
                RaisePropertyChanged(nameof(EnableHallNplc));
                RaisePropertyChanged(nameof(EnableNumberOfPoints));
                RaisePropertyChanged(nameof(EnablePointsPerDecade));
                RaisePropertyChanged(nameof(EnableTimeInterval));
                RaisePropertyChanged(nameof(EnableFieldInterval));
                RaisePropertyChanged(nameof(EnableDataCollectionNumberOfPoints));
            }

            if (e.PropertyName == nameof(Node.EnableContactCheck) || e.PropertyName == nameof(Node.FullOptimization))
            {
                RaisePropertyChanged(nameof(UseNormalContactCheck));
                RaisePropertyChanged(nameof(EnableContactCheck));
                RaisePropertyChanged(nameof(IsVoltageExcitation));
                RaisePropertyChanged(nameof(IsCurrentExcitation));
                RaisePropertyChanged(nameof(RmsLabel));
            }

            // Section switches refresh their flags and recompute the estimate here, as they are
            // not in the list checked at the end of this method.
            if (e.PropertyName == nameof(Node.EnableResistivity))
            {
                RaisePropertyChanged(nameof(EnableResistivity));
                RaisePropertyChanged(nameof(EnableResistivitySnr));
                RaisePropertyChanged(nameof(EnableResistivityNplc));
                EstimatedTime = M91HallTimeEstimator.Calculate(Node);
            }

            if (e.PropertyName == nameof(Node.UseCustomResistivitySnrValue))
            {
                RaisePropertyChanged(nameof(EnableResistivitySnr));
            }

            if (e.PropertyName == nameof(Node.EnableHall))
            {
                RaisePropertyChanged(nameof(EnableHall));
                RaisePropertyChanged(nameof(EnableHallSnr));
                RaisePropertyChanged(nameof(EnableHallNplc));
                EstimatedTime = M91HallTimeEstimator.Calculate(Node);
            }

            if (e.PropertyName == nameof(Node.UseCustomHallSnrValue))
            {
                RaisePropertyChanged(nameof(EnableHallSnr));
            }

            if (e.PropertyName == nameof(Node.SpecifySampleThickness))
            {
                RaisePropertyChanged(nameof(EnableThickness));
            }

            if (e.PropertyName == nameof(Node.SampleGeometry))
            {
                RaisePropertyChanged(nameof(IsHallBarSampleType));
                RaisePropertyChanged(nameof(IsVanDerPauwSampleType));
            }

            if (e.PropertyName == nameof(Node.SelectedHallSampleMode))
            {
                RaisePropertyChanged(nameof(DcHallVisible));
            }

            // nameof on the enum type gives the string "FieldLoopSpacing", which matches the node
            // property of the same name; the two checks below work the same way.
            if (e.PropertyName == nameof(FieldLoopSpacing))
            {
                RaisePropertyChanged(nameof(EnableNumberOfPoints));
                RaisePropertyChanged(nameof(EnablePointsPerDecade));
            }

            if (e.PropertyName == nameof(FieldLoopIntervalType))
            {
                RaisePropertyChanged(nameof(EnableTimeInterval));
                RaisePropertyChanged(nameof(EnableFieldInterval));
            }

            if (e.PropertyName == nameof(FieldLoopDataCollectionBehavior))
            {
                RaisePropertyChanged(nameof(EnableDataCollectionNumberOfPoints));
            }

            // These are the other node properties the estimate reads; a match on any of them
            // reruns the whole calculation.
            if (e.PropertyName == nameof(Node.HallMaxNumberOfSamples) ||
                e.PropertyName == nameof(Node.ResistivityMaxNumberOfSamples) ||
                e.PropertyName == nameof(Node.SelectedHallSampleMode) ||
                e.PropertyName == nameof(Node.AdditionalHallFieldWaitTime) ||
                e.PropertyName == nameof(Node.UseFieldReversal) ||
                e.PropertyName == nameof(Node.BlankingTime) ||
                e.PropertyName == nameof(Node.HallVoltageAutoRange) ||
                e.PropertyName == nameof(Node.ResistivityVoltageAutoRange) ||
                e.PropertyName == nameof(Node.ContactCheckNumberOfPoints) ||
                e.PropertyName == nameof(Node.ContactCheckVoltageAutoRange) ||
                e.PropertyName == nameof(Node.EnableContactCheck) ||
                e.PropertyName == nameof(Node.FullOptimization)
                )
            {
                EstimatedTime = M91HallTimeEstimator.Calculate(Node);
            }
        }

        /// <summary>
        /// Compares against the literal property name and forwards only that one change to the
        /// view.
        /// </summary>
        private void NodeDataWriter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "SaveExternalData")
            {
                return;
            }

            RaisePropertyChanged("SaveExternalData");
        }

        private void ResultsTabCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Add, Remove and Reset raise ResultsVisible, so removing the last tab hides the results.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Move and Replace leave the tab count unchanged, so they do not need this
                // notification.
                RaisePropertyChanged("ResultsVisible");
            }
        }
    }
}
