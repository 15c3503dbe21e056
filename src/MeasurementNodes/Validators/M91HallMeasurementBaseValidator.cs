/*
 * Validates M91 Hall measurement nodes by running the shared Hall rules plus a check that the
 * chosen Hall instrument is valid.
 */
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Resources;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// The base validator for the M91 HallMeasurementNode Grid Nodes.
    /// </summary>
    public class M91HallMeasurementBaseValidator : AbstractValidator<M91HallMeasurementBase>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public M91HallMeasurementBaseValidator()
        {
            Include(new HallMeasurementBaseValidator());

            // Both When conditions must hold, so the check runs only for a non-null instrument,
            // non-empty device metadata and a non-EMP measurement.
            RuleFor(n => n.HallInstrument)
                .Must(selected => !selected.Invalid)
                .When(node => node.HallInstrument != null && node.DeviceMetadata.Count > 0)
                .When(node => !node.IsEmpMeasurement)
                .WithMessage(HallMeasurementResources.M91Instrument_NotNull);
        }
    }
}
