/*
 * Formats labelled measurement values as lines of HTML text, each with a 30-character left-aligned
 * label column and ending in <br/>. Values and standard errors are rendered through
 * FormatEngineeringHelper, with the value's precision argument taken from its relative error. A
 * zero or NaN error drops the "±" part and passes a fixed 0.001 precision argument instead. The
 * two resistance-mode predicates decide which label and units FormatHighLowChoice picks.
 */
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Services;
using System;

namespace PrisaDex
{
    /// <summary>
    /// Report helper functions
    /// </summary>
    [Scriptable]
    public static class ReportHelper
    {
        [Scriptable]
        public static string FormatSimpleWithUnits(double value, double standardError, string units, string label)
        {
            // relativeError is computed before the checks but used only in the "±" branch.
            var relativeError = FormatEngineeringHelper.RelativeError(value, standardError);

            if (standardError == 0 || double.IsNaN(standardError))
            {
                return $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value, 0.001, units),-15}<br/>";
            }

            // The error itself is always formatted with 0.01, and the value and error carry the
            // same units.
            return $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value, relativeError, units)} ± {FormatEngineeringHelper.FormatEngineeringWithFullUnits(standardError, 0.01, units),-15}<br/>";
        }

        [Scriptable]
        public static string FormatHighLowChoice(
            ContactCheckMeasurementResult contactCheckMeasurementResult,
            bool runOptimization,
            HallMeasurementMode hallMeasurementMode,
            double value,
            string[] label,
            string[] units)
        {
            // Index 1 of label and units is used in high-resistance mode and index 0 otherwise, so
            // both arrays need two entries for the high case. The standard error passed is
            // default(double), which is 0, so this line never shows a "±".
            return IsHighResistanceMode(contactCheckMeasurementResult, runOptimization, hallMeasurementMode)
                ? FormatSimpleWithUnits(value, default, units[1], label[1])
                : FormatSimpleWithUnits(value, default, units[0], label[0]);
        }

        [Scriptable]
        public static string FormatSimple(double value, double standardError, string label)
        {
            var relativeError = FormatEngineeringHelper.RelativeError(value, standardError);

            // A NaN value gives a bare <br/>, an empty line, rather than a labelled one.
            if (double.IsNaN(value))
            {
                return "<br/>";
            }

            if (standardError == 0 || double.IsNaN(standardError))
            {
                return $"{label,-30} {FormatEngineeringHelper.FormatEngineering(value, 0.001)}<br/>";
            }

            return $"{label,-30} {FormatEngineeringHelper.FormatEngineering(value, relativeError)} ± {FormatEngineeringHelper.FormatEngineering(standardError, 0.01)}<br/>";
        }

        [Scriptable]
        public static string FormatSimple(string value, string label)
        {
            return $"{label,-30} {value}<br/>";
        }

        [Scriptable]
        public static string FormatSimpleInt(double value, string label)
        {
            // The label is indented five spaces, and the value uses default double formatting with
            // no engineering prefix.
            return $"     {label,-30} {value}<br/>";
        }

        [Scriptable]
        public static string FormatUnits(double value, double standardError, string units, string label)
        {
            if (double.IsNaN(value))
            {
                return "<br/>";
            }

            var relativeError = FormatEngineeringHelper.RelativeError(value, standardError);

            if (standardError == 0 || double.IsNaN(standardError))
            {
                return $"{label,-30} {FormatEngineeringHelper.FormatEngineering(value, 0.001)} {units}<br/>";
            }

            return $"{label,-30} {FormatEngineeringHelper.FormatEngineering(value, relativeError)} ± {FormatEngineeringHelper.FormatEngineering(standardError, 0.01)} {units}<br/>";
        }

        [Scriptable]
        public static string FormatSiCgsPrefix(double value, double standardError, bool isSi, double factor, string unitsSi, string unitsCgs, string label)
        {
            if (double.IsNaN(value))
            {
                return "<br/>";
            }

            var relativeError = FormatEngineeringHelper.RelativeError(value, standardError);

            // In SI, the value and error are shown as given. In CGS, both are first multiplied by
            // factor, so factor 10000 turns 0.002 into 20, while the relativeError computed from
            // the unscaled pair is reused.
            if (isSi)
            {
                if (standardError == 0 || double.IsNaN(standardError))
                {
                    return $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value, 0.001, unitsSi)}<br/>";
                }

                return $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value, relativeError, unitsSi)} ± {FormatEngineeringHelper.FormatEngineeringWithFullUnits(standardError, 0.01, unitsSi)}<br/>";
            }

            if (standardError == 0 || double.IsNaN(standardError))
            {
                return $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value * factor, 0.001, unitsCgs)}<br/>";
            }

            return $"{label,-30} {FormatEngineeringHelper.FormatEngineeringWithFullUnits(value * factor, relativeError, unitsCgs)} ± {FormatEngineeringHelper.FormatEngineeringWithFullUnits(standardError * factor, 0.01, unitsCgs)}<br/>";
        }

        [Scriptable]
        public static bool IsStandardResistanceMode(
            ContactCheckMeasurementResult? contactCheckResult,
            bool runOptimization,
            HallMeasurementMode hallMeasurementMode)
        {
            // Without an optimization, the mode alone decides.
            if (!runOptimization)
            {
                return hallMeasurementMode == HallMeasurementMode.StandardResistance;
            }
            if (contactCheckResult == null)
            {
                throw new ArgumentException($"Argument, {nameof(contactCheckResult)}, should not be null if an optimization was run.");
            }
            // After an optimization, the contact check's excitation type must be Current as well
            // as the mode being StandardResistance.
            return contactCheckResult.Setup.ExcitationType == ExcitationType.Current
                && hallMeasurementMode == HallMeasurementMode.StandardResistance;
        }

        [Scriptable]
        public static bool IsHighResistanceMode(
            ContactCheckMeasurementResult? contactCheckResult,
            bool runOptimization,
            HallMeasurementMode hallMeasurementMode)
        {
            if (!runOptimization)
            {
                return hallMeasurementMode == HallMeasurementMode.HighResistance;

            }
            if (contactCheckResult == null)
            {
                throw new ArgumentException($"Argument, {nameof(contactCheckResult)}, should not be null if an optimization was run.");
            }
            // After an optimization, only voltage excitation counts and the mode argument is
            // ignored. With current excitation and HighResistance mode, neither predicate returns
            // true.
            return contactCheckResult.Setup.ExcitationType == ExcitationType.Voltage;
        }
    }
}
