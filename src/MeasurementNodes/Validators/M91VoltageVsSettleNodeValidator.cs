using System;
using FluentValidation;

using PrisaDex.MCSPlatform.Resources;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// the M91 Fast Hall Voltage vs Settle Time Node validator.
    /// </summary>
    public class M91VoltageVsSettleNodeValidator : AbstractValidator<M91VoltageVsSettleNode>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public M91VoltageVsSettleNodeValidator()
        {
            // Build the instrument rules
            BuildInstrumentRules();

            // Build the fast Hall rules.
            BuildFastHallRules();

            // Build the settle time rules.
            BuildSettleTimeRules();

            // Build the SNR rules.
            BuildSnrRules();

            // Build the voltage rules.
            BuildVoltageRules();

            // Build the current rules.
            BuildCurrentRules();
        }

        /// <summary>
        /// Build the instrument rules.
        /// </summary>
        private void BuildInstrumentRules()
        {
            // A node with no device metadata fails here, so the later instrument rule is skipped
            // for it and only one message is shown.
            RuleFor(n => n.DeviceMetadata.Count).Must(count => count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotSelected);

            // A null selection is not reported by this rule; the guard also keeps Invalid from
            // being read on a null instrument.
            RuleFor(n => n.SelectedInstrument).Must(selected => !selected.Invalid)
                .When(node => node.SelectedInstrument != null && node.DeviceMetadata.Count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotPresent);
        }
        /// <summary>
        /// Build the fast Hall rules.
        /// </summary>
        private void BuildFastHallRules()
        {
            // Zero samples is rejected as well as negative counts.
            RuleFor(vsn => vsn.MaxNumberOfSamples).GreaterThan(0)
                .WithMessage("Max Number of Samples must be greater than 0.");
        }

        /// <summary>
        /// Build the settle time rules.
        /// </summary>
        private void BuildSettleTimeRules()
        {
            RuleForEach(vsn => vsn.SettleTimes).ChildRules(settleTime =>
            {
                // Zero is allowed, so a settle time of 0 s is valid, unlike the sample count.
                settleTime.RuleFor(st => st.Value).GreaterThanOrEqualTo(0)
                    .WithMessage(st => $"Settle Time \"{st.Value} s\" must be greater than or equal to 0.");
            });

            // An empty list passes the per-item rule above, so this separate rule is what rejects
            // it.
            RuleFor(vsn => vsn.SettleTimes).Must(st => st.Count > 0)
                .WithMessage("At least one Settle Time must be defined.");
        }

        /// <summary>
        /// Build the SNR rules.
        /// </summary>
        private void BuildSnrRules()
        {
            // The SNR value is checked only when SNR is in use; a zero or negative value is kept
            // otherwise.
            RuleFor(vsn => vsn.SnrValue).GreaterThan(0.0)
                .When(vsn => vsn.UseSnr)
                .WithMessage("Minimum SNR must be greater than 0");
        }

        /// <summary>
        /// Build the voltage rules.
        /// </summary>
        private void BuildVoltageRules()
        {
            // Build the voltage compliance rules.
            RuleFor(vsn => vsn.ComplianceVoltage).LessThanOrEqualTo(vsn => vsn.VoltageRangeInVolts)
                .When(vsn => !vsn.AutoRange)
                .When(vsn => vsn.ExcitationType == ExcitationType.Current)
                .WithMessage("Compliance Voltage must be within voltage range.");

            // Build the voltage rules.
            RuleFor(vsn => vsn.VoltageInVolts).Must((vsn, volts) => Math.Abs(volts) <= vsn.VoltageRangeInVolts)
                .When(vsn => !vsn.AutoRange)
                .When(vsn => vsn.ExcitationType == ExcitationType.Voltage)
                .WithMessage("Source voltage must be within voltage range.");
        }

        /// <summary>
        /// Builds the current rules.
        /// </summary>
        private void BuildCurrentRules()
        {
            // Build the compliance current rules.
            RuleFor(vsn => vsn.ComplianceCurrentInMilliamps).LessThanOrEqualTo(vsn => vsn.CurrentRangeInAmps * 1000.0)
                .When(vsn => !vsn.AutoRange)
                .When(vsn => vsn.ExcitationType == ExcitationType.Voltage)
                .WithMessage("Compliance current must be within current range.");

            // Build the source current rules.
            RuleFor(vsn => vsn.CurrentInMilliamps).Must((vsn, milliamps) => Math.Abs(milliamps) <= vsn.CurrentRangeInAmps * 1000.0)
                .When(vsn => !vsn.AutoRange)
                .When(vsn => vsn.ExcitationType == ExcitationType.Current)
                .WithMessage("Source current must be within current range.");
        }
    }
}
