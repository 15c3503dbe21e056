/*
 * Validates a four-wire IV curve node in the constructor. It checks the instrument selection,
 * timing, sampling and point count first, then adds separate excitation rules for voltage sourcing
 * and current sourcing. Each excitation rule applies only when its source flag is set. Under
 * logarithmic spacing, the start and end excitations must share a sign, and that check is placed
 * on both properties so each one reports the error.
 */
using FluentValidation;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MLInfrastructure.Enums;
using System;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// Validator for the M91 four wire IV measurement node.
    /// </summary>
    public class M91FourWireIvCurveNodeValidator : AbstractValidator<M91FourWireIvCurveNode>
    {
        /// <summary>
        /// Shared by the four sign checks so that every property shows identical text.
        /// </summary>
        private const string ExcitationSignsErrorMessage = "Start and end excitations must have the same sign when using logarithmic spacing";

        public M91FourWireIvCurveNodeValidator()
        {
            RuleFor(n => n.DeviceMetadata.Count).Must(count => count > 0).WithMessage(McsPlatformResources.Instrument_NotSelected);
            // The guard skips the check when no instrument is chosen or no devices exist, which
            // also avoids reading Invalid on null.
            RuleFor(n => n.SelectedInstrument).Must(selected => !selected.Invalid)
                                              .When(node => node.SelectedInstrument != null && node.DeviceMetadata.Count > 0)
                                              .WithMessage(McsPlatformResources.Instrument_NotPresent);

            // The upper bound in milliseconds is 1000*60*5 = 300000, which is 300 s.
            RuleFor(n => n.BlankingTimeInMilliseconds).InclusiveBetween(0.5, 1000 * 60 * 5).WithMessage("Blanking time must be in the range of 0.5 ms to 300 s");
            // This rule and the next target the same property under opposite conditions, so
            // exactly one applies. For example, 5 samples passes only when TurnOffSnr is true.
            RuleFor(n => n.MaximumNumberOfSamples).InclusiveBetween(2, 1000).When(n => n.TurnOffSnr).WithMessage("The maximum number of samples must be in the range 2 to 1000 when no minimum SNR is specified");
            RuleFor(n => n.MaximumNumberOfSamples).InclusiveBetween(10, 1000).When(n => !n.TurnOffSnr).WithMessage("The maximum number of samples must be in the range 10 to 1000 when a minimum SNR is specified");
            // Checked only when a custom SNR is in use, so zero is allowed otherwise.
            RuleFor(n => n.MinimumSnr).GreaterThan(0.0).When(n => n.UseCustomMinimumSnrValue).WithMessage("The SNR value must be > 0");
            // GreaterThan(1) requires at least two points.
            RuleFor(n => n.NumberOfPoints).GreaterThan(1).WithMessage("Number of points must be > 0");

            BuildVoltageExcitationRules();
            BuildCurrentExcitationRules();
        }

        private void BuildVoltageExcitationRules()
        {
            // Checked only when sourcing voltage, so these values are ignored while sourcing
            // current.
            RuleFor(n => n.VoltageExcitationStartInVolts).InclusiveBetween(-10, 10).When(n => n.UseSourceVoltage).WithMessage("Voltage excitation start must be between -10 V and 10 V");
            RuleFor(n => n.VoltageExcitationEndInVolts).InclusiveBetween(-10, 10).When(n => n.UseSourceVoltage).WithMessage("Voltage excitation end must be between -10 V and 10 V");

            // Math.Sign yields -1, 0 or 1, so zero counts as its own sign. A start of 0 V with an
            // end of 5 V gives 0 versus 1 and fails. Both When conditions must hold.
            RuleFor(n => n.VoltageExcitationStartInVolts).Must((n, _) => Math.Sign(n.VoltageExcitationStartInVolts) == Math.Sign(n.VoltageExcitationEndInVolts))
                                                         .When(x => x.UseSourceVoltage)
                                                         .When(n => n.Spacing == LoopSpacing.Logarithmic)
                                                         .WithMessage(ExcitationSignsErrorMessage);

            // Mirrors the start check so that the error is also attached to the end property.
            RuleFor(n => n.VoltageExcitationEndInVolts).Must((n, _) => Math.Sign(n.VoltageExcitationStartInVolts) == Math.Sign(n.VoltageExcitationEndInVolts))
                                             .When(x => x.UseSourceVoltage)
                                             .When(n => n.Spacing == LoopSpacing.Logarithmic)
                                             .WithMessage(ExcitationSignsErrorMessage);

            // The bounds are 0.1E-6 A = 100 nA and 100E-3 A = 100 mA.
            RuleFor(n => n.CurrentLimitInAmps).InclusiveBetween(0.1E-6, 100E-3).When(x => x.UseSourceVoltage).WithMessage("Current limit must be in the range of 100 nA to 100 mA");
        }

        private void BuildCurrentExcitationRules()
        {
            // Both limits are ±100E-3 A, which is ±100 mA, and they apply only when sourcing
            // current.
            RuleFor(n => n.CurrentExcitationStartInAmps).InclusiveBetween(-100E-3, 100E-3).When(n => n.UseSourceCurrent).WithMessage("Current excitation start must be between -100 mA and 100 mA");
            RuleFor(n => n.CurrentExcitationEndInAmps).InclusiveBetween(-100E-3, 100E-3).When(n => n.UseSourceCurrent).WithMessage("Current excitation end must be between -100 mA and 100 mA");
            
            // A start of -1 mA with an end of 2 mA gives -1 versus 1, so it fails under
            // logarithmic spacing.
            RuleFor(n => n.CurrentExcitationStartInAmps).Must((n, _) => Math.Sign(n.CurrentExcitationStartInAmps) == Math.Sign(n.CurrentExcitationEndInAmps))
                                                        .When(x => x.UseSourceCurrent)
                                                        .When(n => n.Spacing == LoopSpacing.Logarithmic)
                                                        .WithMessage(ExcitationSignsErrorMessage);

            RuleFor(n => n.CurrentExcitationEndInAmps).Must((n, _) => Math.Sign(n.CurrentExcitationStartInAmps) == Math.Sign(n.CurrentExcitationEndInAmps))
                                             .When(x => x.UseSourceCurrent)
                                             .When(n => n.Spacing == LoopSpacing.Logarithmic)
                                             .WithMessage(ExcitationSignsErrorMessage);

            // Compliance is checked only when sourcing current.
            RuleFor(n => n.ComplianceVoltageInVolts).InclusiveBetween(1, 10).When(n => n.UseSourceCurrent).WithMessage("Compliance voltage must be in the range of 1 V to 10 V");
        }
    }
}
