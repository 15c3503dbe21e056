/*
 * Validates a variable-field Hall measurement node with FluentValidation before it can run. The
 * constructor registers five groups of rules, and every rule is checked against the same node.
 * General rules require each loop field, ramp rate, wait time and interval to be present and not
 * NaN. Custom rules then read the start and end fields to check point counts and logarithmic
 * spacing, skipping quietly when either endpoint is missing, because the general rules already
 * report that. Mode-specific rules tie DcHall, DcHallOptimized and Qmsa data saving to the loop
 * type and the resistivity settings.
 */
using FluentValidation;
using System;

namespace PrisaDex.MeasurementNodes.Validators
{
    public class VariableFieldHallMeasurementBaseValidator<T> :
        AbstractValidator<T>
        where T : IVariableFieldHallMeasurementNode
    {
        /// <summary>
        /// Digits passed to MathHelper.AreEqual for every endpoint comparison here, both start
        /// against end and each endpoint against zero.
        /// </summary>
        private const int NumberOfSignificantDigits = 16;

        /// <summary>
        /// Every group adds rules of its own and none depends on another's result, so one node can
        /// collect failures from several groups at once.
        /// </summary>
        public VariableFieldHallMeasurementBaseValidator()
        {
            BuildGeneralRules();
            BuildNumberOfPointsRules();
            BuildLogarithmicSpacingRules();
            BuildDcHallOptimizedRules();
            BuildQmsaRules();
        }

        private void BuildGeneralRules()
        {
            // Only DcHall is excluded for Continuous loops; DcHallOptimized is rejected for them
            // separately in BuildDcHallOptimizedRules.
            RuleFor(n => n)
                .Must(node => node.SelectedHallSampleMode != HallSampleMode.DcHall)
                .When(
                    selected => selected.FieldLoopType == FieldLoopType.Continuous
                )
                .WithMessage(HallMeasurementResources.ContinuousLoop_NoDcHall);

            // Fails when the field object is null, its Value is null, or the value is NaN.
            RuleFor(node => node.FieldLoopStartField)
                .Must(sf => sf?.Value is not null && !double.IsNaN(sf.Value.Value))
                .WithMessage(HallMeasurementResources.StartField_NotNull);

            RuleFor(node => node.FieldLoopEndField)
                .Must(ef => ef?.Value is not null && !double.IsNaN(ef.Value.Value))
                .WithMessage(HallMeasurementResources.EndField_NotNull);

            RuleFor(node => node.RampRateInFieldPerMinute)
                .Must(rr => rr?.Value is not null && !double.IsNaN(rr.Value.Value))
                .WithMessage(HallMeasurementResources.RampRate_NotNull);

            // Unlike the field rules, this property is checked directly as a nullable number with
            // no wrapper object.
            RuleFor(node => node.FieldLoopAdditionalWaitTimeInSeconds)
                .Must(wt => wt is not null && !double.IsNaN(wt.Value))
                .WithMessage(HallMeasurementResources.FieldLoopAdditionalWaitTimeInSeconds_NotNull);

            RuleFor(node => node.FieldLoopTimeInterval)
                .Must(ti => ti is not null && !double.IsNaN(ti.Value))
                .WithMessage(HallMeasurementResources.FieldLoopTimeInterval_NotNull);

            RuleFor(node => node.FieldLoopFieldInterval)
                .Must(fi => fi?.Value is not null && !double.IsNaN(fi.Value.Value))
                .WithMessage(HallMeasurementResources.FieldLoopFieldInterval_NotNull);

            // Applied whatever the data collection behavior is, so a value outside 2 to 10,000
            // fails even when the loop collects until the ramp ends.
            RuleFor(node => node.FieldLoopDataCollectionNumberOfPoints)
                .InclusiveBetween(2, 10_000)
                .WithMessage(HallMeasurementResources.FieldLoopDataCollectionNumberOfPoints_OutOfRange);

            // The (node, _) overload reads EnableResistivity from the node; plotting mobility
            // against field fails unless resistivity is on.
            RuleFor(node => node.PlotFieldVsMobility)
                .Must((node, _) => node.EnableResistivity)
                .When(node => node.PlotFieldVsMobility)
                .WithMessage(HallMeasurementResources.PlotFieldVsMobility_RequiresResistivity);
        }

        private void BuildNumberOfPointsRules()
        {
            // Equal endpoints describe a single-field loop, which needs exactly one point;
            // distinct endpoints need 2 to 1,000 points, counted per loop for Linear or per decade
            // for Log.
            RuleFor(node => node)
                .Custom((node, context) =>
                {
                    var startField = node.FieldLoopStartField?.Value;
                    var endField = node.FieldLoopEndField?.Value;
                    // A missing endpoint is already reported by the general rules, so the point
                    // count is left unchecked.
                    if (!startField.HasValue ||
                        !endField.HasValue)
                    {
                        return;
                    }

                    // For example, start 5 and end 5 take this branch; with Linear spacing and 3
                    // points, one MustEqualOne failure is added.
                    if (MLInfrastructure.MathHelper.AreEqual(startField.Value, endField.Value, NumberOfSignificantDigits))
                    {
                        switch (node.FieldLoopSpacing)
                        {
                            // The guarded cases come first, so the unguarded Linear and Log cases
                            // below match only when the count is already 1.
                            case FieldLoopSpacing.Linear when node.FieldLoopNumberOfPoints != 1:
                                var linearPointsFailure = new FluentValidation.Results.ValidationFailure("FieldLoopNumberOfPoints",
                                    HallMeasurementResources.FieldLoopNumberOfPoints_MustEqualOne);
                                context.AddFailure(linearPointsFailure);
                                return;
                            case FieldLoopSpacing.Log when node.FieldLoopPointsPerDecade != 1:
                                var log10PointsFailure = new FluentValidation.Results.ValidationFailure("FieldLoopPointsPerDecade",
                                    HallMeasurementResources.FieldLoopPointsPerDecade_MustEqualOne);
                                context.AddFailure(log10PointsFailure);
                                return;
                            case FieldLoopSpacing.Linear:
                            case FieldLoopSpacing.Log:
                                // Returning here means a single-field loop with one point never
                                // reaches the 2 to 1,000 range check.
                                return;
                            default:
                                // An enum value outside Linear and Log, such as a cast integer,
                                // throws instead of adding a failure.
                                throw new ArgumentOutOfRangeException();
                        }
                    }

                    switch (node.FieldLoopSpacing)
                    {
                        case FieldLoopSpacing.Linear:
                            if (node.FieldLoopNumberOfPoints < 2)
                            {
                                var numberOfPointsFailure = new FluentValidation.Results.ValidationFailure("FieldLoopNumberOfPoints",
                                    HallMeasurementResources.FieldLoopNumberOfPoints_TooSmall);
                                context.AddFailure(numberOfPointsFailure);
                            }

                            // A count can fail at most one of these two checks, since it cannot be
                            // both below 2 and above 1,000.
                            if (node.FieldLoopNumberOfPoints > 1_000)
                            {
                                var numberOfPointsFailure =
                                    new FluentValidation.Results.ValidationFailure("FieldLoopNumberOfPoints",
                                        HallMeasurementResources.FieldLoopNumberOfPoints_TooBig);
                                context.AddFailure(numberOfPointsFailure);
                            }
                            break;

                        // Log spacing checks only FieldLoopPointsPerDecade;
                        // FieldLoopNumberOfPoints is not checked in this case.
                        case FieldLoopSpacing.Log:
                            if (node.FieldLoopPointsPerDecade < 2)
                            {
                                var log10PointsFailure = new FluentValidation.Results.ValidationFailure("FieldLoopPointsPerDecade",
                                    HallMeasurementResources.FieldLoopPointsPerDecade_TooSmall);
                                context.AddFailure(log10PointsFailure);
                            }

                            if (node.FieldLoopPointsPerDecade > 1_000)
                            {
                                var log10PointsFailure =
                                    new FluentValidation.Results.ValidationFailure("FieldLoopPointsPerDecade",
                                        HallMeasurementResources.FieldLoopPointsPerDecade_TooBig);
                                context.AddFailure(log10PointsFailure);
                            }
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                });
        }

        private void BuildLogarithmicSpacingRules()
        {
            RuleFor(node => node)
                .Custom((node, context) =>
                {
                    // Linear loops may start or end at zero or cross zero, so only Log spacing is
                    // checked.
                    if (node.FieldLoopSpacing != FieldLoopSpacing.Log)
                    {
                        return;
                    }

                    var startField = node.FieldLoopStartField?.Value;
                    var endField = node.FieldLoopEndField?.Value;

                    if (!startField.HasValue ||
                        !endField.HasValue)
                    {
                        return;
                    }

                    // Each endpoint is tested separately, so when both are zero, two identical
                    // failures are added under FieldLoopSpacing.
                    if (MLInfrastructure.MathHelper.AreEqual(startField.Value, 0, NumberOfSignificantDigits))
                    {
                        var zeroValueFailure = new FluentValidation.Results.ValidationFailure("FieldLoopSpacing",
                            HallMeasurementResources.LoopSpacing_ZeroWithLogarithmicSpacing);
                        context.AddFailure(zeroValueFailure);
                    }

                    if (MLInfrastructure.MathHelper.AreEqual(endField.Value, 0, NumberOfSignificantDigits))
                    {
                        var zeroValueFailure = new FluentValidation.Results.ValidationFailure("FieldLoopSpacing",
                            HallMeasurementResources.LoopSpacing_ZeroWithLogarithmicSpacing);
                        context.AddFailure(zeroValueFailure);
                    }

                    // Stops after any zero endpoint, so the sign comparison never sees a sign of
                    // 0.
                    if (MLInfrastructure.MathHelper.AreEqual(startField.Value, 0, NumberOfSignificantDigits) ||
                        MLInfrastructure.MathHelper.AreEqual(endField.Value, 0, NumberOfSignificantDigits))
                    {
                        return;
                    }

                    // Math.Sign throws ArithmeticException for NaN, so NaN endpoints must leave
                    // before the comparison; the general rules report them.
                    if (double.IsNaN(startField.Value) ||
                        double.IsNaN(endField.Value))
                    {
                        return;
                    }

                    // For example, start -1 and end 2 give signs -1 and 1 and fail, while -1 and
                    // -5 share sign -1 and pass.
                    if (Math.Sign(startField.Value) != Math.Sign(endField.Value))
                    {
                        var signFailure = new FluentValidation.Results.ValidationFailure("FieldLoopSpacing",
                            HallMeasurementResources.LoopSpacing_SignMismatchLogarithmicSpacing);
                        context.AddFailure(signFailure);
                    }
                });
        }

        /// <summary>
        /// Both rules apply only when DcHallOptimized is selected and are kept separate, so each
        /// unmet requirement adds its own message.
        /// </summary>
        private void BuildDcHallOptimizedRules()
        {
            // DcHallOptimized requires resistivity enabled and zero field resistivity with the loop.
            RuleFor(n => n)
                .Must(
                    node =>
                        node.EnableResistivity &&
                        node.FieldLoopResistivityMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues
                )
                .When(
                    selected => selected.SelectedHallSampleMode == HallSampleMode.DcHallOptimized
                )
                .WithMessage(HallMeasurementResources.DcHallOptimized_RequiresResistivityZeroFieldAndInLoop);

            // DcHallOptimized requires a discrete loop.
            RuleFor(n => n)
                .Must(node => node.FieldLoopType == FieldLoopType.Discrete)
                .When(selected => selected.SelectedHallSampleMode == HallSampleMode.DcHallOptimized)
                .WithMessage(HallMeasurementResources.DcHallOptimized_RequiresDiscreteLoopType);
        }

        private void BuildQmsaRules()
        {
            // Same resistivity condition as the first DcHallOptimized rule, but triggered by
            // SaveQmsaInputData, whatever the sample mode.
            RuleFor(n => n)
                .Must(node => node.EnableResistivity &&
                    node.FieldLoopResistivityMeasurementBehavior == FieldLoopMeasurementBehavior.MeasureAtZeroFieldAndLoopValues)
                .When(selected => selected.SaveQmsaInputData)
                .WithMessage(HallMeasurementResources.Qmsa_RequiresResistivityZeroFieldAndInLoop);
        }
    }
}
