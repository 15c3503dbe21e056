/*
 * Checks the Van der Pauw factor and resistivity helpers against fixed values. It also builds
 * samples from made-up readings to show that contact configurations are matched by name, and sends
 * results through the DataContractSerializer to show that values and list order survive.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>The Van der Pauw and resistivity maths that user scripts call.</summary>
    public class VanDerPauwTests
    {
        /// <summary>
        /// The factor depends only on how far the ratio lies from 1. q and 1/q give the same
        /// factor, for example 0.96028 for both 2 and 0.5, q = 1 gives 1, and the factor falls as q
        /// grows. Values are checked to three decimals.
        /// </summary>
        [Theory]
        [InlineData(1, 1)]
        [InlineData(2, 0.96028006)]
        [InlineData(0.5, 0.96028006)]
        [InlineData(10, 0.69925946)]
        [InlineData(1000, 0.26370148)]
        [InlineData(1e6, 0.12178237)]
        public void FactorSolvesTheVanDerPauwEquationForTheRatioOrItsReciprocal(double q, double f)
        {
            Assert.Equal(f, VanDerPauwCalculation.CalculateFactor(q), 3);
        }

        [Fact]
        public void ResistivityFollowsTheFactorTheResistancesAndTheThickness()
        {
            // 45.3236 is π/ln 2 × 10. The 3D value is that times the 5e-4 thickness. The Q value
            // is the larger input over the smaller in either order, and NaN for (0, 2).
            Assert.Equal(45.3236, ResistivityCalculator.Calculate2DResistivity(1, 10, 10), 4);
            Assert.Equal(45.3236 * 5e-4, ResistivityCalculator.Calculate3DResistivity(1, 10, 10, 5e-4), 6);
            Assert.Equal(2, ResistivityCalculator.CalculateQValue(2, 4));
            Assert.Equal(2, ResistivityCalculator.CalculateQValue(4, 2));
            Assert.True(double.IsNaN(ResistivityCalculator.CalculateQValue(0, 2)));
        }

        /// <summary>A resistivity reading of the given configurations, in the order given, at 1 mA each way.</summary>
        private static ResistivityResult Measured(params (ContactConfiguration Configuration, double Ohms)[] contacts) =>
            new ResistivityResult(true, contactConfigurationMeasurements: contacts.Select(c =>
                new ResistivityContactData(c.Configuration.ToString(), new VoltageCurrent(c.Ohms * 1e-3, 1e-3), new VoltageCurrent(-c.Ohms * 1e-3, -1e-3), c.Ohms)).ToList());

        /// <summary>Writes the value with the data contract serializer that its attributes name, and reads it back.</summary>
        private static T RoundTrip<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using var stream = new MemoryStream();
            serializer.WriteObject(stream, value);
            // Writing leaves the stream at its end, so it is rewound before reading.
            stream.Position = 0;
            return (T)serializer.ReadObject(stream);
        }

        [Fact]
        public void GeometryBTakesItsResistancesByNameWhateverTheMeasuredOrder()
        {
            // The 20 Ω readings come first, yet geometry B takes them, 2 × 45.3236. The sheet
            // value, 1.5 × 45.3236, is the mean of that and the 10 Ω pair's 45.3236.
            ResistivitySample sample = ResistivitySample.VanDerPauwSampleFrom(Measured(
                (ContactConfiguration.R4312, 20), (ContactConfiguration.R1423, 20), (ContactConfiguration.R2134, 10), (ContactConfiguration.R3241, 10)));

            Assert.Equal(2 * 45.3236, sample.GeometryBSheetResistivityInOhmsPerSquare, 3);
            Assert.Equal(1.5 * 45.3236, sample.SheetResistivityInOhmsPerSquare, 3);
        }

        [Fact]
        public void ResistivityResultAndReadingsKeepTheirValuesThroughTheDataContractSerializer()
        {
            var result = new ResistivityMeasurementResult();
            result.ResistivitySamples.Add(ResistivitySample.VanDerPauwSampleFrom(Measured(
                (ContactConfiguration.R2134, 10), (ContactConfiguration.R3241, 10), (ContactConfiguration.R4312, 20), (ContactConfiguration.R1423, 20))));

            ResistivityMeasurementResult read = RoundTrip(result);
            Assert.Equal(1, read.NumberOfSamples);
            Assert.Equal(result.ResistivitySamples[0].SheetResistivityInOhmsPerSquare, read.ResistivitySamples[0].SheetResistivityInOhmsPerSquare);
            // Index 3 is the fourth configuration added, R1423 at 20 Ω, whose negative reading
            // Measured built as -20 Ω × 1 mA = -0.02 V. This also shows that the list kept its
            // order.
            Assert.Equal(-0.02, read.ResistivitySamples[0].Measurements[3].NegativeExcitation.VoltageInVolts);
            var blanking = RoundTrip(new VoltageCurrentBlankingTimeData(0.5, 1e-3, 500, inCompliance: true));
            Assert.Equal((0.5, 1e-3, 500.0, true), (blanking.Voltage, blanking.Current, blanking.Resistance, blanking.InCompliance));
        }
    }
}
