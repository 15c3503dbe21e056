/*
 * Generates Visual Basic source text for a script function that takes a
 * ResistivityMeasurementResult and returns an HTML report string, plus a helper that builds the
 * heading literal for one measurement's raw data. The generator writes the function header,
 * declares a report string, then appends statements in order: setup values, combined results,
 * Geometry A and B results, status flags, and timing. Node settings such as bulk versus sheet,
 * Hall bar geometry, measurement mode and optimization are resolved during generation, so they
 * become fixed property names or literals in the emitted code. Values known only when the script
 * runs, such as the minimum SNR kind, a NaN SNR, the F value flag and the duration, become
 * branches inside the script. Every emitted line is indented with the builder's CurrentIndent, so
 * each Indent call must be matched by an UnIndent.
 */
using System;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementNodes
{
    public static partial class HallMeasurementScriptExtensions
    {
        /// <summary>
        /// Writes the complete function into scriptBuilder.Subroutines under the name
        /// ResistivitySummaryReportName, so that name must be unique among the builder's
        /// subroutines and match whatever calls it.
        /// </summary>
        public static void GenerateBuildResistivitySummaryReportSubroutine(this IHallMeasurementNode hallNode,
            IScriptBuilder scriptBuilder)
        {
            // Leaves a blank line between this function and any text already in Subroutines.
            scriptBuilder.Subroutines.AppendLine();
            var functionName = hallNode.ResistivitySummaryReportName;
            // The VariableInfo supplies only the parameter's name and type here; every runtime
            // expression below is built from its Name, so renaming it changes all of them
            // together.
            var resistivityResults = new VariableInfo("result", "ResistivityMeasurementResult");
            scriptBuilder.Subroutines.AppendLine(
                $"Function {functionName}({resistivityResults.Name} As {resistivityResults.Type}) As String");
            // Puts the function body one level deeper; the matching UnIndent comes just before End
            // Function.
            scriptBuilder.Indent();

            var reportTextVar = new VariableInfo("reportText", "String");
            // Declares the accumulator in the generated function; every later line appends to it
            // with &= and the function returns it at the end.
            scriptBuilder.Subroutines.Append(reportTextVar.BuildCode().Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // FullOptimization is known during generation, so only one of the two headings is
            // written into the script.
            scriptBuilder.Subroutines.Append(
                hallNode.FullOptimization
                    ? (reportTextVar.Name + " &= $\"<h2>Resistivity Results (Optimized)</h2>\"").Indent(scriptBuilder
                        .CurrentIndent)
                    : (reportTextVar.Name + " &= $\"<h2>Resistivity Results</h2>\"").Indent(scriptBuilder.CurrentIndent));


            // These are property names on the runtime result object; IsBulk picks ohm-meter volume
            // properties or ohms-per-square sheet properties for the average and the standard
            // error of the combined result, Geometry A and Geometry B.
            string Rho1 = hallNode.IsBulk ? "ResistivityAverageInOhmMeters" : "SheetResistivityAverageInOhmsPerSquare";
            string Rho1Std = hallNode.IsBulk
                ? "ResistivityStandardErrorInOhmMeters"
                : "SheetResistivityStandardErrorInOhmsPerSquare";

            string Rho2 = hallNode.IsBulk
                ? "GeometryAResistivityAverageInOhmMeters"
                : "GeometryASheetResistivityAverageInOhmsPerSquare";
            string Rho2Std = hallNode.IsBulk
                ? "GeometryAResistivityStandardErrorInOhmMeters"
                : "GeometryASheetResistivityStandardErrorInOhmsPerSquare";

            string Rho3 = hallNode.IsBulk
                ? "GeometryBResistivityAverageInOhmMeters"
                : "GeometryBSheetResistivityAverageInOhmsPerSquare";
            string Rho3Std = hallNode.IsBulk
                ? "GeometryBResistivityStandardErrorInOhmMeters"
                : "GeometryBSheetResistivityStandardErrorInOhmsPerSquare";

            // Names the result property that supplies the unit label; for bulk samples, UseSiUnits
            // picks the SI or the CGS property, and sheet samples always use the sheet property.
            string resistivityUnits = hallNode.IsBulk
                ? (hallNode.UseSiUnits ? "ResistivityUnitsSi" : "ResistivityUnitsCgs")
                : "ResistivitySheetUnits";

            // Example: a bulk node with UseSiUnits false gets ResistivityUnitsCgs, so " * 100.0"
            // follows both the average and the standard error, as in
            // result.ResistivityAverageInOhmMeters * 100.0, which turns ohm-meters into
            // ohm-centimeters; SI and sheet reports get no factor.
            string bulkUnitsFactor = resistivityUnits == "ResistivityUnitsCgs" ? " * 100.0" : string.Empty;

            // create a preamble section with the requested settings
            scriptBuilder.Subroutines.Append(
                (reportTextVar.Name + " &= $\"<strong>Resistivity Setup </strong><br/><br/>\"")
                .Indent(scriptBuilder.CurrentIndent));

            string hallExcitationValue = $"{resistivityResults.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.ExcitationValue)}";
            // Looks for a global variable registered for this node's contact check, named after
            // ScriptFriendlyAddress; when there is none, the literal Nothing is passed so the
            // emitted call still has a valid argument.
            var contactCheckResultsVar =
                scriptBuilder.GlobalVariables.FirstOrDefault(gv => gv.Name == "contactCheckResults_" + hallNode.ScriptFriendlyAddress);
            string contactCheckResultsVarName = contactCheckResultsVar == null ? "Nothing" : contactCheckResultsVar.Name;

            // Only the label of the current excitation depends on the mode; the voltage label in
            // the call is fixed.
            string unitsString = hallNode.MeasurementMode == HallMeasurementMode.LowResistance
                ? "\"Excitation RMS current\""
                : "\"Excitation source current\"";
            // Tripled braces give a single brace in the output, so the script gets an
            // interpolation hole like {ReportHelper.FormatHighLowChoice(...)}, while {{...}}
            // around the quoted labels becomes a VB array literal; the boolean goes in through
            // ToVb and the mode as its enum member name.
            string cmd = $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResultsVarName}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {hallExcitationValue}, {{{unitsString},\"Excitation source voltage\"}}, {{\"amp\", \"volt\"}})}}\"";

            scriptBuilder.Subroutines.Append(cmd.Indent(scriptBuilder.CurrentIndent));

            string blankingTime = $"{resistivityResults.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.BlankingTimeInSeconds)}.{nameof(SpecialDouble.Value)}";
            cmd = $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({blankingTime}, 0.0, \"sec\", \"Blanking time\")}}\"";
            scriptBuilder.Subroutines.Append(cmd.Indent(scriptBuilder.CurrentIndent));

            if (hallNode.IsBulk)
            {
                // FormattableString.Invariant keeps the decimal point in SampleThickness as "."
                // whatever the generator's culture is, so the value is valid in the emitted
                // script; the thickness is a constant baked in during generation, not read from
                // the result.
                cmd = FormattableString.Invariant(
                    $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallNode.SampleThickness}, 0.0, \"meter\", \"Sample thickness\")}}\"");
                scriptBuilder.Subroutines.Append(cmd.Indent(scriptBuilder.CurrentIndent));
            }

            if (hallNode.IsHallBar)
            {
                // Hall bar separation and width are also generation-time constants, formatted the
                // same invariant way.
                cmd = FormattableString.Invariant(
                    $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallNode.HallBarSeparation}, 0.0, \"meter\", \"Hall bar separation\")}}\"");
                scriptBuilder.Subroutines.Append(cmd.Indent(scriptBuilder.CurrentIndent));

                cmd = FormattableString.Invariant(
                    $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({hallNode.HallBarWidth}, 0.0, \"meter\", \"Hall bar width\")}}\"");
                scriptBuilder.Subroutines.Append(cmd.Indent(scriptBuilder.CurrentIndent));
            }

            string maxSamples = $"{resistivityResults.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.MaxNumberOfSamples)}.{nameof(SpecialInteger.Value)}";
            // Unlike the lines around it, the FormatSimpleInt result is appended directly rather
            // than wrapped in an interpolated string.
            scriptBuilder.Subroutines.Append(
                $"{reportTextVar.Name} &= {nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleInt)}({maxSamples}, \"Maximum number of samples\")".Indent(scriptBuilder.CurrentIndent));

            string nPLC = $"{resistivityResults.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.Nplc)}";
            cmd = $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({nPLC}, 0.0, \"NPLC averaging\")}}\"";
            scriptBuilder.Subroutines.Append(cmd.Indent(scriptBuilder.CurrentIndent));


            scriptBuilder.Subroutines.AppendLine();
            // nameof gives just "ToString", which VB accepts as a parameterless call; the case
            // labels compare the SpecialDouble's text form against "Default" and "Infinity".
            scriptBuilder.Subroutines.Append(
                $"Select Case {resistivityResults.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.MinimumSnr)}.{nameof(SpecialDouble.ToString)}".Indent(scriptBuilder.CurrentIndent));
            // Case labels sit one level below Select Case and their bodies two levels below; the
            // two UnIndent calls before End Select bring the indent back to the function body.
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append("Case Is = \"Default\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // A "Default" minimum SNR is reported as the literal 30 rather than read from the
            // result.
            scriptBuilder.Subroutines.Append(
                $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}(30, 0, \"Minimum SNR (default)\")}}\"".Indent(
                    scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            // This case has no statements and VB does not fall through, so an "Infinity" minimum
            // SNR adds no line to the report.
            scriptBuilder.Subroutines.Append("Case Is = \"Infinity\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.Append("Case Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // Any other minimum SNR is reported from its numeric Value.
            string minSnr = $"{resistivityResults.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.MinimumSnr)}.{nameof(SpecialDouble.Value)}";
            scriptBuilder.Subroutines.Append(
                 $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({minSnr}, 0, \"Minimum SNR\")}}\"".Indent(
                    scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End Select".Indent(scriptBuilder.CurrentIndent));


            scriptBuilder.Subroutines.AppendLine();
            string excitationMeasurementRange = $"{resistivityResults.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.ExcitationMeasurementRange)}.{nameof(SpecialDouble.Value)}";
            // The excitation range uses the same high/low selection as the excitation value, with
            // the current label first.
            scriptBuilder.Subroutines.Append(
                $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResultsVarName}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {excitationMeasurementRange}, {{\"Excitation current range\",\"Excitation voltage range\"}}, {{\"amp\", \"volt\"}})}}\"".Indent(
                    scriptBuilder.CurrentIndent));
            
            string measurementRange = $"{resistivityResults.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.MeasurementRange)}.{nameof(SpecialDouble.Value)}";
            // For the measurement range the label and unit pairs are in the reverse order, voltage
            // then current.
            scriptBuilder.Subroutines.Append(
                $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResultsVarName}, {hallNode.FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{hallNode.MeasurementMode}, {measurementRange}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\"".Indent(
                    scriptBuilder.CurrentIndent));

            
            // create the actual results section here

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append((reportTextVar.Name + " &= $\"<br/><strong>Resistivity Results</strong> <br/><br/>\"").Indent(scriptBuilder.CurrentIndent));

            // Reports the combined resistivity as average and standard error, both multiplied by
            // bulkUnitsFactor, with the unit label read from the result.
            cmd =
                $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({resistivityResults.Name}.{Rho1}{bulkUnitsFactor}, {resistivityResults.Name}.{Rho1Std}{bulkUnitsFactor}, {resistivityResults.Name}.{resistivityUnits}, \"Resistivity\")}}\"";
            scriptBuilder.Subroutines.Append(cmd.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            string snr = resistivityResults.Name + ".ResistivitySnr";
            // The NaN test runs in the script, so a result whose SNR is NaN simply has no SNR
            // line.
            scriptBuilder.Subroutines.Append($"If Not {nameof(Double)}.{nameof(Double.IsNaN)}({snr}) Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(
                $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({snr}, 0, \"Resistivity SNR\")}}\"".Indent(
                    scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            string numberOfSamples = resistivityResults.Name + ".NumberOfSamples";
            scriptBuilder.Subroutines.Append(
                $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({numberOfSamples}, 0, \"Actual number of samples\")}}\"".Indent(scriptBuilder
                    .CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The mode is checked during generation, so in any other mode the script has no
            // average current line at all.
            if (hallNode.MeasurementMode == HallMeasurementMode.HighResistance)
            {
                // only reported for high resistance mode
                string AverageMeasuredCurrent = resistivityResults.Name + ".AverageMeasuredCurrent";
                scriptBuilder.Subroutines.Append(
                    $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({AverageMeasuredCurrent}, 0, \"amp\",\"Average measured current\")}}\""
                        .Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();
            }

            scriptBuilder.Subroutines.Append($"{reportTextVar.Name} &= $\"<br><B>    Geometry A Results </B><br><br>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // Geometry A uses the same FormatUnits layout and unit scaling as the combined result,
            // with the Rho2 property pair.
            cmd =
                $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({resistivityResults.Name}.{Rho2}{bulkUnitsFactor}, {resistivityResults.Name}.{Rho2Std}{bulkUnitsFactor}, {resistivityResults.Name}.{resistivityUnits}, \"Resistivity\")}}\"";
            scriptBuilder.Subroutines.Append(cmd.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // F values are reported only for geometries that are not Hall bars.
            if (hallNode.IsHallBar == false)
            {
                // Non-Hall-bar geometries also report the Geometry A average F value, unitless
                // with no scaling.
                string GeometryAFValueAverage = resistivityResults.Name + ".GeometryAFValueAverage";
                scriptBuilder.Subroutines.Append(
                    $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({GeometryAFValueAverage}, 0, \"Geometry A F value\")}}\"".Indent(scriptBuilder.CurrentIndent));
            }
            
            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append($"{reportTextVar.Name} &= $\"<br><B>    Geometry B Results </B><br><br>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            cmd =
                $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({resistivityResults.Name}.{Rho3}{bulkUnitsFactor}, {resistivityResults.Name}.{Rho3Std}{bulkUnitsFactor}, {resistivityResults.Name}.{resistivityUnits}, \"Resistivity\")}}\"";
            // Geometry B mirrors Geometry A with the Rho3 property pair.
            scriptBuilder.Subroutines.Append(cmd.Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            if (hallNode.IsHallBar == false)
            {
                string GeometryBFValueAverage = resistivityResults.Name + ".GeometryBFValueAverage";
                // The Geometry B F value line carries the section's closing tag; the Hall bar
                // branch below appends that same tag alone, so both layouts end the section the
                // same way.
                scriptBuilder.Subroutines.Append(
                    $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({GeometryBFValueAverage}, 0, \"Geometry B F value\")}}</br/>\""
                        .Indent(scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append($"{reportTextVar.Name} &= \"</br/>\"".Indent(scriptBuilder.CurrentIndent));
            }
            scriptBuilder.Subroutines.AppendLine();


            string voltageOverload = resistivityResults.Name + ".VoltageOverload";
            // Voltage overload, current overload, compliance, inconsistent geometries and negative
            // resistivity all go through AddResultStatus; only the F value flag below is written
            // inline.
            hallNode.AddResultStatus(scriptBuilder, reportTextVar, voltageOverload, "Voltage overload");
            scriptBuilder.Subroutines.AppendLine();

            string currentOverload = resistivityResults.Name + ".CurrentOverload";
            hallNode.AddResultStatus(scriptBuilder, reportTextVar, currentOverload, "Current overload");
            scriptBuilder.Subroutines.AppendLine();

            string inCompliance = resistivityResults.Name + ".InCompliance";
            hallNode.AddResultStatus(scriptBuilder, reportTextVar, inCompliance, "Compliance");
            scriptBuilder.Subroutines.AppendLine();

            string fValueLessThanPoint95 = resistivityResults.Name + ".FValueLessThanPoint95";
            string fValueDescription = "F value < 0.95";
            // The F value flag is tested when the script runs: true opens a red span and false a
            // black one, and the line below closes whichever span was opened.
            scriptBuilder.Subroutines.Append(($"If " + fValueLessThanPoint95 + " Then").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // Inside the VB string, doubled quotes produce the literal quotes around the style
            // attribute value.
            scriptBuilder.Subroutines.Append((reportTextVar.Name + " &= $\"<span style=\"\"color:red;\"\">\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append((reportTextVar.Name + " &= $\"<span style=\"\"color:black;\"\">\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // The label is padded to 30 characters, the same width used for the Start, End and
            // Duration lines, and the flag's value follows it.
            scriptBuilder.Subroutines.Append(
                ($"{reportTextVar.Name} &= $\"     {{\"{fValueDescription}\".PadRight(30)}} {{{fValueLessThanPoint95}}}</span><br/>\"").Indent(scriptBuilder
                    .CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();


            string inconsistentGeometries = resistivityResults.Name + ".InconsistentGeometries";
            hallNode.AddResultStatus(scriptBuilder, reportTextVar, inconsistentGeometries, "Inconsistent geometries");
            scriptBuilder.Subroutines.AppendLine();

            string negativeResistivity = resistivityResults.Name + ".NegativeResistivity";
            hallNode.AddResultStatus(scriptBuilder, reportTextVar, negativeResistivity, "Negative resistivity");
            // Ends the status block with two line breaks before the timing lines.
            scriptBuilder.Subroutines.Append((reportTextVar.Name + " &= $\"<br/><br/>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            string startTime = resistivityResults.Name + ".StartTime";
            // These lines use C# concatenation, not interpolation, so their single braces reach
            // the VB string unchanged as interpolation holes.
            scriptBuilder.Subroutines.Append((reportTextVar.Name + " &= $\"     {\"Start\".PadRight(30)} {" + startTime + "}<br/>\"").Indent(scriptBuilder.CurrentIndent));
            string endTime = resistivityResults.Name + ".EndTime";
            scriptBuilder.Subroutines.Append((reportTextVar.Name + " &= $\"     {\"End\".PadRight(30)} {" + endTime + "}<br/>\"").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            string Duration = resistivityResults.Name + ".DurationInSeconds";
            // Runs of an hour or more include an hours field. Shorter runs print only minutes and
            // seconds, so 75.5 seconds appears as 01:15.500. The "hh" format wraps past 24 hours.
            scriptBuilder.Subroutines.Append(("If " + Duration + " >= 3600 Then").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // VB strings treat backslash as an ordinary character, so hh\:mm\:ss\.fff reaches
            // TimeSpan.ToString as written, where the backslashes make the colons and the dot
            // literal separators.
            scriptBuilder.Subroutines.Append(
                ($"{reportTextVar.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{{nameof(TimeSpan)}.{nameof(TimeSpan.FromSeconds)}({Duration}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"")
                .Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(
                ($"{reportTextVar.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{{nameof(TimeSpan)}.{nameof(TimeSpan.FromSeconds)}({Duration}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"")
                .Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // Returns the finished HTML from the generated function.
            scriptBuilder.Subroutines.Append(("return " + reportTextVar.Name).Indent(scriptBuilder.CurrentIndent));
            // Matches the Indent made after the function header, so End Function lines up with
            // Function.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End Function".Indent(scriptBuilder.CurrentIndent));

        }
        /// <summary>
        /// Builds the script's interpolated string for the heading of one measurement's raw data:
        /// the measurement name, each scan loop that has result columns, as its description
        /// followed by an interpolation placeholder for that loop's first column variable (for
        /// example " Temp {temp}, Field {field}", joined with ", "), and the loop field
        /// description variable.
        /// </summary>
        public static string BuildRawDataLoopHeaderString(this IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder, string measurementName, VariableInfo loopFieldDescription, bool buildShortString = false)
        {
            //columns are added with all loops, add them with reverse order
            var scanLoopList = scriptBuilder.Loops.Reverse().ToList();

            // The separator starts as a single space so the first loop follows "data" directly,
            // and it becomes ", " for later loops; with no loop that has columns, the heading
            // reads "Raw X data [Field = {...}]".
            string loopVariableString = string.Empty;
            string separator = " ";
            foreach (LoopInfo L in scanLoopList)
            {
                // Loops without result columns are skipped and leave the separator unchanged, so
                // no stray comma appears.
                if (L.ResultsColumns.Count == 0) continue;

                // buildShortString picks the loop's short description in place of the full one.
                string loopStr = buildShortString
                    ? L.ShortLoopDescription
                    : L.LoopDescription;

                // The placeholder names the loop's NominalValueVar and is filled in only when the
                // script evaluates the interpolated string.
                loopVariableString += $"{separator}{loopStr} {{{L.NominalValueVar.Name}}}";
                separator= ", ";
            }

            // The returned text is itself a VB interpolated-string literal, including the leading
            // $ and the quotes, so a caller can use it directly as an expression; the loop field
            // description becomes a hole inside the brackets.
            return $"$\"<h3>Raw {measurementName} data{loopVariableString} [Field = {{{loopFieldDescription.Name}}}]</h3>\"";
        }
    }
}
