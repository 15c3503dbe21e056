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
using MCSPlatformCommon.Models;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// A four-wire IV curve: NumberOfPoints excitations from start to end, each measured through the
    /// driver's MeasureFourWire; a row per point and a chart of voltage against current.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M91FourWireIvCurveNode : NodeWithResults
    {
        #region Private Fields

        private const string TitleText = "M91 FastHall Four-Wire IV Curve";
        private const double DefaultCurrentExcitationStartInAmps = -1E-2;
        private const double DefaultCurrentExcitationEndInAmps = 1E-2;
        private const double DefaultVoltageExcitationStartInVolts = -5;
        private const double DefaultVoltageExcitationEndInVolts = 5;
        private const int DefaultNumberOfPoints = 11;
        private const double DefaultComplianceVoltageInVolts = 10;
        private const double DefaultCurrentLimitInAmps = 0.1;
        private const double DefaultBlankingTimeInMilliseconds = 2.0;
        private const int DefaultMaximumNumberOfSamples = 30;
        private const double DefaultMinimumSnr = 30;

        private M91FourWireIvCurveNodeValidator validator;

        private int excitationContactOne;
        private int excitationContactTwo;
        private int senseContactOne;
        private int senseContactTwo;
        private ExcitationType excitationType;
        private double currentExcitationStartInAmps;
        private double currentExcitationEndInAmps;
        private double voltageExcitationStartInVolts;
        private double voltageExcitationEndInVolts;
        private int numberOfPoints;
        private LoopSpacing spacing;
        private double complianceVoltageInVolts;
        private double currentLimitInAmps;
        private double blankingTimeInMilliseconds;
        private int maximumNumberOfSamples;
        private bool turnOffSnr;
        private bool useCustomMinimumSnrValue;
        private double minimumSnr;
        private bool excitationAutoRange;

        #endregion

        #region Constructors

        public M91FourWireIvCurveNode()
        {
            validator = new M91FourWireIvCurveNodeValidator();
            Name = TitleText;
            IsBranchNode = false;
            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("4-wireMeasurement.png");

            // Current goes through the outer contacts and the voltage is sensed on the inner ones.
            ExcitationContactOne = 1;
            ExcitationContactTwo = 4;
            SenseContactOne = 2;
            SenseContactTwo = 3;
            ExcitationType = ExcitationType.Current;
            CurrentExcitationStartInAmps = DefaultCurrentExcitationStartInAmps;
            CurrentExcitationEndInAmps = DefaultCurrentExcitationEndInAmps;
            VoltageExcitationStartInVolts = DefaultVoltageExcitationStartInVolts;
            VoltageExcitationEndInVolts = DefaultVoltageExcitationEndInVolts;
            NumberOfPoints = DefaultNumberOfPoints;
            Spacing = LoopSpacing.Linear;
            ComplianceVoltageInVolts = DefaultComplianceVoltageInVolts;
            CurrentLimitInAmps = DefaultCurrentLimitInAmps;
            BlankingTimeInMilliseconds = DefaultBlankingTimeInMilliseconds;
            MaximumNumberOfSamples = DefaultMaximumNumberOfSamples;
            UseCustomMinimumSnrValue = true;
            MinimumSnr = DefaultMinimumSnr;
            ExcitationAutoRange = true;
        }

        #endregion

        #region Public Properties

        public override bool IsSingleRowMeasurement => false;

        /// <summary>
        /// The selected instrument is the first DeviceMetadata entry. Setting it replaces every
        /// entry, and null leaves the list empty.
        /// </summary>
        public DeviceInfo SelectedInstrument
        {
            get => DeviceMetadata.FirstOrDefault();
            set
            {
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                }
                ValidateModel();
            }
        }

        /// <summary>
        /// The two source choices are views of ExcitationType, so exactly one is true.
        /// </summary>
        public bool UseSourceCurrent
        {
            get => ExcitationType == ExcitationType.Current;
            set => ExcitationType = value ? ExcitationType.Current : ExcitationType.Voltage;
        }

        public bool UseSourceVoltage
        {
            get => ExcitationType == ExcitationType.Voltage;
            set => ExcitationType = value ? ExcitationType.Voltage : ExcitationType.Current;
        }

        /// <summary>
        /// The excitations of the curve, in amps or volts as sourced, from start to end. Linear
        /// spacing steps by equal differences, logarithmic by equal ratios: for example 1 mA to
        /// 100 mA in 3 points gives 1, 10 and 100 mA, and -1 mA to -100 mA gives their negatives.
        /// </summary>
        public IReadOnlyList<double> ExcitationPoints
        {
            get
            {
                var start = UseSourceCurrent ? CurrentExcitationStartInAmps : VoltageExcitationStartInVolts;
                var end = UseSourceCurrent ? CurrentExcitationEndInAmps : VoltageExcitationEndInVolts;
                return Enumerable.Range(0, NumberOfPoints)
                                 .Select(i => (double)i / (NumberOfPoints - 1))
                                 .Select(f => Spacing == LoopSpacing.Logarithmic ? start * Math.Pow(end / start, f) : start * (1 - f) + end * f)
                                 .ToList();
            }
        }

        #endregion

        #region Public Data Members

        [DataMember]
        public int ExcitationContactOne
        {
            get => excitationContactOne;
            set
            {
                if (SetProperty(ref excitationContactOne, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public int ExcitationContactTwo
        {
            get => excitationContactTwo;
            set
            {
                if (SetProperty(ref excitationContactTwo, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public int SenseContactOne
        {
            get => senseContactOne;
            set
            {
                if (SetProperty(ref senseContactOne, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public int SenseContactTwo
        {
            get => senseContactTwo;
            set
            {
                if (SetProperty(ref senseContactTwo, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public ExcitationType ExcitationType
        {
            get => excitationType;
            set
            {
                if (SetProperty(ref excitationType, value))
                {
                    RaisePropertyChanged(nameof(UseSourceCurrent));
                    RaisePropertyChanged(nameof(UseSourceVoltage));
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double CurrentExcitationStartInAmps
        {
            get => currentExcitationStartInAmps;
            set
            {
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
        public double BlankingTimeInMilliseconds
        {
            get => blankingTimeInMilliseconds;
            set
            {
                if (SetProperty(ref blankingTimeInMilliseconds, value))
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

        /// <summary>
        /// No minimum SNR: each point takes all MaximumNumberOfSamples samples. It wins over
        /// UseCustomMinimumSnrValue; with neither set, the instrument's default SNR is used.
        /// </summary>
        [DataMember]
        public bool TurnOffSnr
        {
            get => turnOffSnr;
            set
            {
                if (SetProperty(ref turnOffSnr, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public bool UseCustomMinimumSnrValue
        {
            get => useCustomMinimumSnrValue;
            set
            {
                if (SetProperty(ref useCustomMinimumSnrValue, value))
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

        #region Private Properties

        /// <summary>
        /// The script falls back to the fixed instrument variable name when no device is selected.
        /// </summary>
        private string InstrumentName => SelectedInstrument?.Name ?? "M91FastHall";

        #endregion

        #region Public Methods

        /// <summary>
        /// The results table is a script global, made with its chart once at the start of Main; the
        /// node code runs the points where the node stands, so enclosing loop variables are in scope.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            var measurementResults = new VariableInfo(GetMeasurementResultsVariableName(), nameof(MeasurementResults));
            scriptBuilder.GlobalVariables.Add(measurementResults);

            var initSubroutine = BuildInitSubroutine(scriptBuilder, measurementResults);
            scriptBuilder.StartOfMain.AppendLine($"Call {initSubroutine}");
            AssembleNodeCode(scriptBuilder, measurementResults);
        }

        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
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
            if (!base.Equals(model) || model is not M91FourWireIvCurveNode other)
            {
                return false;
            }

            return DeviceMetadata.Equals(other.DeviceMetadata) &&
                   ExcitationContactOne == other.ExcitationContactOne &&
                   ExcitationContactTwo == other.ExcitationContactTwo &&
                   SenseContactOne == other.SenseContactOne &&
                   SenseContactTwo == other.SenseContactTwo &&
                   ExcitationType == other.ExcitationType &&
                   MathHelper.AreEqual(CurrentExcitationStartInAmps, other.CurrentExcitationStartInAmps) &&
                   MathHelper.AreEqual(CurrentExcitationEndInAmps, other.CurrentExcitationEndInAmps) &&
                   MathHelper.AreEqual(VoltageExcitationStartInVolts, other.VoltageExcitationStartInVolts) &&
                   MathHelper.AreEqual(VoltageExcitationEndInVolts, other.VoltageExcitationEndInVolts) &&
                   NumberOfPoints == other.NumberOfPoints &&
                   Spacing == other.Spacing &&
                   MathHelper.AreEqual(ComplianceVoltageInVolts, other.ComplianceVoltageInVolts) &&
                   MathHelper.AreEqual(CurrentLimitInAmps, other.CurrentLimitInAmps) &&
                   MathHelper.AreEqual(BlankingTimeInMilliseconds, other.BlankingTimeInMilliseconds) &&
                   MaximumNumberOfSamples == other.MaximumNumberOfSamples &&
                   TurnOffSnr == other.TurnOffSnr &&
                   UseCustomMinimumSnrValue == other.UseCustomMinimumSnrValue &&
                   MathHelper.AreEqual(MinimumSnr, other.MinimumSnr) &&
                   ExcitationAutoRange == other.ExcitationAutoRange;
        }

        public bool Equals(M91FourWireIvCurveNode other) => ((Node)this).Equals((Node)other);

        public M91FourWireIvCurveNode Copy()
        {
            var copy = new M91FourWireIvCurveNode
            {
                ExcitationContactOne = ExcitationContactOne,
                ExcitationContactTwo = ExcitationContactTwo,
                SenseContactOne = SenseContactOne,
                SenseContactTwo = SenseContactTwo,
                ExcitationType = ExcitationType,
                CurrentExcitationStartInAmps = CurrentExcitationStartInAmps,
                CurrentExcitationEndInAmps = CurrentExcitationEndInAmps,
                VoltageExcitationStartInVolts = VoltageExcitationStartInVolts,
                VoltageExcitationEndInVolts = VoltageExcitationEndInVolts,
                NumberOfPoints = NumberOfPoints,
                Spacing = Spacing,
                ComplianceVoltageInVolts = ComplianceVoltageInVolts,
                CurrentLimitInAmps = CurrentLimitInAmps,
                BlankingTimeInMilliseconds = BlankingTimeInMilliseconds,
                MaximumNumberOfSamples = MaximumNumberOfSamples,
                TurnOffSnr = TurnOffSnr,
                UseCustomMinimumSnrValue = UseCustomMinimumSnrValue,
                MinimumSnr = MinimumSnr,
                ExcitationAutoRange = ExcitationAutoRange,
            };

            // Every device entry is copied, not only the selected instrument.
            copy.DeviceMetadata.AddRange(DeviceMetadata);
            CopyHelper(copy);
            copy.ValidateModel();
            return copy;
        }

        public override Node CopyNode() => Copy();

        #endregion

        #region Private Methods

        protected override ValidationResult Validate() => validator?.Validate(this) ?? new ValidationResult();

        private string GetMeasurementResultsVariableName()
        {
            return $"fourWireIvCurveResults_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// The order must match the AddRow arguments in AssembleNodeCode after the loop columns;
        /// the chart plots the Voltage column against the Current column.
        /// </summary>
        private IEnumerable<ColumnInfo> BuildColumnInfoList()
        {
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

        private string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            var initSubroutineName = $"InitFourWireIvCurve_{ScriptFriendlyAddress}";
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Sub {initSubroutineName}");
            scriptBuilder.Indent();

            // This appends this node's metadata to the builder, so Last() is this node's table.
            BuildMeasurementResultsMetadata(scriptBuilder);
            var metadata = scriptBuilder.MeasurementResultsMetadata.Last();
            DeclareMeasurementResult(scriptBuilder, measurementResults.Name, metadata.Name, metadata.Columns);
            scriptBuilder.Subroutines.Append($"Script.ShowTable({measurementResults.Name})".Indent(scriptBuilder.CurrentIndent));

            // The names carry the address suffix so two nodes of this type do not declare the same
            // Dim names.
            var resultsTab = new VariableInfo("ivCurveTab_" + ScriptFriendlyAddress, nameof(ResultsTab));
            var chart = new VariableInfo("ivCurveChart_" + ScriptFriendlyAddress, nameof(Chart));
            var xAxis = new VariableInfo("ivCurveXAxis_" + ScriptFriendlyAddress, nameof(XAxis));
            var yAxis = new VariableInfo("ivCurveYAxis_" + ScriptFriendlyAddress, nameof(YAxis));
            var chartPen = new VariableInfo("ivCurvePen_" + ScriptFriendlyAddress, nameof(ChartPen));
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

            foreach (var line in lines)
            {
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
            }

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");
            return initSubroutineName;
        }

        /// <summary>
        /// The points are written into the script as an array; each is measured and kept as an
        /// IvCurvePoint, which gives the row.
        /// </summary>
        private void AssembleNodeCode(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            var runFunctionName = GenerateRunPointFunction(scriptBuilder);
            var excitation = new VariableInfo($"ivExcitation_{ScriptFriendlyAddress}", nameof(Double));
            var result = new VariableInfo($"ivResult_{ScriptFriendlyAddress}", nameof(FourWireMeasurementResult));
            var point = new VariableInfo($"ivPoint_{ScriptFriendlyAddress}", nameof(IvCurvePoint));
            var points = string.Join(", ", ExcitationPoints.Select(p => p.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));

            // Enclosing loops come first, outermost first, as GetMeasurementResultsMetadata puts
            // their columns.
            var values = new List<string>();
            foreach (var loop in scriptBuilder.Loops.Reverse())
            {
                values.Add(loop.NominalValueVar.Name);
                if (loop.MeasuredValueVar != null)
                {
                    values.Add(loop.MeasuredValueVar.InlineCode);
                }
            }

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
            code.Append($"For Each {excitation.Name} As {excitation.Type} In New {excitation.Type}() {{{points}}}".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            code.Append($"Dim {result.Name} As {result.Type} = {runFunctionName}({excitation.Name})".Indent(scriptBuilder.CurrentIndent));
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
            var functionName = $"RunFourWireIvPoint_{ScriptFriendlyAddress}";
            var excitation = new VariableInfo("excitation", nameof(Double));
            var setup = new VariableInfo("setup", nameof(FourWireMeasurementSetup));

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Function {functionName}({excitation.Name} As {excitation.Type}) As {nameof(FourWireMeasurementResult)}");
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"Dim {setup.Name} As {setup.Type} = {setup.Type}.{nameof(FourWireMeasurementSetup.Create)}()".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"With {setup.Name}".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // In current mode the compliance is a voltage; in voltage mode it is a current in amps.
            var lines = new List<string>
            {
                $".{nameof(FourWireMeasurementSetup.ContactPairExcitation)} = {nameof(ContactPair)}.{nameof(ContactPair.Create)}({ExcitationContactOne}, {ExcitationContactTwo})",
                $".{nameof(FourWireMeasurementSetup.ContactPairSense)} = {nameof(ContactPair)}.{nameof(ContactPair.Create)}({SenseContactOne}, {SenseContactTwo})",
                $".{nameof(FourWireMeasurementSetup.ExcitationType)} = {nameof(ExcitationType)}.{ExcitationType}",
                $".{nameof(FourWireMeasurementSetup.ExcitationValue)} = {excitation.Name}",
                FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ComplianceLimit)} = {(UseSourceCurrent ? ComplianceVoltageInVolts : CurrentLimitInAmps)}"),
                FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.BlankingTimeInSeconds)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({BlankingTimeInMilliseconds / 1000})"),
                $".{nameof(FourWireMeasurementSetup.MaximumNumberOfSamples)} = {nameof(SpecialInteger)}.{nameof(SpecialInteger.Create)}({MaximumNumberOfSamples})",
            };

            // No SNR means an SNR that is never reached; otherwise the custom value or the
            // setup's default.
            if (TurnOffSnr)
            {
                lines.Add($".{nameof(FourWireMeasurementSetup.MinimumResistanceSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Infinity)}");
            }
            else if (UseCustomMinimumSnrValue)
            {
                lines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.MinimumResistanceSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({MinimumSnr})"));
            }

            if (!ExcitationAutoRange)
            {
                var range = ExcitationPoints.Max(Math.Abs);
                lines.Add($".{nameof(FourWireMeasurementSetup.ExcitationAutoRange)} = False");
                lines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ExcitationRange)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({range})"));
            }

            foreach (var line in lines)
            {
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
            }

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End With".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"Return {InstrumentName}.{nameof(M91FastHallDriver.MeasureFourWire)}({setup.Name})".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Function");
            return functionName;
        }

        /// <summary>
        /// The validator is not a data member, and the constructor does not run on load.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            validator ??= new M91FourWireIvCurveNodeValidator();
        }

        #endregion
    }
}
