using FluentValidation;
using PrisaDex.MCSPlatform.FieldSteps.Validators;

namespace PrisaDex.MeasurementNodes.Validators
{
    public class M91VariableFieldFastHallMeasurementNodeValidator : AbstractValidator<M91VariableFieldFastHallMeasurementNode>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public M91VariableFieldFastHallMeasurementNodeValidator()
        {
            // To handle max field fields validation
            var validator = new FieldControlNodeValidator<M91VariableFieldFastHallMeasurementNode>();
            // Start and end of the field loop are each limited to the maximum field; the label
            // names the property in messages.
            validator.BuildRuleForPropertyWithinMaxField(
                n => n.FieldLoopStartField,
                "Start field");
            validator.BuildRuleForPropertyWithinMaxField(
                n => n.FieldLoopEndField,
                "End field");

            // Field-limit rules are included before the base and variable-field rules, so their
            // failures are listed first.
            Include(validator);

            Include(new M91HallMeasurementBaseValidator());

            var variableFieldValidator = new VariableFieldHallMeasurementBaseValidator<M91VariableFieldFastHallMeasurementNode>();
            Include(variableFieldValidator);

            BuildQmsaRules();
        }

        private void BuildQmsaRules()
        {
            // Validates the whole node because the rule links SaveQmsaInputData with the sample
            // mode: saving QMSA input is allowed only for FastHall, DcHall or DcHallOptimized
            // modes.
            RuleFor(n => n)
                .Must(node
                    => node.SelectedHallSampleMode == HallSampleMode.FastHall
                        || node.SelectedHallSampleMode == HallSampleMode.DcHall
                        || node.SelectedHallSampleMode == HallSampleMode.DcHallOptimized)
                .When(selected => selected.SaveQmsaInputData)
                .WithMessage(HallMeasurementResources.Qmsa_FastHallOrDcHallOrDcHallOptimizedOnly);
        }
    }
}
