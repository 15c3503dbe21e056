/*
 * Holds the settings for one four-wire resistance measurement and turns them into script code for
 * a sequence run. Each setting setter stores the value and revalidates the node only when the
 * value changed. During script generation, the base class calls BuildInitSubroutine and
 * AssembleNodeCode. AssembleNodeCode emits a measure Function through GenerateRunFourWireFunction,
 * calls it, and adds one row whose values follow the column order from BuildColumnInfoList.
 * Equals, Copy and serialization cover the same nine data members, so a new setting must be added
 * to each of them.
 */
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

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// One four-wire resistance measurement through the driver's MeasureFourWire; each run adds one
    /// row to the results table.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M91FourWireMeasurementNode : M91FourWireNodeBase
    {
        #region Private Fields

        /// <summary>
        /// Passed to the base constructor as the node title.
        /// </summary>
        private const string TitleText = "M91 FastHall Four-Wire Measurement";
        private const double DefaultCurrentInMilliamps = 10.0;
        private const double DefaultVoltageInVolts = 5.0;
        private const double DefaultComplianceVoltage = 10.0;
        private const double DefaultComplianceCurrentInMilliamps = 100.0;
        private const int DefaultMaxSamples = 30;
        private const double DefaultSnrValue = 30;
        private const double DefaultVoltageRange = 1;
        private const double DefaultCurrentRange = 0.1;

        /// <summary>
        /// Not a data member, so deserialization leaves it null until OnDeserialized recreates it;
        /// Validate copes with the null meanwhile.
        /// </summary>
        private M91FourWireMeasurementNodeValidator validator;

        /// <summary>
        /// The milliamp fields are divided by 1000 when written into the script, because the script
        /// takes amps; the other fields are written as stored.
        /// </summary>
        private double currentInMilliamps;
        private double voltageInVolts;
        private double complianceVoltage;
        private double complianceCurrentInMilliamps;
        private int maxSamples;
        private double snrValue;
        private bool applyAutoRange;
        private double currentRangeInAmps;
        private double voltageRangeInVolts;

        #endregion

        #region Constructors

        public M91FourWireMeasurementNode()
            : base(TitleText)
        {
            // Assigned before the settings below, so the validation each setter triggers already
            // uses this validator.
            validator = new M91FourWireMeasurementNodeValidator();
            // Every field starts at 0 or false, so each of these assignments is a real change and
            // runs ValidateModel once, nine validations in all.
            CurrentInMilliamps = DefaultCurrentInMilliamps;
            VoltageInVolts = DefaultVoltageInVolts;
            ComplianceVoltage = DefaultComplianceVoltage;
            ComplianceCurrentInMilliamps = DefaultComplianceCurrentInMilliamps;
            MaxSamples = DefaultMaxSamples;
            SnrValue = DefaultSnrValue;
            // Set to true here, so a new node sends no range lines until the user turns auto range
            // off.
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

        #endregion

        #region Public Data Members

        [DataMember]
        public double CurrentInMilliamps
        {
            get => currentInMilliamps;
            set
            {
                // The SetProperty result gates the validation, so assigning the current value
                // again skips both the change notification and ValidateModel.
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

        #region Public Methods

        /// <summary>
        /// Registers one results table for this node, named by GetMeasurementResultsVariableName,
        /// with the loop columns from the builder and the eight columns from BuildColumnInfoList.
        /// </summary>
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
            // The base comparison runs first, and a node of another type is never equal even when
            // the shared members match.
            if (!base.Equals(model) || model is not M91FourWireMeasurementNode other)
            {
                return false;
            }

            // The doubles go through MathHelper.AreEqual while the int and bool are compared
            // exactly; all nine data members take part, the same set Copy transfers.
            return MathHelper.AreEqual(CurrentInMilliamps, other.CurrentInMilliamps) &&
                   MathHelper.AreEqual(VoltageInVolts, other.VoltageInVolts) &&
                   MathHelper.AreEqual(ComplianceVoltage, other.ComplianceVoltage) &&
                   MathHelper.AreEqual(ComplianceCurrentInMilliamps, other.ComplianceCurrentInMilliamps) &&
                   MaxSamples == other.MaxSamples &&
                   MathHelper.AreEqual(SnrValue, other.SnrValue) &&
                   ApplyAutoRange == other.ApplyAutoRange &&
                   MathHelper.AreEqual(CurrentRangeInAmps, other.CurrentRangeInAmps) &&
                   MathHelper.AreEqual(VoltageRangeInVolts, other.VoltageRangeInVolts);
        }

        /// <summary>
        /// The cast to Node routes the call to the override above instead of back into this
        /// overload.
        /// </summary>
        public bool Equals(M91FourWireMeasurementNode other) => this.Equals((Node)other);

        public M91FourWireMeasurementNode Copy()
        {
            // The object initializer runs each setter on a node that already holds the defaults,
            // so a setting validates only where it differs from its default.
            var copy = new M91FourWireMeasurementNode
            {
                CurrentInMilliamps = CurrentInMilliamps,
                VoltageInVolts = VoltageInVolts,
                ComplianceVoltage = ComplianceVoltage,
                ComplianceCurrentInMilliamps = ComplianceCurrentInMilliamps,
                MaxSamples = MaxSamples,
                SnrValue = SnrValue,
                ApplyAutoRange = ApplyAutoRange,
                CurrentRangeInAmps = CurrentRangeInAmps,
                VoltageRangeInVolts = VoltageRangeInVolts,
            };

            // CopyHelper runs after the settings are in place, and the final ValidateModel checks
            // the finished copy once more.
            CopyHelper(copy);
            copy.ValidateModel();
            return copy;
        }

        public override Node CopyNode() => Copy();

        #endregion

        #region Private Methods

        /// <summary>
        /// While validator is null, as during deserialization before OnDeserialized runs, this
        /// returns an empty ValidationResult instead of throwing.
        /// </summary>
        protected override ValidationResult Validate() => validator?.Validate(this) ?? new ValidationResult();

        protected override string GetMeasurementResultsVariableName()
        {
            // For example, ScriptFriendlyAddress A1 gives fourWireMeasurementResults_A1; the
            // address keeps two such nodes in one script apart.
            return $"fourWireMeasurementResults_{ScriptFriendlyAddress}";
        }

        /// <summary>
        /// The order must match the AddRow arguments in AssembleNodeCode after the loop columns.
        /// </summary>
        private IEnumerable<ColumnInfo> BuildColumnInfoList()
        {
            // Eight columns follow the loop columns, and their order matches the eight result
            // members in AssembleNodeCode. The three flag columns are Bool and carry a null
            // description.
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

        protected override string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            // The init subroutine is named per address and gets no extra arguments.
            return BuildInitSubroutine(scriptBuilder, measurementResults, $"InitFourWireMeasurement_{ScriptFriendlyAddress}", Array.Empty<string>());
        }

        protected override void AssembleNodeCode(IScriptBuilder scriptBuilder, VariableInfo measurementResults)
        {
            // The measure Function is emitted into the script first; only its name is used below
            // to call it.
            var runFunctionName = GenerateRunFourWireFunction(scriptBuilder);
            var result = new VariableInfo($"fourWireResult_{ScriptFriendlyAddress}", nameof(FourWireMeasurementResult));

            // SetRunningStep marks this node's address as the current step before the measurement
            // starts.
            scriptBuilder.NodeCode.Append($"Script.{nameof(IScript.SetRunningStep)}(\"{CurrentAddress}\")".Indent(scriptBuilder.CurrentIndent));
            // Emits a Dim of the address-specific result variable, assigned from a call to the
            // generated Function with no arguments.
            scriptBuilder.NodeCode.Append($"Dim {result.Name} As {result.Type} = {runFunctionName}()".Indent(scriptBuilder.CurrentIndent));

            // Loop values come first in the row, to match the loop columns the metadata places
            // ahead of this node's columns.
            var values = GetLoopValues(scriptBuilder);
            // Each result member becomes a script expression such as
            // fourWireResult_A1.ResistanceSnr. A reorder here without the same reorder in
            // BuildColumnInfoList puts values under the wrong column.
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

            // With two loop values, AddRow gets ten arguments: the two loop values, then the eight
            // result members.
            scriptBuilder.NodeCode.Append($"{measurementResults.Name}.{nameof(MeasurementResults.AddRow)}({string.Join(", ", values)})".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Generates the function that fills a FourWireMeasurementSetup from the settings and
        /// measures with it; returns the function name.
        /// </summary>
        private string GenerateRunFourWireFunction(IScriptBuilder scriptBuilder)
        {
            // In current mode the compliance is a voltage and the excitation is written in amps,
            // so 10 mA is written as 0.01; in voltage mode the compliance is a current in amps.
            var excitationLines = new List<string>();
            if (UseSourceCurrent)
            {
                // FormattableString.Invariant keeps a decimal point in the script under any
                // culture. With the default 10 mA, this writes ExcitationValue = 0.01.
                excitationLines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ExcitationValue)} = {CurrentInMilliamps / 1000}"));
                excitationLines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ComplianceLimit)} = {ComplianceVoltage}"));
            }
            else
            {
                excitationLines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ExcitationValue)} = {VoltageInVolts}"));
                // The default 100 mA compliance current is written as 0.1 amps, while the voltage
                // excitation is written in volts unchanged.
                excitationLines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.ComplianceLimit)} = {ComplianceCurrentInMilliamps / 1000}"));
            }

            // The ranges are assigned as in the Voltage vs. Settle step: in voltage mode the two
            // swap places.
            var rangeLines = new List<string>();
            // With auto range on, rangeLines stays empty and no range assignment is written.
            if (!ApplyAutoRange)
            {
                // Both ranges are formatted with the invariant culture here. Interpolating these
                // finished strings below adds no further number formatting.
                var currentRange = FormattableString.Invariant($"{nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({CurrentRangeInAmps})");
                var voltageRange = FormattableString.Invariant($"{nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({VoltageRangeInVolts})");
                // In current mode the measured quantity is a voltage, so MeasurementRange gets the
                // voltage range and ExcitationMeasurementRange the current range. With the
                // defaults that is 1 and 0.1, and voltage mode swaps the two.
                rangeLines.Add($".{nameof(FourWireMeasurementSetup.MeasurementRange)} = {(UseSourceCurrent ? voltageRange : currentRange)}");
                rangeLines.Add($".{nameof(FourWireMeasurementSetup.ExcitationMeasurementRange)} = {(UseSourceCurrent ? currentRange : voltageRange)}");
            }

            // The Function is named RunFourWire_ plus the address, and MaxSamples and SnrValue go
            // to it unchanged.
            return GenerateMeasureFunction(scriptBuilder, $"RunFourWire_{ScriptFriendlyAddress}", string.Empty, excitationLines, MaxSamples, SnrValue, rangeLines);
        }

        /// <summary>
        /// The validator is not a data member, and the constructor does not run on load.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // The ??= leaves any existing validator in place and creates one only when the field
            // is null.
            validator ??= new M91FourWireMeasurementNodeValidator();
        }

        #endregion
    }
}
