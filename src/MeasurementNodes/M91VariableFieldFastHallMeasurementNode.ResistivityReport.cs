/*
 * Generates the source of a script function, in Visual Basic syntax, that turns one resistivity
 * measurement result into an HTML summary string. The C# method emits the function line by line
 * into scriptBuilder.Subroutines and uses the builder's indent level to nest blocks. The generated
 * function fills in three parts: a setup section, a results section with both geometries, and
 * status flags followed by timing. Node settings such as IsBulk, UseSiUnits, IsHallBar and the
 * sample dimensions are fixed when the script is generated. Measured values are read from the
 * result parameter only when the script runs.
 */
using System;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.Interfaces;

using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.MeasurementNodes
{
    public partial class M91VariableFieldFastHallMeasurementNode : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// Emits the function named by ResistivitySummaryReportName. Every Indent call is paired
        /// with an UnIndent, so CurrentIndent ends at the level it started from and later
        /// subroutines line up correctly.
        /// </summary>
        private void GenerateBuildResistivitySummaryReportSubroutine(IScriptBuilder scriptBuilder)
        {
            // When reports are neither shown nor saved, no function text is emitted at all.
            if (!ShowSummaryReports && !SaveSummaryReports)
            {
                return;
            }

            scriptBuilder.Subroutines.AppendLine();

            // These VariableInfo objects only supply names and types for the parameter list
            // written below. They are never declared as separate statements.
            var resultVar = new VariableInfo("result", "ResistivityMeasurementResult", null, null, true);
            var titleVar = new VariableInfo("title", "String", null, null, true);
            var fieldDescVar = new VariableInfo("loopFieldDescription", "String", null, null, true);

            var buildReportFunctionName = ResistivitySummaryReportName;

            // For example, this produces "Function <name>(result As ResistivityMeasurementResult,
            // title As String, loopFieldDescription As String) As String".
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"Function {buildReportFunctionName}({resultVar.Name} As {resultVar.Type}, {titleVar.Name} As {titleVar.Type}, {fieldDescVar.Name} As {fieldDescVar.Type}) As String", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            var reportTextVar = new VariableInfo("reportText", "String", null, null, true);
            // Emits the code that VariableInfo builds for reportText, so that the variable exists
            // before the first &= appends to it.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.BuildCode(0, false), scriptBuilder.CurrentIndent));
            // The doubled braces in the C# interpolation become single braces in the script. The
            // emitted text is therefore a script interpolated string such as $"<h2>{title} [Field
            // = {loopFieldDescription}]</h2>".
            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"{reportTextVar.Name} &= $\"<h2>{{{titleVar.Name}}} [Field = {{{fieldDescVar.Name}}}]</h2>\"", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // These property names are spliced into the script as plain strings, so the compiler
            // does not check them the way it checks the nameof paths. IsBulk selects the ohm-meter
            // properties; otherwise the sheet properties in ohms per square are used.
            var rhoAverage = IsBulk ? "ResistivityAverageInOhmMeters" : "SheetResistivityAverageInOhmsPerSquare";
            var rhoStdError = IsBulk ? "ResistivityStandardErrorInOhmMeters" : "SheetResistivityStandardErrorInOhmsPerSquare";
            var geometryARhoAverage = IsBulk ? "GeometryAResistivityAverageInOhmMeters" : "GeometryASheetResistivityAverageInOhmsPerSquare";
            var geometryARhoStdError = IsBulk ? "GeometryAResistivityStandardErrorInOhmMeters" : "GeometryASheetResistivityStandardErrorInOhmsPerSquare";
            var geometryBRhoAverage = IsBulk ? "GeometryBResistivityAverageInOhmMeters" : "GeometryBSheetResistivityAverageInOhmsPerSquare";
            var geometryBRhoStdError = IsBulk ? "GeometryBResistivityStandardErrorInOhmMeters" : "GeometryBSheetResistivityStandardErrorInOhmsPerSquare";
            // Bulk samples in CGS units multiply both the average and the standard error by 100
            // (ohm-m to ohm-cm), so the two stay on the same scale. For example, 0.015 becomes 1.5.
            // SI and sheet values are printed unscaled.
            var rhoMultiplier = IsBulk && !UseSiUnits ? " * 100.0" : string.Empty;
            // The units property is chosen separately from the multiplier. CGS bulk therefore
            // pairs the scaled value with ResistivityUnitsCgs.
            var rhoUnits = IsBulk ? (UseSiUnits ? "ResistivityUnitsSi" : "ResistivityUnitsCgs") : "ResistivitySheetUnits";

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.Name +" &= $\"<strong>Resistivity Setup </strong><br/><br/>\"", scriptBuilder.CurrentIndent));

            // excType is a member path that the script evaluates at run time, not a value computed
            // here.
            var excType = $"{resultVar.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.ExcitationValue)}";

            // A contact check global for this node's address is used only if it is already in
            // GlobalVariables when this runs. If it is absent, the script literal Nothing is
            // passed instead.
            var contactCheckResultVariable = scriptBuilder.GlobalVariables.FirstOrDefault(gv => gv.Name == $"contactCheckResults_{ScriptFriendlyAddress}");
            string contactCheckResultsVariableName = (contactCheckResultVariable == null) ? "Nothing" : contactCheckResultVariable.Name;

            // FormatHighLowChoice receives the contact results, FullOptimization converted to a
            // script literal, the measurement mode as a script enum member, and the excitation
            // value. It also receives a pair of labels and a matching pair of units.
            var s = $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResultsVariableName}, {ScpiUtilities.ToVb(FullOptimization)}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {excType}, {{\"Excitation source current\",\"Excitation source voltage\"}}, {{\"amp\", \"volt\"}})}}\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(s, scriptBuilder.CurrentIndent));

            var blankingTimeVal = $"{resultVar.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.BlankingTimeInSeconds)}.{nameof(SpecialDouble.Value)}";
            // The blanking time is formatted with the unit "sec".
            s = $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({blankingTimeVal}, 0.0, \"sec\", \"Blanking time\")}}\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(s, scriptBuilder.CurrentIndent));

            // Sample thickness is written as a literal taken from the node's current value, not
            // read from the result. Invariant formatting keeps a decimal point whatever the local
            // culture, so 0.0005 never becomes 0,0005.
            if (IsBulk)
            {
                // No optimization of sample thickness
                s = FormattableString.Invariant($"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({SampleThickness}, 0.0, \"meter\", \"Sample thickness\")}}\"");
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(s, scriptBuilder.CurrentIndent));
            }

            // Hall bar separation and width are also embedded as invariant literals at generation
            // time.
            if (IsHallBar)
            {
                // No optimization of Hall bar params
                s = FormattableString.Invariant($"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({HallBarSeparation}, 0.0, \"meter\", \"Hall bar separation\")}}\"");
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(s, scriptBuilder.CurrentIndent));
                s = FormattableString.Invariant($"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleWithUnits)}({HallBarWidth}, 0.0, \"meter\", \"Hall bar width\")}}\"");
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(s, scriptBuilder.CurrentIndent));
            }

            var maxSampleVal = $"{resultVar.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.MaxNumberOfSamples)}.{nameof(SpecialInteger.Value)}";
            // Unlike the lines around it, this appends the FormatSimpleInt return value directly
            // rather than wrapping it in an interpolated string.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportTextVar.Name} &= {nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimpleInt)}({maxSampleVal}, \"Maximum number of samples\")", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The branch is chosen by the text form of MinimumSnr, so the cases compare strings
            // rather than numbers.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Select Case {resultVar.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.MinimumSnr)}.{nameof(SpecialDouble.ToString)}", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Case Is = \"Default\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // A Default setting is reported as the fixed number 30 instead of the stored value.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}(30, 0, \"Minimum SNR (default)\")}}\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();

            // this is unexpected
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Case Is = \"Infinity\"", scriptBuilder.CurrentIndent));

            // The Infinity case above has no body. Because script Select Case does not fall
            // through, a MinimumSnr of Infinity adds no SNR line. Any other text prints the
            // numeric Value.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Case Else", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            var minSNRVal =$"{resultVar.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.MinimumSnr)}.{nameof(SpecialDouble.Value)}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({minSNRVal}, 0, \"Minimum SNR\")}}\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();

            // The earlier UnIndent closed the Case Else body; this one closes the Select body, so
            // End Select lines up with Select Case.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Select", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var excitationRangeVal = $"{resultVar.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.ExcitationMeasurementRange)}.{nameof(SpecialDouble.Value)}";
            s = $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResultsVariableName}, {ScpiUtilities.ToVb(FullOptimization)}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {excitationRangeVal}, {{\"Excitation current range\",\"Excitation voltage range\"}}, {{\"amp\", \"volt\"}})}}\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(s, scriptBuilder.CurrentIndent));

            var measurementRangeVal = $"{resultVar.Name}.{nameof(ResistivityMeasurementResult.Setup)}.{nameof(ResistivityMeasurementSetup.MeasurementRange)}.{nameof(SpecialDouble.Value)}";
            // The label pair here is ordered voltage first and the unit pair volt first. The
            // excitation lines above order theirs current first and amp first.
            s = $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatHighLowChoice)}({contactCheckResultsVariableName}, {ScpiUtilities.ToVb(FullOptimization)}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {measurementRangeVal}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(s, scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.Name + " &= $\"<br/><strong>Resistivity Results</strong> <br/><br/>\"", scriptBuilder.CurrentIndent));
            // rhoMultiplier is pasted after each property name. For CGS bulk the script computes
            // result.ResistivityAverageInOhmMeters * 100.0, and likewise for the standard error.
            s = $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({resultVar.Name}.{rhoAverage}{rhoMultiplier}, {resultVar.Name}.{rhoStdError}{rhoMultiplier}, {resultVar.Name}.{rhoUnits}, \"Resistivity\")}}\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(s, scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var resValue = resultVar.Name + ".ResistivitySnr";

            // The SNR line is written only when ResistivitySnr is a number. A NaN value skips it.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {nameof(Double)}.{nameof(Double.IsNaN)}({resValue}) Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({resValue}, 0, \"Resistivity SNR\")}}\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var numSamplesValue = resultVar.Name + ".NumberOfSamples";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({numSamplesValue}, 0, \"Actual number of samples\")}}\"", scriptBuilder.CurrentIndent));


            scriptBuilder.Subroutines.AppendLine();
            // The geometry A block repeats the resistivity line with geometry A properties and the
            // same multiplier and units.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.Name + " &= $\"<br><B>    Geometry A Results </B><br><br>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            s = $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({resultVar.Name}.{geometryARhoAverage}{rhoMultiplier}, {resultVar.Name}.{geometryARhoStdError}{rhoMultiplier}, {resultVar.Name}.{rhoUnits}, \"resistivity\")}}\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(s, scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // F values are reported only for non-Hall-bar samples.
            if (!IsHallBar)
            {
                var fValueAverageA = resultVar.Name + ".GeometryAFValueAverage";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({fValueAverageA}, 0, \"Geometry A F value\")}}\"", scriptBuilder.CurrentIndent));
            }

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.Name + " &= $\"<br><B>    Geometry B Results </B><br><br>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            s = $"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatUnits)}({resultVar.Name}.{geometryBRhoAverage}{rhoMultiplier}, {resultVar.Name}.{geometryBRhoStdError}{rhoMultiplier}, {resultVar.Name}.{rhoUnits}, \"resistivity\")}}\"";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(s, scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();


            // In both branches the text ends with the same "</br/>" sequence, so the status block
            // begins after identical spacing whether or not the F value line is present.
            if (!IsHallBar)
            {
                var fValueAverageB = resultVar.Name + ".GeometryBFValueAverage";
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportTextVar.Name} &= $\"     {{{nameof(ReportHelper)}.{nameof(ReportHelper.FormatSimple)}({fValueAverageB}, 0, \"Geometry B F value\")}}</br/>\"", scriptBuilder.CurrentIndent));
            }
            else
            {
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.Name + " &= \"</br/>\"", scriptBuilder.CurrentIndent));
            }

            scriptBuilder.Subroutines.AppendLine();

            var isOverload = resultVar.Name + ".VoltageOverload";

            // Each flag is passed to AddResultStatus as a member expression on the result,
            // together with its display label.
            AddResultStatus(scriptBuilder, reportTextVar, isOverload, "Voltage overload");

            scriptBuilder.Subroutines.AppendLine();

            var isIOverload = resultVar.Name + ".CurrentOverload";
            AddResultStatus(scriptBuilder, reportTextVar, isIOverload, "Current overload");

            scriptBuilder.Subroutines.AppendLine();

            var isCompliance = resultVar.Name + ".InCompliance";
            AddResultStatus(scriptBuilder, reportTextVar, isCompliance, "Compliance");

            scriptBuilder.Subroutines.AppendLine();

            var isFValueLowValue = resultVar.Name + ".FValueLessThanPoint95";
            const string isFValueLowDisplayLabel = "F value < 0.95";
            // The F value flag is written inline rather than through AddResultStatus. The script
            // opens a red span when the flag is set and a black span otherwise, then writes one
            // shared line that closes the span.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("If " + isFValueLowValue + " Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.Name + " &= $\"<span style=\"\"color:red;\"\">\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Else", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.Name + " &= $\"<span style=\"\"color:black;\"\">\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            // The label is padded to 30 characters. "F value < 0.95" has 14, so 16 spaces follow
            // it before the flag value.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportTextVar.Name} &= $\"     {{\"{isFValueLowDisplayLabel}\".PadRight(30)}} {{{isFValueLowValue}}}</span><br/>\"", scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            var isInconsistentGeoms = resultVar.Name + ".InconsistentGeometries";
            AddResultStatus(scriptBuilder, reportTextVar, isInconsistentGeoms, "Inconsistent geometries");
            scriptBuilder.Subroutines.AppendLine();
            var isNegativeResistivity = resultVar.Name + ".NegativeResistivity";
            AddResultStatus(scriptBuilder, reportTextVar, isNegativeResistivity, "Negative resistivity");

            var timeCodeStartValueName = resultVar.Name + ".StartTime";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.Name + " &= $\"<br/><br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Start and End print with the script's default formatting of these values, each label
            // padded to 30 characters.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.Name + " &= $\"     {\"Start\".PadRight(30)} {" + timeCodeStartValueName + "}<br/>\"", scriptBuilder.CurrentIndent));
            var timeCodeEndValueName = resultVar.Name + ".EndTime";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(reportTextVar.Name + " &= $\"     {\"End\".PadRight(30)} {" + timeCodeEndValueName + "}<br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            var durationInSeconds = resultVar.Name + ".DurationInSeconds";
            // Runs of 3600 seconds or more get an hours field. For example, 4000 s prints as
            // 01:06:40.000, while 125.5 s prints as 02:05.500.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("If " + durationInSeconds + " >= 3600 Then", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            // The C# "\\:" becomes "\:" in the script, which escapes the colons and the dot in the
            // TimeSpan custom format string.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportTextVar.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{{nameof(TimeSpan)}.{nameof(TimeSpan.FromSeconds)}({durationInSeconds}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("Else", scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"{reportTextVar.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{{nameof(TimeSpan)}.{nameof(TimeSpan.FromSeconds)}({durationInSeconds}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The function returns the whole accumulated HTML. The caller decides whether to show
            // it or save it.
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("return " + reportTextVar.Name, scriptBuilder.CurrentIndent));
            // This closes the function body opened after the signature, so End Function lines up
            // with Function.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent("End Function", scriptBuilder.CurrentIndent));
        }
    }
}
