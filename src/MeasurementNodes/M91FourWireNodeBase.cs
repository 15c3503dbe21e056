using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Models;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// What the Four-Wire Measurement and Four-Wire IV Curve steps share: the contacts, the
    /// excitation type, the blanking time, the SNR choice and the instrument, and the script around
    /// each step's own settings, measured through the driver's MeasureFourWire.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class M91FourWireNodeBase : NodeWithResults
    {
        #region Private Fields

        private const double DefaultBlankingTimeInMilliseconds = 2.0;

        private int excitationContactOne;
        private int excitationContactTwo;
        private int senseContactOne;
        private int senseContactTwo;
        private ExcitationType excitationType;
        private double blankingTimeInMilliseconds;
        private bool turnOffSnr;
        private bool useCustomMinimumSnrValue;

        #endregion

        #region Constructors

        protected M91FourWireNodeBase(string title)
        {
            Name = title;
            IsBranchNode = false;
            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("4-wireMeasurement.png");

            // Current goes through the outer contacts and the voltage is sensed on the inner ones.
            ExcitationContactOne = 1;
            ExcitationContactTwo = 4;
            SenseContactOne = 2;
            SenseContactTwo = 3;
            ExcitationType = ExcitationType.Current;
            BlankingTimeInMilliseconds = DefaultBlankingTimeInMilliseconds;
            UseCustomMinimumSnrValue = true;
        }

        #endregion

        #region Public Properties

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

        /// <summary>
        /// No minimum SNR: each measurement takes the maximum number of samples. It wins over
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
        /// measures and adds the rows where the node stands, so enclosing loop variables are in scope.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            var measurementResults = new VariableInfo(GetMeasurementResultsVariableName(), nameof(MeasurementResults));
            scriptBuilder.GlobalVariables.Add(measurementResults);

            var initSubroutine = BuildInitSubroutine(scriptBuilder, measurementResults);
            scriptBuilder.StartOfMain.AppendLine($"Call {initSubroutine}");
            AssembleNodeCode(scriptBuilder, measurementResults);
        }

        public override bool Equals(Node model)
        {
            if (!base.Equals(model) || model is not M91FourWireNodeBase other)
            {
                return false;
            }

            return DeviceMetadata.Equals(other.DeviceMetadata) &&
                   ExcitationContactOne == other.ExcitationContactOne &&
                   ExcitationContactTwo == other.ExcitationContactTwo &&
                   SenseContactOne == other.SenseContactOne &&
                   SenseContactTwo == other.SenseContactTwo &&
                   ExcitationType == other.ExcitationType &&
                   MathHelper.AreEqual(BlankingTimeInMilliseconds, other.BlankingTimeInMilliseconds) &&
                   TurnOffSnr == other.TurnOffSnr &&
                   UseCustomMinimumSnrValue == other.UseCustomMinimumSnrValue;
        }

        #endregion

        #region Private Methods

        protected abstract string GetMeasurementResultsVariableName();

        /// <summary>
        /// Generates the subroutine that makes the results table; returns its name.
        /// </summary>
        protected abstract string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults);

        protected abstract void AssembleNodeCode(IScriptBuilder scriptBuilder, VariableInfo measurementResults);

        protected override void CopyHelper(Node copy)
        {
            var node = (M91FourWireNodeBase)copy;
            base.CopyHelper(copy);
            node.ExcitationContactOne = ExcitationContactOne;
            node.ExcitationContactTwo = ExcitationContactTwo;
            node.SenseContactOne = SenseContactOne;
            node.SenseContactTwo = SenseContactTwo;
            node.ExcitationType = ExcitationType;
            node.BlankingTimeInMilliseconds = BlankingTimeInMilliseconds;
            node.TurnOffSnr = TurnOffSnr;
            node.UseCustomMinimumSnrValue = UseCustomMinimumSnrValue;

            // Every device entry is copied, not only the selected instrument.
            node.DeviceMetadata.AddRange(DeviceMetadata);
        }

        /// <summary>
        /// Generates the subroutine that makes and shows the results table, followed by the given
        /// lines; returns its name.
        /// </summary>
        protected string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo measurementResults, string initSubroutineName, IEnumerable<string> lines)
        {
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Sub {initSubroutineName}");
            scriptBuilder.Indent();

            // This appends this node's metadata to the builder, so Last() is this node's table.
            BuildMeasurementResultsMetadata(scriptBuilder);
            var metadata = scriptBuilder.MeasurementResultsMetadata.Last();
            DeclareMeasurementResult(scriptBuilder, measurementResults.Name, metadata.Name, metadata.Columns);
            scriptBuilder.Subroutines.Append($"Script.ShowTable({measurementResults.Name})".Indent(scriptBuilder.CurrentIndent));

            foreach (var line in lines)
            {
                scriptBuilder.Subroutines.Append(line.Indent(scriptBuilder.CurrentIndent));
            }

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");
            return initSubroutineName;
        }

        /// <summary>
        /// The enclosing loops' values, outermost first, as GetMeasurementResultsMetadata puts their
        /// columns.
        /// </summary>
        protected static List<string> GetLoopValues(IScriptBuilder scriptBuilder)
        {
            var values = new List<string>();
            foreach (var loop in scriptBuilder.Loops.Reverse())
            {
                values.Add(loop.NominalValueVar.Name);
                if (loop.MeasuredValueVar != null)
                {
                    values.Add(loop.MeasuredValueVar.InlineCode);
                }
            }

            return values;
        }

        /// <summary>
        /// Generates the function that fills a FourWireMeasurementSetup and measures with it: the
        /// contacts and excitation type, the step's excitation lines, the blanking time, the samples
        /// and SNR, then the step's range lines. Returns the function name.
        /// </summary>
        protected string GenerateMeasureFunction(IScriptBuilder scriptBuilder, string functionName, string parameters, IEnumerable<string> excitationLines, int maximumNumberOfSamples, double minimumSnr, IEnumerable<string> rangeLines)
        {
            var setup = new VariableInfo("setup", nameof(FourWireMeasurementSetup));

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Function {functionName}({parameters}) As {nameof(FourWireMeasurementResult)}");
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
            lines.AddRange(excitationLines);
            lines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.BlankingTimeInSeconds)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({BlankingTimeInMilliseconds / 1000})"));
            lines.Add($".{nameof(FourWireMeasurementSetup.MaximumNumberOfSamples)} = {nameof(SpecialInteger)}.{nameof(SpecialInteger.Create)}({maximumNumberOfSamples})");

            // No SNR means an SNR that is never reached; otherwise the custom value or the
            // setup's default.
            if (TurnOffSnr)
            {
                lines.Add($".{nameof(FourWireMeasurementSetup.MinimumResistanceSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Infinity)}");
            }
            else if (UseCustomMinimumSnrValue)
            {
                lines.Add(FormattableString.Invariant($".{nameof(FourWireMeasurementSetup.MinimumResistanceSnr)} = {nameof(SpecialDouble)}.{nameof(SpecialDouble.Create)}({minimumSnr})"));
            }

            lines.AddRange(rangeLines);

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

        #endregion
    }
}
