/*
 * Builds a serializable summary of a four-point resistivity measurement from per-configuration
 * contact readings. Two factory methods fill it. VanDerPauwSampleFrom picks four contact
 * configurations, derives a correction factor for each geometry pair through VanDerPauwCalculation
 * and ResistivityCalculator, and then computes sheet and bulk resistivity. HallBarSampleFrom picks
 * two configurations and scales their resistance by width over separation. Both methods report
 * geometries A and B separately, store their mean as the headline values, and OR the
 * per-measurement compliance and overload flags. Bulk values are NaN whenever no thickness is
 * given.
 */
using PrisaDex.MLInfrastructure;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// The properties have private setters, so outside code can set only FieldPolarity; the factory
    /// methods are inside the struct and assign the rest after construction.
    /// </summary>
    [Scriptable, DataContract(Namespace = "")]
    public struct ResistivitySample
    {
        /// <summary>
        /// Takes every value ready-made and performs no calculation; FieldPolarity starts null.
        /// </summary>
        public ResistivitySample(double resistivityInOhmMeters, double sheetResistivityInOhmsPerSquare, double geometryAResistivityInOhmMeters, double geometryASheetResistivityInOhmsPerSquare, double? geometryAfValue, double geometryBResistivityInOhmMeters, double geometryBSheetResistivityInOhmPerSquare, double? geometryBfValue, List<ResistivityContactData> measurements, bool inCompliance, bool voltageOverload, bool currentOverload)
        {
            ResistivityInOhmMeters = resistivityInOhmMeters;
            SheetResistivityInOhmsPerSquare = sheetResistivityInOhmsPerSquare;
            GeometryAResistivityInOhmMeters = geometryAResistivityInOhmMeters;
            GeometryASheetResistivityInOhmsPerSquare = geometryASheetResistivityInOhmsPerSquare;
            GeometryAFValue = geometryAfValue;
            GeometryBResistivityInOhmMeters = geometryBResistivityInOhmMeters;
            GeometryBSheetResistivityInOhmsPerSquare = geometryBSheetResistivityInOhmPerSquare;
            GeometryBFValue = geometryBfValue;
            Measurements = measurements;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            FieldPolarity = null;
        }

        [Scriptable, DataMember]
        public double ResistivityInOhmMeters { get; private set; }

        [Scriptable, DataMember]
        public double SheetResistivityInOhmsPerSquare { get; private set; }

        [Scriptable, DataMember]
        public double GeometryAResistivityInOhmMeters { get; private set; }

        [Scriptable, DataMember]
        public double GeometryASheetResistivityInOhmsPerSquare { get; private set; }

        /// <summary>
        /// Null when the sample comes from HallBarSampleFrom, which has no correction factor; only
        /// VanDerPauwSampleFrom sets it.
        /// </summary>
        [Scriptable, DataMember]
        public double? GeometryAFValue { get; private set; }

        [Scriptable, DataMember]
        public double GeometryBResistivityInOhmMeters { get; private set; }

        [Scriptable, DataMember]
        public double GeometryBSheetResistivityInOhmsPerSquare { get; private set; }

        [Scriptable, DataMember]
        public double? GeometryBFValue { get; private set; }

        /// <summary>
        /// The only publicly settable property; with EmitDefaultValue false, a null value is
        /// omitted from serialized output rather than written as nil.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string FieldPolarity { get; set; }

        /// <summary>
        /// Holds the contact readings in the order the factory picked them (four for van der Pauw,
        /// two for a Hall bar), not in their input order.
        /// </summary>
        [Scriptable, DataMember]
        public List<ResistivityContactData> Measurements { get; private set; }

        /// <summary>
        /// True when at least one contributing measurement reported compliance; both overload flags
        /// follow the same any-of rule.
        /// </summary>
        [Scriptable, DataMember]
        public bool InCompliance { get; private set; }

        [Scriptable, DataMember]
        public bool VoltageOverload { get; private set; }

        [Scriptable, DataMember]
        public bool CurrentOverload { get; private set; }

        /// <summary>
        /// Requires R2134, R3241, R4312 and R1423 in the result; First throws
        /// InvalidOperationException if one is missing, and only the first match is used when there
        /// are duplicates. Geometry A uses the pair R2134/R3241 and geometry B the pair
        /// R4312/R1423.
        /// </summary>
        public static ResistivitySample VanDerPauwSampleFrom(ResistivityResult resistivityResult, double? sampleThickness = null)
        {
            // Starts from the default struct value with only Measurements set, so every other
            // field is zero, false or null until it is filled below.
            var sample = new ResistivitySample
            {
                Measurements = new List<ResistivityContactData>
                {
                    resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()),
                    resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()),
                    resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R4312.ToString()),
                    resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R1423.ToString())
                }
            };

            // The F value for geometry A comes from the q value of its two resistances;
            // CalculateFactor always returns a number clipped to 0.01 to 1, so the .Value reads
            // below never meet null.
            sample.GeometryAFValue = VanDerPauwCalculation.CalculateFactor(
                ResistivityCalculator.CalculateQValue(
                    sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).ResistanceInOhms,
                    sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).ResistanceInOhms));

            sample.GeometryBFValue = VanDerPauwCalculation.CalculateFactor(
                ResistivityCalculator.CalculateQValue(
                    sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R4312.ToString()).ResistanceInOhms,
                    sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R1423.ToString()).ResistanceInOhms));

            // Sheet resistivity needs no thickness, so it is always computed.
            sample.GeometryASheetResistivityInOhmsPerSquare = ResistivityCalculator.Calculate2DResistivity(
                sample.GeometryAFValue.Value,
                sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).ResistanceInOhms,
                sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).ResistanceInOhms);

            // Without a thickness the bulk value is NaN rather than zero, which also makes the
            // averaged ResistivityInOhmMeters NaN.
            sample.GeometryAResistivityInOhmMeters = sampleThickness.HasValue
                    ? ResistivityCalculator.Calculate3DResistivity(
                        sample.GeometryAFValue.Value,
                        sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).ResistanceInOhms,
                        sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).ResistanceInOhms,
                        sampleThickness.Value)
                    : double.NaN;

            // Measurements holds the configurations in the order looked up above, so positions 2
            // and 3 are R4312 and R1423, the pair the F value uses, whatever the measured order.
            sample.GeometryBSheetResistivityInOhmsPerSquare = ResistivityCalculator.Calculate2DResistivity(
                sample.GeometryBFValue.Value,
                sample.Measurements[2].ResistanceInOhms,
                sample.Measurements[3].ResistanceInOhms);

            sample.GeometryBResistivityInOhmMeters = sampleThickness.HasValue
                    ? ResistivityCalculator.Calculate3DResistivity(
                        sample.GeometryBFValue.Value,
                        sample.Measurements[2].ResistanceInOhms,
                        sample.Measurements[3].ResistanceInOhms,
                        sampleThickness.Value)
                    : double.NaN;

            // The headline values are the plain mean of the two geometries; for example, sheet
            // values of 100 and 104 ohms per square give 102.
            sample.SheetResistivityInOhmsPerSquare = (sample.GeometryASheetResistivityInOhmsPerSquare + sample.GeometryBSheetResistivityInOhmsPerSquare) / 2.0;
            sample.ResistivityInOhmMeters = (sample.GeometryAResistivityInOhmMeters + sample.GeometryBResistivityInOhmMeters) / 2.0;

            // A single flagged configuration marks the whole sample, and the order of the checks
            // does not change the result.
            sample.InCompliance = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R1423.ToString()).InCompliance
                       || sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).InCompliance
                       || sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).InCompliance
                       || sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R4312.ToString()).InCompliance;

            sample.VoltageOverload = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R1423.ToString()).VoltageOverload
                    || sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).VoltageOverload
                    || sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).VoltageOverload
                    || sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R4312.ToString()).VoltageOverload;

            sample.CurrentOverload = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R1423.ToString()).CurrentOverload
                    || sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).CurrentOverload
                    || sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).CurrentOverload
                    || sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R4312.ToString()).CurrentOverload;

            return sample;
        }

        /// <summary>
        /// Requires R5614 and R5623 in the result. width and separation must use the same units,
        /// since only their ratio is used; a separation of zero gives an infinite or NaN value
        /// rather than an exception. isLowResistance chooses between each measurement's stored
        /// ResistanceInOhms and a value recomputed from its two excitations.
        /// </summary>
        public static ResistivitySample HallBarSampleFrom(ResistivityResult resistivityResult, double width, double separation, double? sampleThickness = null, bool isLowResistance = false)
        {
            var sample = new ResistivitySample
            {
                Measurements = new List<ResistivityContactData>
                {
                    resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString()),
                    resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString())
                }
            };

            // For example, resistanceA of 10 ohms with width 2 and separation 4 gives a sheet
            // value of 10 × 0.5 = 5 ohms per square.
            var resistanceA = isLowResistance ? CalculateLowResistanceA() : CalculateStandardResistanceA();
            sample.GeometryASheetResistivityInOhmsPerSquare = resistanceA * (width / separation);

            // Multiplying the sheet value by the thickness gives the bulk value; with a thickness
            // of 1e-6 m, the example above yields 5e-6 ohm metres.
            sample.GeometryAResistivityInOhmMeters = sampleThickness.HasValue
                ? resistanceA * width / separation * sampleThickness.Value
                : double.NaN;

            var resistanceB = isLowResistance ? CalculateLowResistanceB() : CalculateStandardResistanceB();
            sample.GeometryBSheetResistivityInOhmsPerSquare = resistanceB * (width / separation);

            sample.GeometryBResistivityInOhmMeters = sampleThickness.HasValue
                ? resistanceB * (width / separation) * sampleThickness.Value
                : double.NaN;

            sample.SheetResistivityInOhmsPerSquare = (sample.GeometryASheetResistivityInOhmsPerSquare + sample.GeometryBSheetResistivityInOhmsPerSquare) / 2.0;
            sample.ResistivityInOhmMeters = (sample.GeometryAResistivityInOhmMeters + sample.GeometryBResistivityInOhmMeters) / 2.0;

            // A Hall bar has no van der Pauw correction factor, so both F values are set to null.
            sample.GeometryAFValue = default;
            sample.GeometryBFValue = default;

            sample.InCompliance = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString()).InCompliance ||
                                  sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString()).InCompliance;

            sample.VoltageOverload = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString()).VoltageOverload ||
                                     sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString()).VoltageOverload;

            sample.CurrentOverload = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString()).CurrentOverload ||
                                     sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString()).CurrentOverload;


            // These local functions capture resistivityResult and look the configuration up again
            // in the input rather than in sample.Measurements; C# allows them to be declared after
            // their use above.
            double CalculateStandardResistanceA()
            {
                var measurement = resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString());
                // Dividing the voltage change by the current change between the two excitations
                // cancels any constant offset present in both readings. For example, V+ 0.011 V,
                // V- -0.009 V, I+ 1 mA and I- -1 mA give 0.020 / 0.002 = 10 ohms. Equal currents
                // make the divisor zero and the result infinite or NaN.
                return
                    (measurement.PositiveExcitation.VoltageInVolts - measurement.NegativeExcitation.VoltageInVolts) /
                    (measurement.PositiveExcitation.CurrentInAmps - measurement.NegativeExcitation.CurrentInAmps);
            }

            double CalculateStandardResistanceB()
            {
                var measurement = resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString());
                return
                    (measurement.PositiveExcitation.VoltageInVolts - measurement.NegativeExcitation.VoltageInVolts) /
                    (measurement.PositiveExcitation.CurrentInAmps - measurement.NegativeExcitation.CurrentInAmps);
            }

            // The low-resistance path uses the stored resistance as is and does no offset
            // cancellation here.
            double CalculateLowResistanceA()
            {
                var measurement = resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString());
                return measurement.ResistanceInOhms;
            }

            double CalculateLowResistanceB()
            {
                var measurement = resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString());
                return measurement.ResistanceInOhms;
            }

            return sample;
        }
    }
}
