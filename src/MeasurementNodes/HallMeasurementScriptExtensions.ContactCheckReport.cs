/*
 * Writes the text of a Visual Basic script function into the script builder's Subroutines buffer.
 * When the generated function runs, it builds an HTML report on a contact check result. The report
 * has a header, the setup parameters formatted through ReportHelper calls, a seven-column table
 * with one row per contact pair, and start, end and duration lines. Only the header wording and
 * the optimization and mode arguments are fixed when the text is generated. Every measured value
 * is read when the script runs. The builder's indent level is shared state, so each Indent call
 * below has a matching UnIndent that keeps the emitted blocks nested.
 */
using System;
using System.Collections.Generic;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Extentions for Hall(contact check mode) measurement Node script generation logic
    /// </summary>
    public static partial class HallMeasurementScriptExtensions
    {
        /// <summary>
        /// hallNode supplies the function name, the FullOptimization flag and the MeasurementMode.
        /// Only the Name of contactCheckResult is used, as a prefix for member paths. The emitted
        /// function takes no parameters, so that name must resolve in the scope of the generated
        /// script.
        /// </summary>
        public static void GenerateBuildContactCheckSummaryReportSubroutine(this IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, VariableInfo contactCheckResult)
        {
            // Throws before anything is appended, so a null result never leaves a half-written
            // function in the Subroutines buffer.
            if (contactCheckResult is null)
            {
                throw new System.ArgumentNullException("contactCheckResult", "Argument must not be null.");
            }

            // Leading blank line that separates this function from any subroutine text already in
            // the buffer.
            scriptBuilder.Subroutines.AppendLine();

            string methodName = hallNode.ContactCheckSummaryReportName;
            scriptBuilder.Subroutines.AppendLine($"Function {methodName}() As String");
            // Everything after this is one level deeper than the Function header. The UnIndent
            // just before End Function restores the level.
            scriptBuilder.Indent();
            // Declared first so that every later "&=" line appends to the same string, which the
            // function finally returns.
            VariableInfo reportText = new VariableInfo("reportText", "String", null, null, true);
            scriptBuilder.Subroutines.Append(reportText.BuildCode().Indent(scriptBuilder.CurrentIndent));

            // Summary report header
            scriptBuilder.Subroutines.Append(hallNode.FullOptimization ?
                (reportText.Name + " &= $\"<h2>Contact Check Results (Optimized)</h2>\"").Indent(scriptBuilder.CurrentIndent) :
                (reportText.Name + " &= $\"<h2>Contact Check Results</h2>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Common instrument settings

            // Excitation value start
            // Prefix
            const string PrefixSetup = "Setup";
            const string PrefixStart = "ExcitationValueStart";
            // For a result variable named "cc", this gives "cc.Setup.ExcitationValueStart". It has
            // no .Value suffix, unlike the blanking time or point count, because the whole member
            // is passed to FormatHighLowChoice.
            string outVarNameStart = $"{contactCheckResult.Name}.{PrefixSetup}.{PrefixStart}";

            // In a C# interpolated string, doubled braces become single braces. The emitted line
            // is therefore a VB interpolated string whose hole calls
            // ReportHelper.FormatHighLowChoice at script run time. The optimization flag
            // (converted by ToVb) and the mode enum member are written in as literals. The label
            // and unit arrays are index-aligned, current first.
            scriptBuilder.Subroutines.Append((
                $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}"
                + $"({contactCheckResult.Name}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode},"
                + $" {outVarNameStart}, {{\"Start source current\",\"Start source voltage\"}}, {{\"amp\", \"volt\"}})}}\"").Indent(scriptBuilder.CurrentIndent));

            // Excitation value end
            // Prefix
            const string PrefixEnd = "ExcitationValueEnd";
            string outVarNameEnd = $"{contactCheckResult.Name}.{PrefixSetup}.{PrefixEnd}";

            scriptBuilder.Subroutines.Append((
                $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}"
                + $"({contactCheckResult.Name}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode},"
                + $" {outVarNameEnd}, {{\"End source current\",\"End source voltage\"}}, {{\"amp\", \"volt\"}})}}\"").Indent(scriptBuilder.CurrentIndent));

            // Blanking time
            // Prefix
            const string PrefixBlankingTimeInSeconds = "BlankingTimeInSeconds";
            // The SpecialDouble.Value suffix passes a plain number, which FormatSimpleWithUnits
            // shows with the fixed unit "sec".
            string outVarNameBlankingTimeInSeconds = $"{contactCheckResult.Name}.{PrefixSetup}.{PrefixBlankingTimeInSeconds}.{nameof(SpecialDouble.Value)}";

            scriptBuilder.Subroutines.Append((
                $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}"
                + $"({outVarNameBlankingTimeInSeconds}, 0.0, \"sec\", \"Blanking time\")}}\"").Indent(scriptBuilder.CurrentIndent));

            // Measurement range
            // Prefix
            const string PrefixMeasurementRange = "MeasurementRange";
            string outVarNameMeasurementRange = $"{contactCheckResult.Name}.{PrefixSetup}.{PrefixMeasurementRange}.{nameof(SpecialDouble.Value)}";

            // Label order here is voltage then current, the reverse of the excitation lines. The
            // unit array ("volt", "amp") is reversed to match, so both arrays must change
            // together.
            scriptBuilder.Subroutines.Append((
                $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}"
                + $"({contactCheckResult.Name}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, "
                + $"{outVarNameMeasurementRange}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\"").Indent(scriptBuilder.CurrentIndent));

            // Number of points
            // Prefix
            const string PrefixNumberOfPoints = "NumberOfPoints";
            string outVarNameNumberOfPoints = $"{contactCheckResult.Name}.{PrefixSetup}.{PrefixNumberOfPoints}.{nameof(SpecialDouble.Value)}";

            // FormatSimple gets no unit argument, so the number of points is shown as a bare
            // value.
            scriptBuilder.Subroutines.Append((
                $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}"
                + $"({outVarNameNumberOfPoints}, 0.0, \"Number of points\")}}\"").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Drop Out Criterion R-Squared
            // Prefix
            const string PrefixMinimumRSquared = "MinimumRSquared";
            string outVarNameMinimumRSquared = $"{contactCheckResult.Name}.{PrefixSetup}.{PrefixMinimumRSquared}.{nameof(SpecialDouble.Value)}";

            // HallMeasurementBase.RSquared sits inside single braces, so it is inserted into the
            // label now, at generation time, not when the script runs.
            scriptBuilder.Subroutines.Append((
                $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}"
                + $"({outVarNameMinimumRSquared}, 0.0, \"Minimum {HallMeasurementBase.RSquared}\")}}\"").Indent(scriptBuilder.CurrentIndent));

            // Compliance
            // Prefix
            const string PrefixComplianceLimit = "ComplianceLimit";
            string outVarNameComplianceLimit = $"{contactCheckResult.Name}.{PrefixSetup}.{PrefixComplianceLimit}";

            // Compliance follows the measurement-range order: voltage label and "volt" first,
            // current label and "amp" second.
            scriptBuilder.Subroutines.Append((
                $"{reportText.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}"
                + $"({contactCheckResult.Name}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode},"
                + $" {outVarNameComplianceLimit}, {{\"Compliance voltage\",\"Compliance current\"}}, {{\"volt\", \"amp\"}})}}\"").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Line break that separates the parameter block from the results table.
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<br/>\"").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // The table has seven header cells. The per-pair cells emitted inside the loop must
            // keep the same order: contact, R², resistance, offset, V.Over, I.Over, compliance.
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<table class='Output' frame='box' rules='all'>\"").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<tr style='vertical-align: baseline;'>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;'><span>Contact</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;'><span>R²</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;'><span>Resistance</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;'><span>Offset</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;'><span>V.Over</span>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;'><span>I.Over</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;'><span>Compliance</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"</tr>\"").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Starts as black. The loop below sets it on every pass, so this initial value matters
            // only to the declaration.
            VariableInfo colorString = new VariableInfo("colorString", "String", "\"color:black;\"", null, true);
            scriptBuilder.Subroutines.Append((colorString.BuildCode() ?? "").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // The loop index is declared through VariableInfo only for its Name and Type.
            // BuildCode is never called for it, because the For statement declares it inline.
            VariableInfo index = new VariableInfo("i", "Integer", null, null, true);
            string outVarNameContactPairResultsCount = $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.ContactPairIvResults)}.{nameof(List<ContactPairData>.Count)}";
            // VB "For ... To" includes its upper bound, hence "Count - 1". With 3 pairs the loop
            // runs i = 0, 1, 2. With an empty list it becomes "0 To -1" and never runs, leaving a
            // table with only the header row.
            scriptBuilder.Subroutines.Append($"For {index.Name} As {index.Type} = 0 To {outVarNameContactPairResultsCount} - 1".Indent(scriptBuilder.CurrentIndent));
            // Loop-body indent, closed by the UnIndent just before "Next".
            scriptBuilder.Indent();

            // Binds the current list element once, so each following cell reads from pairResults
            // instead of indexing the list again.
            VariableInfo pairResults = new VariableInfo("pairResults", "ContactPairData", $"{contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.ContactPairIvResults)}({index.Name})", null, true);
            scriptBuilder.Subroutines.Append(pairResults.BuildCode().Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // A row turns red if R² fails, the pair is in compliance, or there is a voltage
            // overload. CurrentOverload is shown in its own column but does not affect the colour.
            scriptBuilder.Subroutines.Append(($"If (Not {pairResults.Name}.{nameof(ContactPairData.RSquaredPass)})" +
                $" Or {pairResults.Name}.{nameof(ContactPairData.InCompliance)}" +
                $" Or {pairResults.Name}.{nameof(ContactPairData.VoltageOverload)} Then").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append((colorString.Name + " = \"color:red;\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            // The Else branch is needed because colorString lives outside the loop. Without it,
            // the first failing row would leave every later row red.
            scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append((colorString.Name + " = \"color:black;\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));

            // Declared through BuildCode inside the loop body, so the generated declarations sit
            // within the For block and are emitted on each pass.
            VariableInfo slopeString = new VariableInfo("slopeString", "String", null, null, true);
            VariableInfo offsetString = new VariableInfo("offsetString", "String", null, null, true);

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append(slopeString.BuildCode().Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append(offsetString.BuildCode().Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // The branch is chosen when the script runs. In high-resistance mode the slope is
            // inverted to give ohms and the offset is shown in amps. For example, a slope of 0.002
            // is shown as 1 / 0.002 = 500 ohm. Otherwise the slope is shown directly in ohms and
            // the offset in volts.
            scriptBuilder.Subroutines.Append(($"If {nameof(ReportHelper)}.{nameof(ReportHelper.IsHighResistanceMode)}"
                + $"({contactCheckResult.Name}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}) Then").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append((slopeString.Name + $" = Script.{nameof(Script.FormatEngineeringWithFullUnits)}(1 / {pairResults.Name}.{nameof(ContactPairData.Slope)}, 0.0001, \"ohm\")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((offsetString.Name + $" = Script.{nameof(Script.FormatEngineeringWithFullUnits)}({pairResults.Name}.{nameof(ContactPairData.Offset)}, 0.001, \"amp\")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append((slopeString.Name + $" = Script.{nameof(Script.FormatEngineeringWithFullUnits)}({pairResults.Name}.{nameof(ContactPairData.Slope)}, 0.0001, \"ohm\")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((offsetString.Name + $" = Script.{nameof(Script.FormatEngineeringWithFullUnits)}({pairResults.Name}.{nameof(ContactPairData.Offset)}, 0.001, \"volt\")").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<tr style='vertical-align: baseline;'>\"").Indent(scriptBuilder.CurrentIndent));
            // These lines are plain C# concatenation, not interpolation. Only colorString.Name is
            // inserted now. Text such as {pairResults.ContactPair} passes through unchanged and
            // becomes a VB interpolation hole, evaluated for each row at run time.
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;{" + colorString.Name + "}'><span>&nbsp;{pairResults.ContactPair}&nbsp;</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            // The ":F5" format in the generated hole prints R² with five decimal places, so 0.9987
            // appears as 0.99870.
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;{" + colorString.Name + "}'><span>&nbsp;{pairResults.RSquared:F5}&nbsp;</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;{" + colorString.Name + "}'><span>&nbsp;{slopeString}&nbsp;</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;{" + colorString.Name + "}'><span>&nbsp;{offsetString}&nbsp;</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;{" + colorString.Name + "}'><span>&nbsp;{pairResults.VoltageOverload}&nbsp;</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;{" + colorString.Name + "}'><span>&nbsp;{pairResults.CurrentOverload}&nbsp;</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"<td style='text-align: center;{" + colorString.Name + "}'><span>&nbsp;{pairResults.InCompliance}&nbsp;</span></td>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"</tr>\"").Indent(scriptBuilder.CurrentIndent));

            // Drops back to the loop's own level so that "Next" lines up with its "For".
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("Next".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"</table>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"</br>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            string outVarNameStartTime = contactCheckResult.Name + "." + nameof(ContactCheckMeasurementResult.StartTime);
            // PadRight(30) runs in the generated script and pads each label to 30 characters, so
            // the Start, End and Duration values line up in one column.
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"     {\"Start\".PadRight(30)} {" + outVarNameStartTime + "}<br/>\"").Indent(scriptBuilder.CurrentIndent));
            string outVarNameEndTime = contactCheckResult.Name + "." + nameof(ContactCheckMeasurementResult.EndTime);
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"     {\"End\".PadRight(30)} {" + outVarNameEndTime + "}<br/>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            string outVarNameDurationInSeconds = contactCheckResult.Name + "." + nameof(ContactCheckMeasurementResult.DurationInSeconds);
            // Runs of 3600 seconds or more include hours in the duration; shorter runs show only
            // minutes, seconds and milliseconds. For example, 125.5 s is shown as 02:05.500.
            scriptBuilder.Subroutines.Append($"If {contactCheckResult.Name}.{nameof(ContactCheckMeasurementResult.DurationInSeconds)} >= 3600 Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // The doubled backslashes become single ones in the emitted text: "hh\:mm\:ss\.fff".
            // The backslashes escape the separators, as TimeSpan custom format strings require.
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"     {\"Duration\".PadRight(30)} {TimeSpan.FromSeconds(" + outVarNameDurationInSeconds + ").ToString(\"hh\\:mm\\:ss\\.fff\")}<br/>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append((reportText.Name + " &= $\"     {\"Duration\".PadRight(30)} {TimeSpan.FromSeconds(" + outVarNameDurationInSeconds + ").ToString(\"mm\\:ss\\.fff\")}<br/>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Returns the accumulated HTML. The UnIndent that follows restores the builder to the
            // indent level it had on entry, so "End Function" aligns with the Function header.
            scriptBuilder.Subroutines.Append(("return " + reportText.Name).Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End Function".Indent(scriptBuilder.CurrentIndent));
        }
    }
}
