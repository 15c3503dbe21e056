/*
 * Validates an M91 voltage-vs-settle-time node with FluentValidation rules set up in the
 * constructor: an instrument must be selected and present, the four contact numbers must each lie
 * in 1 to 6, and the amplitudes, compliance limits and sample time must stay in fixed ranges. No
 * rule depends on excitation type, and each failure reports its own message.
 */
using FluentValidation;

using PrisaDex.MCSPlatform.Resources;

namespace PrisaDex.MeasurementNodes.Validators;

/// <summary>
/// Validator for the M91 Voltage vs Settle Time node.
/// </summary>
public class M91VoltageVsSettleTimeNodeValidator : AbstractValidator<M91VoltageVsSettleTimeNode>
{
    /// <summary>
    /// Constructor.
    /// </summary>
    public M91VoltageVsSettleTimeNodeValidator()
    {
        // Build the instrument rules.
        RuleFor(n => n.DeviceMetadata.Count).Must(count => count > 0)
            .WithMessage(McsPlatformResources.Instrument_NotSelected);

        // Runs only when an instrument is set and metadata is not empty, so a null instrument is
        // not dereferenced and an empty list yields only the not-selected message.
        RuleFor(n => n.M91Instrument).Must(selected => !selected.Invalid)
            .When(node => node.M91Instrument != null && node.DeviceMetadata.Count > 0)
            .WithMessage("The selected M91 instrument is not available in the System Configuration");

        // Build the excitation contact rules.
        RuleFor(n => n.ExcitationContactOne).InclusiveBetween(1, 6)
            .WithMessage("Excitation Contact 1 must be between contact 1 and 6.");

        // Bounds are inclusive, so 1 and 6 pass while 0 and 7 fail.
        RuleFor(n => n.ExcitationContactTwo).InclusiveBetween(1, 6)
            .WithMessage("Excitation Contact 2 must be between contact 1 and 6.");

        // Build the sense contact rules.
        RuleFor(n => n.SenseContactOne).InclusiveBetween(1, 6)
            .WithMessage("Sense Contact 1 must be between contact 1 and 6.");

        RuleFor(n => n.SenseContactTwo).InclusiveBetween(1, 6)
            .WithMessage("Sense Contact 2 must be between contact 1 and 6.");

        // Build the current amplitude rules.
        RuleFor(n => n.CurrentAmplitude).InclusiveBetween(-0.100, 0.100)
            .WithMessage("Current must be between -100mA and 100mA.");

        // The current bounds above are in amps, so 0.100 is 100 mA, while these voltage bounds are
        // in volts.
        RuleFor(n => n.VoltageAmplitude).InclusiveBetween(-10.0, 10.0)
            .WithMessage("Voltage must be between -10 V and 10 V.");

        // The lower bound 0.0000001 A is 100 nA, as the message states.
        RuleFor(n => n.ComplianceCurrent).InclusiveBetween(0.0000001, 0.1)
            .WithMessage("Compliance Current must be between 100nA and 100mA.");

        // No condition limits this rule, so it applies under either excitation type.
        RuleFor(n => n.ComplianceVoltage).InclusiveBetween(1.0, 10.0)
            .WithMessage("Compliance Voltage must be between 1 V and 10 V.");

        // The comparison is strict, so exactly 0.275 fails and 0.276 passes.
        RuleFor(node => node.SampleTime)
            .Must(st => st > 0.275)
            .WithMessage("Sample Time must be greater than 0.275 seconds.");
    }
}
