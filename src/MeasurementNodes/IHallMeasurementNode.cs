/*
 * Declares what a Hall measurement node exposes to script generation: read-only settings for
 * instrument identity, sample geometry and the contact check, resistivity and Hall stages, plus
 * methods that write script text into an IScriptBuilder or a StringBuilder. Only
 * ShowProcessViewWindow has a setter, so through this interface every other setting can only be
 * read. Result collections, reports and the data writer are passed between the generating methods
 * as VariableInfo handles, so the init, subroutine and data-save generators can all work on the
 * same script variables.
 */
using System.Collections.Generic;
using System.Text;

using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;

using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Generic Hall Measurement Node
    /// </summary>
    public interface IHallMeasurementNode
    {
        #region Common Properties

        /// <summary>
        /// Use Fixed Cycles or NPLC
        /// </summary>
        bool UseNplc { get; }

        /// <summary>
        /// Resistivity NPLC
        /// </summary>
        double ResistivityNplc { get; }

        /// <summary>
        /// Gets Hall NPLC
        /// </summary>
        double HallNplc { get; }

        /// <summary>
        /// Gets the user preferences.
        /// </summary>
        IUserPreferences UserPreferences { get; }

        /// <summary>
        /// Is bulk
        /// </summary>
        bool IsBulk { get; }

        /// <summary>
        /// Is hall bar
        /// </summary>
        bool IsHallBar { get; }

        #endregion

        #region Instrument Creation Properties

        /// <summary>
        /// Instrument creation reads these three strings; CurrentAddress and ScriptFriendlyAddress
        /// are separate members, so callers pick the form they need rather than converting one to
        /// the other.
        /// </summary>
        string Id { get; }

        string CurrentAddress { get; }

        string ScriptFriendlyAddress { get; }

        #endregion

        #region Resistivity node test properties

        SampleType SampleGeometry { get; }

        HallMeasurementMode MeasurementMode { get; }

        bool SpecifySampleThickness { get; }

        /// <summary>
        /// Nullable, and paired with SpecifySampleThickness as a separate bool, so the flag and the
        /// value are read independently of each other.
        /// </summary>
        double? SampleThickness { get; }

        bool UseSiUnits { get; }

        /// <summary>
        /// Plain doubles that are present whatever SampleGeometry or IsHallBar report.
        /// </summary>
        double HallBarSeparation { get; }

        double HallBarWidth { get; }

        double? BlankingTime { get; }

        double ComplianceLimit { get; }

        double CurrentLimit { get; }

        /// <summary>
        /// Each excitation in this interface comes as an unsuffixed member and a Voltage-suffixed
        /// member side by side, both nullable; the types alone do not say which member of a pair
        /// applies.
        /// </summary>
        double? OptimizationCurrent { get; }

        double? OptimizationVoltage { get; }

        int OptimizationNumberOfPoints { get; }

        double OptimizationMinimumRSquared { get; }

        bool FullOptimization { get; }

        bool EnableContactCheck { get; }

        double? ContactCheckStartExcitation { get; }

        double? ContactCheckEndExcitation { get; }

        double? ContactCheckStartExcitationVoltage { get; }

        double? ContactCheckEndExcitationVoltage { get; }

        int ContactCheckNumberOfPoints { get; }

        double ContactCheckMinimumRSquared { get; }

        /// <summary>
        /// Every range value here has a matching AutoRange bool, and both members are exposed, so a
        /// fixed range value can still be read while auto-ranging is on.
        /// </summary>
        bool ContactCheckVoltageAutoRange { get; }

        double ContactCheckVoltageRange { get; }

        bool ContactCheckCurrentAutoRange { get; }

        bool ContactCheckVoltageExcitationMeasurementAutoRange { get; }

        double ContactCheckVoltageExcitationMeasurementRange { get; }

        double ContactCheckCurrentRange { get; }

        bool EnableResistivity { get; }

        double? ResistivityExcitation { get; }

        double? ResistivityExcitationVoltage { get; }

        double ResistivityVoltageRange { get; }

        double ResistivityCurrentRange { get; }

        bool ResistivityVoltageAutoRange { get; }

        bool ResistivityCurrentAutoRange { get; }

        int ResistivityMaxNumberOfSamples { get; }

        /// <summary>
        /// An int, while HallSnrValue is a double, so code shared between the two stages must
        /// convert between them.
        /// </summary>
        int ResistivitySnrValue { get; }

        bool UseCustomResistivitySnrValue { get; }
        #endregion

        bool EnableHall { get; }

        double? HallExcitationValue { get; }

        double? HallExcitationValueVoltage { get; }

        double? AdditionalHallFieldWaitTime { get; }

        int HallMaxNumberOfSamples { get; }

        bool UseCustomHallSnrValue { get; }

        double HallSnrValue { get; }

        HallSampleMode SelectedHallSampleMode { get; }

        bool EnableFieldControl { get; }

        /// <summary>
        /// A separate member from HallFieldInPreferredUnits, so callers choose which Field form to
        /// read.
        /// </summary>
        Field HallField { get; }

        Field HallFieldInPreferredUnits { get; }

        bool HallVoltageAutoRange { get; }

        bool HallCurrentAutoRange { get; }

        double HallVoltageRange { get; }

        double HallCurrentRange { get; }

        bool UseFieldReversal { get; }

        bool IncludeProgressDialog { get; }

        /// <summary>
        /// The only member of this interface with a setter.
        /// </summary>
        bool ShowProcessViewWindow { get; set; }

        /// <summary>
        /// Getter-only, yet its List type lets a caller change the contents of whatever list it
        /// receives.
        /// </summary>
        List<int> MetadataOffsets { get; }

        /// <summary>
        /// Likewise a mutable StringBuilder, which callers can append to.
        /// </summary>
        StringBuilder DataSaveScript { get; }

        /// <summary>
        /// Each of contact check, resistivity and AC, DC and fast Hall has both a function name and
        /// a matching summary report name; optimization has only a function name.
        /// </summary>
        string OptimizationFunctionName { get; }

        string ContactCheckSummaryReportName { get; }

        string ContactCheckFunctionName { get; }

        string ResistivityFunctionName { get; }

        string ResistivitySummaryReportName { get; }

        string AcHallFunctionName { get; }

        string AcHallSummaryReportName { get; }

        string DcHallFunctionName { get; }

        string DcHallSummaryReportName { get; }

        string FastHallFunctionName { get; }

        string FastHallSummaryReportName { get; }

        string CheckGateBiasDeviceComplianceSubroutineName { get; }

        DeviceInfo HallGateBiasInstrument { get; }

        DataWriter DataWriter { get; }

        DeviceInfo HallInstrument { get; }

        string HallInstrumentName { get; }

        DeviceInfo FieldControllerInstrument { get; }

        string FieldControllerInstrumentName { get; }

        /// <summary>
        /// finalStatus defaults to empty and additionalWaitSeconds to NaN rather than 0, so an
        /// omitted wait stays distinguishable from an explicit zero wait.
        /// </summary>
        void GoToField(IScriptBuilder sb, Field field, string finalStatus = "", double additionalWaitSeconds = double.NaN);

        /// <summary>
        /// The results and report variables arrive as VariableInfo handles, so one set of script
        /// variables can be handed to several generators.
        /// </summary>
        void GenerateHallSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo contactCheckResults, VariableInfo zeroFieldResistivity, VariableInfo rawHallReport, VariableInfo hallSampleMeasurementResults, VariableInfo hallSummaryMeasurementResults);

        void GenerateBuildHallSummaryReportSubroutine(IScriptBuilder scriptBuilder);

        #region GetMeasurementResultsMetadata

        void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder);

        /// <summary>
        /// nodeColumns is a params array, so callers may pass any number of columns, including
        /// none.
        /// </summary>
        MeasurementResultsMetadata GetMeasurementResultsMetadata(string address, string measurementResultsName, string mrVariableName, IReadOnlyCollection<LoopInfo> parentLoopStack, params ColumnInfo[] nodeColumns);

        #endregion

        /// <summary>
        /// Returns a string, unlike the other script generators here, which are void.
        /// </summary>
        string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo contactCheckMeasurementResultsCollection, VariableInfo resistivityMeasurementResultsCollection);

        void BuildSummaryReportDataSave(IScriptBuilder scriptBuilder, VariableInfo dataWriter, VariableInfo summaryReport);

        void AddResultStatus(IScriptBuilder scriptBuilder, VariableInfo reportContents, string valueString, string label);

        /// <summary>
        /// Writes to a raw StringBuilder at a given indent instead of an IScriptBuilder, as
        /// ShowProgress and both UpdateProgress overloads also do.
        /// </summary>
        void AddTable(StringBuilder sb, int indent, VariableInfo measurementResults, string tableVarName, string tabVarName, string tabCaption);

        void GenerateGateBiasComplianceActionSubroutine(IScriptBuilder scriptBuilder, VariableInfo summaryReport);

        /// <summary>
        /// Pre-measurement and device setup scripts come in pairs for DC Hall, AC Hall, contact
        /// check and resistivity, and all of them share one post-measurement method.
        /// </summary>
        void AddDcHallPreMeasurementScript(IScriptBuilder scriptBuilder);

        void AddDcHallDeviceSetupScript(IScriptBuilder sb);

        void AddAcHallPreMeasurementScript(IScriptBuilder scriptBuilder);

        void AddAcHallDeviceSetupScript(IScriptBuilder sb);

        void AddContactCheckPreMeasurementScript(IScriptBuilder scriptBuilder);

        void AddContactCheckDeviceSetupScript(IScriptBuilder sb);

        void AddResistivityPreMeasurementScript(IScriptBuilder scriptBuilder);

        void AddResistivityDeviceSetupScript(IScriptBuilder sb);

        void AddPostMeasurementScript(IScriptBuilder scriptBuilder);

        void ShowProgress(StringBuilder subroutines, int currentIndent);

        void UpdateProgress(StringBuilder subroutines, int currentIndent, int progressPercentage, string statusMessage);

        /// <summary>
        /// This overload drops progressPercentage, for status text given without a percentage.
        /// </summary>
        void UpdateProgress(StringBuilder subroutines, int currentIndent, string statusMessage);
    }
}
