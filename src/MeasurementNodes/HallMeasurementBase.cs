/*
 * Holds the settings of a Hall-effect measurement node and turns them into generated script text,
 * in Visual Basic syntax, for a script builder to run. Property setters check the model again
 * after each change, and some also rebuild the results metadata, so one change can set related
 * properties as well. For example, FullOptimization and EnableContactCheck keep each other
 * consistent, the contact-check excitations set the optimization current and voltage, and the Hall
 * sample mode sets UseFieldReversal. The constructor, SetDefaultValues and OnDeserialized set up
 * the same state, including the MetadataOffsets and DataSaveScript buffers. BuildInitSubroutine
 * reads those offsets and the builder's results metadata, then emits the init Sub and returns the
 * call text for it. Equals and CopyHelper walk the same list of settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.ResultsDisplay.Tabs;

// ReSharper disable CheckNamespace
// ReSharper disable PartialTypeWithSinglePart
// ReSharper disable UnusedMember.Global
namespace PrisaDex.MeasurementNodes
{
    // ReSharper disable once ClassWithVirtualMembersNeverInherited.Global
    [DataContract(Namespace = "")]
    public abstract class HallMeasurementBase : NodeWithResults
    {
        /// <summary>
        /// Defaults are used by SetDefaultValues for new nodes, by IsDefault to tell whether the
        /// node still has factory settings, and by OnDeserialized as the fallback for values that
        /// load as zero. Range settings have no constant here: their default is NaN, which means
        /// autorange.
        /// </summary>
        public const SampleType DefaultSampleGeometry = SampleType.VanDerPauw;
        public const HallMeasurementMode DefaultMeasurementMode = HallMeasurementMode.StandardResistance;
        /// <summary>
        /// Display label for the coefficient of determination, written with a superscript two.
        /// </summary>
        public const string RSquared = "R\u00b2";
        public const bool DefaultSpecifySampleThickness = false;
        public const double DefaultSampleThickness = 0;
        public const bool DefaultUseSiUnits = false;
        public const double DefaultNplc = 1;
        public const double DefaultHallBarSeparation = 1E-3;
        public const double DefaultHallBarWidth = 1E-3;
        public const double DefaultBlankingTime = 2E-3;

        /// <summary>
        /// Defaults for the general resistance settings and for the optimization stage.
        /// DefaultOptimizationCurrent and DefaultOptimizationVoltage are equal to the larger
        /// magnitude of the matching contact-check start and end defaults. The Update methods
        /// produce that same value, so defaults built by SetDefaultValues stay consistent.
        /// </summary>
        public const double DefaultComplianceLimit = 10;
        public const double DefaultCurrentLimit = 1E-1;
        public const bool DefaultFullOptimization = true;
        public const double DefaultOptimizationCurrent = 1E-2;
        public const double DefaultOptimizationVoltage = 5;
        public const int DefaultOptimizationNumberOfPoints = 11;
        public const double DefaultOptimizationMinimumRSquared = 0.9999;
        public const double DefaultVoltageExcitation = 5;

        /// <summary>
        /// Contact-check defaults sweep from a positive excitation to its negative, with the same
        /// magnitude: +/-1E-2 for current and +/-5 for voltage.
        /// </summary>
        public const bool DefaultEnableContactCheck = true;
        public const double DefaultContactCheckStartExcitation = 1E-2;
        public const double DefaultContactCheckEndExcitation = -1E-2;
        public const double DefaultContactCheckStartExcitationVoltage = 5;
        public const double DefaultContactCheckEndExcitationVoltage = -5;
        public const int DefaultContactCheckNumberOfPoints = 11;
        public const double DefaultContactCheckMinimumRSquared = 0.9999;

        /// <summary>
        /// Resistivity defaults. OnDeserialized treats a loaded excitation voltage of zero as
        /// missing and puts DefaultResistivityExcitationVoltage back.
        /// </summary>
        public const bool DefaultEnableResistivity = true;
        public const double DefaultResistivityExcitation = 1E-2;
        public const double DefaultResistivityExcitationVoltage = 5;
        public const int DefaultResistivitySnrValue = 30;
        public const bool DefaultUseCustomResistivitySnrValue = true;
        public const int DefaultResistivityMaxNumberOfSamples = 30;

        /// <summary>
        /// Hall-stage defaults. DefaultAdditionalHallFieldWaitTime is zero, so by default no extra
        /// settling wait is added after the field is reached.
        /// </summary>
        public const bool DefaultEnableHall = true;
        public const double DefaultHallExcitationValue = 1E-2;
        public const double DefaultHallExcitationValueVoltage = 5;
        public const bool DefaultUseCustomHallSnrValue = true;
        public const double DefaultHallSnrValue = 30;
        public const int DefaultHallMaxNumberOfSamples = 30;
        public const double DefaultAdditionalHallFieldWaitTime = 0.0;

        /// <summary>
        /// Field-control and AC-mode defaults. SetDefaultValues turns DefaultHallFieldInTesla into
        /// a Field through Field.Tesla, and IsDefault compares it back the same way.
        /// </summary>
        public const double DefaultHallFieldInTesla = 1;
        public const bool DefaultEnableFieldControl = true;
        public const double DefaultEmpHallFactor = 1;
        public const bool DefaultEmpUseResistivityCurrentReversal = true;
        public const AcFieldExcitationFrequency DefaultEmpExcitationFieldFrequency = AcFieldExcitationFrequency._100mHz;
        public const HallLiaResponse DefaultEmpLiaResponse = HallLiaResponse.Slow;
        public const bool DefaultEmpUseDcHallFieldReversal = true;
        public const bool DefaultEmpUseDcHallCurrentReversal = true;
        public const int DefaultEmpResistivityNumberOfSamples = 10;
        public const int DefaultEmpHallNumberOfSamples = 10;
        public const double DefaultContactCheckDebounceTimeInSeconds = 1;
        public const double DefaultResistivityDebounceTimeInSeconds = 1;
        public const double DefaultFourWireDebounceTimeInSeconds = 1;
        public const double DefaultDcHallDebounceTimeInSeconds = 1;
        public const double DefaultAcHallDebounceTimeInSeconds = 4;

        /// <summary>
        /// Backing fields for the properties below. The nullable doubles start out null, and
        /// SetDefaultValues gives every one of them a value during construction.
        /// </summary>
        SampleType sampleGeometry;
        HallMeasurementMode measurementMode;
        bool specifySampleThickness;
        double? sampleThickness;
        bool useSiUnits;
        double? blankingTime;
        bool fullOptimization;
        double? optimizationCurrent;
        double? optimizationVoltage;
        bool enableContactCheck;
        double contactCheckVoltageRange;
        double contactCheckCurrentRange;
        double? contactCheckStartExcitation;
        double? contactCheckEndExcitation;
        double? contactCheckStartExcitationVoltage;
        double? contactCheckEndExcitationVoltage;
        bool enableResistivity;
        double resistivityCurrentRange;
        double resistivityVoltageRange;
        int resistivityMaxNumberOfSamples;
        bool useCustomResistivitySnrValue;
        double? resistivityExcitationVoltage;
        double? resistivityExcitation;
        bool enableHall;
        double? hallExcitationValue;
        double? hallExcitationValueVoltage;
        double? additionalHallFieldWaitTime;
        double hallCurrentRange;
        double hallVoltageRange;
        int hallMaxNumberOfSamples;
        bool useCustomHallSnrValue;
        HallSampleMode selectedHallSampleMode;
        bool enableFieldControl;
        Field hallField;
        bool useFieldReversal;
        DataWriter externalDataWriter;
        double empHallFactor;
        int empResistivityNumberOfSamples;
        int empHallNumberOfSamples;
        int contactCheckNumberOfPoints;
        double resistivityNplc;
        double hallNplc;
        double complianceLimit;
        double currentLimit;
        double contactCheckVoltageExcitationMeasurementRange;

        AcFieldExcitationFrequency acFieldExcitationFrequency;
        HallLiaResponse hallLiaResponse;
        /// <summary>
        /// The members below are supplied by each instrument-specific subclass. HallInstrumentType
        /// is the exact driver type that HallInstrument looks for in DeviceMetadata.
        /// DefaultSelectedHallSampleMode is read by SetDefaultValues and IsDefault.
        /// </summary>
        public abstract string HallInstrumentName { get; }
        protected abstract Type HallInstrumentType { get; }
        protected abstract HallSampleMode DefaultSelectedHallSampleMode { get; }
        protected abstract string HallInstrumentContactCheckCommand { get; }
        protected abstract string HallInstrumentResistivityCommand { get; }

        /// <summary>
        /// Order matters here. The script-building buffers are created first. SetDefaultValues then
        /// runs, and it calls virtual members, so a subclass override runs before the subclass
        /// constructor body and still sees DataWriter as null. DataWriter is assigned last, which
        /// also makes it the only child model.
        /// </summary>
        protected HallMeasurementBase()
        {
            // This node never holds child nodes in the sequence tree.
            IsBranchNode = false;
            MetadataOffsets = new List<int>();
            DataSaveScript = new StringBuilder();
            SetDefaultValues();
            // The three save choices are listed by index. IsDefault treats index 0, "Tables and
            // raw data", as the default selection.
            var dataWriter = new DataWriter
            {
                SaveOptions = new[] { "Tables and raw data", "Only tables", "Only raw data" }
            };
            DataWriter = dataWriter;
        }

        /// <summary>
        /// Power-line-cycle integration setting for resistivity readings. OnDeserialized replaces a
        /// loaded value of zero with DefaultNplc (1).
        /// </summary>
        [DataMember] public double ResistivityNplc
        {
            get => resistivityNplc;
            set
            {
                if (SetProperty(ref resistivityNplc, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>
        /// Power-line-cycle integration setting for Hall readings. OnDeserialized applies the same
        /// zero-to-1 fallback as ResistivityNplc.
        /// </summary>
        [DataMember] public double HallNplc
        {
            get => hallNplc;
            set
            {
                if (SetProperty(ref hallNplc, value))
                {
                    ValidateModel();
                }
            }
        }

        #region Device controls
        /// <summary>Does this measurement produce a single row of results?</summary>
        public override bool IsSingleRowMeasurement => false;
        /// <summary>Can this node be deleted?</summary>
        public override bool CanDelete => true;
        /// <summary>Is this a measurement with a hall bar geometry?</summary>
        public bool IsHallBar => SampleGeometry == SampleType.HallBar;
        /// <summary>Is the entered sample thickness greater than 0.</summary>
        public bool IsBulk
        {
            get
            {
                // All four conditions must hold. For example, a thickness of 0, a thickness of
                // NaN, or the flag turned off each give false, even when a thickness value is
                // stored.
                return SpecifySampleThickness && SampleThickness != null && !double.IsNaN(SampleThickness.Value) && SampleThickness > 0;
            }
        }
        /// <summary>The field controlling instrument in the metadata, or null if there isn't one in the metadata.</summary>
        public virtual DeviceInfo FieldControllerInstrument
        {
            get
            {
                // Picks the first metadata entry whose driver type implements IFieldController, in
                // list order, or null if none does. Subclasses of a controller driver also match,
                // because the check is assignability and not type equality.
                return DeviceMetadata.FirstOrDefault(di => typeof(IFieldController).IsAssignableFrom(di.DriverInfo.Type));
            }
            set
            {
                // A setter that changes the value replaces the old entry in DeviceMetadata instead
                // of adding a second controller next to it.
                var current = FieldControllerInstrument;
                if (current != null)
                {
                    // Returns early when the same controller is assigned again and both sides
                    // already have a bound device, so no change notifications are raised. An equal
                    // entry that has no device yet still goes through the remove-and-add path,
                    // which lets a device be attached to it.
                    if (current.Equals(value) && current.Device != null && value.Device != null && value.Device.Equals(current.Device))
                    {
                        return;
                    }
                    // The removal result is not used. The entry was just found in the list, so it
                    // is there to remove.
                    _ = DeviceMetadata.Remove(current);
                }

                //This can happen if the node is instantiated but needs exact devices to be selected before being added to the metadata
                if (value == null)
                {
                    return;
                }

                // MaximumSupportedField is read from this controller's device, so its listeners
                // are told about the change before the model is checked again.
                DeviceMetadata.Add(value);
                RaisePropertyChanged(nameof(MaximumSupportedField));
                ValidateModel();
                RaisePropertyChanged();
            }
        }
        /// <summary>Gets the current value of the <see cref="FieldControllerInstrument"/>'s <see cref="IFieldController.MaximumFieldSetpoint"/> property or a default if one is not in the Metadata.</summary>
        public Field MaximumSupportedField => FieldControllerInstrument?.Device == null
            ? Field.Tesla(null)
            : ((IFieldController)FieldControllerInstrument.Device).MaximumFieldSetpoint;
        /// <summary>What is the sample's geometry?</summary>
        [DataMember]
        public SampleType SampleGeometry
        {
            get => sampleGeometry;
            set
            {
                // Checks the model again only when SetProperty reports an actual change. The same
                // pattern is used by most setters in this class.
                if (SetProperty(ref sampleGeometry, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>Is this a standard or high resistance measurement?</summary>
        [DataMember]
        public HallMeasurementMode MeasurementMode
        {
            get => measurementMode;
            set
            {
                if (SetProperty(ref measurementMode, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>Has the sample's thickness been specified?</summary>
        [DataMember]
        public bool SpecifySampleThickness
        {
            get => specifySampleThickness;
            set
            {
                if (SetProperty(ref specifySampleThickness, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>The sample's thickness.</summary>
        [DataMember]
        public double? SampleThickness
        {
            get => sampleThickness;
            set
            {
                if (SetProperty(ref sampleThickness, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>Should SI units be used?</summary>
        [DataMember]
        public bool UseSiUnits { get => useSiUnits; set => SetProperty(ref useSiUnits, value); }
        /// <summary>Sample's hall bar separation.</summary>
        [DataMember]
        public double HallBarSeparation { get; set; }
        /// <summary>Sample's hall bar width.</summary>
        [DataMember]
        public double HallBarWidth { get; set; }
        /// <summary>System's blanking time.</summary>
        [DataMember]
        public double? BlankingTime
        {
            get => blankingTime;
            set
            {
                if (SetProperty(ref blankingTime, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>The current source's compliance limit used during resistance measurements.</summary>
        [DataMember]
        public double ComplianceLimit
        {
            get => complianceLimit;
            set
            {
                if (SetProperty(ref complianceLimit, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>The system's current limit.</summary>
        [DataMember]
        public double CurrentLimit
        {
            get => currentLimit;
            set
            {
                if (SetProperty(ref currentLimit, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>Should the entire optimization procedure be completed?</summary>
        [DataMember]
        public bool FullOptimization
        {
            get => fullOptimization;
            set
            {
                // Setting this to true also turns the contact check on. In the other direction,
                // turning the contact check off turns this off. Neither setter changes the other
                // in a way that triggers a second change back, so the pair cannot loop.
                if (SetProperty(ref fullOptimization, value))
                {
                    if (value)
                    {
                        EnableContactCheck = true;
                    }
                    // The service is null until MeasurementResultsMetadataService is assigned.
                    // Before that, for example while SetDefaultValues runs in the constructor, the
                    // rebuild is skipped.
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                    ValidateModel();
                }
            }
        }

        /// <summary>Current to use for optimization.</summary>
        [DataMember]
        public double? OptimizationCurrent
        {
            get => optimizationCurrent;
            set
            {
                if (SetProperty(ref optimizationCurrent, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>Voltage to use for optimization.</summary>
        [DataMember]
        public double? OptimizationVoltage
        {
            get => optimizationVoltage;
            set
            {
                if (SetProperty(ref optimizationVoltage, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>Number of points to use for optimization.</summary>
        [DataMember] public int OptimizationNumberOfPoints { get; set; }

        /// <summary>Optimization minimum value for r-squared.</summary>
        [DataMember] public double OptimizationMinimumRSquared { get; set; }

        /// <summary>Should the contact check be enabled when building the script.</summary>
        [DataMember]
        public bool EnableContactCheck
        {
            get => enableContactCheck;
            set
            {
                if (SetProperty(ref enableContactCheck, value))
                {
                    // Keeps the rule that FullOptimization implies EnableContactCheck. Setting
                    // FullOptimization to false here does not touch this property again, so the
                    // recursion stops after one step.
                    if (!value)
                    {
                        //Can't run a full optimization without a contact check
                        FullOptimization = false;
                    }
                    // Changing this setting can change the results groups: BuildInitSubroutine
                    // uses it to decide whether the first metadata group goes to the contact-check
                    // list.
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                    ValidateModel();
                }
            }
        }
        #region Calculated Optimization Values

        /// <summary>Starting current to use for optimization.</summary>
        [DataMember]
        public double? ContactCheckStartExcitation
        {
            get => contactCheckStartExcitation;
            set
            {
                // After a change, OptimizationCurrent is recalculated from the start and end
                // excitations. Any value set directly on OptimizationCurrent is replaced.
                if (SetProperty(ref contactCheckStartExcitation, value))
                {
                    UpdateOptimizationCurrent();
                    ValidateModel();
                }
            }
        }

        /// <summary>Ending current to use optimization.</summary>
        [DataMember]
        public double? ContactCheckEndExcitation
        {
            get => contactCheckEndExcitation;
            set
            {
                if (SetProperty(ref contactCheckEndExcitation, value))
                {
                    UpdateOptimizationCurrent();
                    ValidateModel();
                }
            }
        }

        /// <summary>Starting voltage to use for optimization.</summary>
        [DataMember]
        public double? ContactCheckStartExcitationVoltage
        {
            get => contactCheckStartExcitationVoltage;
            set
            {
                // Same as for the current excitations: after a change, OptimizationVoltage is
                // recalculated as the larger magnitude of the two voltage endpoints.
                if (SetProperty(ref contactCheckStartExcitationVoltage, value))
                {
                    UpdateOptimizationVoltage();
                    ValidateModel();
                }
            }
        }
        /// <summary>Ending voltage to use for optimization.</summary>
        [DataMember]
        public double? ContactCheckEndExcitationVoltage
        {
            get => contactCheckEndExcitationVoltage;
            set
            {
                if (SetProperty(ref contactCheckEndExcitationVoltage, value))
                {
                    UpdateOptimizationVoltage();
                    ValidateModel();
                }
            }
        }

        /// <summary>Number of points to use for optimization.</summary>
        [DataMember]
        public int ContactCheckNumberOfPoints
        {
            get => contactCheckNumberOfPoints;
            set
            {
                if (SetProperty(ref contactCheckNumberOfPoints, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>Contact check minimum value for r-squared.</summary>
        [DataMember] public double ContactCheckMinimumRSquared { get; set; }
        /// <summary>The system's voltage range used for contact check.</summary>
        [DataMember]
        public double ContactCheckVoltageRange
        {
            get => contactCheckVoltageRange;
            set
            {
                // NaN means autorange, so a change to the range may also change
                // ContactCheckVoltageAutoRange. Listeners of that derived flag are notified as
                // well.
                if (SetProperty(ref contactCheckVoltageRange, value))
                {
                    RaisePropertyChanged(nameof(ContactCheckVoltageAutoRange));
                }
            }
        }
        /// <summary>The system's voltage measurement range used for voltage excitation contact check.</summary>
        [DataMember]
        public double ContactCheckVoltageExcitationMeasurementRange
        {
            get => contactCheckVoltageExcitationMeasurementRange;
            set
            {
                if (SetProperty(ref contactCheckVoltageExcitationMeasurementRange, value))
                {
                    RaisePropertyChanged(nameof(ContactCheckVoltageExcitationMeasurementAutoRange));
                }
            }
        }
        /// <summary>The system's current range used for contact check.</summary>
        [DataMember]
        public double ContactCheckCurrentRange
        {
            get => contactCheckCurrentRange;
            set
            {
                if (SetProperty(ref contactCheckCurrentRange, value))
                {
                    RaisePropertyChanged(nameof(ContactCheckCurrentAutoRange));
                }
            }
        }
        /// <summary>Is the voltage measurement range set to NaN indicating Autorange?</summary>
        public bool ContactCheckVoltageExcitationMeasurementAutoRange => double.IsNaN(ContactCheckVoltageExcitationMeasurementRange);
        /// <summary>Is the current range set to NaN indicating Autorange?</summary>
        public bool ContactCheckCurrentAutoRange => double.IsNaN(ContactCheckCurrentRange);
        /// <summary>Is the voltage range set to NaN indicating Autorange?</summary>
        public bool ContactCheckVoltageAutoRange => double.IsNaN(ContactCheckVoltageRange);
        #endregion
        /// <summary>Should the resistivity measurement be enabled when building the script.</summary>
        [DataMember]
        public bool EnableResistivity
        {
            get => enableResistivity;
            set
            {
                // A change here changes whether BuildInitSubroutine declares the resistivity
                // results list and which metadata group feeds it, so the metadata is rebuilt.
                if (SetProperty(ref enableResistivity, value))
                {
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                    ValidateModel();
                }
            }
        }
        /// <summary>Excitation current to use during resistivity measurement.</summary>
        [DataMember]
        public double? ResistivityExcitation
        {
            get => resistivityExcitation;
            set
            {
                if (SetProperty(ref resistivityExcitation, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>Excitation voltage to use during resistivity measurement.</summary>
        [DataMember]
        public double? ResistivityExcitationVoltage
        {
            get => resistivityExcitationVoltage;
            set
            {
                if (SetProperty(ref resistivityExcitationVoltage, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>The system's voltage range used for resistivity measurements.</summary>
        [DataMember]
        public double ResistivityVoltageRange
        {
            get => resistivityVoltageRange;
            set
            {
                if (SetProperty(ref resistivityVoltageRange, value))
                {
                    RaisePropertyChanged(nameof(ResistivityVoltageAutoRange));
                }
            }
        }
        /// <summary>The system's current range used for resistivity measurements.</summary>
        [DataMember]
        public double ResistivityCurrentRange
        {
            get => resistivityCurrentRange;
            set
            {
                if (SetProperty(ref resistivityCurrentRange, value))
                {
                    RaisePropertyChanged(nameof(ResistivityCurrentAutoRange));
                }
            }
        }
        /// <summary>Is the voltage range set to NaN indicating Autorange?</summary>
        public bool ResistivityVoltageAutoRange => double.IsNaN(ResistivityVoltageRange);
        /// <summary>Is the current range set to NaN indicating Autorange?</summary>
        public bool ResistivityCurrentAutoRange => double.IsNaN(ResistivityCurrentRange);
        /// <summary>Maximum number of pairs to use during resistivity measurement.</summary>
        [DataMember]
        public int ResistivityMaxNumberOfSamples
        {
            get => resistivityMaxNumberOfSamples;
            set => SetProperty(ref resistivityMaxNumberOfSamples, value);
        }

        /// <summary>Should the custom SNR value be used during resistivity measurement.</summary>
        [DataMember]
        public bool UseCustomResistivitySnrValue
        {
            get => useCustomResistivitySnrValue;
            set => SetProperty(ref useCustomResistivitySnrValue, value);
        }

        /// <summary>SNR value to use during resistivity measurement.</summary>
        [DataMember] public int ResistivitySnrValue { get; set; }

        /// <summary>Should the hall measurement be enabled when building the script.</summary>
        [DataMember]
        public bool EnableHall
        {
            get => enableHall;
            set
            {
                if (SetProperty(ref enableHall, value))
                {
                    MetadataService?.RebuildMetadata(ScriptGroupId);
                    ValidateModel();
                }
            }
        }
        /// <summary>Excitation level to use during hall measurement.</summary>
        [DataMember]
        public double? HallExcitationValue
        {
            get => hallExcitationValue;
            set
            {
                if (SetProperty(ref hallExcitationValue, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>Excitation voltage to use during hall measurement.</summary>
        [DataMember]
        public double? HallExcitationValueVoltage
        {
            get => hallExcitationValueVoltage;
            set
            {
                if (SetProperty(ref hallExcitationValueVoltage, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>Additional wait time once the field has been reached during hall measurement.</summary>
        [DataMember]
        public double? AdditionalHallFieldWaitTime
        {
            get => additionalHallFieldWaitTime;
            set
            {
                if (SetProperty(ref additionalHallFieldWaitTime, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>The system's voltage range used for hall measurements.</summary>
        [DataMember]
        public double HallVoltageRange
        {
            get => hallVoltageRange;
            set
            {
                if (SetProperty(ref hallVoltageRange, value))
                {
                    RaisePropertyChanged(nameof(HallVoltageAutoRange));
                }
            }
        }
        /// <summary>The system's current range used for hall measurements.</summary>
        [DataMember]
        public double HallCurrentRange
        {
            get => hallCurrentRange;
            set
            {
                if (SetProperty(ref hallCurrentRange, value))
                {
                    RaisePropertyChanged(nameof(HallCurrentAutoRange));
                }
            }
        }
        /// <summary>Maximum number of samples to use during hall measurement.</summary>
        [DataMember]
        public int HallMaxNumberOfSamples
        {
            get => hallMaxNumberOfSamples;
            set => SetProperty(ref hallMaxNumberOfSamples, value);
        }
        /// <summary>Should the custom SNR value be used during hall measurement.</summary>
        [DataMember]
        public bool UseCustomHallSnrValue
        {
            get => useCustomHallSnrValue;
            set => SetProperty(ref useCustomHallSnrValue, value);
        }
        /// <summary>SNR value to use during hall measurement.</summary>
        [DataMember] public double HallSnrValue { get; set; }

        /// <summary>The type of hall measurement to perform.</summary>
        [DataMember]
        public HallSampleMode SelectedHallSampleMode
        {
            get => selectedHallSampleMode;
            set
            {
                // Returns at once when the mode is unchanged. This leaves UseFieldReversal alone
                // and skips the rebuild.
                if (!SetProperty(ref selectedHallSampleMode, value))
                {
                    return;
                }

                // Only DcHall turns field reversal on. Every other known mode turns it off.
                // UseFieldReversal can still be set on its own later; CopyHelper, for example,
                // sets it after the mode.
                switch (value)
                {
                    case HallSampleMode.DcHall:
                        UseFieldReversal = true;
                        break;
                    case HallSampleMode.FastHall:
                    case HallSampleMode.DcHallNoReversal:
                    case HallSampleMode.DcHallOptimized:
                    case HallSampleMode.AcHall:
                        UseFieldReversal = false;
                        break;
                    default:
                        // A value outside the listed modes, such as an undefined cast integer,
                        // throws after the field has already been stored.
                        throw new ArgumentOutOfRangeException(nameof(value), value, null);
                }

                // The rebuild and the model check run after UseFieldReversal is set, so both see
                // the new mode and the reversal setting that goes with it.
                MetadataService?.RebuildMetadata(ScriptGroupId);
                ValidateModel();
            }
        }

        /// <summary>Should field control be enabled when building the script.</summary>
        [DataMember]
        public bool EnableFieldControl
        {
            get => enableFieldControl;
            set => SetProperty(ref enableFieldControl, value);
        }

        /// <summary>The desired field value to run a hall measurement at.</summary>
        [DataMember]
        public Field HallField
        {
            get => hallField;
            set
            {
                if (SetProperty(ref hallField, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>The desired field value to run a hall measurement at, converted if necessary to the user's preferred units.</summary>
        public Field HallFieldInPreferredUnits => HallField.ConvertTo(UserPreferences.PreferredFieldUnits);
        /// <summary>Is the voltage range set to NaN indicating Autorange?</summary>
        public bool HallVoltageAutoRange => double.IsNaN(HallVoltageRange);
        /// <summary>Is the current range set to NaN indicating Autorange?</summary>
        public bool HallCurrentAutoRange => double.IsNaN(HallCurrentRange);
        /// <summary>Should the field be scanned up and down during measurement?</summary>
        [DataMember]
        public bool UseFieldReversal
        {
            get => useFieldReversal;
            set => SetProperty(ref useFieldReversal, value);
        }
        #endregion

        /// <summary>
        /// Only a subclass can set this. Nothing in this class changes it.
        /// </summary>
        public bool IsEmpMeasurement { get; protected set; }

        /// <summary>Provides the ability to save the raw data from the measurement into CSV format.</summary>
        [DataMember]
        public DataWriter DataWriter
        {
            get => externalDataWriter;
            private set
            {
                // Clearing first makes the DataWriter the only child model. If ChildModels holds
                // anything else, it is dropped when the writer is replaced.
                ChildModels.Clear();
                externalDataWriter = value;
                ChildModels.Add(value);
            }
        }
        /// <summary>Hall factor value to use during emp measurement.</summary>
        [DataMember]
        public double EmpHallFactor
        {
            get => empHallFactor;
            set
            {
                if (SetProperty(ref empHallFactor, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>Field excitation frequency to use during emp measurement.</summary>
        [DataMember]
        public AcFieldExcitationFrequency AcFieldExcitationFrequency
        {
            get => acFieldExcitationFrequency;
            set => SetProperty(ref acFieldExcitationFrequency, value);
        }
        /// <summary>Hall LIA frequency to use during emp measurement.</summary>
        [DataMember]
        public HallLiaResponse HallLiaResponse
        {
            get => hallLiaResponse;
            set => SetProperty(ref hallLiaResponse, value);
        }
        /// <summary>Resistivity max number of pairs to use during resistivity measurement.</summary>
        [DataMember]
        public int EmpResistivityNumberOfSamples
        {
            get => empResistivityNumberOfSamples;
            set
            {
                if (SetProperty(ref empResistivityNumberOfSamples, value))
                {
                    ValidateModel();
                }
            }
        }
        /// <summary>Hall max number of pairs to use during resistivity measurement.</summary>
        [DataMember]
        public int EmpHallNumberOfSamples
        {
            get => empHallNumberOfSamples;
            set
            {
                if (SetProperty(ref empHallNumberOfSamples, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>Whether or not the Progress dialog is present.</summary>
        public bool IncludeProgressDialog { get; set; }

        /// <summary>
        /// Service that provides information to build the metadata dialog for results. Should be set by the user.
        /// </summary>
        public IMeasurementResultsMetadataService MetadataService { get; private set; }

        public override IMeasurementResultsMetadataService MeasurementResultsMetadataService
        {
            set
            {
                // The service is kept here as well, so the setters can call RebuildMetadata
                // through MetadataService with the null-conditional operator. It is then passed on
                // to the base class.
                MetadataService = value;
                base.MeasurementResultsMetadataService = value;
            }
        }

        // ReSharper disable once MemberCanBeProtected.Global
        public virtual bool IsDefault =>
            SampleGeometry == DefaultSampleGeometry &&
            MeasurementMode == DefaultMeasurementMode &&
            SpecifySampleThickness == DefaultSpecifySampleThickness &&
            UseSiUnits == DefaultUseSiUnits &&
            MathHelper.AreEqual(ResistivityNplc, DefaultNplc) &&
            MathHelper.AreEqual(HallNplc, DefaultNplc) &&
            MathHelper.AreEqual(HallBarSeparation, DefaultHallBarSeparation) &&
            MathHelper.AreEqual(HallBarWidth, DefaultHallBarWidth) &&
            MathHelper.AreEqual(BlankingTime, DefaultBlankingTime) &&
            // hall resistivity general

            MathHelper.AreEqual(ComplianceLimit, DefaultComplianceLimit) &&
            MathHelper.AreEqual(CurrentLimit, DefaultCurrentLimit) &&
            MathHelper.AreEqual(DefaultEmpHallFactor, EmpHallFactor) &&

            // hall resistivity optimization
            FullOptimization == DefaultFullOptimization &&
            MathHelper.AreEqual(OptimizationCurrent, DefaultOptimizationCurrent) &&
            MathHelper.AreEqual(OptimizationVoltage, DefaultOptimizationVoltage) &&
            OptimizationNumberOfPoints == DefaultOptimizationNumberOfPoints &&
            MathHelper.AreEqual(OptimizationMinimumRSquared, DefaultOptimizationMinimumRSquared) &&

            // hall resistivity contact check
            EnableContactCheck == DefaultEnableContactCheck &&
            MathHelper.AreEqual(ContactCheckStartExcitation, DefaultContactCheckStartExcitation) && 
            MathHelper.AreEqual(ContactCheckEndExcitation, DefaultContactCheckEndExcitation) &&
            MathHelper.AreEqual(ContactCheckStartExcitationVoltage, DefaultContactCheckStartExcitationVoltage) && 
            MathHelper.AreEqual(ContactCheckEndExcitationVoltage, DefaultContactCheckEndExcitationVoltage) &&
            ContactCheckNumberOfPoints == DefaultContactCheckNumberOfPoints &&
            MathHelper.AreEqual(ContactCheckMinimumRSquared, DefaultContactCheckMinimumRSquared) &&
            double.IsNaN(ContactCheckCurrentRange) && 
            double.IsNaN(ContactCheckVoltageRange) &&
            double.IsNaN(ContactCheckVoltageExcitationMeasurementRange) &&

            // hall resistivity measurement
            EnableResistivity == DefaultEnableResistivity &&
            MathHelper.AreEqual(ResistivityExcitation, DefaultResistivityExcitation) &&
            UseCustomResistivitySnrValue == DefaultUseCustomResistivitySnrValue &&
            MathHelper.AreEqual(ResistivityExcitationVoltage, DefaultResistivityExcitationVoltage) &&
            double.IsNaN(ResistivityCurrentRange) && 
            double.IsNaN(ResistivityVoltageRange) &&
            ResistivitySnrValue == DefaultResistivitySnrValue &&
            ResistivityMaxNumberOfSamples == DefaultResistivityMaxNumberOfSamples &&
            EmpResistivityNumberOfSamples == DefaultEmpResistivityNumberOfSamples &&

            // hall measurement
            EnableHall == DefaultEnableHall &&
            SelectedHallSampleMode == DefaultSelectedHallSampleMode &&
            MathHelper.AreEqual(HallExcitationValue, DefaultHallExcitationValue) &&
            MathHelper.AreEqual(HallExcitationValueVoltage, DefaultHallExcitationValueVoltage) &&
            double.IsNaN(HallCurrentRange) && double.IsNaN(HallVoltageRange) &&
            UseCustomHallSnrValue == DefaultUseCustomHallSnrValue &&
            MathHelper.AreEqual(HallSnrValue, DefaultHallSnrValue) &&
            HallMaxNumberOfSamples == DefaultHallMaxNumberOfSamples &&
            EmpHallNumberOfSamples == DefaultEmpHallNumberOfSamples &&

            // hall field control
            EnableFieldControl == DefaultEnableFieldControl &&
            Field.Tesla(DefaultHallFieldInTesla).Equals(HallField) &&
            AcFieldExcitationFrequency == DefaultEmpExcitationFieldFrequency &&
            HallLiaResponse == DefaultEmpLiaResponse &&

            // data save
            DataWriter.SaveExternalData == true &&
            DataWriter.BaseFileName == string.Empty &&
            DataWriter.SaveStrategy == DataWriter.SaveStrategies.OverWrite_ExistingData &&
            DataWriter.IsDefaultDataFolderRoot &&
            DataWriter.SelectedSaveOption == 0;

        /// <summary>
        /// Boundary indexes into the script builder's MeasurementResultsMetadata. Group i covers
        /// entries from MetadataOffsets[i] up to, but not including, MetadataOffsets[i + 1]. The
        /// list is recreated empty by the constructor and by OnDeserialized.
        /// </summary>
        public List<int> MetadataOffsets { get; private set; }

        /// <summary>
        /// Holds the generated data-save lines separately from the subroutine text.
        /// BuildSummaryReportDataSave appends to it.
        /// </summary>
        public StringBuilder DataSaveScript { get; private set; }

        /// <summary>The name of a function that will run one optimization out of many.</summary>
        public string OptimizationFunctionName => "RunOptimization_" + ScriptFriendlyAddress;
        /// <summary>The name of a function that will build a report of the contact checks.</summary>
        public string ContactCheckSummaryReportName => "BuildContactCheckSummaryReportContent_" + ScriptFriendlyAddress;
        /// <summary>The name of a function that will run one contact check out of many.</summary>
        public string ContactCheckFunctionName => "RunContactCheck_" + ScriptFriendlyAddress;
        /// <summary>The name of a function that will run one resistivity pair out of many.</summary>
        public string ResistivityFunctionName => "RunResistivity_" + ScriptFriendlyAddress;
        /// <summary>The name of a function that will build a report of the resistivity pairs.</summary>
        public string ResistivitySummaryReportName => "BuildResistivitySummaryReportContent_" + ScriptFriendlyAddress;
        /// <summary>The name of a function that does a DC Hall measurement.</summary>
        public string DcHallFunctionName => "RunDcHall_" + ScriptFriendlyAddress;
        /// <summary>The name of a function that will build a report of the DC Hall measurement.</summary>
        public string DcHallSummaryReportName => "BuildDcHallSummaryReportContent_" + ScriptFriendlyAddress;
        /// <summary>The name of a function that does a Fast Hall measurement.</summary>
        public string FastHallFunctionName => "RunFastHall_" + ScriptFriendlyAddress;
        /// <summary>The name of a function that will build a report of the Fast Hall measurement.</summary>
        public string FastHallSummaryReportName => "BuildFastHallSummaryReportContent_" + ScriptFriendlyAddress;
        /// <summary>The name of a function that does an AC Hall measurement.</summary>
        public string AcHallFunctionName => "RunAcHall_" + ScriptFriendlyAddress;
        /// <summary>The name of a function that will build a report of the AC Hall measurement.</summary>
        public string AcHallSummaryReportName => "BuildAcHallSummaryReportContent_" + ScriptFriendlyAddress;

        /// <summary> The name of a function that will check the gate bias device and abort or prompt the user if the gate bias device compliance has been exceeded </summary>
        public string CheckGateBiasDeviceComplianceSubroutineName => "CheckGateBiasDeviceCompliance_" + ScriptFriendlyAddress;

        public virtual DeviceInfo HallInstrument
        {
            // Matches the driver type exactly against HallInstrumentType, so a subclass of the
            // driver is not found here. FieldControllerInstrument behaves differently because it
            // checks assignability.
            get => DeviceMetadata.FirstOrDefault(md => md.DriverInfo.Type == HallInstrumentType);
            set
            {
                // A new instrument replaces the old entry instead of sitting next to it. Assigning
                // null removes the current entry and adds nothing.
                var current = HallInstrument;
                if (current != null)
                {
                    // Returns early when the same instrument is assigned again and the current
                    // entry already has a device. Unlike the field-controller setter, this check
                    // does not look at value.Device.
                    if (current.Equals(value) && current.Device != null)
                    {
                        return;
                    }

                    _ = DeviceMetadata.Remove(current);
                }

                //This can happen if the node is instantiated but needs exact devices to be selected before being added to the metadata
                if (value == null)
                {
                    return;
                }

                DeviceMetadata.Add(value);
                ValidateModel();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// This name is written as the object name in generated field commands such as the
        /// GoToField line. When no controller is in the metadata, it falls back to the name
        /// FieldController.
        /// </summary>
        public virtual string FieldControllerInstrumentName => FieldControllerInstrument?.Name ?? "FieldController";

        /// <summary>
        /// Does the hall measurement measure hall voltage during field ramps?
        /// </summary>
        public virtual bool UseHallField => true;

        #region Methods

        /// <summary>
        /// Emits the init Sub for this node and returns the text that calls it. Inside the Sub the
        /// steps run in this order: set the running step, pre-measurement reset, optional
        /// high-resistance check, data writer setup, results declarations, and finally a ramp to
        /// zero field.
        /// </summary>
        public string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo contactCheckMeasurementResultsCollection, VariableInfo resistivityMeasurementResultsCollection)
        {
            // When external data saving is turned on, emits script lines that create the writer
            // and copy this node's folder, base file name and save strategy onto it. When saving
            // is off, nothing is emitted and the script variable is never assigned.
            void AddDataWriterInitialize()
            {
                if (!DataWriter.SaveExternalData)
                {
                    return;
                }

                // The generated script refers to the writer type by this name, for both the Create
                // call and the SaveStrategies enum.
                const string className = nameof(DataWriter);

                var code = $"{dataWriter.Name} = {className}.{nameof(DataWriter.Create)}()";
                _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));

                code = $"{dataWriter.Name}.{nameof(DataWriter.DataFolderRoot)} = \"{DataWriter.DataFolderRoot}\"";
                _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));

                code = $"{dataWriter.Name}.{nameof(DataWriter.BaseFileName)} = \"{DataWriter.BaseFileName}\"";
                _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));

                // The strategy is written as its enum member name, for example
                // DataWriter.SaveStrategies.OverWrite_ExistingData, so the script reads the same
                // member that is stored here.
                code = $"{dataWriter.Name}.{nameof(DataWriter.SaveStrategy)} = {className}.{nameof(DataWriter.SaveStrategies)}.{DataWriter.SaveStrategy}";
                _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));

                _ = scriptBuilder.Subroutines.AppendLine();
            }

            // Declares the results lists that are enabled. For each metadata entry, it then
            // declares a global results variable and, for the first groups, adds that variable to
            // the list of its stage.
            void AddMeasurementResultsGenerationCode()
            {
                // -1 matches no group index, so when resistivity is disabled no entry is ever sent
                // to the resistivity list.
                var resistivityIndex = -1;
                var currentIndex = 0;
                if (EnableContactCheck)
                {
                    _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                        $"{contactCheckMeasurementResultsCollection.Name} = new List(Of {nameof(MeasurementResults)})",
                        scriptBuilder.CurrentIndent));
                    currentIndex++;
                }

                if (EnableResistivity)
                {
                    _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                        $"{resistivityMeasurementResultsCollection.Name} = new List(Of {nameof(MeasurementResults)})",
                        scriptBuilder.CurrentIndent));
                    // The resistivity group comes right after the contact-check group. It is group
                    // 1 when the contact check is on and group 0 when it is off.
                    resistivityIndex = currentIndex;
                }

                // A blank separator line is emitted only if at least one list declaration was
                // written.
                if (EnableContactCheck || EnableResistivity)
                {
                    _ = scriptBuilder.Subroutines.AppendLine();
                }

                // The metadata is copied to a list so entries can be reached by index through the
                // offsets.
                var metadata = scriptBuilder.MeasurementResultsMetadata.ToList();
                // With n offsets there are n - 1 groups. An empty list or a single offset emits no
                // per-result code. For example, with offsets [0, 4, 8, 9] and both stages on,
                // entries 0-3 go to the contact-check list, entries 4-7 go to the resistivity
                // list, and entry 8 is only declared.
                for (var i = 0; i < MetadataOffsets.Count - 1; i++)
                {
                    for (var r = MetadataOffsets[i]; r < MetadataOffsets[i + 1]; r++)
                    {
                        var current = metadata[r];

                        // create a variable for the measurement results
                        var measurementResultsVar = new VariableInfo(current.VariableName, nameof(MeasurementResults));

                        // define the global variable
                        scriptBuilder.GlobalVariables.Add(measurementResultsVar);

                        // declare the measurement result pieces
                        DeclareMeasurementResult(scriptBuilder, current);

                        // Group 0 goes to the contact-check list only when the contact check is
                        // on. Otherwise it falls through to the resistivity test, where
                        // resistivityIndex is 0.
                        if (EnableContactCheck && i == 0)
                        {
                            var code = $"{contactCheckMeasurementResultsCollection.Name}.{nameof(List<MeasurementResults>.Add)}({current.VariableName})";
                            _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));
                        }
                        else if (EnableResistivity && i == resistivityIndex)
                        {
                            var code = $"{resistivityMeasurementResultsCollection.Name}.{nameof(List<MeasurementResults>.Add)}({current.VariableName})";
                            _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));
                        }

                        _ = scriptBuilder.Subroutines.AppendLine();
                    }
                }
            }

            // The same text is used in the Sub header and returned to the caller. Because it
            // includes ScriptFriendlyAddress, two Hall nodes in one script get different Sub
            // names.
            var callCode = "InitHallMeasurement_" + ScriptFriendlyAddress + "()";

            _ = scriptBuilder.Subroutines.AppendLine();
            _ = scriptBuilder.Subroutines.Append($"Sub {callCode}");
            // Every Indent must be matched by an UnIndent before End Sub. Otherwise the following
            // generated code keeps the wrong indent level.
            scriptBuilder.Indent();

            _ = scriptBuilder.Subroutines.AppendLine();

            // The generated Sub first reports this node's address as the running step, before any
            // measurement setup runs.
            _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(
                $"Script.{nameof(MeasurementScript.SetRunningStep)}(\"{CurrentAddress}\")",
                scriptBuilder.CurrentIndent));

            // A subclass hook that emits code to run at the start of every run. Here it does
            // nothing.
            GeneratePreMeasurementReset(scriptBuilder);

            // The high-resistance hook is emitted only in HighResistance mode. Its default
            // implementation here emits nothing.
            if (MeasurementMode == HallMeasurementMode.HighResistance)
            {
                GenerateHighResistanceModeCheck(scriptBuilder);
            }

            AddDataWriterInitialize();

            #region Metadata generation code
            AddMeasurementResultsGenerationCode();
            #endregion

            // With field control on, init ends by ramping the magnet to zero, in the user's
            // preferred units, with no extra wait.
            if (EnableFieldControl)
            {
                GoToField(scriptBuilder, new Field(0.0, UserPreferences.PreferredFieldUnits), "Ramp to 0 field complete");
            }

            scriptBuilder.UnIndent();
            _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));

            return callCode;
        }

        /// <summary>
        /// Adds one line to DataSaveScript, not to the subroutines, that saves the summary report
        /// content as an HTML file named Summary. Nothing is added when external saving is off.
        /// </summary>
        public virtual void BuildSummaryReportDataSave(IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo summaryReport)
        {
            if (!DataWriter.SaveExternalData)
            {
                return;
            }

            // The save call uses the script-side writer variable, so the init Sub must have
            // created it first. It does so only when SaveExternalData is on, which is the same
            // condition checked above.
            var code = $"{dataWriter.Name}.{nameof(DataWriter.Save)}(\"Summary\", {summaryReport.Name}.Content, \".html\")";
            _ = DataSaveScript.Append(ScriptHelpers.Indent(code, scriptBuilder.CurrentIndent));
            _ = DataSaveScript.AppendLine();
        }

        /// <summary>
        /// Emits script that appends one report line: a red span when the condition is true and a
        /// black span otherwise, then the padded label and the value. valueString is used both as
        /// the If condition and as the printed value, so it must be a script expression that works
        /// in both places.
        /// </summary>
        public void AddResultStatus(IScriptBuilder scriptBuilder, VariableInfo reportContents, string valueString,
            string label)
        {
            _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {valueString} Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // In Visual Basic strings a doubled quote is one literal quote, so the script appends
            // <span style="color:red;">.
            _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportContents.Name} &= $\"<span style=\"\"color:red;\"\">\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();

            _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Else", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportContents.Name} &= $\"<span style=\"\"color:black;\"\">\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();

            _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"End If", scriptBuilder.CurrentIndent));

            _ = scriptBuilder.Subroutines.AppendLine();

            // The doubled braces become single braces in the generated interpolated string. The
            // script therefore pads the label to 30 characters when it runs, and then prints the
            // value of the expression.
            _ = scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportContents.Name} &= $\"     {{\"{label}\".PadRight(30)}} {{{valueString}}}</span><br/>\"", scriptBuilder.CurrentIndent));
        }

        #region Template Methods

        /// <summary>
        /// Add the table tab to the script.
        /// </summary>
        /// <param name="sb">The script to add to.</param>
        /// <param name="indent">The current indent.</param>
        /// <param name="measurementResults">The name of the measurement results variable.</param>
        /// <param name="tableVarName">The name of the table variable.</param>
        /// <param name="tabVarName">The name of the table tab variable.</param>
        /// <param name="tabCaption">The title of the table.</param>
        public void AddTable(StringBuilder sb, int indent, VariableInfo measurementResults, string tableVarName, string tabVarName, string tabCaption)
        {
            // create the table
            var tableVariable = new VariableInfo(tableVarName, nameof(Table));
            // Declares the table variable before assigning it, then fills it from the results
            // through CreateTable.
            _ = sb.Append(ScriptHelpers.Indent(tableVariable.BuildCode(), indent));
            _ = sb.Append(ScriptHelpers.Indent($"{tableVariable.Name} = Script.{nameof(MeasurementScript.CreateTable)}({measurementResults.Name})", indent));

            // create the table tab
            var dataTable = new VariableInfo(tabVarName, nameof(ResultsTab));

            // The tab is declared and created in one line using the given caption. The table is
            // then added to it, and the tab is shown.
            _ = sb.Append(ScriptHelpers.Indent($"Dim {dataTable.Name} As {dataTable.Type} = Script.{nameof(MeasurementScript.CreateResultsTab)}(\"{tabCaption}\", 1, 1)", indent));
            _ = sb.Append(ScriptHelpers.Indent($"{dataTable.Name}.{nameof(ResultsTab.Add)}({tableVariable.Name})", indent));
            _ = sb.Append(ScriptHelpers.Indent($"{dataTable.Name}.Show()", indent));
        }

        /// <summary>
        /// Emits progress updates and a field-controller command to reach the given field. A wait
        /// is emitted only when additionalWaitSeconds is not NaN, which is the default, and a final
        /// status only when finalStatus is not empty.
        /// </summary>
        public void GoToField(IScriptBuilder sb, Field field, string finalStatus = "", double additionalWaitSeconds = double.NaN)
        {
            UpdateProgress(sb.Subroutines, sb.CurrentIndent, $"Ramping field to {field}");
            // The command is formatted with the invariant culture, so a value such as 0.5 is
            // written with a period on any system locale. For a 0.5 field whose Units prints as
            // Tesla, this emits FieldController.GoToField(Field.Tesla(0.5)).
            _ = sb.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($"{FieldControllerInstrumentName}.GoToField(Field.{field.Units}({field.Value}))"), sb.CurrentIndent));

            if (!double.IsNaN(additionalWaitSeconds))
            {
                UpdateProgress(sb.Subroutines, sb.CurrentIndent, $"Waiting for field settle ({additionalWaitSeconds} s)");
                // Invariant formatting here too, so the wait in seconds can be read by the script
                // whatever the culture.
                _ = sb.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($"Wait({additionalWaitSeconds})"), sb.CurrentIndent));
            }

            if (finalStatus == string.Empty)
            {
                return;
            }

            UpdateProgress(sb.Subroutines, sb.CurrentIndent, finalStatus);
        }
        #endregion
        public abstract void ShowProgress(StringBuilder subroutines, int currentIndent);
        public abstract void UpdateProgress(StringBuilder subroutines, int currentIndent, int progressPercentage, string statusMessage);
        /// <summary>
        /// GoToField uses this overload for each status line it emits.
        /// </summary>
        public abstract void UpdateProgress(StringBuilder subroutines, int currentIndent, string statusMessage);

        #endregion

        #region Helpers
        /// <summary>
        /// Compares settings, not identity. The base comparison and the type check come first, then
        /// every setting that Equals and CopyHelper share, then HallField, which only counts when
        /// UseHallField is true, and last the field-control flag, the data writer and the two NPLC
        /// values.
        /// </summary>
        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            // A node of another type is never equal, even if the base comparison passed.
            if (!(model is HallMeasurementBase hallNode))
            {
                return false;
            }

            // base sample
            if (SampleGeometry != hallNode.SampleGeometry || MeasurementMode != hallNode.MeasurementMode ||
                SpecifySampleThickness != hallNode.SpecifySampleThickness ||
                !MathHelper.AreEqual(SampleThickness, hallNode.SampleThickness) ||
                UseSiUnits != hallNode.UseSiUnits ||
                !MathHelper.AreEqual(HallBarSeparation, hallNode.HallBarSeparation) ||
                !MathHelper.AreEqual(HallBarWidth, hallNode.HallBarWidth) ||
                !MathHelper.AreEqual(BlankingTime, hallNode.BlankingTime) ||
                // hall resistivity general
                !MathHelper.AreEqual(ComplianceLimit, hallNode.ComplianceLimit) ||
                !MathHelper.AreEqual(CurrentLimit, hallNode.CurrentLimit) ||
                !MathHelper.AreEqual(EmpHallFactor, hallNode.EmpHallFactor) ||
                // hall resistivity optimization
                FullOptimization != hallNode.FullOptimization ||
                !MathHelper.AreEqual(OptimizationCurrent, hallNode.OptimizationCurrent) ||
                !MathHelper.AreEqual(OptimizationVoltage, hallNode.OptimizationVoltage) ||
                OptimizationNumberOfPoints != hallNode.OptimizationNumberOfPoints ||
                !MathHelper.AreEqual(OptimizationMinimumRSquared, hallNode.OptimizationMinimumRSquared) ||
                // hall resistivity contact check
                !MathHelper.AreEqual(ContactCheckStartExcitation, hallNode.ContactCheckStartExcitation) ||
                !MathHelper.AreEqual(ContactCheckEndExcitation, hallNode.ContactCheckEndExcitation) ||
                !MathHelper.AreEqual(ContactCheckStartExcitationVoltage, hallNode.ContactCheckStartExcitationVoltage) ||
                !MathHelper.AreEqual(ContactCheckEndExcitationVoltage, hallNode.ContactCheckEndExcitationVoltage) ||
                ContactCheckNumberOfPoints != hallNode.ContactCheckNumberOfPoints ||
                !MathHelper.AreEqual(ContactCheckMinimumRSquared, hallNode.ContactCheckMinimumRSquared) ||
                !MathHelper.AreEqual(ContactCheckCurrentRange, hallNode.ContactCheckCurrentRange) ||
                !MathHelper.AreEqual(ContactCheckVoltageRange, hallNode.ContactCheckVoltageRange) ||
                !MathHelper.AreEqual(ContactCheckVoltageExcitationMeasurementRange, hallNode.ContactCheckVoltageExcitationMeasurementRange) ||

                // hall resistivity measurement
                !MathHelper.AreEqual(ResistivityExcitation, hallNode.ResistivityExcitation) ||
                !MathHelper.AreEqual(ResistivityExcitationVoltage, hallNode.ResistivityExcitationVoltage) ||
                !MathHelper.AreEqual(ResistivityCurrentRange, hallNode.ResistivityCurrentRange) ||
                !MathHelper.AreEqual(ResistivityVoltageRange, hallNode.ResistivityVoltageRange) ||
                ResistivitySnrValue != hallNode.ResistivitySnrValue ||
                UseCustomResistivitySnrValue != hallNode.UseCustomResistivitySnrValue ||
                ResistivityMaxNumberOfSamples != hallNode.ResistivityMaxNumberOfSamples ||
                EmpResistivityNumberOfSamples != hallNode.EmpResistivityNumberOfSamples ||

                // hall measurement
                SelectedHallSampleMode != hallNode.SelectedHallSampleMode ||
                !MathHelper.AreEqual(HallExcitationValue, hallNode.HallExcitationValue) ||
                !MathHelper.AreEqual(HallExcitationValueVoltage, hallNode.HallExcitationValueVoltage) ||
                !MathHelper.AreEqual(HallCurrentRange, hallNode.HallCurrentRange) ||
                !MathHelper.AreEqual(HallVoltageRange, hallNode.HallVoltageRange) ||
                UseCustomHallSnrValue != hallNode.UseCustomHallSnrValue ||
                !MathHelper.AreEqual(HallSnrValue, hallNode.HallSnrValue) ||
                !MathHelper.AreEqual(AdditionalHallFieldWaitTime, hallNode.AdditionalHallFieldWaitTime) ||
                HallMaxNumberOfSamples != hallNode.HallMaxNumberOfSamples ||
                EmpHallNumberOfSamples != hallNode.EmpHallNumberOfSamples ||

                // hall field control
                AcFieldExcitationFrequency != hallNode.AcFieldExcitationFrequency ||
                HallLiaResponse != hallNode.HallLiaResponse ||
                UseFieldReversal != hallNode.UseFieldReversal ||

                EnableContactCheck != hallNode.EnableContactCheck ||
                EnableResistivity != hallNode.EnableResistivity ||
                EnableHall != hallNode.EnableHall)
            {
                return false;
            }

            // Subclasses that override UseHallField to false ignore HallField when comparing.
            if (UseHallField && !Equals(HallField, hallNode.HallField))
            {
                return false;
            }

            if (EnableFieldControl != hallNode.EnableFieldControl ||
                !DataWriter.Equals(hallNode.DataWriter) ||
                !MathHelper.AreEqual(ResistivityNplc, hallNode.ResistivityNplc) ||
                !MathHelper.AreEqual(HallNplc, hallNode.HallNplc))
            {
                return false;
            }

            return true;

            // local
            static bool Equals(Field first, Field second)
            {
                // Two null fields are equal, and a null field never equals a non-null one. In all
                // other cases Field.Equals decides.
                if (first is null)
                {
                    return second is null;
                }
                return first.Equals(second);
            }
        }
        #endregion
        /// <summary>
        /// Copies every setting onto another Hall node. The target must be a HallMeasurementBase,
        /// or an ArgumentException is thrown. Assignments go through the setters, so their side
        /// effects run on the target, and the order below decides which value is kept at the end.
        /// </summary>
        protected override void CopyHelper(Node copy)
        {
            if (!(copy is HallMeasurementBase node))
            {
                throw new ArgumentException("Node must be a " + nameof(HallMeasurementBase));
            }

            // Base state is copied first. The Hall settings that follow can then check the model
            // against an already-filled base.
            base.CopyHelper(copy);
            node.SampleGeometry = SampleGeometry;
            node.MeasurementMode = MeasurementMode;
            node.SpecifySampleThickness = SpecifySampleThickness;
            node.SampleThickness = SampleThickness;
            node.UseSiUnits = UseSiUnits;
            node.HallBarSeparation = HallBarSeparation;
            node.HallBarWidth = HallBarWidth;
            node.BlankingTime = BlankingTime;
            node.ComplianceLimit = ComplianceLimit;
            node.CurrentLimit = CurrentLimit;
            node.EmpHallFactor = EmpHallFactor;
            // Copying FullOptimization = true also forces the target's contact check on through
            // its setter. Later, EnableContactCheck is copied with its own value.
            node.FullOptimization = FullOptimization;
            node.OptimizationCurrent = OptimizationCurrent;
            node.OptimizationVoltage = OptimizationVoltage;
            node.OptimizationNumberOfPoints = OptimizationNumberOfPoints;
            node.OptimizationMinimumRSquared = OptimizationMinimumRSquared;
            // If these excitations change on the target, its setters recalculate
            // OptimizationCurrent and OptimizationVoltage from them, replacing the values copied a
            // few lines above.
            node.ContactCheckStartExcitation = ContactCheckStartExcitation;
            node.ContactCheckEndExcitation = ContactCheckEndExcitation; 
            node.ContactCheckStartExcitationVoltage = ContactCheckStartExcitationVoltage; 
            node.ContactCheckEndExcitationVoltage = ContactCheckEndExcitationVoltage;
            node.ContactCheckNumberOfPoints = ContactCheckNumberOfPoints;
            node.ContactCheckMinimumRSquared = ContactCheckMinimumRSquared;
            node.ContactCheckCurrentRange = ContactCheckCurrentRange;
            node.ContactCheckVoltageRange = ContactCheckVoltageRange;
            node.ContactCheckVoltageExcitationMeasurementRange = ContactCheckVoltageExcitationMeasurementRange;
            node.ResistivityExcitation = ResistivityExcitation;
            node.ResistivityExcitationVoltage = ResistivityExcitationVoltage;
            node.ResistivitySnrValue = ResistivitySnrValue;
            node.ResistivityCurrentRange = ResistivityCurrentRange;
            node.ResistivityVoltageRange = ResistivityVoltageRange;
            node.UseCustomResistivitySnrValue = UseCustomResistivitySnrValue;
            node.ResistivityMaxNumberOfSamples = ResistivityMaxNumberOfSamples;
            node.EmpResistivityNumberOfSamples = EmpResistivityNumberOfSamples;
            // The mode is set before UseFieldReversal is copied, so the mode's automatic reversal
            // choice is then overwritten with the source's actual setting.
            node.SelectedHallSampleMode = SelectedHallSampleMode;
            node.HallExcitationValue = HallExcitationValue;
            node.HallExcitationValueVoltage = HallExcitationValueVoltage;
            node.HallCurrentRange = HallCurrentRange;
            node.HallVoltageRange = HallVoltageRange;
            node.AdditionalHallFieldWaitTime = AdditionalHallFieldWaitTime;
            node.UseCustomHallSnrValue = UseCustomHallSnrValue;
            node.HallSnrValue = HallSnrValue;
            node.HallMaxNumberOfSamples = HallMaxNumberOfSamples;
            node.EmpHallNumberOfSamples = EmpHallNumberOfSamples;
            node.EnableContactCheck = EnableContactCheck;
            node.EnableResistivity = EnableResistivity;
            node.EnableHall = EnableHall;
            node.HallField = HallField;
            node.EnableFieldControl = EnableFieldControl;
            node.UseFieldReversal = UseFieldReversal;
            node.AcFieldExcitationFrequency = AcFieldExcitationFrequency;
            node.HallLiaResponse = HallLiaResponse;

            // Goes through the private setter, so the result of DataWriter.Copy() becomes the
            // target's only child model.
            node.DataWriter = DataWriter.Copy();
            node.ResistivityNplc = ResistivityNplc;
            node.HallNplc = HallNplc;

            // Appends this node's device entries to the target's list. Entries already in the
            // target stay there.
            copy.DeviceMetadata.AddRange(DeviceMetadata);
        }
        #region Methods
        /// <summary>Builds pre-measurement code that should be reset at the start of every measurement. Place fetch data here.</summary>
        /// <param name="scriptBuilder">The instance of the <see cref="IScriptBuilder"/> class.</param>
        protected virtual void GeneratePreMeasurementReset(IScriptBuilder scriptBuilder)
        {
        }
        /// <summary>Builds code to enable high resistance measurement mode, if necessary.</summary>
        /// <param name="scriptBuilder">The instance of the <see cref="IScriptBuilder"/> class.</param>
        protected virtual void GenerateHighResistanceModeCheck(IScriptBuilder scriptBuilder)
        {
        }
        /// <summary>
        /// Called from the constructor, so every setter side effect runs here with no metadata
        /// service attached. OptimizationCurrent and OptimizationVoltage are set first and then
        /// recalculated once both contact-check endpoints are set. With the defaults, this gives
        /// the same values: 0.01 and 5.
        /// </summary>
        protected virtual void SetDefaultValues()
        {
            // Not a serialized setting, so it is set here and is not compared in Equals or copied
            // in CopyHelper.
            IncludeProgressDialog = true;

            ResistivityNplc = DefaultNplc;
            HallNplc = DefaultNplc;
            SampleGeometry = DefaultSampleGeometry;
            MeasurementMode = DefaultMeasurementMode;
            SpecifySampleThickness = DefaultSpecifySampleThickness;
            SampleThickness = DefaultSampleThickness;
            UseSiUnits = DefaultUseSiUnits;
            HallBarSeparation = DefaultHallBarSeparation;
            HallBarWidth = DefaultHallBarWidth;
            BlankingTime = DefaultBlankingTime;
            ComplianceLimit = DefaultComplianceLimit;
            CurrentLimit = DefaultCurrentLimit;
            EmpHallFactor = DefaultEmpHallFactor;
            FullOptimization = DefaultFullOptimization;
            OptimizationCurrent = DefaultOptimizationCurrent;
            OptimizationVoltage = DefaultOptimizationVoltage;
            OptimizationNumberOfPoints = DefaultOptimizationNumberOfPoints;
            OptimizationMinimumRSquared = DefaultOptimizationMinimumRSquared;
            EnableContactCheck = DefaultEnableContactCheck;
            ContactCheckStartExcitation = DefaultContactCheckStartExcitation;
            ContactCheckEndExcitation = DefaultContactCheckEndExcitation;
            ContactCheckStartExcitationVoltage = DefaultContactCheckStartExcitationVoltage;
            ContactCheckEndExcitationVoltage = DefaultContactCheckEndExcitationVoltage;
            ContactCheckNumberOfPoints = DefaultContactCheckNumberOfPoints;
            ContactCheckMinimumRSquared = DefaultContactCheckMinimumRSquared;
            // NaN stored in any range setting means autorange. The AutoRange flags and IsDefault
            // test for NaN directly.
            ContactCheckVoltageRange = double.NaN; // values of NaN indicate autorange is to be used.
            ContactCheckCurrentRange = double.NaN; // values of NaN indicate autorange is to be used.
            ContactCheckVoltageExcitationMeasurementRange = double.NaN; // values of NaN indicate autorange is to be used.
            EnableResistivity = DefaultEnableResistivity;
            ResistivityExcitation = DefaultResistivityExcitation;
            ResistivityExcitationVoltage = DefaultResistivityExcitationVoltage;
            ResistivityVoltageRange = double.NaN; // values of NaN indicate autorange is to be used.
            ResistivityCurrentRange = double.NaN; // values of NaN indicate autorange is to be used.
            ResistivitySnrValue = DefaultResistivitySnrValue;
            UseCustomResistivitySnrValue = DefaultUseCustomResistivitySnrValue;
            ResistivityMaxNumberOfSamples = DefaultResistivityMaxNumberOfSamples;
            EmpResistivityNumberOfSamples = DefaultEmpResistivityNumberOfSamples;
            EnableHall = DefaultEnableHall;
            HallExcitationValue = DefaultHallExcitationValue;
            HallExcitationValueVoltage = DefaultHallExcitationValueVoltage;
            AdditionalHallFieldWaitTime = DefaultAdditionalHallFieldWaitTime;
            HallVoltageRange = double.NaN; // values of NaN indicate autorange is to be used.
            HallCurrentRange = double.NaN; // values of NaN indicate autorange is to be used.
            HallMaxNumberOfSamples = DefaultHallMaxNumberOfSamples;
            EmpHallNumberOfSamples = DefaultEmpHallNumberOfSamples;
            UseCustomHallSnrValue = DefaultUseCustomHallSnrValue;
            HallSnrValue = DefaultHallSnrValue;
            // Set near the end. If this changes the stored mode, it also sets UseFieldReversal,
            // which is not assigned anywhere else in this method.
            SelectedHallSampleMode = DefaultSelectedHallSampleMode;
            HallField = Field.Tesla(DefaultHallFieldInTesla);
            EnableFieldControl = DefaultEnableFieldControl;
            AcFieldExcitationFrequency = DefaultEmpExcitationFieldFrequency;
            HallLiaResponse = DefaultEmpLiaResponse;
        }
        /// <summary>
        /// Sets OptimizationCurrent to the larger magnitude of the two contact-check currents, and
        /// only when both are set. For example, start 0.02 and end -0.05 give 0.05. If either value
        /// is null, OptimizationCurrent keeps its current value.
        /// </summary>
        void UpdateOptimizationCurrent()
        {
            if (ContactCheckStartExcitation != null && ContactCheckEndExcitation != null)
            {
                // When the magnitudes are equal, as with +/-0.01, the end value is used. Both give
                // the same absolute value anyway.
                OptimizationCurrent = Math.Abs(ContactCheckStartExcitation.Value) > Math.Abs(ContactCheckEndExcitation.Value) ? Math.Abs(ContactCheckStartExcitation.Value) : Math.Abs(ContactCheckEndExcitation.Value);
            }
        }
        /// <summary>
        /// Same rule as UpdateOptimizationCurrent, applied to voltages. For example, start 3 and
        /// end -8 give 8, and the defaults +/-5 give 5.
        /// </summary>
        void UpdateOptimizationVoltage()
        {
            if (ContactCheckStartExcitationVoltage != null && ContactCheckEndExcitationVoltage != null)
            {
                OptimizationVoltage = Math.Abs(ContactCheckStartExcitationVoltage.Value) > Math.Abs(ContactCheckEndExcitationVoltage.Value) ? Math.Abs(ContactCheckStartExcitationVoltage.Value) : Math.Abs(ContactCheckEndExcitationVoltage.Value);
            }
        }
        #endregion

        #region Deserialization
        /// <summary>
        /// Runs after a data-contract load, where the constructor does not run. Settings that come
        /// back as zero, whether missing from older data or stored as zero, are reset to their
        /// defaults. A nullable value that is null is not equal to 0, so it stays null.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext c)
        {
            // An NPLC of zero would leave no integration time, so it is treated as unset and
            // becomes 1.
            if(HallNplc == 0)
            {
                HallNplc = DefaultNplc;
            }

            if (ResistivityNplc == 0)
            {
                ResistivityNplc = DefaultNplc;
            }
            // The constructor does not run on load, so the script-building state is made here.
            MetadataOffsets = new List<int>();
            DataSaveScript = new StringBuilder();

            // The results tab collection is not restored from the loaded data in this class, so an
            // empty one is created when none exists.
            if (ResultsTabCollection == null)
            {
                ResultsTabCollection = new ResultsTabCollection();
            }

            if (CurrentLimit == 0)
            {
                CurrentLimit = DefaultCurrentLimit;
            }
            
            // Comparing a nullable to 0 is only true when the value is set and equal to zero. A
            // stored 0 V endpoint is therefore replaced by the default 5, or -5 for the end value.
            // Each replacement also recalculates OptimizationVoltage through the setter.
            if(ContactCheckStartExcitationVoltage == 0)
            {
                ContactCheckStartExcitationVoltage = DefaultContactCheckStartExcitationVoltage;
            }

            if (ContactCheckEndExcitationVoltage == 0)
            {
                ContactCheckEndExcitationVoltage = DefaultContactCheckEndExcitationVoltage;
            }

            if (ResistivityExcitationVoltage == 0)
            {
                ResistivityExcitationVoltage = DefaultResistivityExcitationVoltage;
            }

            if (HallExcitationValueVoltage == 0)
            {
                HallExcitationValueVoltage = DefaultHallExcitationValueVoltage;
            }

            // A Hall factor of zero is treated as unset and becomes 1.
            if (EmpHallFactor == 0)
            {
                EmpHallFactor = DefaultEmpHallFactor;
            }

            // A sample count of zero is treated as unset and becomes 10, for both the resistivity
            // and the Hall counts.
            if (EmpResistivityNumberOfSamples == 0)
            {
                EmpResistivityNumberOfSamples = DefaultEmpResistivityNumberOfSamples;
            }

            if (EmpHallNumberOfSamples == 0)
            {
                EmpHallNumberOfSamples = DefaultEmpHallNumberOfSamples;
            }
        }
        #endregion
    }
}
