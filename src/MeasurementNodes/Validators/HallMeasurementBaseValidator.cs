/*
 * Checks the settings of a HallMeasurementBase node with FluentValidation. The constructor
 * registers all rules once, and each Validate call then evaluates every rule whose When condition
 * holds, collecting every failure rather than stopping at the first. MeasurementMode picks which
 * excitation fields are checked: StandardResistance checks the current-style fields and
 * HighResistance checks the Voltage-suffixed fields. Nullable numbers get a separate presence rule
 * that rejects both null and NaN, because FluentValidation's comparison validators let a null
 * value pass.
 */
using System;
using System.Linq.Expressions;
using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.MeasurementNodes.Validators
{
    public class HallMeasurementBaseValidator : AbstractValidator<HallMeasurementBase>
    {
        /// <summary>
        /// Rules are registered in this order, so failures are reported in the same order: general
        /// rules first, then the high-resistance voltage ranges.
        /// </summary>
        public HallMeasurementBaseValidator()
        {
            BuildRules();
            BuildVoltageExcitationRules();
        }

        private void BuildRules()
        {
            // An EMP measurement needs no instrument, so the device-metadata count is only
            // required to be above zero otherwise.
            RuleFor(n => n.DeviceMetadata.Count)
                .Must(count => count > 0)
                .When(node => !node.IsEmpMeasurement)
                .WithMessage(MCSPlatform.Resources.McsPlatformResources.Instrument_NotSelected);

            // Both When conditions must hold, so the null check also keeps the Must lambda from
            // dereferencing a missing instrument. The Invalid flag is only checked when there is
            // at least one metadata entry and the measurement is not EMP.
            RuleFor(n => n.FieldControllerInstrument)
                .Must(selected => !selected.Invalid)
                .When(node => node.FieldControllerInstrument != null && node.DeviceMetadata.Count > 0)
                .When(node => !node.IsEmpMeasurement)
                .WithMessage(HallMeasurementResources.FieldController_NotNull);

            // Full optimization rejects only HallBar, so any other geometry value passes this
            // rule.
            RuleFor(n => n.SampleGeometry)
                .Must(selected => selected != SampleType.HallBar)
                .When(node => node.FullOptimization)
                .WithMessage(HallMeasurementResources.Optimization_RequiresVanDerPauw);

            // A null thickness passes GreaterThan, so the next rule reports a missing or NaN
            // thickness. A value of 0 fails here and passes there.
            RuleFor(n => n.SampleThickness)
                .GreaterThan(0)
                .When(node => node.SpecifySampleThickness)
                .WithMessage(HallMeasurementResources.SampleThickness_OutOfRange);

            RuleFor(n => n.SampleThickness)
                .Must(st => st.HasValue && !double.IsNaN(st.Value))
                .When(node => node.SpecifySampleThickness)
                .WithMessage(HallMeasurementResources.SampleThickness_NotNull);

            // FastHall accepts only VanDerPauw, which is stricter than the HallBar-only exclusion
            // used for optimization.
            RuleFor(node => node.SampleGeometry)
                .Must(selected => selected == SampleType.VanDerPauw)
                .When(node => node.EnableHall && node.SelectedHallSampleMode == HallSampleMode.FastHall)
                .WithMessage(HallMeasurementResources.SampleGeometry_FastHallRequiresVanDerPauw);

            // Blanking time has no condition and must always hold a real number.
            RuleFor(node => node.BlankingTime)
                .Must(bt => bt.HasValue && !double.IsNaN(bt.Value))
                .WithMessage(HallMeasurementResources.BlankingTime_NotNull);

            // Only one of the current or voltage resistivity fields is required, depending on the
            // mode. In HighResistance a null ResistivityExcitation is accepted.
            RuleFor(node => node.ResistivityExcitation)
                .Must(re => re.HasValue && !double.IsNaN(re.Value))
                .When(node => node.EnableResistivity && node.MeasurementMode == HallMeasurementMode.StandardResistance)
                .WithMessage(HallMeasurementResources.ResistivityExcitation_NotNull);

            RuleFor(node => node.ResistivityExcitationVoltage)
                .Must(rev => rev.HasValue && !double.IsNaN(rev.Value))
                .When(node => node.EnableResistivity && node.MeasurementMode == HallMeasurementMode.HighResistance)
                .WithMessage(HallMeasurementResources.ResistivityExcitationVoltage_NotNull);

            RuleFor(node => node.OptimizationCurrent)
                .Must(oc => oc.HasValue && !double.IsNaN(oc.Value))
                .When(node => node.FullOptimization)
                .WithMessage(HallMeasurementResources.OptimizationCurrent_NotNull);

            RuleFor(node => node.OptimizationVoltage)
                .Must(ov => ov.HasValue && !double.IsNaN(ov.Value))
                .When(node => node.FullOptimization)
                .WithMessage(HallMeasurementResources.OptimizationVoltage_NotNull);

            // Contact-check presence rules are skipped under full optimization. The range rules
            // below are not, so a stored out-of-range value is still reported then.
            RuleFor(node => node.ContactCheckStartExcitation)
                .Must(se => se.HasValue && !double.IsNaN(se.Value))
                .When(node => node.EnableContactCheck && !node.FullOptimization && node.MeasurementMode == HallMeasurementMode.StandardResistance)
                .WithMessage(HallMeasurementResources.ContactCheckStartExcitation_NotNull);

            RuleFor(node => node.ContactCheckEndExcitation)
                .Must(ee => ee.HasValue && !double.IsNaN(ee.Value))
                .When(node => node.EnableContactCheck && !node.FullOptimization && node.MeasurementMode == HallMeasurementMode.StandardResistance)
                .WithMessage(HallMeasurementResources.ContactCheckEndExcitation_NotNull);

            RuleFor(node => node.ContactCheckStartExcitationVoltage)
                .Must(sev => sev.HasValue && !double.IsNaN(sev.Value))
                .When(node => node.EnableContactCheck && !node.FullOptimization && node.MeasurementMode == HallMeasurementMode.HighResistance)
                .WithMessage(HallMeasurementResources.ContactCheckStartExcitationVoltage_NotNull);

            RuleFor(node => node.ContactCheckEndExcitationVoltage)
                .Must(eev => eev.HasValue && !double.IsNaN(eev.Value))
                .When(node => node.EnableContactCheck && !node.FullOptimization && node.MeasurementMode == HallMeasurementMode.HighResistance)
                .WithMessage(HallMeasurementResources.ContactCheckEndExcitationVoltage_NotNull);

            // The limits are ±0.1 inclusive, so 0.1 passes and 0.11 fails. A null value passes
            // this rule and is caught only by the presence rule above.
            RuleFor(node => node.ContactCheckStartExcitation)
                .InclusiveBetween(-0.1, 0.1)
                .When(node => node.EnableContactCheck && node.MeasurementMode == HallMeasurementMode.StandardResistance)
                .WithMessage(HallMeasurementResources.ContactCheckStartExcitation_OutOfRange);

            RuleFor(node => node.ContactCheckEndExcitation)
                .InclusiveBetween(-0.1, 0.1)
                .When(node => node.EnableContactCheck && node.MeasurementMode == HallMeasurementMode.StandardResistance)
                .WithMessage(HallMeasurementResources.ContactCheckEndExcitation_OutOfRange);

            // Fewer than three points fails, so 3 is the smallest accepted count.
            RuleFor(n => n.ContactCheckNumberOfPoints)
                .GreaterThanOrEqualTo(3)
                .When(node => node.EnableContactCheck)
                .WithMessage(HallMeasurementResources.ContactCheckNumberOfPoints_OutOfRange);

            // Both values are projected into one anonymous object so they can be compared
            // together. Start 0.01 and end 0.01 fail if MathHelper.AreEqual treats them as equal,
            // which means the sweep needs two distinct endpoints.
            RuleFor(excitation => new { excitation.ContactCheckStartExcitation, excitation.ContactCheckEndExcitation })
                .Must(excitation => !MathHelper.AreEqual(excitation.ContactCheckStartExcitation, excitation.ContactCheckEndExcitation))
                .When(node => node.EnableContactCheck && !node.FullOptimization && node.MeasurementMode == HallMeasurementMode.StandardResistance)
                .WithMessage(HallMeasurementResources.ContactCheckExcitation_StartAndEndNotEqual);

            // This is the same distinct-endpoint rule for the voltage sweep, and it reuses the
            // same message.
            RuleFor(excitation => new { excitation.ContactCheckStartExcitationVoltage, excitation.ContactCheckEndExcitationVoltage })
                .Must(excitation => !MathHelper.AreEqual(excitation.ContactCheckStartExcitationVoltage, excitation.ContactCheckEndExcitationVoltage))
                .When(node => node.EnableContactCheck && !node.FullOptimization && node.MeasurementMode == HallMeasurementMode.HighResistance)
                .WithMessage(HallMeasurementResources.ContactCheckExcitation_StartAndEndNotEqual);

            RuleFor(node => node.HallExcitationValue)
                .Must(ev => ev.HasValue && !double.IsNaN(ev.Value))
                .When(node => node.EnableHall && node.MeasurementMode == HallMeasurementMode.StandardResistance)
                .WithMessage(HallMeasurementResources.HallExcitationValue_NotNull);

            RuleFor(node => node.HallExcitationValueVoltage)
                .Must(evv => evv.HasValue && !double.IsNaN(evv.Value))
                .When(node => node.EnableHall && node.MeasurementMode == HallMeasurementMode.HighResistance)
                .WithMessage(HallMeasurementResources.HallExcitationValueVoltage_NotNull);

            // Like blanking time, the extra field wait time is required in every mode.
            RuleFor(node => node.AdditionalHallFieldWaitTime)
                .Must(wt => wt.HasValue && !double.IsNaN(wt.Value))
                .WithMessage(HallMeasurementResources.AdditionalHallFieldWaitTime_NotNull);

            // The compliance limit range is inclusive: 10 passes and 10.5 fails. It is not checked
            // in HighResistance mode.
            RuleFor(n => n.ComplianceLimit)
                .InclusiveBetween(1, 10)
                .When(node => node.MeasurementMode == HallMeasurementMode.StandardResistance)
                .WithMessage(HallMeasurementResources.ComplianceLimit_OutOfRange);
        }

        /// <summary>
        /// These ranges depend only on HighResistance mode, not on EnableHall, EnableContactCheck
        /// or EnableResistivity. A disabled feature's voltage is therefore still checked whenever
        /// it is present.
        /// </summary>
        private void BuildVoltageExcitationRules()
        {
            // The current limit must lie in [0, 0.1]. Zero is accepted, and a negative value
            // fails.
            RuleFor(n => n.CurrentLimit)
                .InclusiveBetween(0, 0.1)
                .When(node => node.MeasurementMode == HallMeasurementMode.HighResistance)
                .WithMessage(HallMeasurementResources.CurrentLimit_OutOfRange);

            // A null voltage passes this range check. When Hall is enabled, the earlier presence
            // rule reports the null, so one field can produce two separate failures.
            RuleFor(n => n.HallExcitationValueVoltage)
                .InclusiveBetween(-10, 10)
                .When(node => node.MeasurementMode == HallMeasurementMode.HighResistance)
                .WithMessage(HallMeasurementResources.HallExcitationVoltage_OutOfRange);

            RuleFor(n => n.ContactCheckStartExcitationVoltage)
                .InclusiveBetween(-10, 10)
                .When(node => node.MeasurementMode == HallMeasurementMode.HighResistance)
                .WithMessage(HallMeasurementResources.ContactCheckStartExcitationVoltage_OutOfRange);

            RuleFor(n => n.ContactCheckEndExcitationVoltage)
                .InclusiveBetween(-10, 10)
                .When(node => node.MeasurementMode == HallMeasurementMode.HighResistance)
                .WithMessage(HallMeasurementResources.ContactCheckEndExcitationVoltage_OutOfRange);

            RuleFor(n => n.ResistivityExcitationVoltage)
                .InclusiveBetween(-10, 10)
                .When(node => node.MeasurementMode == HallMeasurementMode.HighResistance)
                .WithMessage(HallMeasurementResources.ResistivityExcitationVoltage_OutOfRange);
        }
    }
}
