/*
 * Evaluates the van der Pauw relation, sheet resistivity = f·π/ln2·(R1+R2)/2, and multiplies it by
 * thickness for bulk resistivity. CalculateQValue gives the larger-over-smaller ratio for positive
 * inputs (2 and 4 give 2), or NaN if either input is zero.
 */
namespace PrisaDex
{
    public static class ResistivityCalculator
    {
        private const double Pi = System.Math.PI;
        private const double Ln2 = 0.6931471805599453;

        public static double Calculate2DResistivity(double fValue, double r1, double r2)
        {
            return fValue * Pi / Ln2 * (r1 + r2) / 2.0;
        }
        public static double Calculate3DResistivity(double fValue, double r1, double r2, double sampleThicknessInMeters)
        {
            return Calculate2DResistivity(fValue, r1, r2) * sampleThicknessInMeters;
        }
        public static double CalculateQValue(double r1, double r2)
        {
            if (r1 == 0 || r2 == 0) return double.NaN;
            var qValue = r1 / r2;

            if (qValue < 1.0)
            { qValue = r2 / r1; }

            return qValue;
        }
        public static double CalculateLiaResistance(double vx, double vy, double i)
        {
            return ((vx * vx) + (vy * vy)) / (vx * i);
        }
    }
}
