using Xunit;

namespace PrisaDex.Tests
{
    /// <summary>The Van der Pauw and resistivity maths that user scripts call.</summary>
    public class VanDerPauwTests
    {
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
            Assert.Equal(45.3236, ResistivityCalculator.Calculate2DResistivity(1, 10, 10), 4);
            Assert.Equal(45.3236 * 5e-4, ResistivityCalculator.Calculate3DResistivity(1, 10, 10, 5e-4), 6);
            Assert.Equal(2, ResistivityCalculator.CalculateQValue(2, 4));
            Assert.Equal(2, ResistivityCalculator.CalculateQValue(4, 2));
            Assert.True(double.IsNaN(ResistivityCalculator.CalculateQValue(0, 2)));
        }
    }
}
