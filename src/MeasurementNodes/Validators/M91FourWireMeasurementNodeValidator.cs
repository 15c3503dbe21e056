/*
 * Checks an M91 four-wire measurement node with FluentValidation: an instrument must be available
 * and valid, timing and sample counts must fall in fixed ranges, and the source limits checked
 * depend on whether current or voltage sourcing is enabled. The rules are registered once, from
 * the constructor, and run on each Validate call.
 */
using System;
using FluentValidation;
using PrisaDex.MCSPlatform.Resources;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// The M91 Four-Wire Measurement Node Validator
    /// </summary>
    public sealed class M91FourWireMeasurementNodeValidator : AbstractValidator<M91FourWireMeasurementNode>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public M91FourWireMeasurementNodeValidator()
        {
            BuildRules();
        }

        /// <summary>
        /// Build validation rules
        /// </summary>
        private void BuildRules()
        {
            RuleFor(n => n.DeviceMetadata.Count)
                .Must(count => count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotSelected);

            // Skipped when no instrument is selected or no device metadata exists, so an empty
            // metadata list reports only the not-selected message from the rule above.
            RuleFor(n => n.SelectedInstrument)
                .Must(selected => !selected.Invalid)
                .When(node => node.SelectedInstrument != null && node.DeviceMetadata.Count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotPresent);

            // Units are milliseconds, so 300000 is the 300 s upper bound.
            RuleFor(n => n.BlankingTimeInMilliseconds)
                .InclusiveBetween(0.5, 300000.0)
                .WithMessage("Blanking time must be in the range of 0.5 ms to 300 s");

            // Current-source limits apply only with UseSourceCurrent and voltage-source limits
            // only with UseSourceVoltage, so if both flags are false neither set is checked.
            RuleFor(n => n.ComplianceVoltage)
                .InclusiveBetween(1, 10)
                .When(n => n.UseSourceCurrent)
                .WithMessage("Compliance voltage must be in the range of 1 V to 10 V");

            RuleFor(n => n.VoltageInVolts)
                .InclusiveBetween(-10, 10)
                .When(n => n.UseSourceVoltage)
                .WithMessage("Excitation voltage must be in the range of -10 V to 10 V");

            RuleFor(n => n.ComplianceCurrentInMilliamps)
                .InclusiveBetween(0.0001, 100)
                .When(n => n.UseSourceVoltage)
                .WithMessage("Current limit must be in the range of 0.00001 mA to 100 mA");

            RuleFor(n => n.CurrentInMilliamps)
                .InclusiveBetween(-100, 100)
                .When(n => n.UseSourceCurrent)
                .WithMessage("Excitation current must be in the range of -100 mA to 100 mA");

            // Exactly one of these two MaxSamples rules applies, chosen by TurnOffSnr: a value of
            // 5 passes with TurnOffSnr true but fails with it false.
            RuleFor(n => n.MaxSamples)
                .InclusiveBetween(2, 1000)
                .When(n => n.TurnOffSnr)
                .WithMessage("The maximum number of samples must be in the range 2 to 1000 when no minimum SNR is specified");

            RuleFor(n => n.MaxSamples)
                .InclusiveBetween(10, 1000)
                .When(n => !n.TurnOffSnr)
                .WithMessage("The maximum number of samples must be in the range 10 to 1000 when a minimum SNR is specified");

            RuleFor(n => n.SnrValue)
                .GreaterThan(0)
                .When(n => n.UseCustomMinimumSnrValue)
                .WithMessage("The SNR value must be > 0");
        }
    }
}
