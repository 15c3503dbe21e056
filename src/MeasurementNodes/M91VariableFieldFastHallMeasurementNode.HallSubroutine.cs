/*
 * Generates the script Functions a variable-field Hall node uses inside its field loop.
 * GenerateHallSubroutine writes one Function that measures at the loop field through
 * AddHallMeasurementScript. It passes a callback that writes the ramp to the reversed field, and
 * appends raw data here when it is shown or saved. The contact check helpers write code that
 * creates the raw report and shows the contact check tables. Both the zero-field and the in-loop
 * check funnel into one shared overload. All output goes to scriptBuilder.Subroutines, and the
 * Indent and UnIndent calls come in pairs so the emitted blocks nest correctly.
 */
using System;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MeasurementNodes;

public partial class M91VariableFieldFastHallMeasurementNode
    : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
{
    /// <summary>
    /// Emits the FastHallFunctionName or DcHallFunctionName Function that measures at the loop
    /// field (the ramp to it is the loop's): for DC Hall with field reversal it reverses the field
    /// and continues. It appends the raw data, fills the sample and summary tables and returns the
    /// result.
    /// </summary>
    public void GenerateHallSubroutine(IScriptBuilder scriptBuilder, string loopVarSignature, string loopVarParams, VariableInfo contactCheckResults, VariableInfo zeroFieldResistivity, VariableInfo rawHallReport, VariableInfo hallSampleMeasurementResults, VariableInfo hallSummaryMeasurementResults)
    {
        // The sample mode picks both the result type and the Function name, so the two always
        // agree.
        var isFastHall = SelectedHallSampleMode == HallSampleMode.FastHall;
        var resultType = isFastHall ? nameof(FastHallMeasurementResult) : nameof(DcHallMeasurementResult);
        var loopFieldDescription = new VariableInfo("loopFieldDescription", nameof(String));
        // The loop field is taken to be in the user's preferred field units, and is converted to
        // tesla in the expression handed to the measurement below.
        var units = $"{nameof(FieldUnits)}.{UserPreferences.PreferredFieldUnits}";
        scriptBuilder.Subroutines.AppendLine();
        // The Function takes the loop variables plus a String description of the loop field, which
        // is used only in the raw data header.
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Function {(isFastHall ? FastHallFunctionName : DcHallFunctionName)}({loopVarSignature}, {loopFieldDescription.Name} As {loopFieldDescription.Type}) As {resultType}", scriptBuilder.CurrentIndent));
        scriptBuilder.Indent();
        // The emitted expressions refer to a script variable named loopField, which must be in
        // scope inside this Function. The callback writes a GoToField to minus loopField for
        // AddHallMeasurementScript to place where the field is reversed.
        var json = AddHallMeasurementScript(scriptBuilder, $"{nameof(Field)}.{nameof(Field.Create)}(loopField, {units}).{nameof(Field.ConvertTo)}({nameof(FieldUnits)}.{nameof(FieldUnits.Tesla)}).Value", () =>
        {
            UpdateProgress(scriptBuilder.Subroutines, scriptBuilder.CurrentIndent, "Ramping to the reversed field");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{FieldControllerInstrumentName}.GoToField({nameof(Field)}.{nameof(Field.Create)}(-loopField, {units}))", scriptBuilder.CurrentIndent));
        }, loopVarParams, zeroFieldResistivity, rawHallReport: null, hallSampleMeasurementResults, hallSummaryMeasurementResults);
        // rawHallReport is used here, so a caller must pass one whenever ShowRawData or
        // SaveRawData is set.
        if (ShowRawData || SaveRawData)
        {
            // The header assignment spans two emitted lines, and the continuation is indented one
            // level deeper.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Dim rawHeader As String = ", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(this.BuildRawDataLoopHeaderString(scriptBuilder, isFastHall ? "FastHall" : "DC Hall", loopFieldDescription), scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name}.{nameof(Report.AppendHtml)}(rawHeader)", scriptBuilder.CurrentIndent));
            // The JSON comes from the instrument method whose name AddHallMeasurementScript
            // returned, formatted by Script.FormatJson and appended as text after the HTML header.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{rawHallReport.Name}.{nameof(IReport.AppendText)}(Script.{nameof(Script.FormatJson)}({HallInstrumentName}.{json}()))", scriptBuilder.CurrentIndent));
        }

        // The emitted Function returns a script variable named result, which the measurement code
        // emitted above must declare.
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("return result", scriptBuilder.CurrentIndent));
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
    }

    /// <summary>
    /// Emits, inside an in-loop contact check Function, the creation of its raw data report and
    /// the contact tables tab (each once in the run), and gives the raw report's name.
    /// </summary>
    private string BuildContactCheckResults(IScriptBuilder scriptBuilder, VariableInfo rawContactCheckReport, VariableInfo contactCheckMeasurementResultsCollection, VariableInfo contactCheckResult)
    {
        // The raw report title depends on FullOptimization. The contactCheckResult argument is not
        // used on this path.
        return BuildContactCheckResults(scriptBuilder, rawContactCheckReport, contactCheckMeasurementResultsCollection, FullOptimization ? "Optimization Raw Data" : "Contact Check Raw Data");
    }

    /// <summary>As <see cref="BuildContactCheckResults(IScriptBuilder, VariableInfo, VariableInfo, VariableInfo)"/>, for the zero-field contact check.</summary>
    private string BuildZeroFieldContactCheckResults(IScriptBuilder scriptBuilder, VariableInfo rawZeroFieldContactCheckReport, VariableInfo zeroFieldContactCheckMeasurementResultsCollection, VariableInfo contactCheckResult)
    {
        // Passes the zero-field report and collection to the same shared overload as the in-loop
        // check, with zero-field titles.
        return BuildContactCheckResults(scriptBuilder, rawZeroFieldContactCheckReport, zeroFieldContactCheckMeasurementResultsCollection, FullOptimization ? "Zero-Field Optimization Raw Data" : "Zero-Field Contact Check Raw Data");
    }

    private string BuildContactCheckResults(IScriptBuilder scriptBuilder, VariableInfo rawReport, VariableInfo collection, string rawReportTitle)
    {
        if (ShowRawData || SaveRawData)
        {
            // ShowRawData shows the report under the title, while SaveRawData alone creates one
            // without showing it.
            var create = ShowRawData ? $"{nameof(Script.ShowReport)}(\"{rawReportTitle}\")" : $"{nameof(Script.CreateReport)}()";
            // The Is Nothing guard creates the report only on the first call in a run; later calls
            // reuse it.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If {rawReport.Name} Is Nothing Then {rawReport.Name} = Script.{create}", scriptBuilder.CurrentIndent));
        }

        // The zero-field and in-loop contact checks fill the same tables, so one global flag
        // shows them once.
        if (ShowTables)
        {
            // The flag name carries the address, so each node shows its own tables once per run.
            var shown = "contactCheckTablesShown_" + ScriptFriendlyAddress;
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {shown} Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // The tab has one row per table in the collection at the moment of the first call.
            // Tables added later are not shown, because the flag stays True afterwards.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Dim contactCheckTab As {nameof(ResultsTab)} = Script.{nameof(Script.CreateResultsTab)}(\"Contact Check Results Tables\", {collection.Name}.Count, 1)", scriptBuilder.CurrentIndent));
            // An empty collection gives For 0 To -1, which runs no times, so an empty tab is shown
            // and the flag is still set.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"For i As Integer = 0 To {collection.Name}.Count - 1", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"contactCheckTab.{nameof(ResultsTab.Add)}(Script.{nameof(Script.CreateTable)}({collection.Name}(i)), i, 0)", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Next", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("contactCheckTab.Show()", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{shown} = True", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
        }

        // Returns the report variable's name, whether or not any creation code was emitted.
        return rawReport.Name;
    }
}
