using System;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementNodes;

public partial class M91VariableFieldFastHallMeasurementNode
    : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
{
    private void GenerateBuildFastHallSummaryReportSubroutine(
        IScriptBuilder scriptBuilder)
    {
        if (!ShowSummaryReports && !SaveSummaryReports)
            return;

        scriptBuilder.Subroutines.AppendLine();
        var funcName = FastHallSummaryReportName;
        var resultVariable = new VariableInfo(
            "result", "FastHallMeasurementResult", byRef: true);
        var fieldDescriptionVariable = new VariableInfo(
            "loopFieldDescription", "String", byRef: true);

        //Function FuncName(result As Type, loopFieldDescription As String) As String
        scriptBuilder.Subroutines.AppendLine(
            ($"Function {funcName}({resultVariable.Name} As {resultVariable.Type}, "
                + $"{fieldDescriptionVariable.Name} As {fieldDescriptionVariable.Type}) As String")
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Indent();
        
        //Dim reportText As String
        var reportVariable = new VariableInfo("reportText", "String", byRef: true);
        scriptBuilder.Subroutines.Append(
            reportVariable.BuildCode(0).Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.Append(FullOptimization
            //result &= "<h2>FastHall Results (Optimized) [Field = " & loopFieldDescription & "]</h2>"
            ? $"{reportVariable.Name} &= $\"<h2>FastHall Results (Optimized) [Field = {{{fieldDescriptionVariable.Name}}}]</h2>\""
                .Indent((int)scriptBuilder.CurrentIndent)
            : $"{reportVariable.Name} &= $\"<h2>FastHall Results  [Field = {{{fieldDescriptionVariable.Name}}}]</h2>\""
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //strings used in the results section

        var hallCoefficientVariableName = IsBulk
                                   ? "HallCoefficientAverageInMetersCubedPerCoulomb"
                                   : "SheetHallCoefficientAverageInMetersSquaredPerCoulomb";

        var hallCoefficientStandardErrorVariableName = IsBulk
                                           ? "HallCoefficientStandardErrorInMetersCubedPerCoulomb"
                                           : "SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb";

        var hallCoefficientScalingFactor = UseSiUnits
                                           ? string.Empty
                                           : IsBulk
                                               ? " * 10^6"
                                               : " * 10^4";

        var hallCoefficientUnitsVariableName = UseSiUnits
                                               ? IsBulk
                                                   ? "HallCoefficientUnitsSi"
                                                   : "SheetHallCoefficientUnitsSi"
                                               : IsBulk
                                                   ? "HallCoefficientUnitsCgs"
                                                   : "SheetHallCoefficientUnitsCgs";

        var carrierConcentrationVariableName = IsBulk
                                   ? "CarrierConcentrationAveragePerMetersCubed"
                                   : "SheetCarrierConcentrationAveragePerMetersSquared";

        var carrierConcentrationStandardErrorVariableName = IsBulk
                                           ? "CarrierConcentrationStandardErrorPerMetersCubed"
                                           : "SheetCarrierConcentrationStandardErrorPerMetersSquared";

        var carrierConcentrationScalingFactor = UseSiUnits
                                           ? string.Empty
                                           : IsBulk
                                               ? " * 10^-6"
                                               : " * 10^-4";

        var carrierConcentrationUnitsVariableName = UseSiUnits
                                               ? IsBulk
                                                   ? "CarrierConcentrationUnitsSi"
                                                   : "SheetCarrierConcentrationUnitsSi"
                                               : IsBulk
                                                   ? "CarrierConcentrationUnitsCgs"
                                                   : "SheetCarrierConcentrationUnitsCgs";

        var mobilityUnitsVariableName = UseSiUnits
                                            ? "MobilityUnitsSi"
                                            : "MobilityUnitsCgs";

        var mobilityScalingFactor = UseSiUnits
                                                    ? string.Empty
                                                    : "* 10^4";

        //result &= "Hall Setup<br/>"
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"<strong>Hall Setup </strong><br/><br/>\"".Indent(
                (int)scriptBuilder.CurrentIndent));

        //result &= ReportHelper.FormatHighLowChoice(
        //    contactCheckResults_240402823,
        //    True,
        //    HallMeasurementMode.HighResistance,
        //    result.Setup.ExcitationValue,
        //    New String() { "Excitation source current", "Excitation source voltage" },
        //    New String() { "amp", "volt" })
        var excitationValue = $"{resultVariable.Name}.Setup.ExcitationValue";
        var contactCheckResults = scriptBuilder.GlobalVariables.FirstOrDefault(
            gv => gv.Name == $"contactCheckResults_{ScriptFriendlyAddress}")?.Name ?? "Nothing";
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatHighLowChoice({contactCheckResults}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {excitationValue}, {{\"Excitation source current\",\"Excitation source voltage\"}}, {{\"amp\", \"volt\"}})}}\""
                .Indent((int)scriptBuilder.CurrentIndent));

        //result &= ReportHelper.FormatSimpleWithUnits(result.Setup.BlankingTimeInSeconds.Value, 0.0, "sec", "Blanking time")
        var blankingTime = $"{resultVariable.Name}.Setup.BlankingTimeInSeconds.Value";
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({blankingTime}, 0.0, \"sec\", \"Blanking time\")}}\""
                .Indent((int)scriptBuilder.CurrentIndent));

        //result &= $"     {reportHelper::FormatSimpleWithUnits(2.29999995231628,0.0,"meter","Sample thickness")}"
        if (IsBulk)
        {
            scriptBuilder.Subroutines.Append(
                FormattableString.Invariant($"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({SampleThickness}, 0.0, \"meter\", \"Sample thickness\")}}\"")
                    .Indent((int)scriptBuilder.CurrentIndent));
        }

        //result &= ReportHelper.FormatSimpleInt(result.Setup.MaxNumberOfSamples.Value, "Maximum number of samples")
        var maxNumberOfSamples = $"{resultVariable.Name}.Setup.MaxNumberOfSamples.Value";
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= ReportHelper.FormatSimpleInt({maxNumberOfSamples}, \"Maximum number of samples\")".Indent(
                (int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //Select Case result.Setup.MinimumHallVoltageSnr.ToString
        scriptBuilder.Subroutines.Append(
            $"Select Case {resultVariable.Name}.Setup.MinimumHallVoltageSnr.{nameof(ToString)}".Indent(
                (int)scriptBuilder.CurrentIndent));


        scriptBuilder.Indent();
        scriptBuilder.Subroutines.Append(
            "Case Is = \"Default\""
                .Indent((int)scriptBuilder.CurrentIndent));

        //result &= ReportHelper.FormatSimple(30, 0, "Minimum SNR (default)")
        scriptBuilder.Indent();
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimple(30, 0, \"Minimum SNR (default)\")}}\""
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append(
            "Case Is = \"Infinity\""
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.Append(
            "Case Else"
                .Indent((int)scriptBuilder.CurrentIndent));

        //result &= ReportHelper.FormatSimple(result.Setup.MinimumHallVoltageSnr.Value, 0, "Minimum SNR")
        scriptBuilder.Indent();
        var minimumHallVoltageSnr = $"{resultVariable.Name}.Setup.MinimumHallVoltageSnr.Value";
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimple({minimumHallVoltageSnr}, 0, \"Minimum SNR\")}}\""
                .Indent((int)scriptBuilder.CurrentIndent));


        //End Select
        scriptBuilder.UnIndent();
        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append(
            "End Select".Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //Dim setupField As Field
        var userDefinedFieldReading = $"{resultVariable.Name}.Setup.UserDefinedFieldReadingInTesla";

        var setupLine = "Dim setupField As Field"; 
        scriptBuilder.Subroutines.Append(
            setupLine.Indent((int)scriptBuilder.CurrentIndent));

        //setupField = Field.Create(result.Setup.UserDefinedFieldReadingInTesla, FieldUnits.Tesla).ConvertTo(FieldUnits.Gauss)
        setupLine = $"setupField = {nameof(Field)}.{nameof(Field.Create)}({userDefinedFieldReading}, {nameof(FieldUnits)}.{nameof(FieldUnits.Tesla)})";
        setupLine += $".{nameof(Field.ConvertTo)}({nameof(FieldUnits)}.{UserPreferences.PreferredFieldUnits})";
        scriptBuilder.Subroutines.Append(
            setupLine.Indent((int)scriptBuilder.CurrentIndent));

        //result &= ReportHelper.FormatSimple(setupField.ToString(), "Magnetic field value") & "<br/>"
        setupLine = $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimple(setupField.ToString(), \"Magnetic field value\")}}<br/>\"";
        scriptBuilder.Subroutines.Append(
            setupLine.Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //result &= "Hall Results<br/>"
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"<strong>Hall Results </strong><br/><br/>\"".Indent(
                (int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();


        scriptBuilder.Subroutines.Append(
            $"If Not {userDefinedFieldReading} = 0 Then"
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Indent();

        if (EnableResistivity)
        {
            //result &= $"     {reportHelper::FormatUnits(result.MobilityAverageInMetersSquaredPerVoltSecond * 10^4,result.MobilityStandardErrorInMetersSquaredPerVoltSecond * 10^4,result.MobilityUnitsCgs,"Mobility")}"
            var mobilityAverage = $"{resultVariable.Name}.MobilityAverageInMetersSquaredPerVoltSecond";
            var mobilityStandardError = $"{resultVariable.Name}.MobilityStandardErrorInMetersSquaredPerVoltSecond";
            var formatMobilityWithUnitsCommand = $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatUnits({mobilityAverage}{mobilityScalingFactor}, {mobilityStandardError}{mobilityScalingFactor}, {resultVariable.Name}.{mobilityUnitsVariableName}, \"Mobility\")}}\"";
            scriptBuilder.Subroutines.Append(
                formatMobilityWithUnitsCommand.Indent((int)scriptBuilder.CurrentIndent));

        }

        //result &= $"     {reportHelper::FormatUnits(result.SheetCarrierConcentrationAveragePerMetersSquared * 10^-4,result.SheetCarrierConcentrationStandardErrorPerMetersSquared * 10^-4,result.SheetCarrierConcentrationUnitsCgs,"Carrier concentration")}"
        var concentrationAverage = $"{resultVariable.Name}.{carrierConcentrationVariableName}";
        var concentrationStandardError = $"{resultVariable.Name}.{carrierConcentrationStandardErrorVariableName}";
       var formatConcentrationWithUnits = $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatUnits({concentrationAverage}{carrierConcentrationScalingFactor}, {concentrationStandardError}{carrierConcentrationScalingFactor}, {resultVariable.Name}.{carrierConcentrationUnitsVariableName}, \"Carrier concentration\")}}\"";
        scriptBuilder.Subroutines.Append(
            formatConcentrationWithUnits.Indent((int)scriptBuilder.CurrentIndent));

        //result &= $"     {reportHelper::FormatUnits(result.SheetHallCoefficientAverageInMetersSquaredPerCoulomb * 10^4,result.SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb * 10^4,result.SheetHallCoefficientUnitsCgs,"Hall coefficient")}"
        var hallCoefficientAverage = $"{resultVariable.Name}.{hallCoefficientVariableName}";
        var hallCoefficientStandardError = $"{resultVariable.Name}.{hallCoefficientStandardErrorVariableName}";
        var formatHallCoefficientWithUnits = $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatUnits({hallCoefficientAverage}{hallCoefficientScalingFactor}, {hallCoefficientStandardError}{hallCoefficientScalingFactor}, {resultVariable.Name}.{hallCoefficientUnitsVariableName}, \"Hall coefficient\")}}\"";
        scriptBuilder.Subroutines.Append(
            formatHallCoefficientWithUnits.Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append(
            "End If".Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //result &= $"     {reportHelper::FormatSimpleWithUnits(result.HallResistanceAverageInOhms,0,"Ohms","Hall Resistance")}"
        var hallResistanceAverageInOhms = $"{resultVariable.Name}.HallResistanceAverageInOhms";
        var formatHallResistanceSimpleWithUnits = $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({hallResistanceAverageInOhms}, 0, \"Ohms\", \"Hall Resistance\")}}\"";
        scriptBuilder.Subroutines.Append(
            formatHallResistanceSimpleWithUnits.Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //result &= $"     {reportHelper::FormatSimpleWithUnits(result.CurrentAverageInAmps,0,"amps",$"{sourceCurrentLabel}")}"
        var sourceCurrentLabel = MeasurementMode == HallMeasurementMode.HighResistance ? "Average Measured Current" : "Source Current";
        var currentAverageInAmps = $"{resultVariable.Name}.CurrentAverageInAmps";
        var formatSourceCurrentSimpleWithUnits = $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({currentAverageInAmps}, 0, \"amps\", \"{sourceCurrentLabel}\")}}\"";
        scriptBuilder.Subroutines.Append(
            formatSourceCurrentSimpleWithUnits.Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //result &= $"     {reportHelper::FormatSimpleWithUnits(result.HallVoltageAverageInVolts,result.HallVoltageStandardErrorInVolts,"volts","Hall Voltage")}"
        var hallVoltageAverageInVolts = $"{resultVariable.Name}.HallVoltageAverageInVolts";
        var hallVoltageStandardErrorInVolts = $"{resultVariable.Name}.HallVoltageStandardErrorInVolts";
        var formatHallVoltageSimpleWithUnits = $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimpleWithUnits({hallVoltageAverageInVolts}, {hallVoltageStandardErrorInVolts}, \"volts\", \"Hall Voltage\")}}\"";
        scriptBuilder.Subroutines.Append(
            formatHallVoltageSimpleWithUnits.Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //If Not Double.IsNaN(result.HallVoltageSnr) Then 
        //result &= $"     {reportHelper::FormatSimple(result.HallVoltageSnr,0,"Hall voltage SNR")}</br/>"
        //End If
        var hallVoltageSnr = $"{resultVariable.Name}.HallVoltageSnr";
        scriptBuilder.Subroutines.Append(
            $"If Not {nameof(Double)}.{nameof(double.IsNaN)}({hallVoltageSnr}) Then"

                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Indent();
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatSimple({hallVoltageSnr}, 0, \"Hall voltage SNR\")}}</br/>\""
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append(
            "End If"
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //result &= $"     {reportHelper::FormatHighLowChoice(contactCheckResults_32428205,True,HallMeasurementMode.Standard,result.Setup.MeasurementRange.Value,New String() { "Voltage measurement range","Current measurement range" },New String() { "volt","amp" })}"
        var measurementRange = $"{resultVariable.Name}.Setup.MeasurementRange.Value";
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatHighLowChoice({contactCheckResults}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {measurementRange}, {{\"Voltage measurement range\",\"Current measurement range\"}}, {{\"volt\", \"amp\"}})}}\""
                .Indent((int)scriptBuilder.CurrentIndent));


        //result &= ReportHelper.FormatHighLowChoice(
        //contactCheckResults_240402823,
        //True,
        //HallMeasurementMode.HighResistance,
        //result.Setup.ExcitationMeasurementRange.Value,New String() { "Excitation current range","Excitation voltage range" },New String() { "amp","volt" })
        var excitationMeasurementRange = $"{resultVariable.Name}.Setup.ExcitationMeasurementRange.Value";
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{ReportHelper.FormatHighLowChoice({contactCheckResults}, {FullOptimization.ToVb()}, {nameof(HallMeasurementMode)}.{MeasurementMode}, {excitationMeasurementRange}, {{\"Excitation current range\",\"Excitation voltage range\"}}, {{\"amp\", \"volt\"}})}}\""
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"<br/>\""
                .Indent((int)scriptBuilder.CurrentIndent));

        var nTypeCount = $"{resultVariable.Name}.NTypeCount";
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{\"n-type count\".PadRight(30)}} {{{nTypeCount}.{nameof(Single.ToString)}}}</span><br/>\""
                .Indent((int)scriptBuilder.CurrentIndent));

        var pTypeCount = $"{resultVariable.Name}.PTypeCount";
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{\"p-type count\".PadRight(30)}} {{{pTypeCount}.{nameof(Single.ToString)}}}</span><br/>\""
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //result &= "Voltage overload "
        var voltageOverload = $"{resultVariable.Name}.VoltageOverload";
        AddResultStatus(scriptBuilder, reportVariable, voltageOverload, "Voltage overload");

        scriptBuilder.Subroutines.AppendLine();

        //result &= "Current overload "
        var currentOverload = $"{resultVariable.Name}.CurrentOverload";
        AddResultStatus(scriptBuilder, reportVariable, currentOverload, "Current overload");

        scriptBuilder.Subroutines.AppendLine();

        //result &= "Inconsistent geometries "
        var inconsistentGeometries = $"{resultVariable.Name}.InconsistentGeometries";
        AddResultStatus(scriptBuilder, reportVariable, inconsistentGeometries, "Inconsistent geometries");

        scriptBuilder.Subroutines.AppendLine();

        //result &= "Compliance "
        var isInCompliance = $"{resultVariable.Name}.InCompliance";
        AddResultStatus(scriptBuilder, reportVariable, isInCompliance, "Compliance");

        scriptBuilder.Subroutines.AppendLine();

        //result &= "<br/><br/>"
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"<br/><br/>\""
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        var startTime = $"{resultVariable.Name}.StartTime";
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{\"Start\".PadRight(30)}} {{{startTime}}}<br/>\""
                .Indent((int)scriptBuilder.CurrentIndent));

        var endTime = $"{resultVariable.Name}.EndTime";
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{\"End\".PadRight(30)}} {{{endTime}}}<br/>\""
                .Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //If result.DurationInSeconds > 3600 Then  ' Simple check for long-running times
        //  result &= $"Duration {TimeSpan::FromSeconds(result.DurationInSeconds).ToString("hh\\:mm\\:ss\\.fff")}<br/>"
        //Else
        //  result &= $"Duration {TimeSpan::FromSeconds(result.DurationInSeconds).ToString("mm\\:ss\\.fff")}<br/>"
        //End If
        var inSeconds = $"{resultVariable.Name}.DurationInSeconds";
        scriptBuilder.Subroutines.Append(
            $"If {inSeconds} > 3600 Then".Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Indent();
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{{nameof(TimeSpan)}.{nameof(TimeSpan.FromSeconds)}({inSeconds}).ToString(\"hh\\:mm\\:ss\\.fff\")}}<br/>\"".Indent(
                (int)scriptBuilder.CurrentIndent));

        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append(
            "Else".Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Indent();
        scriptBuilder.Subroutines.Append(
            $"{reportVariable.Name} &= $\"     {{\"Duration\".PadRight(30)}} {{{nameof(TimeSpan)}.{nameof(TimeSpan.FromSeconds)}({inSeconds}).ToString(\"mm\\:ss\\.fff\")}}<br/>\"".Indent(
                (int)scriptBuilder.CurrentIndent));

        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append(
            "End If".Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.Subroutines.AppendLine();

        //return result
        scriptBuilder.Subroutines.Append(
            $"return {reportVariable.Name}".Indent((int)scriptBuilder.CurrentIndent));

        scriptBuilder.UnIndent();
        scriptBuilder.Subroutines.Append(
            "End Function"
                .Indent((int)scriptBuilder.CurrentIndent));
    }
}
