/*
 * Generates the script for one M91 Hall step and declares the tables that step fills.
 * BuildMeasurementResultsMetadata and BuildScript read the same flags (EnableContactCheck,
 * EnableResistivity, EnableHall) and the same sample mode, so the declared tables match the
 * functions that fill them. BuildScript first registers the step's globals. It then emits one
 * Function per enabled part into the builder's Subroutines, followed by a Sub that calls the init
 * code, each Function in order and the report builders. Finally it puts a single call of that Sub
 * into the node code. The builder's indent level is shared by all emitters, so every Indent is
 * paired with an UnIndent before the closing line is written.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes.Validators;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Defines a measurement node that performs a contact check (or optimization) and a resistivity
    /// measurement at zero field and a FastHall or DC Hall measurement at one field, on an M91.
    /// It is the fixed-field sibling of <see cref="M91VariableFieldFastHallMeasurementNode"/>.
    /// </summary>
    [DataContract(Namespace = "")]
    public class M91FastHallMeasurementNode : M91HallMeasurementBase, IHallMeasurementNode
    {
        /// <summary>
        /// Used as the node's default Name when it is constructed.
        /// </summary>
        public const string TitleText = "FastHall Measurement";

        /// <summary>
        /// Not serialized, so OnDeserialized recreates it; Validate falls back to an empty, valid
        /// result while it is null.
        /// </summary>
        private M91FastHallMeasurementNodeValidator validator;

        public M91FastHallMeasurementNode()
        {
            // The validator is set before Name so that anything the Name setter triggers already
            // has a validator.
            validator = new M91FastHallMeasurementNodeValidator();
            Name = TitleText;
            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("HallMeasurement.png");
        }

        /// <summary>
        /// The sample mode picks FastHall or DC Hall tables in the metadata and the matching
        /// function, result type and report in the script.
        /// </summary>
        protected override HallSampleMode DefaultSelectedHallSampleMode => HallSampleMode.FastHall;

        /// <summary>The name of the subroutine that runs the whole step.</summary>
        public string HallMeasurementSubroutineName => "RunHallMeasurement_" + ScriptFriendlyAddress;

        /// <summary>
        /// Declares the step's tables in the order BuildInitSubroutine groups them: the contact
        /// pairs, the two resistivity geometries, then the Hall samples and summary.
        /// </summary>
        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            // MetadataOffsets marks where each of the step's table groups starts and ends in the builder.
            MetadataOffsets.Clear();
            // The count before anything is added is the start of this step's tables, so tables
            // declared by earlier steps fall outside its range.
            MetadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
            if (EnableContactCheck)
            {
                // The contact tables depend on the sample geometry and on whether the measurement
                // mode is HighResistance.
                ContactCheckMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder, SampleGeometry, MeasurementMode == HallMeasurementMode.HighResistance, this);
            }

            if (EnableResistivity)
            {
                ResistivityMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder, this);
            }

            if (EnableHall)
            {
                // Must choose the same way as BuildScript, which emits FastHall or DC Hall code
                // from the same SelectedHallSampleMode test.
                if (SelectedHallSampleMode == HallSampleMode.FastHall)
                {
                    FastHallMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder, this);
                }
                else
                {
                    DcHallMeasurementResult.BuildMeasurementResultsMetadata(metadataBuilder, this);
                }
            }
        }

        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // DataSaveScript is a field that persists between builds. Clearing it stops save lines
            // from an earlier build from being emitted twice.
            DataSaveScript.Clear();
            // Every global name ends in ScriptFriendlyAddress, so two Hall steps in one sequence
            // declare distinct globals.
            var dataWriter = new VariableInfo("dataWriter_" + ScriptFriendlyAddress, nameof(DataWriter));
            var contactCheckCollection = new VariableInfo("contactCheckMeasurementResults_" + ScriptFriendlyAddress, $"List(Of {nameof(MeasurementResults)})");
            var resistivityCollection = new VariableInfo("resistivityMeasurementResults_" + ScriptFriendlyAddress, $"List(Of {nameof(MeasurementResults)})");
            var contactCheckResults = new VariableInfo("contactCheckResults_" + ScriptFriendlyAddress, nameof(ContactCheckMeasurementResult));
            var resistivityResults = new VariableInfo("resistivityResults_" + ScriptFriendlyAddress, nameof(ResistivityMeasurementResult));
            var summaryReport = new VariableInfo("summaryReport_" + ScriptFriendlyAddress, nameof(Report));
            var rawHallReport = new VariableInfo("rawHallReport_" + ScriptFriendlyAddress, nameof(Report));
            // The report generators look the contact check results up among the globals, so they
            // are added before any report is generated.
            scriptBuilder.GlobalVariables.AddRange(new[] { dataWriter, contactCheckCollection, resistivityCollection, contactCheckResults, resistivityResults, summaryReport, rawHallReport });

            // Returns the text of the call to the init code; that text becomes the first line of
            // the step's Sub below.
            var initCall = BuildInitSubroutine(scriptBuilder, dataWriter, contactCheckCollection, resistivityCollection);
            // loopSignature declares the enclosing loops' variables as parameters, and loopParams
            // passes them on. Both are threaded through every Function so that results rows can
            // carry the loop values.
            var (loopSignature, loopParams) = GetLoopVariables(scriptBuilder);
            if (EnableContactCheck)
            {
                GenerateContactCheckSubroutine(scriptBuilder, loopSignature, loopParams, contactCheckCollection);
                // The generated summary function takes no argument; it reads the
                // contactCheckResults global that the step's Sub assigns.
                this.GenerateBuildContactCheckSummaryReportSubroutine(scriptBuilder, contactCheckResults);
            }

            if (EnableResistivity)
            {
                GenerateResistivitySubroutine(scriptBuilder, loopSignature, loopParams, resistivityCollection);
                this.GenerateBuildResistivitySummaryReportSubroutine(scriptBuilder);
            }

            // For FastHall with address suffix X, the names are hall_X_FastHallSamples and
            // hall_X_FastHall; for DC Hall they are hall_X_DcHallSamples and hall_X_DcHall.
            var hallSamples = new VariableInfo($"hall_{ScriptFriendlyAddress}_{(SelectedHallSampleMode == HallSampleMode.FastHall ? "FastHallSamples" : "DcHallSamples")}", nameof(MeasurementResults));
            var hallSummary = new VariableInfo($"hall_{ScriptFriendlyAddress}_{(SelectedHallSampleMode == HallSampleMode.FastHall ? "FastHall" : "DcHall")}", nameof(MeasurementResults));
            if (EnableHall)
            {
                GenerateHallSubroutine(scriptBuilder, loopSignature, loopParams, contactCheckResults, resistivityResults, rawHallReport, hallSamples, hallSummary);
                GenerateBuildHallSummaryReportSubroutine(scriptBuilder);
            }

            // The step's own subroutine: measure at zero field, then at the Hall field, then
            // gather the summaries into one report.
            scriptBuilder.Subroutines.AppendLine();
            // The Sub takes the same loop parameters as the Functions it calls, so it can forward
            // them unchanged.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Sub {HallMeasurementSubroutineName}({loopSignature})", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(initCall, scriptBuilder.CurrentIndent));
            ShowProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent);
            // The raw report is created before any measurement call because the Hall function
            // writes its raw data into it.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name} = Script.{nameof(Script.CreateReport)}()", scriptBuilder.CurrentIndent));
            if (EnableContactCheck)
            {
                // The Function name chosen here must match the one GenerateContactCheckSubroutine
                // declared for the same FullOptimization setting.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{contactCheckResults.Name} = {(FullOptimization ? OptimizationFunctionName : ContactCheckFunctionName)}({loopParams})", scriptBuilder.CurrentIndent));
            }

            if (EnableResistivity)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resistivityResults.Name} = {ResistivityFunctionName}({loopParams})", scriptBuilder.CurrentIndent));
            }

            var isFastHall = SelectedHallSampleMode == HallSampleMode.FastHall;
            if (EnableHall)
            {
                // hallResult is a local Dim whose type follows the sample mode; the Hall summary
                // report below reads it.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim hallResult As {(isFastHall ? nameof(FastHallMeasurementResult) : nameof(DcHallMeasurementResult))} = {(isFastHall ? FastHallFunctionName : DcHallFunctionName)}({loopParams})", scriptBuilder.CurrentIndent));
            }

            // The report is shown first and then filled with each part's summary HTML in the order
            // contact check, resistivity, Hall.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryReport.Name} = Script.{nameof(Script.ShowReport)}(\"Hall Measurement {CurrentAddress} Summary\")", scriptBuilder.CurrentIndent));
            if (EnableContactCheck)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryReport.Name}.{nameof(Report.AppendHtml)}({ContactCheckSummaryReportName}())", scriptBuilder.CurrentIndent));
            }

            if (EnableResistivity)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryReport.Name}.{nameof(Report.AppendHtml)}({ResistivitySummaryReportName}({resistivityResults.Name}))", scriptBuilder.CurrentIndent));
            }

            if (EnableHall)
            {
                // The FastHall summary also receives the Hall field as text in preferred units;
                // the DC Hall summary receives only the result.
                var reportCall = isFastHall ? $"{FastHallSummaryReportName}(hallResult, \"{HallFieldInPreferredUnits}\")" : $"{DcHallSummaryReportName}(hallResult)";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{summaryReport.Name}.{nameof(Report.AppendHtml)}({reportCall})", scriptBuilder.CurrentIndent));
            }

            // The summary report's save steps are built before the raw Hall data save is added.
            BuildSummaryReportDataSave(scriptBuilder, dataWriter, summaryReport);
            // Raw Hall data is saved only when Hall runs, external saving is on and
            // SelectedSaveOption is not 1.
            if (EnableHall && DataWriter.SaveExternalData && DataWriter.SelectedSaveOption != 1)
            {
                DataSaveScript.Append(ScriptHelpers.Indent($"{dataWriter.Name}.{nameof(DataWriter.Save)}(\"Hall raw data\", {rawHallReport.Name}.Content, \".html\")", scriptBuilder.CurrentIndent));
            }

            // All save lines go inside the Sub, after the summary report has been filled, so the
            // saved report is complete.
            scriptBuilder.Subroutines.Append(DataSaveScript);
            AddPostMeasurementScript(scriptBuilder);
            // Closes the Indent opened for the Sub body; an unmatched pair would shift every line
            // that follows.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Sub", scriptBuilder.CurrentIndent));

            // The node code holds only this one call; everything else lives in Subroutines.
            scriptBuilder.NodeCode.Append(ScriptHelpers.Indent($"{HallMeasurementSubroutineName}({loopParams})", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Emits the Function (named by OptimizationFunctionName with full optimization, else by
        /// ContactCheckFunctionName) that checks the contacts, fills the contact tables, shows them
        /// and returns the result.
        /// </summary>
        private void GenerateContactCheckSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo contactCheckCollection)
        {
            scriptBuilder.Subroutines.AppendLine();
            var functionName = FullOptimization ? OptimizationFunctionName : ContactCheckFunctionName;
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Function {functionName}({loopVarSignature}) As {nameof(ContactCheckMeasurementResult)}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // The command below passes `setup`, which this method does not declare. It must
            // already be in scope from the lines emitted here, so these calls come first.
            AddContactCheckPreMeasurementScript(scriptBuilder);
            AddContactCheckDeviceSetupScript(scriptBuilder);
            // With full optimization the instrument's MeasureContactCheckOptimization is used,
            // otherwise HallInstrumentContactCheckCommand.
            var command = FullOptimization ? HallInstrumentName + ".MeasureContactCheckOptimization" : HallInstrumentContactCheckCommand;
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim result As {nameof(ContactCheckMeasurementResult)} = {command}(setup)", scriptBuilder.CurrentIndent));
            // The comma is added only when there are loop parameters: with none the call is
            // ConvertToMeasurementResults(coll), with loop variable i it becomes
            // ConvertToMeasurementResults(coll, i).
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"result.{nameof(ContactCheckMeasurementResult.ConvertToMeasurementResults)}({contactCheckCollection.Name}{(loopVarParams.Length > 0 ? ", " + loopVarParams : string.Empty)})", scriptBuilder.CurrentIndent));

            // One tab holds a table per contact pair, one above the other.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim contactCheckTab As {nameof(ResultsTab)} = Script.{nameof(Script.CreateResultsTab)}(\"Contact Check Results Tables\", {contactCheckCollection.Name}.Count, 1)", scriptBuilder.CurrentIndent));
            // The tab is sized to the collection's Count rows by one column. A VB For from 0 to -1
            // runs no iterations, so an empty collection adds no tables.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For i As Integer = 0 To {contactCheckCollection.Name}.Count - 1", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"contactCheckTab.{nameof(ResultsTab.Add)}(Script.{nameof(Script.CreateTable)}({contactCheckCollection.Name}(i)), i, 0)", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Next", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("contactCheckTab.Show()", scriptBuilder.CurrentIndent));
            // The progress text follows the same FullOptimization choice as the function name and
            // the command.
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, FullOptimization ? "Optimization complete" : "Contact check complete");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("return result", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Emits the ResistivityFunctionName Function that measures resistivity, fills and shows
        /// the geometry A and B tables and returns the result.
        /// </summary>
        private void GenerateResistivitySubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo resistivityCollection)
        {
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Function {ResistivityFunctionName}({loopVarSignature}) As {nameof(ResistivityMeasurementResult)}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            AddResistivityPreMeasurementScript(scriptBuilder);
            // Returns the setup variable that the command below takes, plus the sample thickness
            // to record with the results.
            var setupVar = GenerateResistivitySetup(scriptBuilder, out var workingSampleThickness);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim result As {nameof(ResistivityMeasurementResult)} = {HallInstrumentResistivityCommand}({setupVar.Name})", scriptBuilder.CurrentIndent));
            // Invariant formatting writes the thickness with a '.' decimal point whatever the host
            // culture is. The geometry is emitted as a SampleType member named after
            // SampleGeometry.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($"result.{nameof(ResistivityMeasurementResult.ConvertToMeasurementResults)}({resistivityCollection.Name}, {nameof(SampleType)}.{SampleGeometry}, {workingSampleThickness}{(loopVarParams.Length > 0 ? ", " + loopVarParams : string.Empty)})"), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim resistivityTab As {nameof(ResultsTab)} = Script.{nameof(Script.CreateResultsTab)}(\"Resistivity Results Tables\", 2, 1)", scriptBuilder.CurrentIndent));
            // The first two results, geometries A and B, go into rows 0 and 1 of a two-row,
            // one-column tab.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"resistivityTab.{nameof(ResultsTab.Add)}(Script.{nameof(Script.CreateTable)}({resistivityCollection.Name}(0)), 0, 0)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"resistivityTab.{nameof(ResultsTab.Add)}(Script.{nameof(Script.CreateTable)}({resistivityCollection.Name}(1)), 1, 0)", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("resistivityTab.Show()", scriptBuilder.CurrentIndent));
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Resistivity measurement complete");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("return result", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Emits the FastHallFunctionName or DcHallFunctionName Function: ramp to the Hall field
        /// (with field control), measure (for DC Hall with field reversal, reverse the field and
        /// continue), fill and show the sample and summary tables, keep the raw data, ramp back to
        /// zero and return the result.
        /// </summary>
        public void GenerateHallSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo contactCheckResults, VariableInfo zeroFieldResistivity, VariableInfo rawHallReport, VariableInfo hallSampleMeasurementResults, VariableInfo hallSummaryMeasurementResults)
        {
            var isFastHall = SelectedHallSampleMode == HallSampleMode.FastHall;
            var resultType = isFastHall ? nameof(FastHallMeasurementResult) : nameof(DcHallMeasurementResult);
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Function {(isFastHall ? FastHallFunctionName : DcHallFunctionName)}({loopVarSignature}) As {resultType}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            if (EnableFieldControl)
            {
                // With no additional wait time set, NaN is passed as the wait argument.
                GoToField(scriptBuilder, HallField, "Hall field reached", AdditionalHallFieldWaitTime ?? double.NaN);
            }

            // The field is written in tesla, so a Hall field of 0.5 T is emitted as "0.5". The
            // lambda is deferred so AddHallMeasurementScript can place the reversal at the point
            // it chooses. The reversal target has the same units and the negated value, so 0.5 T
            // becomes -0.5 T.
            AddHallMeasurementScript(scriptBuilder, FormattableString.Invariant($"{HallField.ConvertTo(FieldUnits.Tesla).Value}"), () => GoToField(scriptBuilder, new Field(-HallField.Value, HallField.Units), "Reversed field reached", AdditionalHallFieldWaitTime ?? double.NaN), loopVarParams, zeroFieldResistivity, rawHallReport, hallSampleMeasurementResults, hallSummaryMeasurementResults);
            var caption = isFastHall ? "FastHall" : "DC Hall";
            AddTable(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, hallSampleMeasurementResults, "samplesTable", "samplesTab", $"{caption} Samples");
            AddTable(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, hallSummaryMeasurementResults, "summaryTable", "summaryTab", $"{caption} Results");
            if (EnableFieldControl)
            {
                // The ramp back to zero keeps the Hall field's units and passes no extra wait
                // time.
                GoToField(scriptBuilder, new Field(0.0, HallField.Units), "Ramp to 0 field complete");
            }

            // `result` is not declared in this method; it comes from the lines
            // AddHallMeasurementScript emitted.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("return result", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }

        public override Node CopyNode()
        {
            // Building the copy through the constructor gives it its own validator and icon before
            // CopyHelper runs.
            var copy = new M91FastHallMeasurementNode();
            CopyHelper(copy);
            return copy;
        }

        /// <summary>If the validator is null, an empty ValidationResult is returned, which counts as valid.</summary>
        protected override ValidationResult Validate() => validator?.Validate(this) ?? new ValidationResult();

        /// <summary>
        /// The constructor does not run on load, so the validator (not a data member) is restored
        /// here.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // Only replaces a missing validator; the icon is reloaded exactly as the constructor
            // does it.
            validator ??= new M91FastHallMeasurementNodeValidator();
            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("HallMeasurement.png");
        }
    }
}
