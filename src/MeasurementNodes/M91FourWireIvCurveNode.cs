/*
 * Builds a four-wire IV sweep for the M91 script. A list of excitations is computed from the
 * settings and written into the script as an array literal. Each entry is measured by a generated
 * per-point function, and its averages become one results row. BuildColumnInfoList, the AddRow
 * argument order in AssembleNodeCode and the chart series in BuildInitSubroutine all refer to the
 * same columns, so changing one needs the others to follow. Every setting setter revalidates the
 * node when its value changes. The validator is restored after deserialization because the
 * constructor does not run then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MeasurementNodes.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.ResultsDisplay.Charts;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// A four-wire IV curve: NumberOfPoints excitations from start to end, each measured through the
    /// driver's MeasureFourWire; a row per point and a chart of voltage against current.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M91FourWireIvCurveNode : M91FourWireNodeBase
    {
        #region Private Fields

        /// <summary>
        /// Passed to the base constructor.
        /// </summary>
        private const string TitleText = "M91 FastHall Four-Wire IV Curve";
        /// <summary>
        /// The defaults sweep -10 mA to 10 mA when sourcing current, or -5 V to 5 V when sourcing
        /// voltage.
        /// </summary>
        private const double DefaultCurrentExcitationStartInAmps = -1E-2;
        private const double DefaultCurrentExcitationEndInAmps = 1E-2;
        private const double DefaultVoltageExcitationStartInVolts = -5;
        private const double DefaultVoltageExcitationEndInVolts = 5;
        /// <summary>
        /// Eleven linear points from -10 mA to 10 mA step by 2 mA: -10, -8, ..., 8, 10 mA.
        /// </summary>
        private const int DefaultNumberOfPoints = 11;
        /// <summary>
        /// Compliance voltage for current sourcing; CurrentLimitInAmps below is the compliance for
        /// voltage sourcing.
        /// </summary>
        private const double DefaultComplianceVoltageInVolts = 10;
        private const double DefaultCurrentLimitInAmps = 0.1;
        /// <summary>
        /// The sample count and minimum SNR are passed unchanged to GenerateMeasureFunction for
        /// every point.
        /// </summary>
        private const int DefaultMaximumNumberOfSamples = 30;
        private const double DefaultMinimumSnr = 30;

        /// <summary>
        /// Not a data member; it is recreated in OnDeserialized.
        /// </summary>
        private M91FourWireIvCurveNodeValidator validator;

        /// <summary>
        /// Backing fields, written only through the property setters so every change triggers
        /// revalidation.
        /// </summary>
        private double currentExcitationStartInAmps;
        private double currentExcitationEndInAmps;
        private double voltageExcitationStartInVolts;
        private double voltageExcitationEndInVolts;
        private int numberOfPoints;
        private LoopSpacing spacing;
        private double complianceVoltageInVolts;
        private double currentLimitInAmps;
        private int maximumNumberOfSamples;
        private double minimumSnr;
        private bool excitationAutoRange;

        #endregion

        #region Constructors

        public M91FourWireIvCurveNode()
            : base(TitleText)
        {
            // Assigned before the property setters below, because each setter calls ValidateModel
            // and Validate needs the validator.
            validator = new M91FourWireIvCurveNodeValidator();
            CurrentExcitationStartInAmps = DefaultCurrentExcitationStartInAmps;
            CurrentExcitationEndInAmps = DefaultCurrentExcitationEndInAmps;
            VoltageExcitationStartInVolts = DefaultVoltageExcitationStartInVolts;
            VoltageExcitationEndInVolts = DefaultVoltageExcitationEndInVolts;
            NumberOfPoints = DefaultNumberOfPoints;
            Spacing = LoopSpacing.Linear;
            ComplianceVoltageInVolts = DefaultComplianceVoltageInVolts;
            CurrentLimitInAmps = DefaultCurrentLimitInAmps;
            MaximumNumberOfSamples = DefaultMaximumNumberOfSamples;
            MinimumSnr = DefaultMinimumSnr;
            // With auto range on, the per-point function emits no range lines.
            ExcitationAutoRange = true;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Each excitation point adds its own row, so one run produces NumberOfPoints rows.
        /// </summary>
        public override bool IsSingleRowMeasurement => false;

        /// <summary>
        /// The excitations of the curve, in amps or volts as sourced, from start to end. Linear
        /// spacing steps by equal differences, logarithmic by equal ratios: for example 1 mA to
        /// 100 mA in 3 points gives 1, 10 and 100 mA, and -1 mA to -100 mA gives their negatives.
        /// </summary>
        public IReadOnlyList<double> ExcitationPoints
        {
            get
            {
                // Only one start and end pair is used for a curve; UseSourceCurrent decides which,
                // and the other pair is kept unchanged.
                var start = UseSourceCurrent ? CurrentExcitationStartInAmps : VoltageExcitationStartInVolts;
                var end = UseSourceCurrent ? CurrentExcitationEndInAmps : VoltageExcitationEndInVolts;
                // f runs from 0 to 1 in NumberOfPoints steps. With the defaults (11 points, -0.01
                // A to 0.01 A, linear) f = i/10 and the value is -0.01 + 0.002·i. NumberOfPoints
                // of 0 gives an empty list.
                return Enumerable.Range(0, NumberOfPoints)
                                 .Select(i => (double)i / (NumberOfPoints - 1))
                                 .Select(f => Spacing == LoopSpacing.Logarithmic ? start * Math.Pow(end / start, f) : start * (1 - f) + end * f)
                                 .ToList();
            }
        }

        #endregion

        #region Public Data Members

        /// <summary>
        /// Used only when UseSourceCurrent is true.
        /// </summary>
        [DataMember]
        public double CurrentExcitationStartInAmps
        {
            get => currentExcitationStartInAmps;
            set
            {
                // SetProperty returns true only when the value actually changes, so setting the
                // same value does not revalidate.
                if (SetProperty(ref currentExcitationStartInAmps, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double CurrentExcitationEndInAmps
        {
            get => currentExcitationEndInAmps;
            set
            {
                if (SetProperty(ref currentExcitationEndInAmps, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Used only when sourcing voltage.
        /// </summary>
        [DataMember]
        public double VoltageExcitationStartInVolts
        {
            get => voltageExcitationStartInVolts;
            set
            {
                if (SetProperty(ref voltageExcitationStartInVolts, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double VoltageExcitationEndInVolts
        {
            get => voltageExcitationEndInVolts;
            set
            {
                if (SetProperty(ref voltageExcitationEndInVolts, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Counts both end points, so 11 points make 10 intervals.
        /// </summary>
        [DataMember]
        public int NumberOfPoints
        {
            get => numberOfPoints;
            set
            {
                if (SetProperty(ref numberOfPoints, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Logarithmic spacing multiplies by a fixed ratio between points; linear spacing adds a
        /// fixed step.
        /// </summary>
        [DataMember]
        public LoopSpacing Spacing
        {
            get => spacing;
            set
            {
                if (SetProperty(ref spacing, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// The compliance while sourcing current.
        /// </summary>
        [DataMember]
        public double ComplianceVoltageInVolts
        {
            get => complianceVoltageInVolts;
            set
            {
                if (SetProperty(ref complianceVoltageInVolts, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// The compliance while sourcing voltage.
        /// </summary>
        [DataMember]
        public double CurrentLimitInAmps
        {
            get => currentLimitInAmps;
            set
            {
                if (SetProperty(ref currentLimitInAmps, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public int MaximumNumberOfSamples
        {
            get => maximumNumberOfSamples;
            set
            {
                if (SetProperty(ref maximumNumberOfSamples, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double MinimumSnr
        {
            get => minimumSnr;
            set
            {
                if (SetProperty(ref minimumSnr, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// When off, the excitation range is fixed for the whole curve at its largest excitation, so
        /// the instrument does not change range between points.
        /// </summary>
        [DataMember]
        public bool ExcitationAutoRange
        {
            get => excitationAutoRange;
            set
            {
                if (SetProperty(ref excitationAutoRange, value))
                {
                    ValidateModel();
                }
            }
        }

        #endregion

        #region Public Methods

        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            // The variable name here must match the name AssembleNodeCode appends rows to, which
            // comes from GetMeasurementResultsVariableName.
            var metadata = GetMeasurementResultsMetadata(
                ScriptFriendlyAddress,
                $"Four-Wire IV Curve {CurrentAddress} results",
                GetMeasurementResultsVariableName(),
                metadataBuilder.Loops,
                BuildColumnInfoList().ToArray());

            metadataBuilder.AddMetadata(metadata);
        }

        public override bool Equals(Node model)
        {
            // The base comparison runs first; a node of another type, including null, is never
            // equal.
            if (!base.Equals(model) || model is not M91FourWireIvCurveNode other)
            {
                return false;
            }

            // Doubles are compared through MathHelper.AreEqual; ints, enums and bools with ==.
            return MathHelper.AreEqual(CurrentExcitationStartInAmps, other.CurrentExcitationStartInAmps) &&
                   MathHelper.AreEqual(CurrentExcitationEndInAmps, other.CurrentExcitationEndInAmps) &&
                   MathHelper.AreEqual(VoltageExcitationStartInVolts, other.VoltageExcitationStartInVolts) &&
                   MathHelper.AreEqual(VoltageExcitationEndInVolts, other.VoltageExcitationEndInVolts) &&
                   NumberOfPoints == other.NumberOfPoints &&
                   Spacing == other.Spacing &&
                   MathHelper.AreEqual(ComplianceVoltageInVolts, other.ComplianceVoltageInVolts) &&
                   MathHelper.AreEqual(CurrentLimitInAmps, other.CurrentLimitInAmps) &&
                   MaximumNumberOfSamples == other.MaximumNumberOfSamples &&
                   MathHelper.AreEqual(MinimumSnr, other.MinimumSnr) &&
                   ExcitationAutoRange == other.ExcitationAutoRange;
        }

        /// <summary>
        /// Routes through the Node overload so both comparisons use the same field list.
        /// </summary>
        public bool Equals(M91FourWireIvCurveNode other) => this.Equals((Node)other);

        public M91FourWireIvCurveNode Copy()
        {
            // Each initializer assignment goes through a setter and revalidates.
            var copy = new M91FourWireIvCurveNode
            {
                CurrentExcitationStartInAmps = CurrentExcitationStartInAmps,
                CurrentExcitationEndInAmps = CurrentExcitationEndInAmps,
                VoltageExcitationStartInVolts = VoltageExcitationStartInVolts,
                VoltageExcitationEndInVolts = VoltageExcitationEndInVolts,
                NumberOfPoints = NumberOfPoints,
                Spacing = Spacing,
                ComplianceVoltageInVolts = ComplianceVoltageInVolts,
                CurrentLimitInAmps = CurrentLimitInAmps,
                MaximumNumberOfSamples = MaximumNumberOfSamples,
                MinimumSnr = MinimumSnr,
                ExcitationAutoRange = ExcitationAutoRange,
            };

            CopyHelper(copy);
            // Revalidates after CopyHelper, so the result also reflects the copied base settings
            // such as UseSourceCurrent.
            copy.ValidateModel();
            return copy;
        }

        public override Node CopyNode() => Copy();

        #endregion

        #region Private Methods

        protected override ValidationResult Validate() => validator?.Validate(this) ?? new ValidationResult();

        protected override string GetMeasurementResultsVariableName()
        {
            // Ends in ScriptFriendlyAddress so each IV node fills its own results variable.
            return $"fourWireIvCurveResults_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// The order must match the AddRow arguments in AssembleNodeCode after the loop columns;
        /// the chart plots the Voltage column against the Current column.
        /// </summary>
        private IEnumerable<ColumnInfo> BuildColumnInfoList()
        {
            // The excitation column's unit label follows UseSourceCurrent: "Excitation [A]" or
            // "Excitation [V]".
            return new List<ColumnInfo>
            {
                new ColumnInfo(Id, "Excitation", DataType.Double, UseSourceCurrent ? "Excitation [A]" : "Excitation [V]"),
                new ColumnInfo(Id, "Resistance", DataType.Double, "Resistance [ohm]"),
                new ColumnInfo(Id, "Voltage", DataType.Double, "Voltage [V]"),
                new ColumnInfo(Id, "Current", DataType.Double, "Current [A]"),
                new ColumnInfo(Id, "InCompliance", DataType.Bool, null),
                new ColumnInfo(Id, "VoltageOverload", DataType.Bool, null),
                new ColumnInfo(Id, "CurrentOverload", DataType.Bool, null),
            };
        }

        /// <summary>
        /// The results table is made with its chart of voltage against current.
        /// </summary>
        protected override string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            // The names carry the address suffix so two nodes of this type do not declare the same
            // Dim names.
            var resultsTab = new VariableInfo("ivCurveTab_" + ScriptFriendlyAddress, nameof(ResultsTab));
            var chart = new VariableInfo("ivCurveChart_" + ScriptFriendlyAddress, nameof(Chart));
            var xAxis = new VariableInfo("ivCurveXAxis_" + ScriptFriendlyAddress, nameof(XAxis));
            var yAxis = new VariableInfo("ivCurveYAxis_" + ScriptFriendlyAddress, nameof(YAxis));
            var chartPen = new VariableInfo("ivCurvePen_" + ScriptFriendlyAddress, nameof(ChartPen));
            // The chart's series reads the "Current" column for x and the "Voltage" column for y,
            // so those column names must stay as declared in BuildColumnInfoList.
            var lines = new[]
            {
                $"Dim {resultsTab.Name} As {resultsTab.Type} = Script.{nameof(ScriptCommands.CreateResultsTab)}(\"Four-Wire IV Curve {CurrentAddress}\", 1, 1)",
                $"{resultsTab.Name}.{nameof(ResultsTab.Show)}",
                $"Dim {chart.Name} As {chart.Type} = Script.{nameof(ScriptCommands.CreateChart)}()",
                $"{chart.Name}.{nameof(Chart.Title)} = \"IV Curve {CurrentAddress}\"",
                $"{resultsTab.Name}.{nameof(ResultsTab.Add)}({chart.Name}, 0, 0)",
                $"Dim {xAxis.Name} As {xAxis.Type} = {chart.Name}.{nameof(Chart.AddXAxis)}(\"Current (amp)\", \"G5\", {nameof(XAxisScale)}.{XAxisScale.Linear})",
                $"Dim {yAxis.Name} As {yAxis.Type} = {chart.Name}.{nameof(Chart.AddYAxis)}(\"Voltage (volts)\", \"G5\", {nameof(YAxisScale)}.{YAxisScale.Linear})",
                $"Dim {chartPen.Name} As {chartPen.Type} = Script.{nameof(ScriptCommands.CreatePen)}(Colors.SteelBlue, {nameof(PointShape)}.{PointShape.Circle}, 4, {nameof(LineStyle)}.{LineStyle.Connected}, 2)",
                $"{chart.Name}.{nameof(Chart.AddSeries)}({measurementResults.Name}, {xAxis.Name}, \"Current\", {yAxis.Name}, \"Voltage\", {chartPen.Name})",
            };

            // The base overload wraps these lines in a subroutine with the given name.
            return BuildInitSubroutine(scriptBuilder, measurementResults, $"InitFourWireIvCurve_{ScriptFriendlyAddress}", lines);
        }

        /// <summary>
        /// The points are written into the script as an array; each is measured and kept as an
        /// IvCurvePoint, which gives the row.
        /// </summary>
        protected override void AssembleNodeCode(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            // The point function is emitted into Subroutines first so that its name is known for
            // the call inside the loop.
            var runFunctionName = GenerateRunPointFunction(scriptBuilder);
            var excitation = new VariableInfo($"ivExcitation_{ScriptFriendlyAddress}", nameof(Double));
            var result = new VariableInfo($"ivResult_{ScriptFriendlyAddress}", nameof(FourWireMeasurementResult));
            var point = new VariableInfo($"ivPoint_{ScriptFriendlyAddress}", nameof(IvCurvePoint));
            // The "R" format with the invariant culture writes each point so that it parses back
            // to the same double, always with '.' as the decimal point.
            var points = string.Join(", ", ExcitationPoints.Select(p => p.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));

            // Loop columns come first, then the point's members in BuildColumnInfoList order.
            var values = GetLoopValues(scriptBuilder);
            values.AddRange(new[]
            {
                nameof(IvCurvePoint.Source),
                nameof(IvCurvePoint.ResistanceInOhms),
                nameof(IvCurvePoint.VoltageInVolts),
                nameof(IvCurvePoint.CurrentInAmps),
                nameof(IvCurvePoint.InCompliance),
                nameof(IvCurvePoint.VoltageOverload),
                nameof(IvCurvePoint.CurrentOverload),
            }.Select(member => $"{point.Name}.{member}"));

            var code = scriptBuilder.NodeCode;
            code.Append($"Script.{nameof(IScript.SetRunningStep)}(\"{CurrentAddress}\")".Indent(scriptBuilder.CurrentIndent));
            // With the defaults the emitted loop is For Each over New Double() {-0.01, ..., 0.01}.
            // An empty list emits an empty array, and the body never runs.
            code.Append($"For Each {excitation.Name} As {excitation.Type} In New {excitation.Type}() {{{points}}}".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            code.Append($"Dim {result.Name} As {result.Type} = {runFunctionName}({excitation.Name})".Indent(scriptBuilder.CurrentIndent));
            // Each row keeps the requested excitation next to the measured averages and the three
            // status flags.
            code.Append($"Dim {point.Name} As New {point.Type}({excitation.Name}, {result.Name}.{nameof(FourWireMeasurementResult.ResistanceAverageInOhms)}, {result.Name}.{nameof(FourWireMeasurementResult.VoltageAverageInVolts)}, {result.Name}.{nameof(FourWireMeasurementResult.CurrentAverageInAmps)}, {result.Name}.{nameof(FourWireMeasurementResult.InCompliance)}, {result.Name}.{nameof(FourWireMeasurementResult.VoltageOverload)}, {result.Name}.{nameof(FourWireMeasurementResult.CurrentOverload)})".Indent(scriptBuilder.CurrentIndent));
            code.Append($"{measurementResults.Name}.{nameof(MeasurementResults.AddRow)}({string.Join(", ", values)})".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            code.Append($"Next".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Generates the function that measures one point: it fills a FourWireMeasurementSetup
        /// from the settings and the given excitation; returns the function name.
        /// </summary>
        private string GenerateRunPointFunction(IScriptBuilder scriptBuilder)
        {
            // The point function's only parameter; excitationLines assigns it to ExcitationValue.
            var excitation = new VariableInfo("excitation", nameof(Double));

            // In current mode the compliance is a voltage; in voltage mode it is a current in amps.
            var excitationLines = new[]
            {
                $".{nameof(FourWireMeasurementSetup.ExcitationValue)} = {excitation.Name}",
                FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ComplianceLimit)} = {(UseSourceCurrent ? ComplianceVoltageInVolts : CurrentLimitInAmps)}"),
            };

            var rangeLines = new List<string>();
            if (!ExcitationAutoRange)
            {
                // The fixed range is the largest absolute excitation: the defaults in current mode
                // give 0.01, and 1 mA to 100 mA gives 0.1.
                var range = ExcitationPoints.Max(Math.Abs);
                rangeLines.Add($".{nameof(FourWireMeasurementSetup.ExcitationAutoRange)} = False");
                // Invariant formatting keeps a '.' decimal point in the emitted number.
                rangeLines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ExcitationRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({range})"));
            }

            // The function name ends in ScriptFriendlyAddress to keep it unique per node.
            // rangeLines stays empty when auto range is on.
            return GenerateMeasureFunction(scriptBuilder, $"RunFourWireIvPoint_{ScriptFriendlyAddress}", $"{excitation.Name} As {excitation.Type}", excitationLines, MaximumNumberOfSamples, MinimumSnr, rangeLines);
        }

        /// <summary>
        /// The validator is not a data member, and the constructor does not run on load.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Only replaces a missing validator, leaving an existing one in place.
            validator ??= new M91FourWireIvCurveNodeValidator();
        }

        #endregion
    }
}
