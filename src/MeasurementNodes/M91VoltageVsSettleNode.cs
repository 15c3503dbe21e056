/*
 * Holds the settings for a sequence node that measures voltage at a list of settle times on an
 * instrument, and writes script text that runs that measurement. BuildScript declares global
 * results and chart variables, emits an init subroutine that declares the results table and chart,
 * adds start-of-main lines that call it and send "*RST", then emits node code. The node code calls
 * a generated data subroutine that loops over the settle times, calls a generated function that
 * fills a setup object and calls MeasureFastHall, and adds one results row per pass. Each
 * serialized property setter follows one pattern: store through SetProperty, then revalidate and
 * mark the time estimate dirty when the value changed. The settle-time list is observable, and
 * handlers on the list and on each entry revalidate when it changes. DataContract serialization
 * restores the state, and two hooks reset the list, the validator and zero ranges around loading.
 */
#region

using PrisaDex.MLInfrastructure;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MeasurementNodes.Validators;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;

#endregion

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// An empty Namespace makes the serialized elements of this node carry no XML namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M91VoltageVsSettleNode : NodeWithResults
    {
        #region Instance Variables

        /// <summary>
        /// Used as the node Name both in the constructor and again after deserialization, so a
        /// saved name is always replaced by this text.
        /// </summary>
        internal const string TitleText = "M91 FastHall Voltage Vs. Settle Time";
        /// <summary>
        /// The two range defaults are also written back in OnDeserialized when a loaded range is
        /// zero.
        /// </summary>
        private const double DefaultVoltageRange = 1;
        private const double DefaultCurrentRange = 0.1;
        private const double DefaultSnrValue = 30;
        private const int DefaultMaxSamples = 1;
        /// <summary>
        /// Milliamp defaults are divided by 1000 when written to the script, so 10 mA becomes 0.01
        /// and 100 mA becomes 0.1.
        /// </summary>
        private const double DefaultCurrentInMilliamps = 10.0;
        private const double DefaultVoltageInVolts = 1.0;
        private const double DefaultComplianceCurrentInMilliamps = 100.0;
        private const double DefaultComplianceVoltage = 10.0;
        /// <summary>
        /// Chooses which branch GenerateRunFastHallFunction writes; any value other than Current
        /// takes the voltage branch.
        /// </summary>
        private ExcitationType excitationType;
        private int maxNumberOfSamples;
        private double voltageInVolts;
        private double currentInMilliamps;
        private double complianceVoltage;
        private double complianceCurrentInMilliamps;
        /// <summary>
        /// Each entry's Value is one settle time, labelled in seconds by the results column and
        /// passed to the script as the blanking time of one measurement.
        /// </summary>
        private ObservableCollection<SettleTimeValue> settleTimes;

        /// <summary>
        /// Both ranges are written to the script only when AutoRange is false; otherwise both
        /// become SpecialDouble.Auto.
        /// </summary>
        private double currentRangeInAmps;
        private double voltageRangeInVolts;
        private bool autoRange;
        private bool useSnr;
        private double snrValue;

        /// <summary>
        /// Not a data member, so it is null right after deserialization until OnDeserialized
        /// recreates it; Validate tolerates the null meanwhile.
        /// </summary>
        private M91VoltageVsSettleNodeValidator validator;
        /// <summary>
        /// Kept here because the overridden property only has a setter; the settle-time collection
        /// handler needs it to request a metadata rebuild.
        /// </summary>
        private IMeasurementResultsMetadataService measurementResultsMetadataService;

        #endregion Instance Variables

        #region Public Interface

        /// <summary>
        /// Wraps one settle time in an object that raises PropertyChanged, so that editing an entry
        /// in place, not just adding or removing one, makes the owning node revalidate.
        /// </summary>
        public class SettleTimeValue : INotifyPropertyChanged
        {
            private double value;

            public SettleTimeValue()
            {
                // No handler is attached yet at construction, so this assignment notifies no one.
                Value = 0;
            }

            public double Value
            {
                get => value;
                // There is no equality check, so assigning the same value still raises
                // PropertyChanged and triggers a revalidation in the owning node.
                set
                {
                    this.value = value;
                    RaisePropertyChanged();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName supplies "Value" when called from the Value setter, which is the
            /// exact name SettleTimeValue_PropertyChanged tests for.
            /// </summary>
            protected virtual void RaisePropertyChanged(
                [System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public M91VoltageVsSettleNode()
        {
            // The validator is created before any setter below runs, since each setter calls
            // ValidateModel.
            validator = new M91VoltageVsSettleNodeValidator();
            Name = TitleText;
            IsBranchNode = false;
            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("HallMeasurement.png");
            // The setter attaches the change handler to this collection, as to any assigned later.
            SettleTimes = new ObservableCollection<SettleTimeValue>();
            // These assignments go through the property setters, so each value that differs from
            // the field default revalidates and marks the time estimate dirty. ExcitationType is
            // not assigned and keeps its enum default.
            SnrValue = DefaultSnrValue;
            CurrentRangeInAmps = DefaultCurrentRange;
            VoltageRangeInVolts = DefaultVoltageRange;
            MaxNumberOfSamples = DefaultMaxSamples;
            AutoRange = true;
            CurrentInMilliamps = DefaultCurrentInMilliamps;
            VoltageInVolts = DefaultVoltageInVolts;
            ComplianceCurrentInMilliamps = DefaultComplianceCurrentInMilliamps;
            ComplianceVoltage = DefaultComplianceVoltage;

            // The three default settle times 1, 2 and 3 are added after the collection is
            // assigned, so the collection handler attaches a value handler to each entry; the
            // metadata service is still null here, so no rebuild is requested.
            SettleTimes.Add(new SettleTimeValue { Value = 1 });
            SettleTimes.Add(new SettleTimeValue { Value = 2 });
            SettleTimes.Add(new SettleTimeValue { Value = 3 });
        }

        /// <summary>
        /// False because the results table gets one row per settle time on each pass of the
        /// enclosing loops.
        /// </summary>
        public override bool IsSingleRowMeasurement => false;

        /// <summary>
        /// Stores the service locally and also passes it to the base class, so both this node and
        /// the base use the same instance.
        /// </summary>
        public override IMeasurementResultsMetadataService MeasurementResultsMetadataService
        {
            set
            {
                measurementResultsMetadataService = value;
                base.MeasurementResultsMetadataService = value;
            }
        }

        /// <summary>
        /// The getter returns the first device or null; the setter leaves DeviceMetadata with at
        /// most one entry, and assigning null empties it, making InstrumentName fall back to its
        /// default.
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
                // Revalidates on every assignment, even of the same device, but unlike the other
                // setters it does not mark the time estimate dirty.
                ValidateModel();
            }
        }

        [DataMember]
        public ExcitationType ExcitationType
        {
            get => excitationType;
            set
            {
                // Validation and the dirty flag follow only when SetProperty reports a change; the
                // same holds for the other serialized setters.
                if (SetProperty(ref excitationType, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Written into the script as SpecialInteger.Create(n), so the default of 1 gives
        /// SpecialInteger.Create(1).
        /// </summary>
        [DataMember]
        public int MaxNumberOfSamples
        {
            get => maxNumberOfSamples;
            set
            {
                if (SetProperty(ref maxNumberOfSamples, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Always zero and not serialized; Equals compares it, but the generated script writes a
        /// literal 0.0 for the field reading instead of reading this property.
        /// </summary>
        public double UserDefinedFieldRangeInTesla => 0;

        /// <summary>
        /// Written as the excitation value only in the voltage branch, with no unit conversion.
        /// </summary>
        [DataMember]
        public double VoltageInVolts
        {
            get => voltageInVolts;
            set
            {
                if (SetProperty(ref voltageInVolts, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Written as the excitation value only in the current branch, divided by 1000: 10 mA gives
        /// ".ExcitationValue = 0.01".
        /// </summary>
        [DataMember]
        public double CurrentInMilliamps
        {
            get => currentInMilliamps;
            set
            {
                if (SetProperty(ref currentInMilliamps, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Used as the compliance limit only in the current branch, written in volts without
        /// conversion.
        /// </summary>
        [DataMember]
        public double ComplianceVoltage
        {
            get => complianceVoltage;
            set
            {
                if (SetProperty(ref complianceVoltage, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Used as the compliance limit only in the voltage branch, divided by 1000: 100 mA gives
        /// ".ComplianceLimit = 0.1".
        /// </summary>
        [DataMember]
        public double ComplianceCurrentInMilliamps
        {
            get => complianceCurrentInMilliamps;
            set
            {
                if (SetProperty(ref complianceCurrentInMilliamps, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }


        /// <summary>
        /// Assigned once by the constructor and again by the serializer on load; both paths go
        /// through this setter so handlers get attached.
        /// </summary>
        [DataMember]
        public ObservableCollection<SettleTimeValue> SettleTimes
        {
            get => settleTimes;
            set
            {
                if (SetProperty(ref settleTimes, value))
                {
                    // A collection assigned here, as on load, brings items the add handler never saw.
                    Utilities.AddWeakCollectionChangedHandler(settleTimes, SettleTimes_CollectionChanged);
                    // The setter expects a non-null collection, because this foreach cannot
                    // enumerate null.
                    foreach (SettleTimeValue item in settleTimes)
                    {
                        Utilities.AddWeakPropertyChangedHandler(item, SettleTimeValue_PropertyChanged);
                    }
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }


        /// <summary>
        /// In the current branch this fills ExcitationMeasurementRange; in the voltage branch it
        /// fills MeasurementRange.
        /// </summary>
        [DataMember]
        public double CurrentRangeInAmps
        {
            get => currentRangeInAmps;
            set
            {
                if (SetProperty(ref currentRangeInAmps, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// In the current branch this fills MeasurementRange; in the voltage branch it fills
        /// ExcitationMeasurementRange.
        /// </summary>
        [DataMember]
        public double VoltageRangeInVolts
        {
            get => voltageRangeInVolts;
            set
            {
                if (SetProperty(ref voltageRangeInVolts, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }

            }
        }

        /// <summary>
        /// When true, both stored ranges are ignored by the generated script and replaced by
        /// SpecialDouble.Auto.
        /// </summary>
        [DataMember]
        public bool AutoRange
        {
            get => autoRange;
            set
            {
                if (SetProperty(ref autoRange, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// When false, the script sets MinimumHallVoltageSnr to SpecialDouble.Infinity and SnrValue
        /// is not written at all.
        /// </summary>
        [DataMember]
        public bool UseSnr
        {
            get => useSnr;

            set
            {
                if (SetProperty(ref useSnr, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// Written through SpecialDouble.Create only when UseSnr is true; the default of 30 gives
        /// SpecialDouble.Create(30).
        /// </summary>
        [DataMember]
        public double SnrValue
        {
            get => snrValue;
            set
            {
                if (SetProperty(ref snrValue, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                }
            }
        }

        /// <summary>
        /// This name is used as a script identifier for the instrument, both for the "*RST" write
        /// and for the MeasureFastHall call, so it must match a variable the script knows.
        /// </summary>
        private string InstrumentName
        {
            get
            {
                // With no selected device the script refers to "M91FastHall".
                return DeviceMetadata.FirstOrDefault()?.Name ?? "M91FastHall";
            }
        }

        /// <summary>
        /// Sequence: declare both globals, emit the init subroutine, add its call and an instrument
        /// reset to the start of main, then emit this node's own code. Start-of-main code and node
        /// code are kept in separate builder sections.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // The results variable name comes from GetMeasurementResultsVariableName, as does the
            // one written into the metadata, so the declared global and the metadata refer to the
            // same table.
            var globalNodeMeasurementResults = new VariableInfo(GetMeasurementResultsVariableName(), "MeasurementResults");
            scriptBuilder.GlobalVariables.Add(globalNodeMeasurementResults);
            // The address suffix keeps the chart variable distinct when several of these nodes are
            // in one script.
            var chart = new VariableInfo($"fastHallVoltageVsSettleTimeChart_{ScriptFriendlyAddress}", "Chart");
            scriptBuilder.GlobalVariables.Add(chart);

            var initSubroutine = BuildInitSubroutine(scriptBuilder, globalNodeMeasurementResults, chart);
            scriptBuilder.StartOfMain.AppendLine($"Call {initSubroutine}");
            // "*RST" is the IEEE 488.2 reset command; it is written after the init call, so the
            // reset follows the table and chart setup.
            scriptBuilder.StartOfMain.AppendLine($"{InstrumentName}.Write(\"*RST\")");
            AssembleNodeCode(scriptBuilder, globalNodeMeasurementResults, chart);
        }

        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            // The display name uses CurrentAddress, while the variable names use
            // ScriptFriendlyAddress.
            var name = $"FastHall Voltage vs. Settle Time {CurrentAddress} results";
            var columns = BuildColumnInfoList();

            // The builder's loops are passed along with the five node columns, so the metadata is
            // built in the context of the enclosing loops.
            var metadata = this.GetMeasurementResultsMetadata(
                ScriptFriendlyAddress,
                name,
                GetMeasurementResultsVariableName(),
                metadataBuilder.Loops,
                columns.ToArray());

            metadataBuilder.AddMetadata(metadata);
        }

        /// <summary>
        /// Compares base state first, then the node type, then every setting, and finally the
        /// settle times in order, so {1, 2, 3} and {3, 2, 1} are not equal.
        /// </summary>
        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            // Another node type that passes base equality gives null here.
            var other = model as M91VoltageVsSettleNode;
            if (other == null)
            {
                return false;
            }

            var result = DeviceMetadata.Equals(other.DeviceMetadata);
            result = result && ExcitationType == other.ExcitationType;
            result = result && MaxNumberOfSamples == other.MaxNumberOfSamples;
            result = result && UserDefinedFieldRangeInTesla.Equals(other.UserDefinedFieldRangeInTesla);
            // Doubles are compared through MathHelper.AreEqual rather than ==; the integers,
            // booleans and the enum use ==.
            result = result && MathHelper.AreEqual(VoltageInVolts, other.VoltageInVolts);
            result = result && MathHelper.AreEqual(CurrentInMilliamps, other.CurrentInMilliamps);
            result = result && MathHelper.AreEqual(ComplianceVoltage, other.ComplianceVoltage);
            result = result && MathHelper.AreEqual(ComplianceCurrentInMilliamps, other.ComplianceCurrentInMilliamps);
            result = result && MathHelper.AreEqual(CurrentRangeInAmps, other.CurrentRangeInAmps);
            result = result && MathHelper.AreEqual(VoltageRangeInVolts, other.VoltageRangeInVolts);
            result = result && AutoRange == other.AutoRange;
            result = result && MathHelper.AreEqual(SnrValue, other.SnrValue);
            result = result && UseSnr == other.UseSnr;

            // Checking the counts first keeps the indexed loop below from reading past the end of
            // the shorter list.
            if (SettleTimes.Count != other.SettleTimes.Count)
            {
                return false;
            }
            for (var i = 0; i < SettleTimes.Count; i++)
            {
                result = result && MathHelper.AreEqual(SettleTimes[i].Value, other.SettleTimes[i].Value);
            }

            return result;
        }

        /// <summary>
        /// Routes the typed overload through the Node overload, so both give the same answer.
        /// </summary>
        public bool Equals(M91VoltageVsSettleNode other) => this.Equals((Node)other);

        /// <summary>
        /// Creates a new M91VoltageVsSettleNode with DataContext equal to the calling object
        /// </summary>
        /// <returns>copy of calling object</returns>
        public M91VoltageVsSettleNode Copy()
        {
            // The initializer runs every setter, so the copy revalidates repeatedly while it is
            // being filled; the instrument goes through SelectedInstrument, which rebuilds the
            // copy's DeviceMetadata.
            var copy = new M91VoltageVsSettleNode
            {
                SelectedInstrument = SelectedInstrument,
                ExcitationType = ExcitationType,
                MaxNumberOfSamples = MaxNumberOfSamples,
                VoltageInVolts = VoltageInVolts,
                CurrentInMilliamps = CurrentInMilliamps,
                CurrentRangeInAmps = CurrentRangeInAmps,
                VoltageRangeInVolts = VoltageRangeInVolts,
                AutoRange = AutoRange,
                SnrValue = SnrValue,
                UseSnr = UseSnr,
                ComplianceCurrentInMilliamps = ComplianceCurrentInMilliamps,
                ComplianceVoltage = ComplianceVoltage,
            };

            // Removes the three defaults the constructor added. Clear raises a Reset, which the
            // collection handler treats as neither Add nor Remove, so it only revalidates and
            // requests a rebuild.
            copy.SettleTimes.Clear();
            // Each value is copied into a new SettleTimeValue, so editing a value in one node leaves
            // the other. AddRange on the collection fires the change handler as it adds.
            copy.SettleTimes.AddRange(SettleTimes.Select(time => new SettleTimeValue { Value = time.Value }));

            // Copy node parameters from base
            CopyHelper(copy);
            // One last validation runs after the base values from CopyHelper are in place, so the
            // copy's errors reflect its final state.
            copy.ValidateModel();
            return copy;
        }

        /// <summary>
        /// Returns the typed copy through the base signature.
        /// </summary>
        public override Node CopyNode() => Copy();

        #endregion Public Interface

        #region Internal Interface

        /// <summary>
        /// A null validator yields an empty ValidationResult, which has no errors; this covers
        /// setter calls made during deserialization before OnDeserialized runs.
        /// </summary>
        protected override ValidationResult Validate() => validator?.Validate(this) ?? new ValidationResult();

        /// <summary>
        /// Shared by BuildScript, which declares the global, and BuildMeasurementResultsMetadata,
        /// which names the table, so the two names always agree.
        /// </summary>
        private string GetMeasurementResultsVariableName()
        {
            return $"fastHallVoltageVersusSettleTimeResults_{ScriptFriendlyAddress}";
        }
        /// <summary>
        /// Builds a subroutine which will prepare the system for the measurements and sets up results, charts, and so on.
        /// </summary>
        /// <param name="globalMeasurementResults">the global measurement results
        /// table variable.
        /// </param>
        /// <param name="chart">the global chart variable.</param>
        /// <returns>The subroutine name </returns>
        private string BuildInitSubroutine(IScriptBuilder scriptBuilder,
            VariableInfo globalMeasurementResults,
            VariableInfo chart)
        {
            // The subroutine name carries the address suffix, so each node's init routine has a
            // unique name in the script.
            var initSubroutineName = $"InitFastHallMeasurement_{ScriptFriendlyAddress}";

            // start of subroutine
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Sub {initSubroutineName}");
            scriptBuilder.Indent();
            // The first line of the body marks this node's address as the running step in the
            // script.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Script.{nameof(IScript.SetRunningStep)}(\"{CurrentAddress}\")", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // This adds the node's metadata to the script builder, and the next line takes the
            // last entry, so nothing may add metadata between these two lines.
            BuildMeasurementResultsMetadata(scriptBuilder);
            var metadata = scriptBuilder.MeasurementResultsMetadata.Last();
            this.DeclareMeasurementResult(scriptBuilder, globalMeasurementResults.Name, metadata.Name, metadata.Columns);

            // The chart title is declared as a script constant and then assigned to the chart's
            // Title.
            const string chartTitleVarName = "chartTitle";
            const string measurementName = "\"FastHall Voltage vs. Settle Time\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Const {chartTitleVarName} As String = {measurementName}", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            var chartLabel = $"Voltage vs. Settle Time {CurrentAddress}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chart.Name} = Script.{nameof(IScript.ShowChart)}(\"{chartLabel}\")", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{chart.Name}.Title = {chartTitleVarName}", scriptBuilder.CurrentIndent));
            // These series names match the SettleTime and Voltage column names in
            // BuildColumnInfoList, so the chart plots voltage against settle time from the results
            // table.
            const string seriesXName = "\"SettleTime\"";
            const string seriesYName = "\"Voltage\"";
            var line = $"{chart.Name}.{nameof(IChart.AddSeries)}({globalMeasurementResults.Name}, {seriesXName}, {seriesYName})";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(line, scriptBuilder.CurrentIndent));
            // UnIndent undoes the Indent at the start of the body, so "End Sub" is written at the
            // outer level.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine($"End Sub");
            return initSubroutineName;
        }
        /// <summary>
        /// Creates a collection of column information objects with the following column names:
        /// settle time, voltage, voltage overload, current overload, compliance
        /// </summary>
        /// <returns> collection of column information</returns>
        private IEnumerable<ColumnInfo> BuildColumnInfoList()
        {
            // The five columns line up in order with the five values in AssembleAddRowCall:
            // blanking time to SettleTime, average Hall voltage to Voltage, then VoltageOverload,
            // CurrentOverload and InCompliance to Compliance. Reordering one list without the
            // other would misplace the data.
            return new List<ColumnInfo>()
            {
                new ColumnInfo(Id, "SettleTime", DataType.Double, "Settle time [s]"),
                new ColumnInfo(Id, "Voltage", DataType.Double, "Voltage [V]"),
                new ColumnInfo(Id, "VoltageOverload", DataType.Int, null),
                new ColumnInfo(Id, "CurrentOverload", DataType.Int, null),
                new ColumnInfo(Id, "Compliance", DataType.Int, null),
            };
        }

        /// <summary>
        /// Assembles the main portion of the script to be included in the node
        /// </summary>
        /// <param name="scriptBuilder">the script builder</param>
        /// <param name="globalMeasurementResults">the global measurement results variable</param>
        private void AssembleNodeCode(IScriptBuilder scriptBuilder,
            VariableInfo globalMeasurementResults,
            VariableInfo chart)
        {
            // Marks the running step in the main code too, then calls the data subroutine, passing
            // the enclosing loop values.
            scriptBuilder.NodeCode.AppendLine($"Script.{nameof(IScript.SetRunningStep)}(\"{CurrentAddress}\")");
            var obtainDataSubroutine = GenerateObtainDataSubroutine(scriptBuilder, chart, globalMeasurementResults);
            scriptBuilder.NodeCode.AppendLine($"Call {obtainDataSubroutine}");
        }

        /// <summary>
        /// Generates the subroutine that obtains the data.
        /// </summary>
        /// <param name="scriptBuilder">the script builder</param>
        /// <param name="chart">the chart variable info</param>
        /// <param name="globalMeasurementResults">the global measurement results variable</param>
        /// <returns>the data subroutine code</returns>
        private string GenerateObtainDataSubroutine(IScriptBuilder scriptBuilder, VariableInfo chart, VariableInfo globalMeasurementResults)
        {
            // The measurement function is emitted before the data subroutine opens, so the
            // function's text precedes the subroutine in the Subroutines section.
            var runFastHallFunctionName = GenerateRunFastHallFunction(scriptBuilder);
            scriptBuilder.Subroutines.AppendLine();
            var obtainDataSubroutineName = $"ObtainFastHallData_{ScriptFriendlyAddress}";
            // The enclosing loops become parameters, so the subroutine can pass their values into
            // each AddRow.
            var loopNames = AssembleLoopNamesAsParameters(scriptBuilder.Loops);
            scriptBuilder.Subroutines.AppendLine($"Sub {obtainDataSubroutineName}({loopNames})");
            scriptBuilder.Indent();

            // Declares the per-iteration result variable that the loop body assigns and AddRow
            // reads.
            var result = new VariableInfo("fastHallResult", "FastHallMeasurementResult");

            scriptBuilder.Subroutines.Append(result.BuildCode(scriptBuilder.CurrentIndent));

            var settleArray = new VariableInfo("settleTimes", $"{DataType.Double}()");
            var settleArrayLine = $"Dim {settleArray.Name} As {settleArray.Type}";
            // Invariant formatting keeps "." as the decimal separator under any culture, so 0.5
            // stays "0.5". For 1, 2 and 3 Aggregate gives "{1, 2, 3, ".
            var settleTimesString = SettleTimes.Aggregate("{", (current, time) => FormattableString.Invariant($"{current}{time.Value}, "));
            // This strips the trailing ", " left by Aggregate. For settle times 1, 2 and 3 this
            // gives "{1, 2, 3}"; an empty list gives "{}".
            settleTimesString = settleTimesString.TrimEnd(',', ' ');
            settleTimesString += "}";
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{settleArrayLine} = {settleTimesString}", scriptBuilder.CurrentIndent));

            // The loop variable is a Double and walks the literal array in list order, so
            // measurements run in the order the settle times were entered.
            var loop = new VariableInfo("settleTime", DataType.Double.ToString());
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For Each {loop.Name} As {loop.Type} In {settleArray.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // Each pass calls the measurement function with the current settle time and keeps the
            // returned result.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{result.Name} = {runFastHallFunctionName}({loop.Name})", scriptBuilder.CurrentIndent));
            string addRowCall = AssembleAddRowCall(scriptBuilder.Loops, globalMeasurementResults, result);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(addRowCall, scriptBuilder.CurrentIndent));

            //Increment the chart
            scriptBuilder.BuildIncrementSeries(chart);

            // The first UnIndent closes the loop body and the second closes the subroutine body,
            // matching the two Indent calls.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Next {loop.Name}", scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine($"End Sub");

            // Returns a full call expression with the loop arguments, for example
            // "ObtainFastHallData_x()" when there are no loops; AssembleNodeCode prefixes it with
            // "Call".
            return $"{obtainDataSubroutineName}({AssembleLoopNamesAsArguments(scriptBuilder.Loops)})";
        }

        /// <summary>
        /// Generates the "run fast hall" function and returns the function name.
        /// </summary>
        /// <param name="scriptBuilder">the script builder</param>
        /// <returns>the run fast hall function name.</returns>
        private string GenerateRunFastHallFunction(IScriptBuilder scriptBuilder)
        {
            scriptBuilder.Subroutines.AppendLine();

            // The function's single Double parameter carries one settle time; it is written into
            // BlankingTimeInSeconds below.
            const string settleTimeVariableName = "settleTime";

            var settleTime = new VariableInfo(settleTimeVariableName, DataType.Double.ToString());

            var runFastHallFunctionName = $"RunFastHall_{ScriptFriendlyAddress}";

            var result = new VariableInfo("result", "FastHallMeasurementResult");

            scriptBuilder.Subroutines.AppendLine($"Function {runFastHallFunctionName}({settleTime.Name} As {settleTime.Type}) As {result.Type}");
            scriptBuilder.Indent();

            const string setupVariableName = "setup";

            var setup = new VariableInfo(setupVariableName, "FastHallMeasurementSetup");
            scriptBuilder.Subroutines.Append(setup.BuildCode(scriptBuilder.CurrentIndent));
            // The setup object is created through FastHallMeasurementSetup.Create and then filled
            // inside a With block.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{setup.Name} = {setup.Type}.{nameof(FastHallMeasurementSetup.Create)}", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"With {setup.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // Ranges are formatted with the invariant culture, so 0.1 is written as "0.1" and not
            // "0,1".
            var excitationMeasurementRange = CurrentRangeInAmps.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var measurementRange = VoltageRangeInVolts.ToString(System.Globalization.CultureInfo.InvariantCulture);

            if (AutoRange)
            {
                // Both strings become "SpecialDouble.Auto", and that text is inserted as the
                // argument of SpecialDouble.Create in the range lines below.
                excitationMeasurementRange = measurementRange = $"{nameof(SpecialDouble)}.{nameof(SpecialDouble.Auto)}";
            }

            // The two ranges swap roles between branches. With AutoRange false,
            // VoltageRangeInVolts 1 and CurrentRangeInAmps 0.1, current excitation writes
            // MeasurementRange Create(1) and ExcitationMeasurementRange Create(0.1); voltage
            // excitation writes Create(0.1) and Create(1).
            if (ExcitationType == ExcitationType.Current)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".ExcitationType = {nameof(ExcitationType)}.{nameof(ExcitationType.Current)}", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".ComplianceLimit = {ComplianceVoltage}"), scriptBuilder.CurrentIndent));
                // Converts milliamps to amps: the default 10 mA is written as 0.01.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".ExcitationValue = {CurrentInMilliamps / 1000}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".MeasurementRange = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({measurementRange})"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".ExcitationMeasurementRange = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({excitationMeasurementRange})"), scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".ExcitationType = {nameof(ExcitationType)}.{nameof(ExcitationType.Voltage)}", scriptBuilder.CurrentIndent));
                // Converts milliamps to amps: the default 100 mA is written as 0.1.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".ComplianceLimit = {ComplianceCurrentInMilliamps / 1000}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".ExcitationValue = {VoltageInVolts}"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".MeasurementRange = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({excitationMeasurementRange})"), scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".ExcitationMeasurementRange = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({measurementRange})"), scriptBuilder.CurrentIndent));
            }

            // The blanking time is taken from the function parameter, so each loop pass measures
            // with its own settle time.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".BlankingTimeInSeconds = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({settleTime.Name})"), scriptBuilder.CurrentIndent));
            // The excitation range is always automatic, independent of AutoRange.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".ExcitationRange = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Auto)}"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($".{nameof(FastHallMeasurementSetup.MaxNumberOfSamples)} = {nameof(SpecialInteger)}.{nameof(SpecialInteger.Create)}({MaxNumberOfSamples})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".UserDefinedFieldReadingInTesla = 0.0"), scriptBuilder.CurrentIndent));
            // With UseSnr false, the minimum Hall voltage SNR is set to SpecialDouble.Infinity
            // instead of a value.
            if (!UseSnr)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".MinimumHallVoltageSnr = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Infinity)}"), scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($".MinimumHallVoltageSnr = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({SnrValue})"), scriptBuilder.CurrentIndent));
            }
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End With", scriptBuilder.CurrentIndent));
            // The result variable is declared after the With block and assigned from the
            // instrument call; the function returns it.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(result.BuildCode(), scriptBuilder.CurrentIndent));
            // The measurement is a call on the instrument variable named by InstrumentName, with
            // the filled setup as its argument.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{result.Name} = {InstrumentName}.{nameof(M91FastHallDriver.MeasureFastHall)}({setup.Name})", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Return {result.Name}", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine($"End Function");

            return runFastHallFunctionName;
        }

        /// <summary>
        /// Assembles the code that will add a row of measurement data to the measurement results table. 
        /// It assumes that the two variables passed in have already been declared and given values.
        /// </summary>
        /// <param name="loops">the loop information</param>
        /// <param name="measurementResults">the variable info representing the measurement results object</param>
        /// <param name="fastHallResult">the variable info representing the fast hall result object</param>
        /// <returns>The script code that will add a row to the measurement results table.</returns>
        private string AssembleAddRowCall(IEnumerable<LoopInfo> loops, VariableInfo measurementResults, VariableInfo fastHallResult)
        {
            // These result members are appended after the loop values, in the same order as the
            // node columns from BuildColumnInfoList.
            var extraParameters = new List<string>
            {
                "Setup.BlankingTimeInSeconds.Value",
                "HallVoltageAverageInVolts",
                "VoltageOverload",
                "CurrentOverload",
                "InCompliance"
            };

            var addRowCall = new System.Text.StringBuilder($"{measurementResults.Name}.AddRow(");

            // The delimiter starts empty and becomes ", " after the first item, so the call never
            // opens with a comma. With one loop "f" and no measured variable, the call reads
            // "results.AddRow(f, fastHallResult.Setup.BlankingTimeInSeconds.Value, ...)".
            var delimiter = string.Empty;
            // Loops are walked in reverse, as in the two helpers that build the parameter and
            // argument lists. A loop adds its nominal value name, plus the inline code of its
            // measured value when one exists.
            foreach (var loop in loops.Reverse())
            {
                addRowCall.Append(delimiter);
                addRowCall.Append(loop.NominalValueVar.Name);
                delimiter = ", ";
                if (loop.MeasuredValueVar != null)
                {
                    addRowCall.Append(delimiter);
                    addRowCall.Append(loop.MeasuredValueVar.InlineCode);
                }
            }
            foreach (var parameter in extraParameters)
            {
                addRowCall.Append(delimiter);
                addRowCall.Append($"{fastHallResult.Name}.{parameter}");
                delimiter = ", ";
            }
            addRowCall.Append(")");

            return addRowCall.ToString();
        }

        /// <summary>
        /// Assemble a string containing all the loop variable names as arguments to a call.
        /// </summary>
        /// <param name="loops">the loop info
        /// </param>
        /// <param name="endWithDelimiter">when true, the delimiter will be appended to the end of the string if it is not empty.
        /// </param>
        /// <param name="delimiter">the delimiter to use between loop variable names.
        /// </param>
        /// <returns>
        /// The string containing the comma separated loop variables. For example:
        /// settleTimeLE_100, settleTimeW_345
        /// </returns>
        private string AssembleLoopNamesAsArguments(IEnumerable<LoopInfo> loops, bool endWithDelimiter = false, string delimiter = ", ")
        {
            var loopNames = new System.Text.StringBuilder();
            var currentDelimiter = string.Empty;

            foreach (var loop in loops.Reverse())
            {
                loopNames.Append(currentDelimiter);
                loopNames.Append(loop.NominalValueVar.Name);
                var nominalType = loop.NominalValueVar.Type;
                if (nominalType.Equals("Field") || nominalType.Equals("Temperature"))
                {
                    loopNames.Append(".ToString()");
                }

                currentDelimiter = delimiter;
                if (loop.MeasuredValueVar != null)
                {
                    loopNames.Append(currentDelimiter);
                    loopNames.Append(loop.MeasuredValueVar.Name);
                    var measuredType = loop.MeasuredValueVar.Type;
                    if (measuredType.Equals("Field") || measuredType.Equals("Temperature"))
                    {
                        loopNames.Append(".ToString()");
                    }
                }
            }

            // A trailing delimiter is added only on request and only when at least one name was
            // written; the callers in this file use the default false.
            if (endWithDelimiter && !string.IsNullOrEmpty(loopNames.ToString()))
            {
                loopNames.Append(currentDelimiter);
            }

            return loopNames.ToString();
        }

        /// <summary>
        /// Assemble a string containing all the loop variable names as arguments to a function definition.
        /// </summary>
        /// <param name="loops">the loop info
        /// </param>
        /// <param name="endWithDelimiter">when true, the delimiter will be appended to the end of the string if it is not empty.
        /// </param>
        /// <param name="delimiter">the delimiter to use between loop variable names.
        /// </param>
        /// <returns>
        /// The string containing the comma separated loop variables. For example:
        /// settleTimeLE_100 As Double, settleTimeW_345 As Double
        /// </returns>
        private string AssembleLoopNamesAsParameters(IEnumerable<LoopInfo> loops, bool endWithDelimiter = false, string delimiter = ", ")
        {
            var loopNames = new System.Text.StringBuilder();
            var currentDelimiter = string.Empty;

            foreach (var loop in loops.Reverse())
            {
                loopNames.Append(currentDelimiter);
                loopNames.Append(loop.NominalValueVar.Name);
                loopNames.Append(" As ");
                loopNames.Append(loop.NominalValueVar.Type);

                currentDelimiter = delimiter;
                if (loop.MeasuredValueVar != null)
                {
                    loopNames.Append(currentDelimiter);
                    loopNames.Append(loop.MeasuredValueVar.Name);
                    loopNames.Append(" As ");
                    loopNames.Append(loop.MeasuredValueVar.Type);
                }
            }

            if (endWithDelimiter && !string.IsNullOrEmpty(loopNames.ToString()))
            {
                loopNames.Append(currentDelimiter);
            }

            return loopNames.ToString();
        }

        /// <summary>
        /// Collection Changed handler for the settle times collection.
        /// </summary>
        /// <param name="sender">the object that raised the event</param>
        /// <param name="e">the collection changed event arguments.</param>
        private void SettleTimes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (SettleTimeValue newItem in e.NewItems)
                {
                    Utilities.AddWeakPropertyChangedHandler(newItem, SettleTimeValue_PropertyChanged);
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (SettleTimeValue oldItem in e.OldItems)
                {
                    Utilities.RemoveWeakPropertyChangedHandler(oldItem, SettleTimeValue_PropertyChanged);
                }
            }
            ValidateModel();

            // The rebuild is requested only when a metadata service has been assigned; until then
            // the call is skipped.
            measurementResultsMetadataService?.RebuildMetadata(ScriptGroupId);
        }

        /// <summary>
        /// PropertyChanged handler for the settle time value objects.
        /// </summary>
        /// <param name="sender">the object that raised the event</param>
        /// <param name="e">the property changed event arguments.</param>
        private void SettleTimeValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Value"))
            {
                ValidateModel();
            }
        }

        /// <summary>
        /// Called after the deserialization is complete.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // Assigned first, so that the range setters below validate with a real validator.
            validator ??= new M91VoltageVsSettleNodeValidator();
            Name = TitleText;

            if (MathHelper.AreEqual(VoltageRangeInVolts, 0))
            {
                VoltageRangeInVolts = DefaultVoltageRange;
            }

            if (MathHelper.AreEqual(CurrentRangeInAmps, 0))
            {
                CurrentRangeInAmps = DefaultCurrentRange;
            }
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext c)
        {
            // Runs before members are read, so the saved list replaces the list built at
            // construction instead of being appended to the three default entries. The serializer
            // skips the constructor, so the collection is usually null here.
            SettleTimes?.Clear();
        }

        #endregion Internal Interface
    }
}
