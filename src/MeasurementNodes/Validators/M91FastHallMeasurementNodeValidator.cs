/*
 * Validates an M91 fast Hall node by merging a field-control validator, which keeps the Hall field
 * within the maximum field, with the shared Hall base rules and two rules of its own.
 */
using FluentValidation;
using PrisaDex.MCSPlatform.FieldSteps.Validators;

namespace PrisaDex.MeasurementNodes.Validators
{
    /// <summary>
    /// Validator for the <see cref="M91FastHallMeasurementNode"/> measurement node.
    /// </summary>
    public class M91FastHallMeasurementNodeValidator : AbstractValidator<M91FastHallMeasurementNode>
    {
        public M91FastHallMeasurementNodeValidator()
        {
            FieldControlNodeValidator<M91FastHallMeasurementNode> fieldControlValidator = new();

            // The max-field rule is added to the field-control validator before it is included.
            fieldControlValidator.BuildRuleForPropertyWithinMaxField(n => n.HallField, "Hall field"); 

            Include(fieldControlValidator);
            Include(new M91HallMeasurementBaseValidator());
            BuildRules();
        }

        private void BuildRules()
        {
            // When field control is off, only the FastHall sample mode passes.
            RuleFor(x => x.SelectedHallSampleMode)
                .Must(selected => selected == HallSampleMode.FastHall)
                .When(node => !node.EnableFieldControl)
                .WithMessage("Field control must be enabled to use DC Hall sample mode.");

            // Fails on a null field, a null value or NaN whenever Hall is enabled.
            RuleFor(node => node.HallField)
                .Must(hf => hf?.Value != null && !double.IsNaN(hf.Value.Value))
                .When(node => node.EnableHall)
                .WithMessage(HallMeasurementResources.HallField_NotNull);
        }
    }
}
