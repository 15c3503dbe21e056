/*
 * Emits, into the script builder's subroutine text, a VB function that turns a contact-check
 * measurement result into an HTML summary report string. The generated function takes the result,
 * a title and a field description. It writes a heading, the setup parameters through ReportHelper
 * calls, and a table with one row per contact pair, then start, end and duration lines, and
 * returns the accumulated text. FullOptimization and MeasurementMode are fixed into the script
 * text when it is generated, while result values are read only when the script runs. Each Indent
 * call is paired with an UnIndent, so every emitted line takes its indentation from CurrentIndent.
 */
using System;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.MeasurementNodes;

public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
{
    /// <summary>
    /// Writes the whole function definition in one pass, appending lines in the order the generated
    /// VB runs them, so reordering these calls reorders the sections of the report.
    /// </summary>
    private void GenerateBuildContactCheckSummaryReportSubroutine(IScriptBuilder scriptBuilder)
    {
        // When both flags are off nothing is emitted at all, so the function exists in the script
        // only when at least one of them is set.
        if (!ShowSummaryReports && !SaveSummaryReports)
        {
            return;
        }

        // These VariableInfo objects supply the parameter names and VB types. The names become
        // identifiers inside the generated function, so they must stay distinct from the other
        // emitted locals: reportText, colorString, i, pairResults, slopeString and offsetString.
        var contactCheckResult = new VariableInfo("contactCheckResult", "ContactCheckMeasurementResult");
        var title = new VariableInfo("title", "String");
        var loopFieldDescription = new VariableInfo("loopFieldDescription", "String");

        scriptBuilder.Subroutines.AppendLine();

        // The function name is read from ContactCheckSummaryReportName, so any generated call to
        // this function has to use that same property value.
        string fieldReportName = ContactCheckSummaryReportName;
        scriptBuilder.Subroutines.AppendLine(
            $"Function {fieldReportName}({contactCheckResult.Name} As {contactCheckResult.Type}, {title.Name} As {title.Type}, {loopFieldDescription.Name} As {loopFieldDescription.Type}) As String".Indent(
                scriptBuilder.CurrentIndent));
        // Indents the function body; the matching UnIndent comes just before End Function.
        scriptBuilder.Indent();
        var reportText = new VariableInfo("reportText", "String");
        // BuildCode(0) emits the declaration of the local string that every later emitted line
        // extends with &=.
        scriptBuilder.Subroutines.Append(reportText.BuildCode(0).Indent(scriptBuilder.CurrentIndent));
        // Tripled braces in the C# string emit single braces, so the generated VB interpolated
        // string reads title and loopFieldDescription at run time. For example, a title "Contact
        // check" and a field "0.5 T" give <h2>Contact check [Field = 0.5 T]</h2>.
        scriptBuilder.Subroutines.AppendLine($"{reportText.Name} &= $\"<h2>{{{title.Name}}} [Field = {{{loopFieldDescription.Name}}}]</h2>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.AppendLine();

        // setup settings parameters
        string startItem = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.ExcitationValueStart)}";
        // Each setup line calls ReportHelper inside the generated script. It passes the result,
        // the node's FullOptimization and MeasurementMode as literals, and a property path. It
        // also passes two VB array literals whose positions pair a label with its unit: "Start
        // source current" goes with "amp" and "Start source voltage" with "volt".
        scriptBuilder.Subroutines.Append(
            $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {startItem}, {{\"Start source current\",\"Start source voltage\"}}, {{\"amp\", \"volt\"}})}}\"".Indent(
                scriptBuilder.CurrentIndent));
        string endItem = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.ExcitationValueEnd)}";
        scriptBuilder.Subroutines.Append(
            $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {endItem}, {{\"End source current\",\"End source voltage\"}}, {{\"amp\", \"volt\"}})}}\"".Indent(
                scriptBuilder.CurrentIndent));
        // BlankingTimeInSeconds is a SpecialDouble, so the path ends in .Value to pass the plain
        // number, formatted with the "sec" unit.
        string bt = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.BlankingTimeInSeconds)}.{nameof(SpecialDouble.Value)}";
        scriptBuilder.Subroutines.Append(
            $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({bt}, 0.0, \"sec\", \"Blanking time\")}}\"".Indent(
                scriptBuilder.CurrentIndent));
        string detRange = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.MeasurementRange)}.{nameof(SpecialDouble.Value)}";
        // Here the voltage label comes first, so the unit array is ordered volt, amp to keep each
        // label aligned with its unit. The compliance line below does the same.
        scriptBuilder.Subroutines.Append(
            $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {detRange}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\"".Indent(
                scriptBuilder.CurrentIndent));
        string points = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.NumberOfPoints)}.{nameof(SpecialInteger.Value)}";
        // NumberOfPoints is a SpecialInteger; its .Value goes to the plain formatter, which takes
        // no unit argument.
        scriptBuilder.Subroutines.Append(
            $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({points}, 0.0, \"Number of points\")}}\"".Indent(
                scriptBuilder.CurrentIndent));
        string rsq = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.MinimumRSquared)}.{nameof(SpecialDouble.Value)}";
        // RSquared is interpolated with single braces, so its value is fixed into the label text
        // when the script is generated rather than read at run time.
        scriptBuilder.Subroutines.Append(
            $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({rsq}, 0.0, \"Minimum {RSquared}\")}}\"".Indent(
                scriptBuilder.CurrentIndent));
        string compliance = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.Setup)}.{nameof(ContactCheckMeasurementSetup.ComplianceLimit)}";
        scriptBuilder.Subroutines.Append(
            $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResult.Name}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {compliance}, {{\"Compliance voltage\",\"Compliance current\"}}, {{\"volt\", \"amp\"}})}}\"".Indent(
                scriptBuilder.CurrentIndent));

        // add a blank line
        scriptBuilder.Subroutines.AppendLine();
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<br/>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.AppendLine();

        // create the summary table
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<table class='Output' frame='box' rules='all'>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<tr style='vertical-align: baseline;'>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;'><span>Contact</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;'><span>R²</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;'><span>Resistance</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;'><span>Offset</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;'><span>V.Over</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;'><span>I.Over</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;'><span>Compliance</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"</tr>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.AppendLine();

        // strings to be reused
        var colorString = new VariableInfo("colorString", "String", "\"color:black;\"");
        // Falls back to an empty string if BuildCode returns null, so in that case no declaration
        // text is emitted here.
        scriptBuilder.Subroutines.Append((colorString.BuildCode(0) ?? "").Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.AppendLine();

        // loop through the list of all results for this contact measurement
        var i = new VariableInfo("i", "Integer");
        string loopText = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.ContactPairIvResults)}.Count";
        // The loop runs from 0 to Count - 1. An empty ContactPairIvResults list runs no
        // iterations, leaving a table with only its header row.
        scriptBuilder.Subroutines.Append($"For {i.Name} As {i.Type} = 0 To {loopText} - 1".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Indent();
        // pairResults is declared inside the loop body, so each pass binds it to the item at index
        // i.
        var pairResults = new VariableInfo("pairResults", "ContactPairData", $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.ContactPairIvResults)}({i.Name})");
        scriptBuilder.Subroutines.Append(pairResults.BuildCode(0).Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.AppendLine();

        // set the color string
        scriptBuilder.Subroutines.Append($"If (Not {pairResults.Name}.{nameof(ContactPairData.RSquaredPass)}) Or {pairResults.Name}.{nameof(ContactPairData.InCompliance)} Or {pairResults.Name}.{nameof(ContactPairData.VoltageOverload)} Then".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Indent();
        scriptBuilder.Subroutines.Append($"{colorString.Name} = \"color:red;\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Indent();
        scriptBuilder.Subroutines.Append($"{colorString.Name} = \"color:black;\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));

        // display slope and offset
        var slopeString = new VariableInfo("slopeString", "String");
        var offsetString = new VariableInfo("offsetString", "String");
        scriptBuilder.Subroutines.AppendLine();
        scriptBuilder.Subroutines.Append(slopeString.BuildCode(0).Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append(offsetString.BuildCode(0).Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.AppendLine();
        // In high-resistance mode the fitted slope is inverted before it is formatted as ohms, and
        // the offset is labeled in amps. For example, a slope of 0.002 gives 1 / 0.002 = 500 ohm.
        // Otherwise the slope is shown directly in ohms and the offset is labeled in volts.
        string scriptSlope = $"1 / {pairResults.Name}.{nameof(ContactPairData.Slope)}";
        // The mode test runs in the generated script, using the node's FullOptimization and
        // MeasurementMode literals together with the run-time result.
        scriptBuilder.Subroutines.Append(
            $"If {nameof(ReportHelper)}.{nameof(ReportHelper.IsHighResistanceMode)}({contactCheckResult.Name}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}) Then".Indent(
                scriptBuilder.CurrentIndent));
        scriptBuilder.Indent();
        scriptBuilder.Subroutines.Append(
            $"{slopeString.Name} = Script.{nameof(Script.FormatEngineeringWithFullUnits)}({scriptSlope}, 0.0001, \"ohm\")".Indent(
                scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append(
            $"{offsetString.Name} = Script.{nameof(Script.FormatEngineeringWithFullUnits)}({pairResults.Name}.{nameof(ContactPairData.Offset)}, 0.001, \"amp\")"
                .Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Indent();
        scriptBuilder.Subroutines.Append(
            $"{slopeString.Name} = Script.{nameof(Script.FormatEngineeringWithFullUnits)}({pairResults.Name}.{nameof(ContactPairData.Slope)}, 0.0001, \"ohm\")".Indent(
                scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append(
            $"{offsetString.Name} = Script.{nameof(Script.FormatEngineeringWithFullUnits)}({pairResults.Name}.{nameof(ContactPairData.Offset)}, 0.001, \"volt\")"
                .Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));

        // create each row of the table
        scriptBuilder.Subroutines.AppendLine();
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<tr style='vertical-align: baseline;'>\"".Indent(scriptBuilder.CurrentIndent));
        // colorString is inserted into each cell's style, so all seven cells of a row share one
        // color. The &nbsp; entities pad the cell text on both sides.
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{pairResults.Name}.{nameof(ContactPairData.ContactPair)}}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        // The :F5 format in the VB interpolation shows R² with five decimals; for example,
        // 0.9998765 is shown as 0.99988.
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{pairResults.Name}.{nameof(ContactPairData.RSquared)}:F5}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{slopeString.Name}}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{offsetString.Name}}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        // The overload and compliance flags are inserted directly, so these cells show the flag
        // values as the script formats them rather than a text or color marker.
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{pairResults.Name}.{nameof(ContactPairData.VoltageOverload)}}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{pairResults.Name}.{nameof(ContactPairData.CurrentOverload)}}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"<td style='text-align: center;{{{colorString.Name}}}'><span>&nbsp;{{{pairResults.Name}.{nameof(ContactPairData.InCompliance)}}}&nbsp;</span></td>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"</tr>\"".Indent(scriptBuilder.CurrentIndent));
        // Ends the loop-body indentation so that Next lines up with its For.
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append("Next".Indent(scriptBuilder.CurrentIndent));

        // finish the table
        scriptBuilder.Subroutines.AppendLine();
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"</table>\"".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"</br>\"".Indent(scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();
        string scriptStartTime = contactCheckResult.Name + ".StartTime";
        // Emits {"Start".PadRight(30)}, so at run time the label is padded to 30 characters before
        // the StartTime value is appended.
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{scriptStartTime}}}<br/>\"".Indent(
            scriptBuilder.CurrentIndent));
        string scriptEndTime = contactCheckResult.Name + ".EndTime";
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{\"End\".PadRight(30)}} {{{scriptEndTime}}}<br/>\"".Indent(
            scriptBuilder.CurrentIndent));

        // duration
        scriptBuilder.Subroutines.AppendLine();
        string durationInSeconds = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.DurationInSeconds)}";
        // Durations of an hour or more add the hours field. For example, 4000 s is shown as
        // 01:06:40.000 and 125.5 s as 02:05.500.
        scriptBuilder.Subroutines.Append($"If {contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.DurationInSeconds)} >= 3600 Then".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Indent();
        // Each \\ in the C# string emits one backslash, giving "hh\:mm\:ss\.fff" in the VB text.
        // There the backslashes mark the colons and the period as literal characters for TimeSpan
        // custom formatting.
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{{nameof(TimeSpan)}.{nameof(TimeSpan.FromSeconds)}({durationInSeconds}).{nameof(TimeSpan.ToString)}(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"".Indent(
            scriptBuilder.CurrentIndent));
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
        scriptBuilder.Indent();
        scriptBuilder.Subroutines.Append($"{reportText.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{{nameof(TimeSpan)}.{nameof(TimeSpan.FromSeconds)}({durationInSeconds}).{nameof(TimeSpan.ToString)}(\"mm\\:ss\\.fff\")}}<br/>\"".Indent(
            scriptBuilder.CurrentIndent));
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();
        // Returns the accumulated HTML. The UnIndent that follows puts End Function back at the
        // level of the Function line.
        scriptBuilder.Subroutines.Append($"return {reportText.Name}".Indent(
            scriptBuilder.CurrentIndent));
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append("End Function".Indent(scriptBuilder.CurrentIndent));
    }
}
