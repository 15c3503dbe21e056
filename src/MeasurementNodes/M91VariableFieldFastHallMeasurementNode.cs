using FluentValidation;
using PrisaDex.MCSPlatform.Common.Execution;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.FieldSteps;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.MeasurementNodes.Enums;
using PrisaDex.MCSPlatform.Sequence.MeasurementNodes.RequestResponses;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Defines a measurement node that specifies a resistivity + Hall measurement for use during a variable-field measurement sequence.
    /// The measurement performed by this node will be a "fast" version of the resistivity + Hall measurement that is performed by the
    /// IVariableFieldResistivityMeasurementNode.  Get the status and output of this measurement node from the FieldSweepCompleteResponse in the IRequestResponseHandler.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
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
            // A blank line keeps each generated function separate from whatever was appended to
            // the subroutine buffer before it.
            scriptBuilder.Subroutines.AppendLine();
            var resultVar = new VariableInfo("result", "ResistivityMeasurementResult", returnDeclaration: true);
            var loopVarFieldDescriptionVar = new VariableInfo("loopFieldDescription", nameof(String), returnDeclaration: true);

            var functionSignature = new StringBuilder();
            functionSignature.Append($"Function {ResistivityFunctionName}(");
            var variableSeparator = string.Empty;

            if (!string.IsNullOrEmpty(loopVarSignature))
            {
                functionSignature.Append($"{loopVarSignature}");
                variableSeparator = ", ";
            }

            // The loop-field description parameter is always last and is preceded by a comma only
            // when a loop signature exists. For example, with no loop the header is "Function
            // <name>(loopFieldDescription As String) As ResistivityMeasurementResult".
            functionSignature.Append($"{variableSeparator}{loopVarFieldDescriptionVar.Name} As {loopVarFieldDescriptionVar.Type}) As {resultVar.Type}");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionSignature.ToString(), scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, $"Performing resistivity measurement");

            var resistivityMeasurementSetupVar = this.GenerateResistivitySetup(scriptBuilder, out var workingSampleThickness);

            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(resultVar.BuildCode(), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resultVar.Name} = {HallInstrumentName}.MeasureResistivity({resistivityMeasurementSetupVar.Name})", scriptBuilder.CurrentIndent));

            // A separator is added only when loop parameters exist. With no loop, the call ends at
            // the thickness argument with no trailing comma.
            variableSeparator = loopVarParams == string.Empty ? string.Empty : ", ";
            // The thickness is formatted invariantly, so 0.0005 is written as 0.0005 in the
            // script. The value passed is the one GenerateResistivitySetup chose, so it is 0.0
            // whenever no thickness was written into the setup.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(FormattableString.Invariant($"{resultVar.Name}.ConvertToMeasurementResults({resistivityMeasurementResultsCollection.Name}, {nameof(SampleType)}.{SampleGeometry}, {workingSampleThickness}{variableSeparator}{loopVarParams})"), scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            var rawDataDisplayedVar = new VariableInfo("rawDataDisplayed", "Boolean", initialValue: "False", returnDeclaration: true);
            var tablesDisplayedVar = new VariableInfo("tablesDisplayed", "Boolean", initialValue: "False", returnDeclaration: true);

            // The flag declarations are emitted only when their matching option is on, so the If
            // blocks below that read them must use the same conditions.
            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataDisplayedVar.BuildCode(0, true), scriptBuilder.CurrentIndent));
            }

            if (ShowTables)
            {
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent(tablesDisplayedVar.BuildCode(0, true), scriptBuilder.CurrentIndent));
            }

            string rawDataReportFunc = null;
            if (ShowRawData)
            {
                // ShowRawData takes precedence over SaveRawData. Either way the report is assigned
                // to the same variable, and only the Show variant opens it on screen.
                rawDataReportFunc = $"{rawResistivityReport.Name} = {nameof(Script)}.{nameof(Script.ShowReport)}(\"Resistivity Raw Data\")";
            }
            else if (SaveRawData)
            {
                rawDataReportFunc = $"{rawResistivityReport.Name} = {nameof(Script)}.{nameof(Script.CreateReport)}()";
            }

            if (ShowRawData || SaveRawData)
            {
                // The report is created only while the flag is still False, and the flag is set
                // right after, so the create call runs at most once per flag lifetime.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {rawDataDisplayedVar.Name} Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(rawDataReportFunc, scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawDataDisplayedVar.Name} = True", scriptBuilder.CurrentIndent));
                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            }

            // Results tables are built inside the generated function, after
            // ConvertToMeasurementResults has filled the collection they read from.
            if (ShowTables)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {tablesDisplayedVar.Name} Then", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                // Create Results Tables of resistivity results.
                var resistivityTableAVar = new VariableInfo("tableA", "Table", returnDeclaration: true);
                var resistivityTableBVar = new VariableInfo("tableB", "Table", returnDeclaration: true);
                // Table A is built from element 0 of the results collection and table B from
                // element 1, so the collection must hold at least two entries when this runs.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resistivityTableAVar.BuildCode().TrimEnd()} = {nameof(Script)}.{nameof(Script.CreateTable)}({resistivityMeasurementResultsCollection.Name}(0))", scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{resistivityTableBVar.BuildCode().TrimEnd()} = {nameof(Script)}.{nameof(Script.CreateTable)}({resistivityMeasurementResultsCollection.Name}(1))", scriptBuilder.CurrentIndent));

                var resistivityTabVar = new VariableInfo("resistivityTab", "ResultsTab", returnDeclaration: true);

                // The tab is created with a grid of 2 and 1. The two tables are then placed at
                // positions (0, 0) and (1, 0), so changing the grid size means changing those
                // positions too.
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
                // The header expression continues on the next, further-indented line, so the
                // Indent and UnIndent calls must bracket exactly that one appended line.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(BuildRawDataLoopHeaderString(scriptBuilder, "resistivity", loopVarFieldDescriptionVar), scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawResistivityReport.Name}.AppendHtml(rawHeader)", scriptBuilder.CurrentIndent));
                // The raw JSON is appended after the HTML header, so each measurement's data
                // appears under its own heading in the report.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawResistivityReport.Name}.{nameof(IReport.AppendText)}({nameof(Script)}.{nameof(Script.FormatJson)}({HallInstrumentName}.GetResistivityMeasurementResultsJson))", scriptBuilder.CurrentIndent));
            }

            // Progress is reported before the return line, because nothing emitted after the
            // return would execute.
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, $"Resistivity measurement complete");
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

            // The return type is fixed to ContactCheckMeasurementResult here rather than taken
            // from a variable as in the resistivity subroutine.
            functionSignature.Append($"{variableSeparator}{loopVarFieldDescriptionVar.Name} As {loopVarFieldDescriptionVar.Type}) As {nameof(ContactCheckMeasurementResult)}");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(functionSignature.ToString(), scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, $"Performing optimization");

            // Field and zero-field optimization share this setup generator, so a change to
            // GenerateOptimizationSetup affects both subroutines.
            var optimizationSetupVar = this.GenerateOptimizationSetup(scriptBuilder);

            scriptBuilder.Subroutines.AppendLine();

            var optimizationResultVar = new VariableInfo("contactCheckMeasurementResult", nameof(ContactCheckMeasurementResult), returnDeclaration: true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(optimizationResultVar.BuildCode(), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{optimizationResultVar.Name} = {HallInstrumentName}.MeasureContactCheckOptimization({optimizationSetupVar.Name})", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            variableSeparator = loopVarParams == string.Empty ? string.Empty : ", ";
            // As in the resistivity subroutine, a comma is inserted only when loop parameters are
            // present. The contact-check conversion takes no geometry or thickness arguments.
            var convertToMeasurementResultsLine = $"{optimizationResultVar.Name}.ConvertToMeasurementResults({contactCheckMeasurementResultsCollection.Name}{variableSeparator}{loopVarParams})";

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(convertToMeasurementResultsLine, scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Optimization check results
            var optimizationCheckResultsTabVar = this.BuildContactCheckResults(scriptBuilder, rawContactCheckReport, contactCheckMeasurementResultsCollection, optimizationResultVar);

            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                // The section label passed here appears in the raw-data header, which is how the
                // field optimization data is told apart from the resistivity and zero-field data.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(BuildRawDataLoopHeaderString(scriptBuilder, "optimized contact check", loopVarFieldDescriptionVar), scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
                // The header and JSON are appended to the object returned by
                // BuildContactCheckResults, not to the raw contact-check report variable.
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
            // This subroutine differs from the field optimization one only in its function name,
            // progress text, result builder and raw-data label. The generated measurement steps
            // are the same.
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

            var optimizationSetupVar = this.GenerateOptimizationSetup(scriptBuilder);

            scriptBuilder.Subroutines.AppendLine();

            var optimizationResultVar = new VariableInfo("contactCheckMeasurementResult", nameof(ContactCheckMeasurementResult), returnDeclaration: true);
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(optimizationResultVar.BuildCode(), scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{optimizationResultVar.Name} = {HallInstrumentName}.MeasureContactCheckOptimization({optimizationSetupVar.Name})", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            variableSeparator = loopVarParams == string.Empty ? string.Empty : ", ";
            var convertToMeasurementResultsLine = $"{optimizationResultVar.Name}.ConvertToMeasurementResults({zeroFieldContactCheckMeasurementResultsCollection.Name}{variableSeparator}{loopVarParams})";

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(convertToMeasurementResultsLine, scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Optimization check results
            var optimizationCheckResultsTabVar = this.BuildZeroFieldContactCheckResults(scriptBuilder, rawZeroFieldContactCheckReport, zeroFieldContactCheckMeasurementResultsCollection, optimizationResultVar);

            if (ShowRawData || SaveRawData)
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();
                // This label keeps the zero-field raw data distinguishable from the in-field
                // optimization data in the shared report output.
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(this.BuildRawDataLoopHeaderString(scriptBuilder, "zero-field optimized contact check", loopVarFieldDescriptionVar), scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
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
