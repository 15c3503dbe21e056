using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MeasurementNodes.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Models;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// One four-wire resistance measurement through the driver's MeasureFourWire; each run adds one
    /// row to the results table.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M91FourWireMeasurementNode : NodeWithResults
    {
        #region Private Fields

        private const string TitleText = "M91 FastHall Four-Wire Measurement";
        private const double DefaultCurrentInMilliamps = 10.0;
        private const double DefaultVoltageInVolts = 5.0;
        private const double DefaultComplianceVoltage = 10.0;
        private const double DefaultComplianceCurrentInMilliamps = 100.0;
        private const double DefaultBlankingTimeInMilliseconds = 2.0;
        private const int DefaultMaxSamples = 30;
        private const double DefaultSnrValue = 30;
        private const double DefaultVoltageRange = 1;
        private const double DefaultCurrentRange = 0.1;

        private M91FourWireMeasurementNodeValidator validator;

        private int excitationContactOne;
        private int excitationContactTwo;
        private int senseContactOne;
        private int senseContactTwo;
        private ExcitationType excitationType;
        private double currentInMilliamps;
        private double voltageInVolts;
        private double complianceVoltage;
        private double complianceCurrentInMilliamps;
        private double blankingTimeInMilliseconds;
        private int maxSamples;
        private bool turnOffSnr;
        private bool useCustomMinimumSnrValue;
        private double snrValue;
        private bool applyAutoRange;
        private double currentRangeInAmps;
        private double voltageRangeInVolts;

        #endregion

        #region Constructors

        public M91FourWireMeasurementNode()
        {
            validator = new M91FourWireMeasurementNodeValidator();
            Name = TitleText;
            IsBranchNode = false;
            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("4-wireMeasurement.png");

            // Current goes through the outer contacts and the voltage is sensed on the inner ones.
            ExcitationContactOne = 1;
            ExcitationContactTwo = 4;
            SenseContactOne = 2;
            SenseContactTwo = 3;
            ExcitationType = ExcitationType.Current;
            CurrentInMilliamps = DefaultCurrentInMilliamps;
            VoltageInVolts = DefaultVoltageInVolts;
            ComplianceVoltage = DefaultComplianceVoltage;
            ComplianceCurrentInMilliamps = DefaultComplianceCurrentInMilliamps;
            BlankingTimeInMilliseconds = DefaultBlankingTimeInMilliseconds;
            MaxSamples = DefaultMaxSamples;
            UseCustomMinimumSnrValue = true;
            SnrValue = DefaultSnrValue;
            ApplyAutoRange = true;
            CurrentRangeInAmps = DefaultCurrentRange;
            VoltageRangeInVolts = DefaultVoltageRange;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// One run gives one row.
        /// </summary>
        public override bool IsSingleRowMeasurement => true;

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
        public double CurrentInMilliamps
        {
            get => currentInMilliamps;
            set
            {
                if (SetProperty(ref currentInMilliamps, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double VoltageInVolts
        {
            get => voltageInVolts;
            set
            {
                if (SetProperty(ref voltageInVolts, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// The compliance while sourcing current.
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
                }
            }
        }

        /// <summary>
        /// The compliance while sourcing voltage.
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
        public int MaxSamples
        {
            get => maxSamples;
            set
            {
                if (SetProperty(ref maxSamples, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// No minimum SNR: the measurement takes all MaxSamples samples. It wins over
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
        public double SnrValue
        {
            get => snrValue;
            set
            {
                if (SetProperty(ref snrValue, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// With auto range on, the two range settings below are kept but not sent.
        /// </summary>
        [DataMember]
        public bool ApplyAutoRange
        {
            get => applyAutoRange;
            set
            {
                if (SetProperty(ref applyAutoRange, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double CurrentRangeInAmps
        {
            get => currentRangeInAmps;
            set
            {
                if (SetProperty(ref currentRangeInAmps, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double VoltageRangeInVolts
        {
            get => voltageRangeInVolts;
            set
            {
                if (SetProperty(ref voltageRangeInVolts, value))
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
        /// The results table is a script global, made once at the start of Main; the node code
        /// measures and adds the row where the node stands, so enclosing loop variables are in scope.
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
                $"Four-Wire Measurement {CurrentAddress} results",
                GetMeasurementResultsVariableName(),
                metadataBuilder.Loops,
                BuildColumnInfoList().ToArray());

            metadataBuilder.AddMetadata(metadata);
        }

        public override bool Equals(Node model)
        {
            if (!base.Equals(model) || model is not M91FourWireMeasurementNode other)
            {
                return false;
            }

            return DeviceMetadata.Equals(other.DeviceMetadata) &&
                   ExcitationContactOne == other.ExcitationContactOne &&
                   ExcitationContactTwo == other.ExcitationContactTwo &&
                   SenseContactOne == other.SenseContactOne &&
                   SenseContactTwo == other.SenseContactTwo &&
                   ExcitationType == other.ExcitationType &&
                   MathHelper.AreEqual(CurrentInMilliamps, other.CurrentInMilliamps) &&
                   MathHelper.AreEqual(VoltageInVolts, other.VoltageInVolts) &&
                   MathHelper.AreEqual(ComplianceVoltage, other.ComplianceVoltage) &&
                   MathHelper.AreEqual(ComplianceCurrentInMilliamps, other.ComplianceCurrentInMilliamps) &&
                   MathHelper.AreEqual(BlankingTimeInMilliseconds, other.BlankingTimeInMilliseconds) &&
                   MaxSamples == other.MaxSamples &&
                   TurnOffSnr == other.TurnOffSnr &&
                   UseCustomMinimumSnrValue == other.UseCustomMinimumSnrValue &&
                   MathHelper.AreEqual(SnrValue, other.SnrValue) &&
                   ApplyAutoRange == other.ApplyAutoRange &&
                   MathHelper.AreEqual(CurrentRangeInAmps, other.CurrentRangeInAmps) &&
                   MathHelper.AreEqual(VoltageRangeInVolts, other.VoltageRangeInVolts);
        }

        public bool Equals(M91FourWireMeasurementNode other) => ((Node)this).Equals((Node)other);

        public M91FourWireMeasurementNode Copy()
        {
            var copy = new M91FourWireMeasurementNode
            {
                ExcitationContactOne = ExcitationContactOne,
                ExcitationContactTwo = ExcitationContactTwo,
                SenseContactOne = SenseContactOne,
                SenseContactTwo = SenseContactTwo,
                ExcitationType = ExcitationType,
                CurrentInMilliamps = CurrentInMilliamps,
                VoltageInVolts = VoltageInVolts,
                ComplianceVoltage = ComplianceVoltage,
                ComplianceCurrentInMilliamps = ComplianceCurrentInMilliamps,
                BlankingTimeInMilliseconds = BlankingTimeInMilliseconds,
                MaxSamples = MaxSamples,
                TurnOffSnr = TurnOffSnr,
                UseCustomMinimumSnrValue = UseCustomMinimumSnrValue,
                SnrValue = SnrValue,
                ApplyAutoRange = ApplyAutoRange,
                CurrentRangeInAmps = CurrentRangeInAmps,
                VoltageRangeInVolts = VoltageRangeInVolts,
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
            return $"fourWireMeasurementResults_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// The order must match the AddRow arguments in AssembleNodeCode after the loop columns.
        /// </summary>
        private IEnumerable<ColumnInfo> BuildColumnInfoList()
        {
            return new List<ColumnInfo>
            {
                new ColumnInfo(Id, "Resistance", DataType.Double, "Resistance [ohm]"),
                new ColumnInfo(Id, "ResistanceStandardError", DataType.Double, "Resistance standard error [ohm]"),
                new ColumnInfo(Id, "ResistanceSnr", DataType.Double, "Resistance SNR"),
                new ColumnInfo(Id, "Voltage", DataType.Double, "Voltage [V]"),
                new ColumnInfo(Id, "Current", DataType.Double, "Current [A]"),
                new ColumnInfo(Id, "InCompliance", DataType.Bool, null),
                new ColumnInfo(Id, "VoltageOverload", DataType.Bool, null),
                new ColumnInfo(Id, "CurrentOverload", DataType.Bool, null),
            };
        }

        private string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            var initSubroutineName = $"InitFourWireMeasurement_{ScriptFriendlyAddress}";
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Sub {initSubroutineName}");
            scriptBuilder.Indent();

            // This appends this node's metadata to the builder, so Last() is this node's table.
            BuildMeasurementResultsMetadata(scriptBuilder);
            var metadata = scriptBuilder.MeasurementResultsMetadata.Last();
            DeclareMeasurementResult(scriptBuilder, measurementResults.Name, metadata.Name, metadata.Columns);
            scriptBuilder.Subroutines.Append($"Script.ShowTable({measurementResults.Name})".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");
            return initSubroutineName;
        }

        private void AssembleNodeCode(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            var runFunctionName = GenerateRunFourWireFunction(scriptBuilder);
            var result = new VariableInfo($"fourWireResult_{ScriptFriendlyAddress}", nameof(FourWireMeasurementResult));

            scriptBuilder.NodeCode.Append($"Script.{nameof(IScript.SetRunningStep)}(\"{CurrentAddress}\")".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.NodeCode.Append($"Dim {result.Name} As {result.Type} = {runFunctionName}()".Indent(scriptBuilder.CurrentIndent));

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
                nameof(FourWireMeasurementResult.ResistanceAverageInOhms),
                nameof(FourWireMeasurementResult.ResistanceStandardErrorInOhms),
                nameof(FourWireMeasurementResult.ResistanceSnr),
                nameof(FourWireMeasurementResult.VoltageAverageInVolts),
                nameof(FourWireMeasurementResult.CurrentAverageInAmps),
                nameof(FourWireMeasurementResult.InCompliance),
                nameof(FourWireMeasurementResult.VoltageOverload),
                nameof(FourWireMeasurementResult.CurrentOverload),
            }.Select(member => $"{result.Name}.{member}"));

            scriptBuilder.NodeCode.Append($"{measurementResults.Name}.{nameof(MeasurementResults.AddRow)}({string.Join(", ", values)})".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Generates the function that fills a FourWireMeasurementSetup from the settings and
        /// measures with it; returns the function name.
        /// </summary>
        private string GenerateRunFourWireFunction(IScriptBuilder scriptBuilder)
        {
            var functionName = $"RunFourWire_{ScriptFriendlyAddress}";
            var setup = new VariableInfo("setup", nameof(FourWireMeasurementSetup));

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Function {functionName}() As {nameof(FourWireMeasurementResult)}");
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append($"Dim {setup.Name} As {setup.Type} = {setup.Type}.{nameof(FourWireMeasurementSetup.Create)}()".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append($"With {setup.Name}".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            var lines = new List<string>
            {
                $".{nameof(FourWireMeasurementSetup.ContactPairExcitation)} = {nameof(ContactPair)}.{nameof(ContactPair.Create)}({ExcitationContactOne}, {ExcitationContactTwo})",
                $".{nameof(FourWireMeasurementSetup.ContactPairSense)} = {nameof(ContactPair)}.{nameof(ContactPair.Create)}({SenseContactOne}, {SenseContactTwo})",
                $".{nameof(FourWireMeasurementSetup.ExcitationType)} = {nameof(ExcitationType)}.{ExcitationType}",
            };

            // In current mode the compliance is a voltage and the excitation is written in amps,
            // so 10 mA is written as 0.01; in voltage mode the compliance is a current in amps.
            if (UseSourceCurrent)
            {
                lines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ExcitationValue)} = {CurrentInMilliamps / 1000}"));
                lines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ComplianceLimit)} = {ComplianceVoltage}"));
            }
            else
            {
                lines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ExcitationValue)} = {VoltageInVolts}"));
                lines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ComplianceLimit)} = {ComplianceCurrentInMilliamps / 1000}"));
            }

            lines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.BlankingTimeInSeconds)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({BlankingTimeInMilliseconds / 1000})"));
            lines.Add($".{nameof(FourWireMeasurementSetup.MaximumNumberOfSamples)} = {nameof(SpecialInteger)}.{nameof(SpecialInteger.Create)}({MaxSamples})");

            // No SNR means an SNR that is never reached; otherwise the custom value or the
            // setup's default.
            if (TurnOffSnr)
            {
                lines.Add($".{nameof(FourWireMeasurementSetup.MinimumResistanceSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Infinity)}");
            }
            else if (UseCustomMinimumSnrValue)
            {
                lines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.MinimumResistanceSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({SnrValue})"));
            }

            // The ranges are assigned as in the Voltage vs. Settle step: in voltage mode the two
            // swap places.
            if (!ApplyAutoRange)
            {
                var currentRange = FormattableString.Invariant($"{nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({CurrentRangeInAmps})");
                var voltageRange = FormattableString.Invariant($"{nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({VoltageRangeInVolts})");
                lines.Add($".{nameof(FourWireMeasurementSetup.MeasurementRange)} = {(UseSourceCurrent ? voltageRange : currentRange)}");
                lines.Add($".{nameof(FourWireMeasurementSetup.ExcitationMeasurementRange)} = {(UseSourceCurrent ? currentRange : voltageRange)}");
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
            validator ??= new M91FourWireMeasurementNodeValidator();
        }

        #endregion
    }
}
