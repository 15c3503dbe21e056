/*
 * Holds the settings of a magnetic-field sweep together with the inherited contact check,
 * resistivity and Hall settings, revalidates the node whenever one of its validated settings
 * changes, and turns everything into script text. BuildMeasurementResultsMetadata declares the
 * results tables with the sweep's field as their innermost loop. BuildScript emits the matching
 * script: global variables, one function per enabled measurement, a subroutine that measures at
 * one field, and the step's subroutine. That subroutine measures at zero field, ramps through the
 * fields from GetLoopFields, returns to zero, then writes the QMSA file and saves reports. The
 * field list is computed when the script is generated, so the sweep appears in the script as one
 * ramp and one call per field, with state kept between fields in globals and Static flags.
 */
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MeasurementNodes.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.ResultsDisplay.Charts;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Defines a measurement node that specifies a resistivity + Hall measurement for use during a variable-field measurement sequence.
    /// The measurement performed by this node will be a "fast" version of the resistivity + Hall measurement that is performed by the
    /// IVariableFieldResistivityMeasurementNode.  Get the status and output of this measurement node from the FieldSweepCompleteResponse in the IRequestResponseHandler.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    [DataContract(Namespace = "")]
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// Backing fields of the validated settings below; each is written through SetProperty, so
        /// the node revalidates only when a value actually changes. FieldLoopType,
        /// FieldLoopSpacing, FieldLoopRoundTrip and the two measurement behaviors are not set by
        /// the constructor and start at their type's default value.
        /// </summary>
        private Field fieldLoopStartField;
        private Field fieldLoopEndField;
        private FieldLoopType fieldLoopType;
        private FieldLoopSpacing fieldLoopSpacing;
        private int fieldLoopNumberOfPoints;
        private int fieldLoopPointsPerDecade;
        private Field rampRateInFieldPerMinute;
        private double? fieldLoopAdditionalWaitTimeInSeconds;
        private FieldLoopRampBehavior fieldLoopRampBehavior;
        private FieldLoopIntervalType fieldLoopIntervalType;
        private double? fieldLoopTimeInterval;
        private Field fieldLoopFieldInterval;
        private bool fieldLoopRoundTrip;
        private FieldLoopDataCollectionBehavior fieldLoopDataCollectionBehavior;
        private int fieldLoopDataCollectionNumberOfPoints;
        private FieldLoopMeasurementBehavior fieldLoopResistivityMeasurementBehavior;
        private FieldLoopMeasurementBehavior fieldLoopContactCheckMeasurementBehavior;
        private bool plotFieldVsMobility;
        private bool saveQmsaInputData;

        /// <summary>
        /// Defaults in tesla, seconds or points; the constructor and RestoreRampDefaults wrap the
        /// field values with Field.Tesla, so they convert to the preferred units later. With linear
        /// spacing these defaults give five fields from 0 to 1 T, 0.25 T apart.
        /// </summary>
        public const string TitleText = "Variable Field FastHall Measurement";
        public const double DefaultFieldLoopStartFieldInTesla = 0;
        public const double DefaultFieldLoopEndFieldInTesla = 1;
        public const int DefaultFieldLoopNumberOfPoints = 5;
        public const int DefaultFieldLoopPointsPerDecade = 5;
        public const double DefaultRampRateInTeslaPerMinute = 0.1;
        public const double DefaultFieldLoopAdditionalWaitTimeInSeconds = 0;
        public const double DefaultFieldLoopTimeInterval = 1;
        public const double DefaultFieldLoopFieldIntervalInTesla = 0.01;
        public const int DefaultFieldLoopDataCollectionNumberOfPoints = 10;

        /// <summary>
        /// Not a data member, so it is null after deserialization until OnDeserialized recreates
        /// it; Validate turns a null validator into an empty ValidationResult, which has no errors.
        /// </summary>
        private M91VariableFieldFastHallMeasurementNodeValidator validator;

        public M91VariableFieldFastHallMeasurementNode()
        {
            // The validator is created before any setter runs, so the ValidateModel calls
            // triggered by the assignments below check against the real rules. The ramp settings
            // come from RestoreRampDefaults, so the constructor and that public reset give the
            // same ramp defaults; ShowRawData stays false.
            validator = new M91VariableFieldFastHallMeasurementNodeValidator();
            Name = TitleText;
            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("HallMeasurement.png");
            FieldLoopStartField = Field.Tesla(DefaultFieldLoopStartFieldInTesla);
            FieldLoopEndField = Field.Tesla(DefaultFieldLoopEndFieldInTesla);
            FieldLoopNumberOfPoints = DefaultFieldLoopNumberOfPoints;
            FieldLoopPointsPerDecade = DefaultFieldLoopPointsPerDecade;
            FieldLoopAdditionalWaitTimeInSeconds = DefaultFieldLoopAdditionalWaitTimeInSeconds;
            RestoreRampDefaults();
            ShowTables = true;
            ShowSummaryReports = true;
        }

        /// <summary>
        /// FastHall is the sample mode this node type reports as its default; the metadata and
        /// BuildScript choose table names, functions and result types from SelectedHallSampleMode.
        /// </summary>
        protected override HallSampleMode DefaultSelectedHallSampleMode => HallSampleMode.FastHall;

        /// <summary>
        /// Every validated setting follows this pattern: SetProperty stores the value and reports
        /// whether it changed, and only then is ValidateModel run, so assigning the same value
        /// again costs no validation.
        /// </summary>
        [DataMember] public Field FieldLoopStartField
        {
            get => fieldLoopStartField;
            set
            {
                if (SetProperty(ref fieldLoopStartField, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public Field FieldLoopEndField
        {
            get => fieldLoopEndField;
            set
            {
                if (SetProperty(ref fieldLoopEndField, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public FieldLoopType FieldLoopType
        {
            get => fieldLoopType;
            set
            {
                if (SetProperty(ref fieldLoopType, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public FieldLoopSpacing FieldLoopSpacing
        {
            get => fieldLoopSpacing;
            set
            {
                if (SetProperty(ref fieldLoopSpacing, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public int FieldLoopNumberOfPoints
        {
            get => fieldLoopNumberOfPoints;
            set
            {
                if (SetProperty(ref fieldLoopNumberOfPoints, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public int FieldLoopPointsPerDecade
        {
            get => fieldLoopPointsPerDecade;
            set
            {
                if (SetProperty(ref fieldLoopPointsPerDecade, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public Field RampRateInFieldPerMinute
        {
            get => rampRateInFieldPerMinute;
            set
            {
                if (SetProperty(ref rampRateInFieldPerMinute, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public double? FieldLoopAdditionalWaitTimeInSeconds
        {
            get => fieldLoopAdditionalWaitTimeInSeconds;
            set
            {
                if (SetProperty(ref fieldLoopAdditionalWaitTimeInSeconds, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public FieldLoopRampBehavior FieldLoopRampBehavior
        {
            get => fieldLoopRampBehavior;
            set
            {
                if (SetProperty(ref fieldLoopRampBehavior, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public FieldLoopIntervalType FieldLoopIntervalType
        {
            get => fieldLoopIntervalType;
            set
            {
                if (SetProperty(ref fieldLoopIntervalType, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public double? FieldLoopTimeInterval
        {
            get => fieldLoopTimeInterval;
            set
            {
                if (SetProperty(ref fieldLoopTimeInterval, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public Field FieldLoopFieldInterval
        {
            get => fieldLoopFieldInterval;
            set
            {
                if (SetProperty(ref fieldLoopFieldInterval, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public bool FieldLoopRoundTrip
        {
            get => fieldLoopRoundTrip;
            set
            {
                if (SetProperty(ref fieldLoopRoundTrip, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public FieldLoopDataCollectionBehavior FieldLoopDataCollectionBehavior
        {
            get => fieldLoopDataCollectionBehavior;
            set
            {
                if (SetProperty(ref fieldLoopDataCollectionBehavior, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public int FieldLoopDataCollectionNumberOfPoints
        {
            get => fieldLoopDataCollectionNumberOfPoints;
            set
            {
                if (SetProperty(ref fieldLoopDataCollectionNumberOfPoints, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public FieldLoopMeasurementBehavior FieldLoopResistivityMeasurementBehavior
        {
            get => fieldLoopResistivityMeasurementBehavior;
            set
            {
                if (SetProperty(ref fieldLoopResistivityMeasurementBehavior, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public FieldLoopMeasurementBehavior FieldLoopContactCheckMeasurementBehavior
        {
            get => fieldLoopContactCheckMeasurementBehavior;
            set
            {
                if (SetProperty(ref fieldLoopContactCheckMeasurementBehavior, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public bool PlotFieldVsMobility
        {
            get => plotFieldVsMobility;
            set
            {
                if (SetProperty(ref plotFieldVsMobility, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember] public bool SaveQmsaInputData
        {
            get => saveQmsaInputData;
            set
            {
                if (SetProperty(ref saveQmsaInputData, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>Show the results tables (each once, filled as the sweep goes on).</summary>
        [DataMember] public bool ShowTables { get; set; }

        /// <summary>Show the raw data of each measurement in reports of their own.</summary>
        [DataMember] public bool ShowRawData { get; set; }

        /// <summary>
        /// Shows the running summary report; BuildScript also builds that report, created without
        /// being shown, when it is only to be saved through SaveSummaryReports.
        /// </summary>
        [DataMember] public bool ShowSummaryReports { get; set; }

        /// <summary>Raw data is saved with the step's data unless its save option is "Only tables".</summary>
        public bool SaveRawData => DataWriter.SaveExternalData && DataWriter.SelectedSaveOption != 1;

        /// <summary>
        /// Summary reports are saved whenever external data saving is on, whatever the selected
        /// save option, unlike SaveRawData, which also depends on that option.
        /// </summary>
        public bool SaveSummaryReports => DataWriter.SaveExternalData;

        /// <summary>
        /// The address suffix keeps this node's generated function names apart from those of other
        /// nodes in the same script; BuildScript calls this function with loopField 0 before the
        /// sweep.
        /// </summary>
        public string ZeroFieldOptimizationFunctionName => "RunZeroFieldOptimization_" + ScriptFriendlyAddress;

        /// <summary>The name of the subroutine that runs the whole step.</summary>
        public string VariableFieldHallMeasurementSubroutineName => "RunVariableFieldHallMeasurement_" + ScriptFriendlyAddress;

        /// <summary>The name of the subroutine that measures at one field of the sweep.</summary>
        public string LoopFieldMeasurementSubroutineName => "MeasureAtLoopField_" + ScriptFriendlyAddress;

        /// <summary>
        /// With full optimization the contact check functions call the instrument's optimizing
        /// contact check; otherwise they use the base class's contact check command. Both are
        /// handed the setup variable that AddContactCheckDeviceSetupScript emits.
        /// </summary>
        private string ContactCheckCommand => FullOptimization ? HallInstrumentName + ".MeasureContactCheckOptimization" : HallInstrumentContactCheckCommand;

        /// <summary>
        /// Formats a zero field in the preferred units and keeps the second space-separated token
        /// of that text as the units symbol; every field column name built here uses it, so the
        /// tables, the chart series and the QMSA table name the field column alike.
        /// </summary>
        private string FieldUnitsSymbol => new Field(0, UserPreferences.PreferredFieldUnits).ToString().Split(' ')[1];

        /// <summary>The column the sweep's field (in the preferred units) puts before the step's own in every table.</summary>
        private string FieldColumnName => $"Field [{FieldUnitsSymbol}]";

        /// <summary>
        /// True for every behavior except MeasureAtLoopValues, while MeasuresInLoop is true for
        /// every behavior except MeasureAtZeroField, so a behavior that is neither of those two
        /// measures both at zero field and at each loop field.
        /// </summary>
        private bool MeasuresAtZeroField(FieldLoopMeasurementBehavior behavior) => behavior != FieldLoopMeasurementBehavior.MeasureAtLoopValues;

        private bool MeasuresInLoop(FieldLoopMeasurementBehavior behavior) => behavior != FieldLoopMeasurementBehavior.MeasureAtZeroField;

        /// <summary>
        /// A continuous ramp from the current field sets off from zero, where the step's start and
        /// its zero-field measurements leave the magnet, so it does not ramp to its first field.
        /// </summary>
        private bool RampsFromCurrentField => FieldLoopType == FieldLoopType.Continuous && FieldLoopRampBehavior == FieldLoopRampBehavior.RampFromCurrentField;

        /// <summary>
        /// The QMSA table, writer and file are produced only when all four hold; requiring Hall
        /// matters because the per-field QMSA row is added inside the Hall block of the per-field
        /// subroutine.
        /// </summary>
        private bool WritesQmsaFile => SaveQmsaInputData && EnableHall && EnableResistivity && DataWriter.SaveExternalData;

        /// <summary>Restores the continuous sweep's ramp settings to their defaults.</summary>
        public void RestoreRampDefaults()
        {
            // Each assignment goes through its property setter, so a reset revalidates once per
            // changed value; these are settings that only a continuous sweep reads.
            RampRateInFieldPerMinute = Field.Tesla(DefaultRampRateInTeslaPerMinute);
            FieldLoopRampBehavior = FieldLoopRampBehavior.RampFromStartField;
            FieldLoopIntervalType = FieldLoopIntervalType.Time;
            FieldLoopTimeInterval = DefaultFieldLoopTimeInterval;
            FieldLoopFieldInterval = Field.Tesla(DefaultFieldLoopFieldIntervalInTesla);
            FieldLoopDataCollectionBehavior = FieldLoopDataCollectionBehavior.CollectDataUntilRampEnds;
            FieldLoopDataCollectionNumberOfPoints = DefaultFieldLoopDataCollectionNumberOfPoints;
        }

        /// <summary>
        /// The fields of the sweep in the preferred units, in the order measured: discrete fields
        /// spaced linearly by number of points or logarithmically by points per decade (10^(1/(n-1))
        /// apart, as the QMSA file states the step), or the fields a continuous ramp passes at each
        /// time or field interval; a round trip adds the way back.
        /// </summary>
        public double[] GetLoopFields()
        {
            // Every field is computed in the preferred field units, and BuildScript builds Field
            // values, ramp waits and the QMSA bounds from these numbers in those same units.
            var units = UserPreferences.PreferredFieldUnits;
            // When a continuous ramp starts from the current field, the list starts at 0 instead
            // of the start field, matching the zero field the magnet is left at before the sweep.
            double start = RampsFromCurrentField ? 0 : FieldLoopStartField.ConvertTo(units).Value.Value;
            double end = FieldLoopEndField.ConvertTo(units).Value.Value;
            // The list begins with the start field, so when start equals end neither spacing
            // branch runs and a continuous loop adds nothing: the sweep is that one field, and a
            // round trip leaves it at one.
            var fields = new List<double> { start };
            if (FieldLoopType == FieldLoopType.Continuous)
            {
                // Step between collected fields: the field interval itself, or the field the ramp
                // covers in one time interval, rate per minute times seconds divided by 60. For
                // example 0.1 T/min with a 1 s interval gives 0.1 × 1 / 60 ≈ 0.00167 T. Both are
                // magnitudes; the direction comes from the sign of end − start below.
                double step = FieldLoopIntervalType == FieldLoopIntervalType.Field
                    ? Math.Abs(FieldLoopFieldInterval.ConvertTo(units).Value.Value)
                    : Math.Abs(RampRateInFieldPerMinute.ConvertTo(units).Value.Value) * FieldLoopTimeInterval.Value / 60;
                // With CollectDataForNumberOfPoints the list stops at that many fields, the start
                // included, even if the end has not been reached; otherwise only reaching the end
                // stops it.
                int maximumPoints = FieldLoopDataCollectionBehavior == FieldLoopDataCollectionBehavior.CollectDataForNumberOfPoints ? FieldLoopDataCollectionNumberOfPoints : int.MaxValue;
                // Stops once the last field is within a relative tolerance of the end, 1e-9 times
                // |end| but never less than 1e-9, so the appended end closes the loop and a start
                // already at the end adds no points.
                while (fields.Count < maximumPoints && Math.Abs(fields[^1] - end) > 1e-9 * Math.Max(1, Math.Abs(end)))
                {
                    // Appends the exact end when it is at most one step away, otherwise steps
                    // toward it, so the last interval may be shorter. Example: 0 to 1 T with a 0.3
                    // T field interval gives 0, 0.3, 0.6, about 0.9, then 1.
                    fields.Add(Math.Abs(end - fields[^1]) <= step ? end : fields[^1] + Math.Sign(end - start) * step);
                }
            }
            else if (start != end && FieldLoopSpacing == FieldLoopSpacing.Linear)
            {
                // Linear spacing divides the span into FieldLoopNumberOfPoints − 1 equal intervals
                // with both ends included, so at least two points are needed; 0 to 1 T with 5
                // points gives 0, 0.25, 0.5, 0.75, 1. The product is a double before the division,
                // so nothing is truncated to an integer.
                fields = Enumerable.Range(0, FieldLoopNumberOfPoints).Select(i => start + (end - start) * i / (FieldLoopNumberOfPoints - 1)).ToList();
            }
            else if (start != end)
            {
                // Any spacing other than linear is treated as logarithmic; decades is negative for
                // a descending sweep. Start and end must be nonzero and of the same sign for the
                // logarithm of their ratio to be finite.
                double decades = Math.Log10(end / start);
                // Intervals needed at FieldLoopPointsPerDecade − 1 intervals per decade, rounded
                // up; subtracting 1e-9 keeps a whole number that floating-point error has pushed
                // slightly above itself, such as 8.0000000001, from becoming one extra interval.
                int steps = (int)Math.Ceiling(Math.Abs(decades) * (FieldLoopPointsPerDecade - 1) - 1e-9);
                // Places fields i/(n − 1) decades from the start for each i below steps, then
                // appends the exact end. Example: 0.01 to 1 T with 5 points per decade gives
                // decades 2 and steps 8, so 0.01, 0.0178, 0.0316, 0.0562, 0.1, 0.178, 0.316, 0.562
                // and then 1, nine fields in all.
                fields = Enumerable.Range(0, steps).Select(i => start * Math.Pow(10, Math.Sign(decades) * i / (double)(FieldLoopPointsPerDecade - 1))).Append(end).ToList();
            }

            // A round trip appends the list reversed without its first element, so the turning
            // point is measured once: 0, 0.5, 1 becomes 0, 0.5, 1, 0.5, 0, and n fields become 2n
            // − 1. BuildScript relies on that count to recover the one-way length for the QMSA
            // file.
            return FieldLoopRoundTrip ? fields.Concat(Enumerable.Reverse(fields).Skip(1)).ToArray() : fields.ToArray();
        }

        /// <summary>
        /// Declares the step's tables in the order BuildInitSubroutine groups them: the contact
        /// pairs, the two resistivity geometries, the Hall samples and summary, then the QMSA
        /// table. Each of the first four puts the sweep's field before the step's own columns.
        /// </summary>
        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            // MetadataOffsets marks where each of the step's table groups starts and ends in the builder.
            MetadataOffsets.Clear();
            // The first offset is the builder's table count before this step adds anything, so the
            // step's tables are the ones from this index on.
            MetadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
            // Describes the sweep as a loop over a Double named loopField whose column is the
            // field in the preferred units; BuildScript uses the same variable name for the
            // per-field parameter of its generated functions.
            var fieldLoop = new LoopInfo(new VariableInfo("loopField", nameof(Double)), null, "Field", "Field", new ColumnInfo(Id, FieldColumnName, DataType.Double));
            // Tables added through this wrapper list the sweep's field as the innermost loop,
            // ahead of any enclosing loops, while still being stored in the outer builder.
            var loopBuilder = new FieldLoopMetadataBuilder(metadataBuilder, fieldLoop);
            if (EnableContactCheck)
            {
                // The contact check tables depend on the sample geometry and on whether the
                // measurement mode is high resistance.
                ContactCheckMeasurementResult.BuildMeasurementResultsMetadata(loopBuilder, SampleGeometry, MeasurementMode == HallMeasurementMode.HighResistance, this);
            }

            if (EnableResistivity)
            {
                ResistivityMeasurementResult.BuildMeasurementResultsMetadata(loopBuilder, this);
            }

            if (EnableHall)
            {
                // Only one Hall table family is declared, matching the sample mode, the same
                // choice BuildScript makes for the Hall results variables it fills.
                if (SelectedHallSampleMode == HallSampleMode.FastHall)
                {
                    FastHallMeasurementResult.BuildMeasurementResultsMetadata(loopBuilder, this);
                }
                else
                {
                    DcHallMeasurementResult.BuildMeasurementResultsMetadata(loopBuilder, this);
                }
            }

            // Declared on the outer builder with only the enclosing loops, so the field is an
            // ordinary first column; BuildScript fills it with one row per field in the column
            // order listed, with NaN in the temperature column.
            if (WritesQmsaFile)
            {
                // The columns QmsaDataWriter reads, in SI units.
                metadataBuilder.AddMetadata(GetMeasurementResultsMetadata(ScriptFriendlyAddress, "QMSA " + CurrentAddress, "qmsa_" + ScriptFriendlyAddress, metadataBuilder.Loops,
                    new ColumnInfo(Id, FieldColumnName, DataType.Double),
                    new ColumnInfo(Id, "Sheet Resistivity [ohm/sqr]", DataType.Double),
                    new ColumnInfo(Id, "Sheet Hall Coefficient [m²/C]", DataType.Double),
                    new ColumnInfo(Id, "Type", DataType.String),
                    new ColumnInfo(Id, "Sheet Carrier Density [1/m²]", DataType.Double),
                    new ColumnInfo(Id, "Hall Mobility [m²/(V·s)]", DataType.Double),
                    new ColumnInfo(Id, "Temperature [K]", DataType.Double)));
                // A second offset marks the end of the QMSA table and is added only when that
                // table exists.
                MetadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
            }
        }

        /// <summary>
        /// All generated functions are written to Subroutines before the two subroutines that call
        /// them, and the only line put into NodeCode is the call to the step's subroutine at the
        /// very end.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // DataSaveScript is node state that collects save lines during this build and is
            // appended near the end of the step's subroutine; clearing it first keeps lines from a
            // previous build out of this one.
            DataSaveScript.Clear();
            // Every script variable name ends with the node's address, so several such nodes can
            // share one script's global scope without clashing.
            var address = ScriptFriendlyAddress;
            var isFastHall = SelectedHallSampleMode == HallSampleMode.FastHall;
            var dataWriter = new VariableInfo("dataWriter_" + address, nameof(DataWriter));
            var contactCheckCollection = new VariableInfo("contactCheckMeasurementResults_" + address, $"List(Of {nameof(MeasurementResults)})");
            var resistivityCollection = new VariableInfo("resistivityMeasurementResults_" + address, $"List(Of {nameof(MeasurementResults)})");
            var contactCheckResults = new VariableInfo("contactCheckResults_" + address, nameof(ContactCheckMeasurementResult));
            var zeroFieldResistivity = new VariableInfo("resistivityResults_" + address, nameof(ResistivityMeasurementResult));
            var loopResistivity = new VariableInfo("loopResistivityResults_" + address, nameof(ResistivityMeasurementResult));
            var summaryReport = new VariableInfo("summaryReport_" + address, nameof(Report));
            var rawContactCheckReport = new VariableInfo("rawContactCheckReport_" + address, nameof(Report));
            var rawZeroFieldContactCheckReport = new VariableInfo("rawZeroFieldContactCheckReport_" + address, nameof(Report));
            var rawResistivityReport = new VariableInfo("rawResistivityReport_" + address, nameof(Report));
            var rawHallReport = new VariableInfo("rawHallReport_" + address, nameof(Report));
            var contactCheckTablesShown = new VariableInfo("contactCheckTablesShown_" + address, "Boolean");
            var fieldVsMobilityChart = new VariableInfo("fieldVsMobilityChart_" + address, nameof(Chart));
            var qmsaWriter = new VariableInfo("qmsaWriter_" + address, nameof(QmsaDataWriter));
            // The Hall results variable names follow the sample mode, the same split the metadata
            // makes; these and the QMSA results variable are referenced by name here and are not
            // added to the globals below.
            var hallSamples = new VariableInfo($"hall_{address}_{(isFastHall ? "FastHallSamples" : "DcHallSamples")}", nameof(MeasurementResults));
            var hallSummary = new VariableInfo($"hall_{address}_{(isFastHall ? "FastHall" : "DcHall")}", nameof(MeasurementResults));
            var qmsaResults = new VariableInfo("qmsa_" + address, nameof(MeasurementResults));
            // The report generators look the contact check results up among the globals, so they
            // are added before any report is generated.
            scriptBuilder.GlobalVariables.AddRange(new[] { dataWriter, contactCheckCollection, resistivityCollection, contactCheckResults, zeroFieldResistivity, loopResistivity, summaryReport, rawContactCheckReport, rawZeroFieldContactCheckReport, rawResistivityReport, rawHallReport, contactCheckTablesShown, fieldVsMobilityChart, qmsaWriter });

            // Full optimization runs its optimization before the zero-field resistivity, which links
            // to it, whatever the contact check's field setting.
            var contactCheckAtZeroField = EnableContactCheck && (MeasuresAtZeroField(FieldLoopContactCheckMeasurementBehavior) || FullOptimization && EnableResistivity && MeasuresAtZeroField(FieldLoopResistivityMeasurementBehavior));
            // A zero-field measurement runs once before the sweep, an in-loop one at every field,
            // and a behavior that is neither of the two named ones asks for both.
            var contactCheckInLoop = EnableContactCheck && MeasuresInLoop(FieldLoopContactCheckMeasurementBehavior);
            var resistivityAtZeroField = EnableResistivity && MeasuresAtZeroField(FieldLoopResistivityMeasurementBehavior);
            var resistivityInLoop = EnableResistivity && MeasuresInLoop(FieldLoopResistivityMeasurementBehavior);
            // The same condition AppendSummary checks, so the summary report variable is created
            // exactly when lines are appended to it.
            var showOrSaveSummary = ShowSummaryReports || SaveSummaryReports;
            var units = UserPreferences.PreferredFieldUnits;
            // Zero in the preferred units; its text labels the zero-field measurements and their
            // summary sections, and it is the target of the final ramp.
            var zeroField = new Field(0.0, units);
            // The enclosing loops' values come before the sweep's field in every table, and in
            // every call that fills one.
            var enclosingLoops = GetLoopVariables(scriptBuilder);
            // Adds a trailing separator only when enclosing loops exist, so calls can append the
            // field arguments directly. With enclosing parameters i, j the zero-field call passes
            // i, j, 0 and the zero field's text; with none it passes just 0 and the text.
            var enclosingArguments = enclosingLoops.Params.Length > 0 ? enclosingLoops.Params + ", " : string.Empty;
            var zeroFieldArguments = $"{enclosingArguments}0, \"{zeroField}\"";

            // Returns the call to the init subroutine, which becomes the first line of the step's
            // subroutine; the collections it is given are the ones the generated functions fill.
            var initCall = BuildInitSubroutine(scriptBuilder, dataWriter, contactCheckCollection, resistivityCollection);
            // VB names are not case-sensitive, so a variable named "field" would hide the Field type.
            var (loopSignature, loopParams) = GetLoopVariables(scriptBuilder, new VariableInfo("loopField", nameof(Double)));
            // Functions are generated only for measurements that run; both optimization functions
            // fill the same contact check collection.
            if (contactCheckAtZeroField)
            {
                GenerateZeroFieldOptimizationSubroutine(scriptBuilder, loopSignature, loopParams, rawZeroFieldContactCheckReport, contactCheckCollection);
            }

            if (contactCheckInLoop)
            {
                GenerateOptimizationSubroutine(scriptBuilder, loopSignature, loopParams, rawContactCheckReport, contactCheckCollection);
            }

            // The contact check summary function is generated whenever a contact check is enabled,
            // since both the zero-field and the in-loop results are summarized with it.
            if (EnableContactCheck)
            {
                GenerateBuildContactCheckSummaryReportSubroutine(scriptBuilder);
            }

            if (EnableResistivity)
            {
                GenerateResistivitySubroutine(scriptBuilder, loopSignature, loopParams, rawResistivityReport, resistivityCollection);
                GenerateBuildResistivitySummaryReportSubroutine(scriptBuilder);
            }

            if (EnableHall)
            {
                // The Hall function gets the zero-field resistivity result when one exists and the
                // mode is not DcHallOptimized; otherwise it gets the in-loop result global, which
                // the per-field subroutine assigns before its Hall call when resistivity runs in
                // the loop.
                GenerateHallSubroutine(scriptBuilder, loopSignature, loopParams, contactCheckResults, resistivityAtZeroField && SelectedHallSampleMode != HallSampleMode.DcHallOptimized ? zeroFieldResistivity : loopResistivity, rawHallReport, hallSamples, hallSummary);
                if (showOrSaveSummary)
                {
                    GenerateBuildHallSummaryReportSubroutine(scriptBuilder);
                }
            }

            // The measurements at one field of the sweep.
            scriptBuilder.Subroutines.AppendLine();
            // The per-field subroutine; its loopFieldDescription argument is the field's text and
            // labels the raw data and summary sections of that field.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Sub {LoopFieldMeasurementSubroutineName}({loopSignature}, loopFieldDescription As String)", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            if (contactCheckInLoop)
            {
                // Stores the result in the global passed to GenerateHallSubroutine, overwriting
                // any zero-field result, so the rest of this field's call sees this field's
                // contact check.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckResults.Name} = {OptimizationFunctionName}({loopParams}, loopFieldDescription)", scriptBuilder.CurrentIndent));
                AppendSummary(scriptBuilder, summaryReport, $"{ContactCheckSummaryReportName}({contactCheckResults.Name}, \"{(FullOptimization ? "Contact Check Results (Optimized)" : "Contact Check Results")}\", loopFieldDescription)");
            }

            if (resistivityInLoop)
            {
                // Reassigned at each field; the QMSA row below reads this global, so resistivity
                // has to run before Hall within the subroutine.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{loopResistivity.Name} = {ResistivityFunctionName}({loopParams}, loopFieldDescription)", scriptBuilder.CurrentIndent));
                AppendSummary(scriptBuilder, summaryReport, $"{ResistivitySummaryReportName}({loopResistivity.Name}, \"Resistivity Results\", loopFieldDescription)");
            }

            if (EnableHall)
            {
                // A local result typed by the sample mode; in the next call the DC summary
                // function, unlike the FastHall one, takes no field description.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim hallResult As {(isFastHall ? nameof(FastHallMeasurementResult) : nameof(DcHallMeasurementResult))} = {(isFastHall ? FastHallFunctionName : DcHallFunctionName)}({loopParams}, loopFieldDescription)", scriptBuilder.CurrentIndent));
                AppendSummary(scriptBuilder, summaryReport, isFastHall ? $"{FastHallSummaryReportName}(hallResult, loopFieldDescription)" : $"{DcHallSummaryReportName}(hallResult)");
                if (PlotFieldVsMobility)
                {
                    // Adds this field's point to the field-vs-mobility chart, whose series plots
                    // the Hall summary table's field and mobility columns.
                    scriptBuilder.BuildIncrementSeries(fieldVsMobilityChart);
                }

                if (WritesQmsaFile)
                {
                    // One QMSA row per field: the loop parameters, then sheet resistivity, Hall
                    // coefficient, carrier type, carrier density and mobility in SI units, and NaN
                    // for temperature, matching the QMSA table's column order.
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{qmsaResults.Name}.{nameof(MeasurementResults.AddRow)}({loopParams}, {loopResistivity.Name}.SheetResistivityAverageInOhmsPerSquare, hallResult.SheetHallCoefficientAverageInMetersSquaredPerCoulomb, hallResult.CarrierType.ToString(), hallResult.SheetCarrierConcentrationAveragePerMetersSquared, hallResult.MobilityAverageInMetersSquaredPerVoltSecond, Double.NaN)", scriptBuilder.CurrentIndent));
                }
            }

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));

            // The step's own subroutine: measure at zero field, sweep the field measuring at each
            // loop field, then write the QMSA file and save the reports.
            scriptBuilder.Subroutines.AppendLine();
            // Takes only the enclosing loops' parameters; the field values are written into the
            // body, one ramp and one call per field.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Sub {VariableFieldHallMeasurementSubroutineName}({enclosingLoops.Signature})", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(initCall, scriptBuilder.CurrentIndent));
            ShowProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent);
            if (showOrSaveSummary)
            {
                // A shown summary report opens with a title; when it is only saved, it is created
                // without being shown, so AppendSummary's lines always have a target.
                var create = ShowSummaryReports ? $"{nameof(Script.ShowReport)}(\"Hall Measurement {CurrentAddress} Summary\")" : $"{nameof(Script.CreateReport)}()";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryReport.Name} = Script.{create}", scriptBuilder.CurrentIndent));
            }

            // The raw Hall report is created once here for the whole sweep, unlike the resistivity
            // raw report, which its function creates on its first call.
            if (EnableHall && (ShowRawData || SaveRawData))
            {
                var create = ShowRawData ? $"{nameof(Script.ShowReport)}(\"Hall Raw Data\")" : $"{nameof(Script.CreateReport)}()";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name} = Script.{create}", scriptBuilder.CurrentIndent));
            }

            // The samples and results tables are added under fixed table and tab names, captioned
            // by sample mode.
            if (EnableHall && ShowTables)
            {
                var caption = isFastHall ? "FastHall" : "DC Hall";
                AddTable(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, hallSamples, "samplesTable", "samplesTab", $"{caption} Samples");
                AddTable(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, hallSummary, "summaryTable", "summaryTab", $"{caption} Results");
            }

            if (EnableHall && PlotFieldVsMobility)
            {
                // The series column must match the Hall summary table's mobility column name,
                // which depends on UseSiUnits; the x column is FieldColumnName, the sweep's loop
                // column.
                var mobilityColumn = $"Mobility [{(UseSiUnits ? HallMeasurementResources.MobilityUnitsSi : HallMeasurementResources.MobilityUnitsCgs)}]";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldVsMobilityChart.Name} = Script.{nameof(IScript.ShowChart)}(\"Field vs. Mobility {CurrentAddress}\")", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{fieldVsMobilityChart.Name}.{nameof(IChart.AddSeries)}({hallSummary.Name}, \"{FieldColumnName}\", \"{mobilityColumn}\")", scriptBuilder.CurrentIndent));
            }

            if (WritesQmsaFile)
            {
                // Created here, so the file's start time is the step's.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{qmsaWriter.Name} = {nameof(QmsaDataWriter)}.{nameof(QmsaDataWriter.Create)}()", scriptBuilder.CurrentIndent));
            }

            if (contactCheckAtZeroField)
            {
                // Called with loopField 0; the result goes into the same global that the in-loop
                // contact check later overwrites at each field.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckResults.Name} = {ZeroFieldOptimizationFunctionName}({zeroFieldArguments})", scriptBuilder.CurrentIndent));
                AppendSummary(scriptBuilder, summaryReport, $"{ContactCheckSummaryReportName}({contactCheckResults.Name}, \"{(FullOptimization ? "Zero-Field Contact Check Results (Optimized)" : "Zero-Field Contact Check Results")}\", \"{zeroField}\")");
            }

            if (resistivityAtZeroField)
            {
                // Kept in its own global, apart from the in-loop result, because the Hall function
                // and the QMSA writer's header values read it after the sweep has reassigned the
                // in-loop one.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{zeroFieldResistivity.Name} = {ResistivityFunctionName}({zeroFieldArguments})", scriptBuilder.CurrentIndent));
                AppendSummary(scriptBuilder, summaryReport, $"{ResistivitySummaryReportName}({zeroFieldResistivity.Name}, \"Zero-Field Resistivity Results\", \"{zeroField}\")");
            }

            // The sweep: a discrete loop ramps to each field and waits the additional time; a
            // continuous one ramps on at the ramp rate, the time from one field to the next.
            var fields = GetLoopFields();
            // The ramp rate's magnitude in the preferred units, used to turn the gap between
            // consecutive continuous fields into a wait time.
            var rampRate = Math.Abs(RampRateInFieldPerMinute.ConvertTo(units).Value.Value);
            // The field list is fixed when the script is generated, so the script holds one ramp
            // and one per-field call for each entry; changing a setting afterwards does not change
            // a script already generated.
            for (var i = 0; i < fields.Length; i++)
            {
                var loopField = new Field(fields[i], units);
                // Discrete: the additional wait, or NaN when it is null. Continuous: after the
                // first field, the seconds the ramp takes between the two fields, |Δfield| / rate
                // × 60, so 0.3 T at 0.1 T/min gives 180 s; the first continuous field uses the
                // additional wait.
                var wait = FieldLoopType == FieldLoopType.Discrete
                    ? FieldLoopAdditionalWaitTimeInSeconds ?? double.NaN
                    : i > 0 ? Math.Abs(fields[i] - fields[i - 1]) / rampRate * 60 : FieldLoopAdditionalWaitTimeInSeconds ?? double.NaN;
                // Without field control no ramp is emitted; a ramp from the current field skips
                // only the ramp to the first field, which GetLoopFields has set to 0.
                if (EnableFieldControl && (i > 0 || !RampsFromCurrentField))
                {
                    GoToField(scriptBuilder, loopField, string.Empty, wait);
                }

                // Formatted with the invariant culture so the number uses a point as decimal
                // separator in the script whatever the culture; the field's text goes along as the
                // description.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($"{LoopFieldMeasurementSubroutineName}({enclosingArguments}{fields[i]}, \"{loopField}\")"), scriptBuilder.CurrentIndent));
            }

            if (EnableFieldControl)
            {
                // After the sweep the magnet is ramped back to zero with a completion message,
                // before the QMSA file is written and reports are saved.
                GoToField(scriptBuilder, zeroField, "Ramp to 0 field complete");
            }

            // The writer gets the data writer, the QMSA rows, SI units, the one-way start and end
            // converted to gauss, spacing and counts, mode and geometry, and the zero-field
            // resistivity's setup and result. For a round trip of five fields (nine entries) the
            // one-way count is (9 + 1) / 2 = 5 and the end is the fifth entry.
            if (WritesQmsaFile)
            {
                // The file states the sweep's way out as measured: its ends and number of fields.
                var oneWayPoints = FieldLoopRoundTrip ? (fields.Length + 1) / 2 : fields.Length;
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"With {qmsaWriter.Name}", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                // The write call starts at RowCount − fields.Length, the first row this run added,
                // since each field adds exactly one row: after a run of 9 fields with 18 rows in
                // the table it starts at row 9.
                foreach (var line in new[]
                {
                    $".{nameof(QmsaDataWriter.DataWriter)} = {dataWriter.Name}",
                    $".{nameof(QmsaDataWriter.QmsaLoopResults)} = {qmsaResults.Name}",
                    $".{nameof(QmsaDataWriter.UseSiUnits)} = True",
                    FormattableString.Invariant($".{nameof(QmsaDataWriter.FieldLoopStartFieldInGauss)} = {new Field(fields[0], units).ConvertTo(FieldUnits.Gauss).Value}"),
                    FormattableString.Invariant($".{nameof(QmsaDataWriter.FieldLoopEndFieldInGauss)} = {new Field(fields[oneWayPoints - 1], units).ConvertTo(FieldUnits.Gauss).Value}"),
                    $".{nameof(QmsaDataWriter.FieldLoopSpacing)} = {nameof(FieldLoopSpacing)}.{FieldLoopSpacing}",
                    $".{nameof(QmsaDataWriter.FieldLoopNumberOfPoints)} = {oneWayPoints}",
                    $".{nameof(QmsaDataWriter.FieldLoopPointsPerDecade)} = {FieldLoopPointsPerDecade}",
                    $".{nameof(QmsaDataWriter.MeasurementMode)} = {nameof(HallMeasurementMode)}.{MeasurementMode}",
                    $".{nameof(QmsaDataWriter.SampleType)} = {nameof(SampleType)}.{SampleGeometry}",
                    $".{nameof(QmsaDataWriter.ResistivityExcitationValue)} = {zeroFieldResistivity.Name}.Setup.ExcitationValue",
                    $".{nameof(QmsaDataWriter.ResistivityBlankingTimeInSeconds)} = {zeroFieldResistivity.Name}.Setup.BlankingTimeInSeconds.Value",
                    $".{nameof(QmsaDataWriter.SheetZeroFieldResistivity)} = {zeroFieldResistivity.Name}.SheetResistivityAverageInOhmsPerSquare",
                    // The file takes this run's rows, one per field, and the enclosing loops' values.
                    $".{nameof(QmsaDataWriter.WriteQmsaInputFile)}(\"QMSA input data\", {qmsaResults.Name}.{nameof(MeasurementResults.RowCount)} - {fields.Length}{(enclosingLoops.Params.Length > 0 ? ", " + enclosingLoops.Params : string.Empty)})",
                })
                {
                    scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, scriptBuilder.CurrentIndent));
                }

                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));
            }

            // The summary report is saved only when it was created above, under the same
            // condition.
            if (showOrSaveSummary)
            {
                BuildSummaryReportDataSave(scriptBuilder, dataWriter, summaryReport);
            }

            // Each raw report is saved only when the step created it: every entry pairs a report
            // with the condition under which its function or this subroutine creates it.
            if (SaveRawData)
            {
                foreach (var (report, measured, name) in new[]
                {
                    (rawZeroFieldContactCheckReport, contactCheckAtZeroField, "Zero-field contact check raw data"),
                    (rawContactCheckReport, contactCheckInLoop, "Contact check raw data"),
                    (rawResistivityReport, EnableResistivity, "Resistivity raw data"),
                    (rawHallReport, EnableHall, "Hall raw data"),
                })
                {
                    if (measured)
                    {
                        // Each save writes the report's content under its name with an .html
                        // extension.
                        DataSaveScript.Append(ScriptHelpers.Indent($"{dataWriter.Name}.{nameof(DataWriter.Save)}(\"{name}\", {report.Name}.Content, \".html\")", scriptBuilder.CurrentIndent));
                    }
                }
            }

            // The collected save lines run after the sweep, the ramp to zero and the QMSA file,
            // and before the post-measurement script.
            scriptBuilder.Subroutines.Append(DataSaveScript);
            AddPostMeasurementScript(scriptBuilder);
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));

            // The node's own code is just the call to the step's subroutine with the enclosing
            // loops' parameters.
            scriptBuilder.NodeCode.Append(ScriptHelpers.Indent($"{VariableFieldHallMeasurementSubroutineName}({enclosingLoops.Params})", scriptBuilder.CurrentIndent));
        }

        public override Node CopyNode()
        {
            // Starts from a fresh node, so the copy gets its own validator, then takes the base
            // settings through CopyHelper and each setting of this class; every assignment runs
            // its setter and validation.
            var copy = new M91VariableFieldFastHallMeasurementNode();
            CopyHelper(copy);
            copy.FieldLoopStartField = FieldLoopStartField;
            copy.FieldLoopEndField = FieldLoopEndField;
            copy.FieldLoopType = FieldLoopType;
            copy.FieldLoopSpacing = FieldLoopSpacing;
            copy.FieldLoopNumberOfPoints = FieldLoopNumberOfPoints;
            copy.FieldLoopPointsPerDecade = FieldLoopPointsPerDecade;
            copy.RampRateInFieldPerMinute = RampRateInFieldPerMinute;
            copy.FieldLoopAdditionalWaitTimeInSeconds = FieldLoopAdditionalWaitTimeInSeconds;
            copy.FieldLoopRampBehavior = FieldLoopRampBehavior;
            copy.FieldLoopIntervalType = FieldLoopIntervalType;
            copy.FieldLoopTimeInterval = FieldLoopTimeInterval;
            copy.FieldLoopFieldInterval = FieldLoopFieldInterval;
            copy.FieldLoopRoundTrip = FieldLoopRoundTrip;
            copy.FieldLoopDataCollectionBehavior = FieldLoopDataCollectionBehavior;
            copy.FieldLoopDataCollectionNumberOfPoints = FieldLoopDataCollectionNumberOfPoints;
            copy.FieldLoopResistivityMeasurementBehavior = FieldLoopResistivityMeasurementBehavior;
            copy.FieldLoopContactCheckMeasurementBehavior = FieldLoopContactCheckMeasurementBehavior;
            copy.PlotFieldVsMobility = PlotFieldVsMobility;
            copy.SaveQmsaInputData = SaveQmsaInputData;
            copy.ShowTables = ShowTables;
            copy.ShowRawData = ShowRawData;
            copy.ShowSummaryReports = ShowSummaryReports;
            return copy;
        }

        public override bool Equals(Node model)
        {
            // Unequal when the base settings differ or the other node is not of this type;
            // otherwise each setting of this class is compared.
            if (!base.Equals(model) || model is not M91VariableFieldFastHallMeasurementNode other)
            {
                return false;
            }

            // Fields compare with Equals and nullable doubles with MathHelper.AreEqual; the list
            // covers the same settings CopyNode copies, so a new setting belongs in both.
            return Equals(FieldLoopStartField, other.FieldLoopStartField) &&
                   Equals(FieldLoopEndField, other.FieldLoopEndField) &&
                   FieldLoopType == other.FieldLoopType &&
                   FieldLoopSpacing == other.FieldLoopSpacing &&
                   FieldLoopNumberOfPoints == other.FieldLoopNumberOfPoints &&
                   FieldLoopPointsPerDecade == other.FieldLoopPointsPerDecade &&
                   Equals(RampRateInFieldPerMinute, other.RampRateInFieldPerMinute) &&
                   MathHelper.AreEqual(FieldLoopAdditionalWaitTimeInSeconds, other.FieldLoopAdditionalWaitTimeInSeconds) &&
                   FieldLoopRampBehavior == other.FieldLoopRampBehavior &&
                   FieldLoopIntervalType == other.FieldLoopIntervalType &&
                   MathHelper.AreEqual(FieldLoopTimeInterval, other.FieldLoopTimeInterval) &&
                   Equals(FieldLoopFieldInterval, other.FieldLoopFieldInterval) &&
                   FieldLoopRoundTrip == other.FieldLoopRoundTrip &&
                   FieldLoopDataCollectionBehavior == other.FieldLoopDataCollectionBehavior &&
                   FieldLoopDataCollectionNumberOfPoints == other.FieldLoopDataCollectionNumberOfPoints &&
                   FieldLoopResistivityMeasurementBehavior == other.FieldLoopResistivityMeasurementBehavior &&
                   FieldLoopContactCheckMeasurementBehavior == other.FieldLoopContactCheckMeasurementBehavior &&
                   PlotFieldVsMobility == other.PlotFieldVsMobility &&
                   SaveQmsaInputData == other.SaveQmsaInputData &&
                   ShowTables == other.ShowTables &&
                   ShowRawData == other.ShowRawData &&
                   ShowSummaryReports == other.ShowSummaryReports;
        }

        protected override ValidationResult Validate() => validator?.Validate(this) ?? new ValidationResult();

        /// <summary>
        /// The constructor does not run on load, so the validator (not a data member) is restored
        /// here.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            validator ??= new M91VariableFieldFastHallMeasurementNodeValidator();
            // The icon is reloaded from the same resource the constructor uses.
            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("HallMeasurement.png");
        }

        /// <summary>Appends a summary report Function's text to the summary report, when there is one.</summary>
        private void AppendSummary(IScriptBuilder scriptBuilder, VariableInfo summaryReport, string reportCall)
        {
            // The same condition BuildScript uses to create the summary report, so a line is
            // appended only when the report variable has been assigned.
            if (ShowSummaryReports || SaveSummaryReports)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryReport.Name}.{nameof(Report.AppendHtml)}({reportCall})", scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>The metadata builder as the step's tables see it: the sweep's field is the innermost loop.</summary>
        private sealed class FieldLoopMetadataBuilder : IMeasurementResultsMetadataBuilder
        {
            /// <summary>
            /// The outer builder, to which tables and the metadata list are passed straight
            /// through.
            /// </summary>
            private readonly IMeasurementResultsMetadataBuilder builder;

            public FieldLoopMetadataBuilder(IMeasurementResultsMetadataBuilder builder, LoopInfo fieldLoop)
            {
                this.builder = builder;
                // The loop list is captured once here with the field loop first, so all tables
                // added later through this wrapper see the same loops.
                Loops = new[] { fieldLoop }.Concat(builder.Loops).ToList();
            }

            public IReadOnlyCollection<LoopInfo> Loops { get; }

            /// <summary>
            /// Reads pass through, so MetadataOffsets counts taken from the outer builder include
            /// the tables added through this wrapper.
            /// </summary>
            public IReadOnlyList<MeasurementResultsMetadata> MeasurementResultsMetadata => builder.MeasurementResultsMetadata;

            public void AddMetadata(MeasurementResultsMetadata metadata) => builder.AddMetadata(metadata);
        }

        /// <summary>
        /// Generates the subroutine used by the measurement to perform a resistivity measurement, replacing the fast resistivity
        /// measurement built into the driver.
        /// </summary>
        /// <param name="scriptBuilder">The code generator to use to generate the code.</param>
        /// <param name="loopVarSignature">The loop variable signature associated with a reverse memory stimulus node, or the empty string if none.</param>
        /// <param name="loopVarParams">A string of the loop variable names for use when calling the subroutine, or the empty string if none.</param>
        /// <param name="rawResistivityReport">The report showing the raw resistivity data.</param>
        /// <param name="resistivityMeasurementResultsCollection">The resistivity measurement results collection array that gets filled with resistivity measurement results.</param>
        private void GenerateResistivitySubroutine(
            IScriptBuilder scriptBuilder,
            string loopVarSignature,
            string loopVarParams,
            VariableInfo rawResistivityReport,
            VariableInfo resistivityMeasurementResultsCollection)
        {
            scriptBuilder.Subroutines.AppendLine();
            // The function returns this result; loopFieldDescription is its last parameter, after
            // the loop signature.
            var resultVar = new VariableInfo("result", "ResistivityMeasurementResult", returnDeclaration: true);
            var loopVarFieldDescriptionVar = new VariableInfo("loopFieldDescription", nameof(String), returnDeclaration: true);

            var functionSignature = new StringBuilder();
            functionSignature.Append($"Function {ResistivityFunctionName}(");
            var variableSeparator = string.Empty;

            // Without loop variables the description is the only parameter, so no separator
            // precedes it.
            if (!string.IsNullOrEmpty(loopVarSignature))
            {
                functionSignature.Append($"{loopVarSignature}");
                variableSeparator = ", ";
            }

            functionSignature.Append($"{variableSeparator}{loopVarFieldDescriptionVar.Name} As {loopVarFieldDescriptionVar.Type}) As {resultVar.Type}");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionSignature.ToString(), scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, $"Performing resistivity measurement");

            // Emits the resistivity setup and returns its variable together with the sample
            // thickness used, which the conversion below needs.
            var resistivityMeasurementSetupVar = this.GenerateResistivitySetup(scriptBuilder, out var workingSampleThickness);

            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(resultVar.BuildCode(), scriptBuilder.CurrentIndent));
            // Measures with the instrument's own MeasureResistivity, then converts the result into
            // rows of the shared resistivity collection with the geometry, thickness and loop
            // values.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resultVar.Name} = {HallInstrumentName}.MeasureResistivity({resistivityMeasurementSetupVar.Name})", scriptBuilder.CurrentIndent));

            variableSeparator = loopVarParams == string.Empty ? string.Empty : ", ";
            // Invariant formatting keeps the thickness's decimal point in the script whatever the
            // culture.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($"{resultVar.Name}.ConvertToMeasurementResults({resistivityMeasurementResultsCollection.Name}, {nameof(SampleType)}.{SampleGeometry}, {workingSampleThickness}{variableSeparator}{loopVarParams})"), scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            var rawDataDisplayedVar = new VariableInfo("rawDataDisplayed", "Boolean", initialValue: "False", returnDeclaration: true);
            var tablesDisplayedVar = new VariableInfo("tablesDisplayed", "Boolean", initialValue: "False", returnDeclaration: true);

            // The flag declarations are emitted only when their matching option is on, so the If
            // blocks below that read them must use the same conditions. They are Static, so they
            // keep their value from one call (one field) to the next.
            if (ShowRawData || SaveRawData)
            {
                // Turns the generated declaration into a Static one by replacing its first three
                // characters with the Static keyword.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Static" + rawDataDisplayedVar.BuildCode(0, true).Substring(3), scriptBuilder.CurrentIndent));
            }

            if (ShowTables)
            {
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("Static" + tablesDisplayedVar.BuildCode(0, true).Substring(3), scriptBuilder.CurrentIndent));
            }

            // Shown raw data opens a titled report, saved-only raw data a report that is not
            // shown; when neither option is on this stays null and is never emitted.
            string rawDataReportFunc = null;
            if (ShowRawData)
            {
                rawDataReportFunc = $"{rawResistivityReport.Name} = {nameof(Script)}.{nameof(Script.ShowReport)}(\"Resistivity Raw Data\")";
            }
            else if (SaveRawData)
            {
                rawDataReportFunc = $"{rawResistivityReport.Name} = {nameof(Script)}.{nameof(Script.CreateReport)}()";
            }

            if (ShowRawData || SaveRawData)
            {
                // The report is created only while the flag is still False, and the flag is set
                // right after, so the create call runs once in the run.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {rawDataDisplayedVar.Name} Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataReportFunc, scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawDataDisplayedVar.Name} = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            if (ShowTables)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {tablesDisplayedVar.Name} Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                // Create Results Tables of resistivity results.
                var resistivityTableAVar = new VariableInfo("tableA", "Table", returnDeclaration: true);
                var resistivityTableBVar = new VariableInfo("tableB", "Table", returnDeclaration: true);
                // On the first call only, the two resistivity tables are created from collection
                // entries 0 and 1 and placed in one results tab at positions (0, 0) and (1, 0);
                // later calls keep adding rows to the same collections.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resistivityTableAVar.BuildCode().TrimEnd()} = {nameof(Script)}.{nameof(Script.CreateTable)}({resistivityMeasurementResultsCollection.Name}(0))", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resistivityTableBVar.BuildCode().TrimEnd()} = {nameof(Script)}.{nameof(Script.CreateTable)}({resistivityMeasurementResultsCollection.Name}(1))", scriptBuilder.CurrentIndent));

                var resistivityTabVar = new VariableInfo("resistivityTab", "ResultsTab", returnDeclaration: true);

                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim {resistivityTabVar.Name} As {resistivityTabVar.Type} = {nameof(Script)}.{nameof(Script.CreateResultsTab)}(\"Resistivity Results Tables\", 2, 1)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resistivityTabVar.Name}.Add({resistivityTableAVar.Name}, 0, 0)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resistivityTabVar.Name}.Add({resistivityTableBVar.Name}, 1, 0)", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{resistivityTabVar.Name}.Show()", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{tablesDisplayedVar.Name} = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            // Insert commands to view or save raw data report.
            if (ShowRawData || SaveRawData)
            {
                // At every call a header labeled with this field's description and the
                // instrument's resistivity JSON, formatted, are appended, so the raw report grows
                // by one section per field.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(this.BuildRawDataLoopHeaderString(scriptBuilder, "resistivity", loopVarFieldDescriptionVar), scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawResistivityReport.Name}.AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawResistivityReport.Name}.{nameof(IReport.AppendText)}({nameof(Script)}.{nameof(Script.FormatJson)}({HallInstrumentName}.GetResistivityMeasurementResultsJson))", scriptBuilder.CurrentIndent));
            }

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, $"Resistivity measurement complete");
            // The return value is what BuildScript assigns to the zero-field or the in-loop
            // resistivity global.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {resultVar.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Generates the subroutine used by the measurement to perform optimization, replacing the optimization
        /// built into the driver.
        /// </summary>
        /// <param name="scriptBuilder">The code generator to use to generate the code.</param>
        /// <param name="loopVarSignature">The loop variable signature associated with a reverse memory stimulus node, or the empty string if none.</param>
        /// <param name="loopVarParams">A string of the loop variable names for use when calling the subroutine, or the empty string if none.</param>
        /// <param name="rawContactCheckReport">The report showing the raw optimization data.</param>
        /// <param name="contactCheckMeasurementResultsCollection">The optimization measurement results collection array that gets filled with optimization measurement results.</param>
        private void GenerateOptimizationSubroutine(
            IScriptBuilder scriptBuilder,
            string loopVarSignature,
            string loopVarParams,
            VariableInfo rawContactCheckReport,
            VariableInfo contactCheckMeasurementResultsCollection)
        {
            // Built like the resistivity function, for the in-loop contact check: signature,
            // setup, measurement, conversion into the shared contact check collection, results
            // display, then raw data.
            scriptBuilder.Subroutines.AppendLine();
            var loopVarFieldDescriptionVar = new VariableInfo("loopFieldDescription", nameof(String), returnDeclaration: true);

            var functionSignature = new StringBuilder();
            functionSignature.Append($"Function {OptimizationFunctionName}(");
            var variableSeparator = string.Empty;

            if (!string.IsNullOrEmpty(loopVarSignature))
            {
                functionSignature.Append($"{loopVarSignature}");
                variableSeparator = ", ";
            }

            functionSignature.Append($"{variableSeparator}{loopVarFieldDescriptionVar.Name} As {loopVarFieldDescriptionVar.Type}) As {nameof(ContactCheckMeasurementResult)}");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionSignature.ToString(), scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, $"Performing optimization");

            // Field and zero-field optimization share this setup generator (the optimization
            // setup with full optimization, else the contact check setup), so a change to it
            // affects both subroutines.
            AddContactCheckDeviceSetupScript(scriptBuilder);

            scriptBuilder.Subroutines.AppendLine();

            var optimizationResultVar = new VariableInfo("contactCheckMeasurementResult", nameof(ContactCheckMeasurementResult), returnDeclaration: true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(optimizationResultVar.BuildCode(), scriptBuilder.CurrentIndent));
            // The measurement call passes a variable named setup, so the setup script above must
            // declare one under that name.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{optimizationResultVar.Name} = {ContactCheckCommand}(setup)", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            variableSeparator = loopVarParams == string.Empty ? string.Empty : ", ";
            // Rows go to the contact check collection shared with the zero-field optimization,
            // tagged with the loop values.
            var convertToMeasurementResultsLine = $"{optimizationResultVar.Name}.ConvertToMeasurementResults({contactCheckMeasurementResultsCollection.Name}{variableSeparator}{loopVarParams})";

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(convertToMeasurementResultsLine, scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Optimization check results
            var optimizationCheckResultsTabVar = this.BuildContactCheckResults(scriptBuilder, rawContactCheckReport, contactCheckMeasurementResultsCollection, optimizationResultVar);

            // The raw header and contact check JSON are appended to the variable named by
            // BuildContactCheckResults' return value.
            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(this.BuildRawDataLoopHeaderString(scriptBuilder, "optimized contact check", loopVarFieldDescriptionVar), scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{optimizationCheckResultsTabVar}.AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{optimizationCheckResultsTabVar}.{nameof(IReport.AppendText)}({nameof(Script)}.{nameof(Script.FormatJson)}({HallInstrumentName}.GetContactCheckMeasurementResultsJson))", scriptBuilder.CurrentIndent));
            }

            scriptBuilder.Subroutines.AppendLine();
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, $"Optimization complete");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {optimizationResultVar.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Generates the subroutine used by the measurement to perform zero-field optimization, replacing the optimization
        /// built into the driver.
        /// </summary>
        /// <param name="scriptBuilder">The code generator to use to generate the code.</param>
        /// <param name="loopVarSignature">The loop variable signature associated with a reverse memory stimulus node, or the empty string if none.</param>
        /// <param name="loopVarParams">A string of the loop variable names for use when calling the subroutine, or the empty string if none.</param>
        /// <param name="rawZeroFieldContactCheckReport">The report showing the raw optimization data.</param>
        /// <param name="zeroFieldContactCheckMeasurementResultsCollection">The optimization measurement results collection array that gets filled with optimization measurement results.</param>
        private void GenerateZeroFieldOptimizationSubroutine(
            IScriptBuilder scriptBuilder,
            string loopVarSignature,
            string loopVarParams,
            VariableInfo rawZeroFieldContactCheckReport,
            VariableInfo zeroFieldContactCheckMeasurementResultsCollection)
        {
            scriptBuilder.Subroutines.AppendLine();
            var loopVarFieldDescriptionVar = new VariableInfo("loopFieldDescription", nameof(String), returnDeclaration: true);

            var functionSignature = new StringBuilder();
            // Built like GenerateOptimizationSubroutine, but under its own name, with its own
            // progress messages and raw header label, and through
            // BuildZeroFieldContactCheckResults; BuildScript calls it once, with loopField 0.
            functionSignature.Append($"Function {this.ZeroFieldOptimizationFunctionName}(");
            var variableSeparator = string.Empty;

            if (!string.IsNullOrEmpty(loopVarSignature))
            {
                functionSignature.Append($"{loopVarSignature}");
                variableSeparator = ", ";
            }

            functionSignature.Append($"{variableSeparator}{loopVarFieldDescriptionVar.Name} As {loopVarFieldDescriptionVar.Type}) As {nameof(ContactCheckMeasurementResult)}");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionSignature.ToString(), scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, $"Performing zero-field optimization");

            AddContactCheckDeviceSetupScript(scriptBuilder);

            scriptBuilder.Subroutines.AppendLine();

            var optimizationResultVar = new VariableInfo("contactCheckMeasurementResult", nameof(ContactCheckMeasurementResult), returnDeclaration: true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(optimizationResultVar.BuildCode(), scriptBuilder.CurrentIndent));
            // Uses the same ContactCheckCommand as the in-loop function, so full optimization
            // applies at zero field too.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{optimizationResultVar.Name} = {ContactCheckCommand}(setup)", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            variableSeparator = loopVarParams == string.Empty ? string.Empty : ", ";
            // Its rows go to the collection passed in, which BuildScript makes the same contact
            // check collection the in-loop function fills.
            var convertToMeasurementResultsLine = $"{optimizationResultVar.Name}.ConvertToMeasurementResults({zeroFieldContactCheckMeasurementResultsCollection.Name}{variableSeparator}{loopVarParams})";

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(convertToMeasurementResultsLine, scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Optimization check results
            var optimizationCheckResultsTabVar = this.BuildZeroFieldContactCheckResults(scriptBuilder, rawZeroFieldContactCheckReport, zeroFieldContactCheckMeasurementResultsCollection, optimizationResultVar);

            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(this.BuildRawDataLoopHeaderString(scriptBuilder, "zero-field optimized contact check", loopVarFieldDescriptionVar), scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
                // The zero-field raw data goes to the variable returned by
                // BuildZeroFieldContactCheckResults; the zero-field raw report is saved at the end
                // of the step only when this function ran.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{optimizationCheckResultsTabVar}.AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{optimizationCheckResultsTabVar}.{nameof(IReport.AppendText)}({nameof(Script)}.{nameof(Script.FormatJson)}({HallInstrumentName}.GetContactCheckMeasurementResultsJson))", scriptBuilder.CurrentIndent));
            }

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, $"Zero-field optimization complete");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"return {optimizationResultVar.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }
    }
}
