/*
 * Configures an M91 instrument measurement in which a current or voltage source drives two
 * contacts, two other contacts are sensed, and current and voltage are sampled at a fixed
 * interval, then writes the matching script code. Settings are serialized data members whose
 * setters revalidate when they change. BuildScript registers a global results variable and appends
 * calls to three generated Subs in order: one declares the results table, one builds voltage,
 * current and resistance charts against time, and one configures the instrument, loops over the
 * samples and then reconfigures the source. OnDeserialized restores the validator and turns stored
 * numeric ranges into enum ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.Serialization;
using PrisaDex.ResultsDisplay.Charts;
using FluentValidation.Results;
using PrisaDex;
using PrisaDex.MeasurementNodes.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Only members marked DataMember take part in serialization, including the two private
    /// nullable range properties. The validator field is not one of them, which is why
    /// OnDeserialized has to create it again.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M91VoltageVsSettleTimeNode : NodeWithResults
    {
        #region Private Fields

        /// <summary>
        /// Used as the node's Name in the constructor.
        /// </summary>
        private const string TitleText = "M91 Voltage vs. Settle Time Measurement";

        /// <summary>
        /// The IEEE 488.2 reset command, written to the instrument as the first action of the run
        /// subroutine, before any configuration.
        /// </summary>
        private const string ResetCommand = "*RST";
        
        /// <summary>
        /// Created in the constructor, and in OnDeserialized since the constructor does not run on
        /// load. Validate returns null until this field is assigned.
        /// </summary>
        private M91VoltageVsSettleTimeNodeValidator validator;

        /// <summary>
        /// The four contact numbers are passed in this order (excitation one, excitation two, sense
        /// one, sense two) to CalibrationConfigureMux in the run subroutine.
        /// </summary>
        private int excitationContactOne;

        private int excitationContactTwo;

        private int senseContactOne;

        private int senseContactTwo;

        /// <summary>
        /// Chooses the branch in the run subroutine: Current uses currentAmplitude with
        /// complianceVoltage and the current source range table, any other value uses
        /// voltageAmplitude with complianceCurrent and the voltage source range table.
        /// </summary>
        private ExcitationType excitationType;

        /// <summary>
        /// Only read when excitationType is Current. It also picks the source range through
        /// CalculateSourceRangeFromAmplitude.
        /// </summary>
        private double currentAmplitude;

        /// <summary>
        /// Only read when excitationType is not Current, and then paired with complianceCurrent.
        /// </summary>
        private double voltageAmplitude;

        private double complianceCurrent;

        private double complianceVoltage;

        /// <summary>
        /// Number of rows the run loop adds. Zero gives a loop bound of -1, so the generated loop
        /// body does not run.
        /// </summary>
        private int numberOfSamples;

        /// <summary>
        /// Seconds between samples. It is used twice in the run subroutine: as the multiplier for
        /// each row's time value and as the base of the Wait between samples.
        /// </summary>
        private double sampleTime;

        /// <summary>
        /// Both measure ranges are written into the script as their integer enum values, not as
        /// names.
        /// </summary>
        private M91VoltageMeasureRange voltageMeasureRange;

        private M91CurrentMeasureRange currentMeasureRange;

        #endregion

        #region Constructors

        /// <summary>
        /// Defaults are assigned through the property setters, so each assignment runs
        /// ValidateModel. The values must stay in step with IsDefault, which compares against the
        /// same numbers.
        /// </summary>
        public M91VoltageVsSettleTimeNode()
        {
            // Assigned before the defaults below, because their setters call ValidateModel and,
            // through it, Validate, which returns null while this field is unset.
            this.validator = new M91VoltageVsSettleTimeNodeValidator();
            this.Name = TitleText;
            this.IsBranchNode = false;
            this.Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("HallMeasurement.png");

            // If any of these defaults change, IsDefault has to change with them, or a new node
            // will no longer report itself as default.
            this.ExcitationContactOne = 1;
            this.ExcitationContactTwo = 2;
            this.SenseContactOne = 3;
            this.SenseContactTwo = 4;
            this.ExcitationType = ExcitationType.Current;
            this.CurrentAmplitude = 0.01;
            this.ComplianceVoltage = 10;
            this.VoltageAmplitude = 1;
            this.ComplianceCurrent = 0.1;
            this.NumberOfSamples = 30;
            this.SampleTime = 1;

            this.CurrentMeasureRange = M91CurrentMeasureRange._10mA;
            this.VoltageMeasureRange = M91VoltageMeasureRange._1V;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a value for whether IProcessStatusBatch returns one or multiple rows
        /// </summary>
        public override bool IsSingleRowMeasurement => false;

        /// <summary>
        /// Gets or sets the M91 instrument.
        /// </summary>
        public DeviceInfo M91Instrument
        {
            // Returns the first metadata entry whose driver type is M91FastHallDriver, or null
            // when there is none. An entry matches here even if its Device is null.
            get => this.DeviceMetadata.FirstOrDefault(md => md.DriverInfo.Type == typeof(M91FastHallDriver));
            set
            {
                // Setting an instrument replaces the existing matching entry. Setting null removes
                // the entry and returns before ValidateModel and RaisePropertyChanged are called.
                var foundInstrument = this.M91Instrument;
                if (foundInstrument != null)
                {
                    // Only an equal entry that already has a live Device is left untouched. An
                    // equal entry whose Device is null falls through, so it is removed and the new
                    // value is added in its place.
                    if (foundInstrument.Equals(value) && foundInstrument.Device != null)
                    {
                        return;
                    }

                    this.DeviceMetadata.Remove(foundInstrument);
                }

                if (value == null)
                {
                    return;
                }

                // The new entry is appended to DeviceMetadata, and since the old match was removed
                // first, the getter finds this one.
                this.DeviceMetadata.Add(value);
                this.ValidateModel();
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// True only when every setting still equals the constructor's default. Doubles are
        /// compared with AreEqual rather than ==, and instrument metadata plays no part.
        /// </summary>
        public bool IsDefault => this.ExcitationContactOne == 1 &&
                                 this.ExcitationContactTwo == 2 &&
                                 this.SenseContactOne == 3 &&
                                 this.SenseContactTwo == 4 &&
                                 this.ExcitationType == ExcitationType.Current &&
                                 this.CurrentAmplitude.AreEqual(0.01) &&
                                 this.ComplianceVoltage.AreEqual(10) &&
                                 this.VoltageAmplitude.AreEqual(1) &&
                                 this.ComplianceCurrent.AreEqual(0.1) &&
                                 this.VoltageMeasureRange == M91VoltageMeasureRange._1V &&
                                 this.CurrentMeasureRange == M91CurrentMeasureRange._10mA &&
                                 this.NumberOfSamples == 30 &&
                                 this.SampleTime.AreEqual(1);

        #endregion

        #region Public Data Members

        /// <summary>
        /// Every data member below follows the same pattern: SetProperty stores the value, and
        /// ValidateModel runs only when SetProperty reports a change, so assigning an equal value
        /// does not revalidate.
        /// </summary>
        [DataMember]
        public int ExcitationContactOne
        {
            get => this.excitationContactOne;
            set
            {
                if (this.SetProperty(ref this.excitationContactOne, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public int ExcitationContactTwo
        {
            get => this.excitationContactTwo;
            set
            {
                if (this.SetProperty(ref this.excitationContactTwo, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public int SenseContactOne 
        {
            get => this.senseContactOne;
            set
            {
                if (this.SetProperty(ref this.senseContactOne, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public int SenseContactTwo
        {
            get => this.senseContactTwo;
            set
            {
                if (this.SetProperty(ref this.senseContactTwo, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public ExcitationType ExcitationType
        {
            get => this.excitationType;
            set
            {
                if (this.SetProperty(ref this.excitationType, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public double CurrentAmplitude
        {
            get => this.currentAmplitude;
            set
            {
                if (this.SetProperty(ref this.currentAmplitude, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public double VoltageAmplitude
        {
            get => this.voltageAmplitude;
            set
            {
                if (this.SetProperty(ref this.voltageAmplitude, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public double ComplianceCurrent
        {
            get => this.complianceCurrent;
            set
            {
                if (this.SetProperty(ref this.complianceCurrent, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public double ComplianceVoltage
        {
            get => this.complianceVoltage;
            set
            {
                if (this.SetProperty(ref this.complianceVoltage, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public M91VoltageMeasureRange VoltageMeasureRange
        {
            get => this.voltageMeasureRange;
            set
            {
                if (this.SetProperty(ref this.voltageMeasureRange, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public M91CurrentMeasureRange CurrentMeasureRange
        {
            get => this.currentMeasureRange;
            set
            {
                if (this.SetProperty(ref this.currentMeasureRange, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public int NumberOfSamples
        {
            get => this.numberOfSamples;
            set
            {
                if (this.SetProperty(ref this.numberOfSamples, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public double SampleTime
        {
            get => this.sampleTime;
            set
            {
                if (this.SetProperty(ref this.sampleTime, value))
                {
                    this.ValidateModel();
                }
            }
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Read only in OnDeserialized, which converts a non-null value into VoltageMeasureRange
        /// and then sets this back to null. A node saved afterwards therefore stores null here.
        /// </summary>
        [DataMember]
        private double? VoltageRange { get; set; }

        /// <summary>
        /// Handled the same way as VoltageRange, but converted into CurrentMeasureRange.
        /// </summary>
        [DataMember]
        private double? CurrentRange { get; set; }

        /// <summary>
        /// Name of the instrument variable in the generated script. Unlike M91Instrument, this
        /// matches on the Device instance, so an entry with a null Device is skipped and the fixed
        /// fallback "M91FastHall" is used.
        /// </summary>
        private string M91InstrumentName =>
            this.DeviceMetadata.FirstOrDefault(d => d.Device is M91FastHallDriver)?.Name ?? "M91FastHall";
        #endregion

        #region Public Methods

        /// <summary>
        /// The results variable is given the name from GetMeasurementResultsName and typed by the
        /// MeasurementResults type name. It is added to GlobalVariables so the generated Subs can
        /// reference it, and then the Sub bodies and their calls are produced.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            var measurementResults = new VariableInfo(this.GetMeasurementResultsName(), typeof(MeasurementResults).Name);

            scriptBuilder.GlobalVariables.Add(measurementResults);

            this.AssembleNodeCode(
                scriptBuilder,
                measurementResults);
        }

        /// <summary>
        /// The metadata name comes from GetMeasurementResultsName, so it matches the global
        /// variable that BuildScript registers. The columns come from BuildColumnInfoList, and loop
        /// context comes from the builder. GenerateInitSubroutine also calls this, passing the
        /// script builder itself as the metadata builder.
        /// </summary>
        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            var resultsDescription = "Voltage Vs. Settle Time Measurement " + this.CurrentAddress;
            var columnList = this.BuildColumnInfoList();
            var resultsMetadata = this.GetMeasurementResultsMetadata(
                this.ScriptFriendlyAddress,
                resultsDescription,
                this.GetMeasurementResultsName(),
                metadataBuilder.Loops,
                columnList.ToArray());

            metadataBuilder.AddMetadata(resultsMetadata);
        }

        public override Node CopyNode()
        {
            // Goes through the typed Copy so the clone carries every setting and the instrument.
            return this.Copy();
        }

        public bool Equals(M91VoltageVsSettleTimeNode other)
        {
            // Casts so the Node overload below does the full comparison. A null argument goes
            // there unchanged.
            return this.Equals((Node)other);
        }

        public new M91VoltageVsSettleTimeNode Copy()
        {
            // Each property is set through its setter, so the clone revalidates as each value is
            // assigned. M91Instrument is set last, and a null instrument leaves the clone with no
            // M91 entry.
            var clone = new M91VoltageVsSettleTimeNode
            {
                ExcitationContactOne = this.ExcitationContactOne,
                ExcitationContactTwo = this.ExcitationContactTwo,
                SenseContactOne = this.SenseContactOne,
                SenseContactTwo = this.SenseContactTwo,
                ExcitationType = this.ExcitationType,
                CurrentAmplitude = this.CurrentAmplitude,
                ComplianceVoltage = this.ComplianceVoltage,
                VoltageAmplitude = this.VoltageAmplitude,
                ComplianceCurrent = this.ComplianceCurrent,
                VoltageMeasureRange = this.VoltageMeasureRange,
                CurrentMeasureRange = this.CurrentMeasureRange,
                NumberOfSamples = this.NumberOfSamples,
                SampleTime = this.SampleTime,
                M91Instrument = this.M91Instrument
            };

            // Base state is copied after the settings, and the final ValidateModel then checks the
            // finished clone.
            base.CopyHelper(clone);

            clone.ValidateModel();

            return clone;
        }

        public override bool Equals(Node model)
        {
            // Base equality is checked first. After that, every setting that IsDefault covers must
            // match, and finally the DeviceMetadata.Equals result decides. A model of any other
            // node type returns false.
            if (!base.Equals(model))
            {
                return false;
            }

            if (model is M91VoltageVsSettleTimeNode node)
            {
                if (this.ExcitationContactOne.Equals(node.ExcitationContactOne))
                {
                    if (this.ExcitationContactTwo.Equals(node.ExcitationContactTwo))
                    {
                        if (this.SenseContactOne.Equals(node.SenseContactOne))
                        {
                            if (this.SenseContactTwo.Equals(node.SenseContactTwo))
                            {
                                if (this.ExcitationType.Equals(node.ExcitationType) &&
                                    this.CurrentAmplitude.AreEqual(node.CurrentAmplitude) &&
                                    this.ComplianceVoltage.AreEqual(node.ComplianceVoltage) &&
                                    this.VoltageAmplitude.AreEqual(node.VoltageAmplitude) &&
                                    this.ComplianceCurrent.AreEqual(node.ComplianceCurrent) &&
                                    this.VoltageMeasureRange == node.VoltageMeasureRange &&
                                    this.CurrentMeasureRange == node.CurrentMeasureRange)
                                {
                                    if (this.NumberOfSamples.Equals(node.NumberOfSamples) &&
                                        this.SampleTime.AreEqual(node.SampleTime))
                                    {
                                        return this.DeviceMetadata.Equals(node.DeviceMetadata);         
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        protected override ValidationResult Validate()
        {
            // Returns null when the validator has not been assigned yet, for example during
            // deserialization before OnDeserialized runs.
            return this.validator?.Validate(this);
        }

        #endregion

        #region Private Methods

        private IEnumerable<ColumnInfo> BuildColumnInfoList()
        {
            // The chart series in GenerateChartsSubroutine look columns up by these exact name
            // strings. AddRow in the run subroutine passes four values in this same order: time,
            // s(0) as current, s(1) as voltage, and s(1)/s(0) as resistance.
            return new List<ColumnInfo>
                       {
                            new ColumnInfo(this.Id, "Time (sec)", DataType.Double, "Time (sec)"),
                            new ColumnInfo(this.Id, "Current (amp)", DataType.DoubleCollection2, "Current (amp)"),
                            new ColumnInfo(this.Id, "Voltage (volts)", DataType.DoubleCollection1, "Voltage (volts)"),
                            new ColumnInfo(this.Id, "Resistance (ohm)", DataType.DoubleCollection3, "Resistance (ohm)")
                       };
        }

        private string GetMeasurementResultsName()
        {
            // The ScriptFriendlyAddress suffix gives each node its own results variable, so
            // several nodes of this type can live in one script without name clashes.
            return $"voltageVsSettleTimeMeasurementResults_{this.ScriptFriendlyAddress}";
        }

        // THIS METHOD IS BASICALLY ONLY USED TO CREATE THE FUNCTIONS SO THEY CAN
        // CALLED. IF YOU'RE REUSING THIS TEMPLATE DON'T USE THIS METHOD AS A 
        // MODEL FOR HOW TO REFERENCE GLOBAL VARIABLES.
        private void AssembleNodeCode(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            // Init
            var initSubroutineName = this.GenerateInitSubroutine(
                scriptBuilder,
                measurementResults);

            // Only the Call lines go into NodeCode, at the current indent, while the Sub bodies go
            // into Subroutines. Init is called first because it declares the results variable that
            // the chart and run Subs then use.
            scriptBuilder.NodeCode.Append($"Call {initSubroutineName}".Indent(scriptBuilder.CurrentIndent));

            var chartSubroutineName = this.GenerateChartsSubroutine(
                scriptBuilder,
                measurementResults);

            scriptBuilder.NodeCode.Append($"Call {chartSubroutineName}".Indent(scriptBuilder.CurrentIndent));

            // Run
            var runSubroutineName = this.GenerateRunSubroutine(
                scriptBuilder,
                measurementResults);

            scriptBuilder.NodeCode.Append($"Call {runSubroutineName}".Indent(scriptBuilder.CurrentIndent));
        }

        private string GenerateInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            scriptBuilder.Subroutines.AppendLine();
            // The name already ends in "()", so both the Sub header and the Call line carry the
            // parentheses.
            var subroutineName = $"InitVoltageVsSettleTimeMeasurement_{this.ScriptFriendlyAddress}()";
            scriptBuilder.Subroutines.AppendLine($"Sub {subroutineName}");
            // Every line in the body is indented with CurrentIndent, and UnIndent must be paired
            // with this call before "End Sub" is written.
            scriptBuilder.Indent();

            // We need to add the measurementResultsMetadata manually here, because the minimum profile
            // does not contain the necessary information.
            this.BuildMeasurementResultsMetadata(scriptBuilder);
            // Depends on the metadata just added by BuildMeasurementResultsMetadata being the last
            // entry, so nothing may add metadata between these two calls.
            var resultsMetadata = scriptBuilder.MeasurementResultsMetadata.Last();
            this.DeclareMeasurementResult(
                scriptBuilder,
                measurementResults.Name,
                resultsMetadata.Name,
                resultsMetadata.Columns);

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");

            return subroutineName;
        }

        private string GenerateChartsSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            scriptBuilder.Subroutines.AppendLine();
            var subroutineName = $"CreateVoltageVsSettleTimeCharts_{this.ScriptFriendlyAddress}()";
            scriptBuilder.Subroutines.AppendLine($"Sub {subroutineName}");
            scriptBuilder.Indent();
            // The results table is shown before the chart tabs are built.
            scriptBuilder.Subroutines.AppendLine(("Script.ShowTable(" + measurementResults.Name + ")").Indent(scriptBuilder.CurrentIndent));

            // **************************************************************************
            // Voltage vs Time
            // **************************************************************************

            string tabName = "Voltage vs Time";
            // Each of the three sections builds a tab with a one-by-one grid, places a chart at
            // cell 0, 0, and adds a time x axis, a y axis and one series. Every variable name
            // carries the node's address suffix, so the names stay unique across nodes.
            var resultsTab = new VariableInfo("voltageVsTimeTab_" + this.ScriptFriendlyAddress, typeof(ResultsTab).Name);
            scriptBuilder.Subroutines.Append($"Dim {resultsTab.Name} As {resultsTab.Type} = Script.{nameof(ScriptCommands.CreateResultsTab)}(\"{tabName}\", 1, 1)".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine((resultsTab.Name + ".Show").Indent(scriptBuilder.CurrentIndent));

            var chart = new VariableInfo("voltageVsTimeChart_" + this.ScriptFriendlyAddress, typeof(Chart).Name);
            scriptBuilder.Subroutines.Append($"Dim {chart.Name} As {chart.Type} = Script.{nameof(ScriptCommands.CreateChart)}()".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine($"{resultsTab.Name}.{nameof(ResultsTab.Add)}({chart.Name}, 0, 0)".Indent(scriptBuilder.CurrentIndent));

            // Create axis
            var xAxis = new VariableInfo("voltageVsSettleTimeXAxis_" + this.ScriptFriendlyAddress, typeof(XAxis).Name);
            var yAxis = new VariableInfo("voltageVsSettleTimeYAxis_" + this.ScriptFriendlyAddress, typeof(YAxis).Name);
            // Every x axis uses the "F1" format and every y axis uses "G5", both on linear scales.
            scriptBuilder.Subroutines.Append($"Dim {xAxis.Name} As {xAxis.Type} = {chart.Name}.{nameof(Chart.AddXAxis)}(\"Time (sec)\", \"F1\", {nameof(XAxisScale)}.{XAxisScale.Linear})".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine($"Dim {yAxis.Name} As {yAxis.Type} = {chart.Name}.{nameof(Chart.AddYAxis)}(\"Voltage (volts)\", \"G5\", {nameof(YAxisScale)}.{YAxisScale.Linear})".Indent(scriptBuilder.CurrentIndent));

            var chartPen = new VariableInfo("chartPen_" + this.ScriptFriendlyAddress, typeof(ChartPen).Name);
            // The pen is declared only once, here, and all three series reuse it, so the current
            // and resistance sections must come after this line.
            scriptBuilder.Subroutines.Append($"Dim {chartPen.Name} As {chartPen.Type} = Script.{nameof(ScriptCommands.CreatePen)}(Colors.SteelBlue, {nameof(PointShape)}.{PointShape.None}, 0, {nameof(LineStyle)}.{LineStyle.Connected}, 2)".Indent(scriptBuilder.CurrentIndent));

            // Graph time vs Voltage
            scriptBuilder.Subroutines.Append($"{chart.Name}.{nameof(Chart.AddSeries)}({measurementResults.Name}, {xAxis.Name}, \"Time (sec)\", {yAxis.Name}, \"Voltage (volts)\", {chartPen.Name})".Indent(scriptBuilder.CurrentIndent));

            // **************************************************************************
            // Current vs Time
            // **************************************************************************

            tabName = "Current vs Time";
            // Reassigns the same local VariableInfo objects with new names. Only chartPen is
            // carried over from the previous section.
            resultsTab = new VariableInfo("currentVsTimeTab_" + this.ScriptFriendlyAddress, typeof(ResultsTab).Name);
            scriptBuilder.Subroutines.Append($"Dim {resultsTab.Name} As {resultsTab.Type} = Script.{nameof(ScriptCommands.CreateResultsTab)}(\"{tabName}\", 1, 1)".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine((resultsTab.Name + ".Show").Indent(scriptBuilder.CurrentIndent));

            chart = new VariableInfo("currentVsTimeChart_" + this.ScriptFriendlyAddress, typeof(Chart).Name);
            scriptBuilder.Subroutines.Append($"Dim {chart.Name} As {chart.Type} = Script.{nameof(ScriptCommands.CreateChart)}()".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine($"{resultsTab.Name}.{nameof(ResultsTab.Add)}({chart.Name}, 0, 0)".Indent(scriptBuilder.CurrentIndent));

            // Create axis
            xAxis = new VariableInfo("currentVsSettleTimeXAxis_" + this.ScriptFriendlyAddress, typeof(XAxis).Name);
            yAxis = new VariableInfo("currentVsSettleTimeYAxis_" + this.ScriptFriendlyAddress, typeof(YAxis).Name);
            scriptBuilder.Subroutines.Append($"Dim {xAxis.Name} As {xAxis.Type} = {chart.Name}.{nameof(Chart.AddXAxis)}(\"Time (sec)\", \"F1\", {nameof(XAxisScale)}.{XAxisScale.Linear})".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine($"Dim {yAxis.Name} As {yAxis.Type} = {chart.Name}.{nameof(Chart.AddYAxis)}(\"Current (amp)\", \"G5\", {nameof(YAxisScale)}.{YAxisScale.Linear})".Indent(scriptBuilder.CurrentIndent));

            // Graph time vs Current
            scriptBuilder.Subroutines.Append($"{chart.Name}.{nameof(Chart.AddSeries)}({measurementResults.Name}, {xAxis.Name}, \"Time (sec)\", {yAxis.Name}, \"Current (amp)\", {chartPen.Name})".Indent(scriptBuilder.CurrentIndent));

            // **************************************************************************
            // Resistance vs Time
            // **************************************************************************

            tabName = "Resistance vs Time";
            // Its series plots the fourth value of each row, which the run loop computes as s(1) /
            // s(0).
            resultsTab = new VariableInfo("resistanceVsTimeTab_" + this.ScriptFriendlyAddress, typeof(ResultsTab).Name);
            scriptBuilder.Subroutines.Append($"Dim {resultsTab.Name} As {resultsTab.Type} = Script.{nameof(ScriptCommands.CreateResultsTab)}(\"{tabName}\", 1, 1)".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine((resultsTab.Name + ".Show").Indent(scriptBuilder.CurrentIndent));

            chart = new VariableInfo("resistanceVsTimeChart_" + this.ScriptFriendlyAddress, typeof(Chart).Name);
            scriptBuilder.Subroutines.Append($"Dim {chart.Name} As {chart.Type} = Script.{nameof(ScriptCommands.CreateChart)}()".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine($"{resultsTab.Name}.{nameof(ResultsTab.Add)}({chart.Name}, 0, 0)".Indent(scriptBuilder.CurrentIndent));

            // Create axis
            xAxis = new VariableInfo("resistanceVsSettleTimeXAxis_" + this.ScriptFriendlyAddress, typeof(XAxis).Name);
            yAxis = new VariableInfo("resistanceVsSettleTimeYAxis_" + this.ScriptFriendlyAddress, typeof(YAxis).Name);
            scriptBuilder.Subroutines.Append($"Dim {xAxis.Name} As {xAxis.Type} = {chart.Name}.{nameof(Chart.AddXAxis)}(\"Time (sec)\", \"F1\", {nameof(XAxisScale)}.{XAxisScale.Linear})".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine($"Dim {yAxis.Name} As {yAxis.Type} = {chart.Name}.{nameof(Chart.AddYAxis)}(\"Resistance (ohm)\", \"G5\", {nameof(YAxisScale)}.{YAxisScale.Linear})".Indent(scriptBuilder.CurrentIndent));

            // Graph time vs Resistance
            scriptBuilder.Subroutines.Append($"{chart.Name}.{nameof(Chart.AddSeries)}({measurementResults.Name}, {xAxis.Name}, \"Time (sec)\", {yAxis.Name}, \"Resistance (ohm)\", {chartPen.Name})".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");

            return subroutineName;
        }

        private string GenerateRunSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            // We need a nested method to help us calculate the range
            string CalculateSourceRangeFromAmplitude()
            {
                Type enumType;
                double amplitude;
                double[] rangeValues;
                // For some reason, when we are trying to calculate the source range
                // from the amplitude, it requires that we pull the enclosed types 
                // and names directly from the source parameter
                if (this.ExcitationType == ExcitationType.Current)
                {
                    enumType = typeof(M91CurrentSourceRange);
                    amplitude = this.CurrentAmplitude;
                    rangeValues = new double[] { 1E-6, 10E-6, 100E-6, 1E-3, 10E-3, 100E-3 };
                }
                else
                {
                    enumType = typeof(M91VoltageSourceRange);
                    amplitude = this.VoltageAmplitude;
                    rangeValues = new double[] { 10E-3, 100E-3, 1, 10 };
                }

                for (int i = 0; i < rangeValues.Length; i++)
                {
                    if (amplitude < rangeValues[i])
                    {
                        return BuildFullEnumString(i);
                    }
                }
                // Amplitudes at or above the top threshold fall back to the highest range instead
                // of failing.
                return BuildFullEnumString(rangeValues.Length - 1);

                // Nested method to help build out the enum string in the right format for the source
                // parameter
                string BuildFullEnumString(int index)
                {
                    var enumName = Enum.GetNames(enumType)[index];
                    // Yields text such as "M91CurrentSourceRange." followed by the member name,
                    // which is written as-is into the source configuration call.
                    return enumType.Name + "." + enumName;
                }
            }

            scriptBuilder.Subroutines.AppendLine();
            var subroutineName = $"RunVoltageVsSettleTimeMeasurement_{this.ScriptFriendlyAddress}()";
            scriptBuilder.Subroutines.AppendLine($"Sub {subroutineName}");
            scriptBuilder.Indent();

            // No need for a declare statement because BuildMeasurementResultsMetadata
            // doesn't add anything to the subroutine code
            scriptBuilder.Subroutines.AppendLine($"Script.{nameof(ScriptCommands.SetRunningStep)}(\"{this.CurrentAddress}\")".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"{this.M91InstrumentName}.Write(\"{ResetCommand}\")".Indent(scriptBuilder.CurrentIndent));

            // The contacts are passed in excitation-then-sense order to set up the multiplexer
            // before the source is configured.
            var vbCommand = this.M91InstrumentName + $".CalibrationConfigureMux(";
            vbCommand += $"{this.ExcitationContactOne}, ";
            vbCommand += $"{this.ExcitationContactTwo}, ";
            vbCommand += $"{this.SenseContactOne}, ";
            vbCommand += $"{this.SenseContactTwo})";
            scriptBuilder.Subroutines.AppendLine(vbCommand.Indent(scriptBuilder.CurrentIndent));

            // Computed once and reused for both the enabling call before the loop and the
            // reconfiguring call after it, so both use the same range.
            var sourceRange = CalculateSourceRangeFromAmplitude();

            vbCommand = this.M91InstrumentName + ".";

            // FormattableString.Invariant writes doubles with a '.' decimal separator whatever the
            // current culture is, so a value like 0.01 stays valid script text.
            if (this.ExcitationType == ExcitationType.Current)
            {
                vbCommand += $"CalibrationConfigureCurrentSource(";
                // ToVb(true) supplies the first argument here. The call after the loop repeats
                // this with ToVb(false) and otherwise the same values.
                vbCommand += FormattableString.Invariant($"{ScpiUtilities.ToVb(true)}, {sourceRange}, {this.CurrentAmplitude}, ");
                vbCommand += FormattableString.Invariant($"{this.ComplianceVoltage})");
            }
            else
            {
                vbCommand += $"CalibrationConfigureVoltageSource(";
                vbCommand += FormattableString.Invariant($"{ScpiUtilities.ToVb(true)}, {sourceRange}, {this.VoltageAmplitude}, ");
                vbCommand += FormattableString.Invariant($"{this.ComplianceCurrent})");
            }

            scriptBuilder.Subroutines.AppendLine(vbCommand.Indent(scriptBuilder.CurrentIndent));

            // The ranges are cast to int, so the script receives each enum's numeric value.
            vbCommand = this.M91InstrumentName + ".CalibrationSetCurrentMeasurementRange(";
            vbCommand += FormattableString.Invariant($"{(int)this.CurrentMeasureRange})");

            scriptBuilder.Subroutines.Append(vbCommand.Indent(scriptBuilder.CurrentIndent));

            vbCommand = this.M91InstrumentName + ".CalibrationSetVoltageMeasurementRange(";
            vbCommand += FormattableString.Invariant($"{(int)this.VoltageMeasureRange})");

            scriptBuilder.Subroutines.AppendLine(vbCommand.Indent(scriptBuilder.CurrentIndent));


            // i and s are declared inside the Sub, which keeps them local to it, so they need no
            // address suffix.
            VariableInfo iter = new VariableInfo("i", "Integer");
            scriptBuilder.Subroutines.Append(iter.BuildCode(iteratorCount: 0, loadInitValue: false).Indent(scriptBuilder.CurrentIndent));

            string s = "s";
            vbCommand = $"Dim {s} As Double()";
            scriptBuilder.Subroutines.Append(vbCommand.Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // The VB For bound is inclusive, so this runs NumberOfSamples times, from i = 0
            // through NumberOfSamples - 1. The first row is at time 0.
            scriptBuilder.Subroutines.Append($"For {iter.Name} = 0 To {this.NumberOfSamples - 1}".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // Each pass reads an array s, whose index 0 goes into the Current column and index 1
            // into the Voltage column.
            scriptBuilder.Subroutines.Append($"{s} = {this.M91InstrumentName}.{nameof(M91FastHallDriver.QueryCalibrationCurrentAndVoltageMeasurementReading)}(.01666666)".Indent(scriptBuilder.CurrentIndent));
            vbCommand = $"{measurementResults.Name}.{nameof(MeasurementResults.AddRow)}(";
            // The invariant text gets ".0" added when it has no decimal point, so a SampleTime of
            // 1 gives "i * 1.0" and the time is computed as a floating-point value, while 0.5 is
            // used unchanged.
            var sampleTime = this.SampleTime.ToString(CultureInfo.InvariantCulture);
            if (!sampleTime.Contains('.'))
            {
                sampleTime += ".0";
            }
            vbCommand += iter.Name + " * " + sampleTime + ", ";
            vbCommand += s +"(0), ";
            vbCommand += s +"(1), ";
            // Resistance is computed in the script as voltage divided by current for each sample.
            vbCommand += s +"(1) / " + s + "(0))";
            scriptBuilder.Subroutines.Append(vbCommand.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // This line is emitted into the script as a VB comment and is not run by this code.
            scriptBuilder.Subroutines.Append(@"' Wait time was empirically determined".Indent(scriptBuilder.CurrentIndent));
            // The subtraction is emitted as text and evaluated in the script. A SampleTime of 1
            // gives "Wait(1 - 0.19970125)".
            var wait = FormattableString.Invariant($"Wait({this.SampleTime} - 0.19970125)");
            scriptBuilder.Subroutines.Append(wait.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("Next".Indent(scriptBuilder.CurrentIndent));

            // Runs once after the loop finishes, with the same range, amplitude and compliance as
            // before the loop.
            vbCommand = this.M91InstrumentName + ".";

            if (this.ExcitationType == ExcitationType.Current)
            {
                vbCommand += $"CalibrationConfigureCurrentSource(";
                vbCommand += FormattableString.Invariant($"{ScpiUtilities.ToVb(false)}, {sourceRange}, {this.CurrentAmplitude}, ");
                vbCommand += FormattableString.Invariant($"{this.ComplianceVoltage})");
            }
            else
            {
                vbCommand += $"CalibrationConfigureVoltageSource(";
                vbCommand += FormattableString.Invariant($"{ScpiUtilities.ToVb(false)}, {sourceRange}, {this.VoltageAmplitude}, ");
                vbCommand += FormattableString.Invariant($"{this.ComplianceCurrent})");
            }

            scriptBuilder.Subroutines.Append(vbCommand.Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");

            return subroutineName;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Runs after the data members are loaded, which is needed because the constructor, with
        /// its defaults and validator, is not run.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Must come before the range conversions, because their setters call ValidateModel,
            // which needs the validator.
            this.validator ??= new M91VoltageVsSettleTimeNodeValidator();

            if (this.VoltageRange != null)
            {
                // The conversion reads VoltageRange, so the property is cleared only afterwards.
                // Clearing it means the conversion happens once and no stale value is saved again.
                SetVoltageMeasureRange();
                this.VoltageRange = null;
            }

            if (this.CurrentRange != null)
            {
                SetCurrentMeasureRange();
                this.CurrentRange = null;
            }

            #region Local Functions
            void SetVoltageMeasureRange()
            {
                // Each value picks the smallest range whose bound it does not exceed. For example,
                // 0.05 gives _100mV, 1 gives _1V, and anything above 1 gives _10V.
                if (this.VoltageRange <= 0.001)
                {
                    this.VoltageMeasureRange = M91VoltageMeasureRange._1mV;
                }
                else if (this.VoltageRange <= 0.01)
                {
                    this.VoltageMeasureRange = M91VoltageMeasureRange._10mV;
                }
                else if (this.VoltageRange <= 0.1)
                {
                    this.VoltageMeasureRange = M91VoltageMeasureRange._100mV;
                }
                else if (this.VoltageRange <= 1)
                {
                    this.VoltageMeasureRange = M91VoltageMeasureRange._1V;
                }
                else
                {
                    this.VoltageMeasureRange = M91VoltageMeasureRange._10V;
                }
            }

            void SetCurrentMeasureRange()
            {
                // Any value at or below .0000001 gives _10nA. The other bounds work the same way:
                // 1E-5 gives _10uA, 0.001 gives _10mA, and anything above .01 gives _100mA.
                if (this.CurrentRange <= .0000001)
                {
                    this.CurrentMeasureRange = M91CurrentMeasureRange._10nA;
                }
                else if (this.CurrentRange <= .0001)
                {
                    this.CurrentMeasureRange = M91CurrentMeasureRange._10uA;
                }
                else if (this.CurrentRange <= .01)
                {
                    this.CurrentMeasureRange = M91CurrentMeasureRange._10mA;
                }
                else
                {
                    this.CurrentMeasureRange = M91CurrentMeasureRange._100mA;
                }
            }
            #endregion
        }

        #endregion
    }
}
