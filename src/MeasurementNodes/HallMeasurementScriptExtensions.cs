/*
 * Generates, as text, a VB-style script function that takes a DcHallMeasurementResult and returns
 * an HTML-formatted report string. The single extension method writes every line into
 * scriptBuilder.Subroutines at the builder's CurrentIndent, which it raises with Indent and lowers
 * with UnIndent in matched pairs around the function body and each generated If block. Node
 * settings decide at generation time which lines exist and which result members and unit scalings
 * they use, such as bulk versus sheet, SI versus CGS, measurement mode and resistivity. Checks on
 * run-time values (field reading, infinite mobility, duration) are emitted as script If
 * statements. Sections follow a fixed order: title, setup, results, Hall voltages, carrier counts,
 * status flags, times, duration, then the return.
 */
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using System.Runtime.CompilerServices;
using System;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementNodes
{
    public static partial class HallMeasurementScriptExtensions
    {
        /// <summary>
        /// Generates the script function that builds the DC Hall summary report text from a DC Hall measurement result.
        /// </summary>
        public static void GenerateBuildDcHallSummaryReportSubroutine(this IHallMeasurementNode hallNode, IScriptBuilder scriptBuilder)
        {
            // Generate Report
            scriptBuilder.Subroutines.AppendLine();
            // The function name comes from the node, so each node gets its own report function,
            // while the parameter type is fixed.
            string reportFunctionName = hallNode.DcHallSummaryReportName;
            // Every result member path below is built from parameter.Name, so renaming it renames
            // all generated references consistently.
            VariableInfo parameter = new VariableInfo("result", "DcHallMeasurementResult");
            scriptBuilder.Subroutines.AppendLine(
                $"Function {reportFunctionName}({parameter.Name} As {parameter.Type}) As String");
            // Raises CurrentIndent for the function body; the UnIndent just before End Function
            // must stay paired with it or later output is misaligned.
            scriptBuilder.Indent();

            VariableInfo reportVariable = new VariableInfo("reportText", "String");
            // Emits the code VariableInfo builds for reportText at the current indent, so the
            // accumulator exists before the first &= line.
            scriptBuilder.Subroutines.Append(reportVariable.BuildCode(0,false).Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // The title is chosen at generation time from UseFieldReversal. The doubled
            // backslash-free quotes make the generated line a VB interpolated string literal
            // appended to reportText.
            scriptBuilder.Subroutines.Append(hallNode.UseFieldReversal
                                                 ? $"{reportVariable.Name} &= $\"<h2>DC Hall Results</h2>\"".Indent(scriptBuilder.CurrentIndent)
                                                 : $"{reportVariable.Name} &= $\"<h2>DC Hall Results (no field reversal)</h2>\"".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Units decisions for Hall coefficient
            string hallCoefficientValue = hallNode.IsBulk ? "HallCoefficientAverageInMetersCubedPerCoulomb" : "SheetHallCoefficientAverageInMetersSquaredPerCoulomb";
            // Bulk samples read the volume Hall coefficient members and sheet samples the sheet
            // members; these are result member names, not unit text.
            string hallCoefficientStandardErrorValue = hallNode.IsBulk ? "HallCoefficientStandardErrorInMetersCubedPerCoulomb" : "SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb";
            // For CGS output the scale text is appended to both the value and its standard error
            // in the generated expression, e.g. a bulk coefficient of 2e-3 m³/C becomes 2e-3 *
            // 10^6 = 2000 cm³/C; SI output appends nothing.
            string hallCoefficientScaleFactor = hallNode.UseSiUnits
                                                     ? string.Empty
                                                     : (hallNode.IsBulk ? " * 10^6"
                                                            : " * 10^4"); 
            // Picks the result member whose value is the unit label, matching the scaling chosen
            // just above.
            string hallCoefficientUnitName = hallNode.UseSiUnits
                                                 ? (hallNode.IsBulk ? "HallCoefficientUnitsSi"
                                                        : "SheetHallCoefficientUnitsSi")
                                                 : (hallNode.IsBulk ? "HallCoefficientUnitsCgs"
                                                        : "SheetHallCoefficientUnitsCgs");

            //Units decisions for carrier concentration
            string concentrationValue = hallNode.IsBulk ? "CarrierConcentrationAveragePerMetersCubed" : "SheetCarrierConcentrationAveragePerMetersSquared"; 
            // Concentration members follow the same bulk-versus-sheet choice as the Hall
            // coefficient.
            string concentrationStandardErrorValue = hallNode.IsBulk ? "CarrierConcentrationStandardErrorPerMetersCubed" : "SheetCarrierConcentrationStandardErrorPerMetersSquared";
            // The CGS factor is negative because per-volume counts shrink: 1e22 per m³ * 10^-6
            // gives 1e16 per cm³; sheet values use 10^-4 instead.
            string carrierConcentrationScaleFactor = hallNode.UseSiUnits
                                                         ? string.Empty
                                                         : (hallNode.IsBulk ? " * 10^-6"
                                                                : " * 10^-4"); 
            // Selects the unit-label member on the result by the same SI/CGS and bulk/sheet split
            // as the scale factor.
            string carrierConcentrationUnits = hallNode.UseSiUnits ? hallNode.IsBulk ? "CarrierConcentrationUnitsSi" : "SheetCarrierConcentrationUnitsSi"
                                                   : hallNode.IsBulk ? "CarrierConcentrationUnitsCgs" : "SheetCarrierConcentrationUnitsCgs";

            //Units decisions for mobility
            string mobilityUnits =hallNode.UseSiUnits
                                      ? "MobilityUnitsSi"
                                      : "MobilityUnitsCgs"; 
            // Mobility has no bulk/sheet split, only the CGS factor, e.g. 0.01 m²/Vs * 10^4 = 100
            // cm²/Vs.
            string mobilityScaleFactor = hallNode.UseSiUnits ? string.Empty : " * 10^4";

            // Hall setup portion of results text
            scriptBuilder.Subroutines.Append(
                $"{reportVariable.Name} &= $\"<strong>Hall Setup </strong><br/><br/>\"".Indent(
                    scriptBuilder.CurrentIndent));

            // Run-time path into the result's setup, not a value baked in at generation time.
            string excitationSetting = $"{parameter.Name}.Setup.ExcitationValue";

            // Looks for a global script variable holding this node's contact-check results;
            // FirstOrDefault returns the first match or null when none was declared.
            var contactCheckResult = scriptBuilder.GlobalVariables.FirstOrDefault(gv=>gv.Name == $"contactCheckResults_{hallNode.ScriptFriendlyAddress}" );
            // When no such global exists, VB Nothing is passed so the generated call still
            // compiles.
            string contactCheckSetting = contactCheckResult == null ? "Nothing" : contactCheckResult.Name;

            // Only the current label depends on the mode; the quotes make it a VB string literal.
            string excitationSourceUnits = (hallNode.MeasurementMode == HallMeasurementMode.LowResistance? "\"Excitation RMS current\"" : "\"Excitation source current\"");
            // In the C# string, {{ and }} become single braces, so the script gets a VB
            // interpolation hole around the ReportHelper call, and {{{ ... }} yields VB array
            // literals for the two labels and the two units.
            string excitationSettingAndControl = $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatHighLowChoice({contactCheckSetting}, {hallNode.FullOptimization.ToVb()}, HallMeasurementMode.{hallNode.MeasurementMode}, {excitationSetting}, {{{excitationSourceUnits},\"Excitation source voltage\"}}, {{\"amp\", \"volt\"}})}}\"";
            scriptBuilder.Subroutines.Append(excitationSettingAndControl.Indent(scriptBuilder.CurrentIndent));

            // The 0.0 fills the slot the Hall voltage lines use for a standard error.
            string blankingTimeSetting = $"{parameter.Name}.Setup.BlankingTimeInSeconds.Value";
            scriptBuilder.Subroutines.Append(
                $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({blankingTimeSetting}, 0.0, \"sec\", \"Blanking time\")}}\"".Indent(
                    scriptBuilder.CurrentIndent));

            if (hallNode.IsBulk)
            {
                // Invariant formatting writes a numeric thickness with a period decimal separator;
                // under a comma-decimal culture the value would otherwise split into two
                // arguments. The thickness is baked in from the node rather than read from the
                // result.
                scriptBuilder.Subroutines.Append(
                FormattableString.Invariant($"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({hallNode.SampleThickness}, 0.0, \"meter\", \"Sample thickness\")}}\"").Indent(
                    scriptBuilder.CurrentIndent));

            }

            string maxNumSamplesSetting = $"{parameter.Name}.Setup.MaxNumberOfSamples";
            // Appended as a direct call rather than inside an interpolated string, unlike the
            // neighbouring setup lines.
            scriptBuilder.Subroutines.Append(
                $"{reportVariable.Name} &= ReportHelper.FormatSimpleInt({maxNumSamplesSetting}, \"Maximum number of samples\")"
                    .Indent(scriptBuilder.CurrentIndent));

            // Nplc is reported with the 0.0 second argument and no unit text.
            string averageSetting = $"{parameter.Name}.Setup.Nplc";
            scriptBuilder.Subroutines.Append(
                $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimple({averageSetting}, 0.0, \"NPLC averaging\")}}\"".Indent(
                    scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            string fieldSetting = $"{parameter.Name}.Setup.UserDefinedFieldReadingInTesla";
            // excitationSettingAndControl is reused here only as scratch text for the next three
            // generated lines.
            excitationSettingAndControl = "Dim setupField As Field";
            scriptBuilder.Subroutines.Append(
                $"{excitationSettingAndControl}"
                    .Indent(scriptBuilder.CurrentIndent));
            // The stored reading is always in tesla; conversion to the user's preferred units is
            // fixed when the script is generated.
            excitationSettingAndControl =
                $"setupField = Field.Create({fieldSetting}, FieldUnits.Tesla)";
            excitationSettingAndControl +=
                $".ConvertTo(FieldUnits.{hallNode.UserPreferences.PreferredFieldUnits})";
            scriptBuilder.Subroutines.Append(
                $"{excitationSettingAndControl}"
                    .Indent(scriptBuilder.CurrentIndent));
            // Formats the converted field through its ToString, so the unit shown follows the
            // preferred units chosen above.
            excitationSettingAndControl = $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimple(setupField.ToString(), \"Magnetic field value\")}}<br/>\"";
            scriptBuilder.Subroutines.Append(
                $"{excitationSettingAndControl}"
                    .Indent(scriptBuilder.CurrentIndent));

            // Hall results portion of the report text 
            scriptBuilder.Subroutines.Append(
                $"{reportVariable.Name} &= $\"<strong>Hall Results </strong><br/><br/>\"".Indent(
                    scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // At run time the results block up to the matching End If is skipped when the recorded
            // field reading equals zero; Hall voltage and the lines after it are still reported.
            scriptBuilder.Subroutines.Append(
               $"If Not {fieldSetting} = 0 Then".Indent(
                   scriptBuilder.CurrentIndent));
            // Paired with the UnIndent before the matching End If.
            scriptBuilder.Indent();

            // The mobility line is generated only when resistivity is enabled on the node.
            if (hallNode.EnableResistivity)
            {
                string mobilityValue = $"{parameter.Name}.MobilityAverageInMetersSquaredPerVoltSecond";
                string mobilitySEValue = $"{parameter.Name}.MobilityStandardErrorInMetersSquaredPerVoltSecond";
                
                // Mobility is written only when neither the average nor its standard error is
                // infinite.
                string mobilityCheckIsValid = $"If Not Double.IsInfinity({mobilityValue}) And Not Double.IsInfinity({mobilitySEValue}) Then";
                scriptBuilder.Subroutines.Append(
                    $"{mobilityCheckIsValid}".Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                // The scale factor is appended to both value and standard error so they stay in
                // the same units as the label member.
                scriptBuilder.Subroutines.Append(
                    $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatUnits({mobilityValue}{mobilityScaleFactor}, {mobilitySEValue}{mobilityScaleFactor}, {parameter.Name}.{mobilityUnits}, \"Mobility\")}}\"".Indent(
                        scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
                scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();
            }

            // Average measured current is reported only in high-resistance mode, with a fixed A
            // label instead of a unit member.
            if (hallNode.MeasurementMode == HallMeasurementMode.HighResistance)
            {
                string avrMeasCurrValue = $"{parameter.Name}.CurrentAverageInAmps";
                scriptBuilder.Subroutines.Append(
                    $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatUnits({avrMeasCurrValue}, 0, \"A\", \"Average measured current\")}}\"".Indent(
                        scriptBuilder.CurrentIndent));
            }

            // Generated text reads, for a bulk CGS node,
            // result.CarrierConcentrationAveragePerMetersCubed * 10^-6 with the same scaling on
            // its standard error.
            scriptBuilder.Subroutines.Append(
                $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatUnits({parameter.Name}.{concentrationValue}{carrierConcentrationScaleFactor}, {parameter.Name}.{concentrationStandardErrorValue}{carrierConcentrationScaleFactor}, {parameter.Name}.{carrierConcentrationUnits}, \"Carrier concentration\")}}\"".Indent(
                    scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.Append(
                $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatUnits({parameter.Name}.{hallCoefficientValue}{hallCoefficientScaleFactor}, {parameter.Name}.{hallCoefficientStandardErrorValue}{hallCoefficientScaleFactor}, {parameter.Name}.{hallCoefficientUnitName}, \"Hall coefficient\")}}\"".Indent(
                    scriptBuilder.CurrentIndent));

            // Closes the field-reading guard; Indent and UnIndent must stay balanced around it.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            string hallVoltageAverageInVolts = parameter.Name + ".HallVoltageAverageInVolts";

            string hallVoltageStandardErrorInVolts = parameter.Name + ".HallVoltageStandardErrorInVolts";
            // Here the second argument carries the standard error, unlike the setup lines that
            // pass 0.0.
            scriptBuilder.Subroutines.Append(
                $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({hallVoltageAverageInVolts}, {hallVoltageStandardErrorInVolts}, \"volts\", \"Hall Voltage\")}}\""
                    .Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // X and Y voltage averages are reported only in low-resistance mode.
            if (hallNode.MeasurementMode == HallMeasurementMode.LowResistance)
            {
                string hallVoltageXAverageInVolts = parameter.Name + ".HallVoltageXAverageInVolts";
                string hallVoltageXStandardErrorInVolts = parameter.Name + ".HallVoltageXStandardErrorInVolts";
                scriptBuilder.Subroutines.Append(
                    $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({hallVoltageXAverageInVolts}, {hallVoltageXStandardErrorInVolts}, \"volts\", \"Average X Voltage\")}}\""
                        .Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();

                string hallVoltageYAverageInVolts = parameter.Name + ".HallVoltageYAverageInVolts";
                string hallVoltageYStandardErrorInVolts = parameter.Name + ".HallVoltageYStandardErrorInVolts";
                scriptBuilder.Subroutines.Append(
                    $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({hallVoltageYAverageInVolts}, {hallVoltageYStandardErrorInVolts}, \"volts\", \"Average Y Voltage\")}}\""
                        .Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();
            }

            scriptBuilder.Subroutines.Append(
                $"{reportVariable.Name} &= $\"<br/>\"".Indent(
                    scriptBuilder.CurrentIndent));

            // Labels are padded to 30 characters so values line up; VB allows ToString without
            // parentheses.
            string nTypeValue = $"{parameter.Name}.NTypeCount";
            scriptBuilder.Subroutines.Append(
                ($"{reportVariable.Name} &= $\"     {{\"n-type count\".PadRight(30)}}" +
                $" {{{nTypeValue}.ToString}}</span><br/>\"").Indent(
                    scriptBuilder.CurrentIndent));

            string pTypeValue = $"{parameter.Name}.PTypeCount";
            scriptBuilder.Subroutines.Append(
                ($"{reportVariable.Name} &= $\"     {{\"p-type count\".PadRight(30)}}" +
                $" {{{pTypeValue}.ToString}}</span><br/>\"").Indent(
                    scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            string hallVoltageOverloadValue = $"{parameter.Name}.VoltageOverload";
            // Status flags are written in fixed order, voltage overload, current overload, then
            // compliance, each by passing the result member path and its label.
            hallNode.AddResultStatus(scriptBuilder, reportVariable, hallVoltageOverloadValue,
                "Voltage overload");

            scriptBuilder.Subroutines.AppendLine();

            string currentOverloadValue = $"{parameter.Name}.CurrentOverload";
            hallNode.AddResultStatus(scriptBuilder, reportVariable, currentOverloadValue,
                "Current overload");

            scriptBuilder.Subroutines.AppendLine();

            string complianceValue = $"{parameter.Name}.InCompliance";
            hallNode.AddResultStatus(scriptBuilder, reportVariable, complianceValue,
                "Compliance");

            scriptBuilder.Subroutines.AppendLine();

            scriptBuilder.Subroutines.Append(
                $"{reportVariable.Name} &= $\"<br/><br/>\"".Indent(
                    scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // The Start and End measurement times
            string timeStartValue = $"{parameter.Name}.StartTime";
            // Start and end times are inserted directly into the interpolation hole, so their text
            // comes from the result's own default formatting.
            scriptBuilder.Subroutines.Append(
                ($"{reportVariable.Name} &= $\"     {{\"Start\".PadRight(30)}}" +
                $" {{{timeStartValue}}}<br/>\"").Indent(
                    scriptBuilder.CurrentIndent));

            string timeEndValue = $"{parameter.Name}.EndTime";
            scriptBuilder.Subroutines.Append(
                ($"{reportVariable.Name} &= $\"     {{\"End\".PadRight(30)}}" +
                $" {{{timeEndValue}}}<br/>\"").Indent(
                    scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();

            // Measurement duration
            string durationValue = $"{parameter.Name}.DurationInSeconds";
            // Durations of one hour or more include the hours field, so 4000 s shows as 01:06:40.000.
            // Shorter durations show minutes and seconds only, so 90 s shows as 01:30.000.
            scriptBuilder.Subroutines.Append(
                $"If {durationValue} >= 3600 Then".Indent(
                    scriptBuilder.CurrentIndent));
            // Paired with the UnIndent before Else; the Else branch has its own Indent/UnIndent
            // pair.
            scriptBuilder.Indent();

            // The backslashes reach the script as escaped separators, which a custom TimeSpan
            // format needs for literal colon and period characters.
            scriptBuilder.Subroutines.Append(
                ($"{reportVariable.Name} &= $\"     {{\"Duration\".PadRight(30)}}" +
                $" {{TimeSpan.FromSeconds({durationValue}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"").Indent(
                    scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.Append("Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(
                ($"{reportVariable.Name} &= $\"     {{\"Duration\".PadRight(30)}}" +
                $" {{TimeSpan.FromSeconds({durationValue}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"").Indent(
                    scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End If".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();

            // Returns the accumulated HTML text as the function result.
            scriptBuilder.Subroutines.Append($"return {reportVariable.Name}".Indent(
                scriptBuilder.CurrentIndent));
            // Undoes the Indent made after the Function header so End Function aligns with it.
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append("End Function".Indent(scriptBuilder.CurrentIndent));
        }

    }
}
