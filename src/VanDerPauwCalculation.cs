/*
 * Computes the van der Pauw correction factor for a value q. The static entry point hands q to a
 * one-shot FactorCalculation, which first folds q below 1 to its reciprocal. It then returns 0.01
 * for q above 1e8, uses a polynomial approximation for q below 1.1, or otherwise finds a root of
 * the van der Pauw equation between 0.01 and 1 with VanDerPauwEquationSolver. The result is always
 * clipped to that range.
 */
using System;
using MathNet.Numerics;

namespace PrisaDex
{
    public static class VanDerPauwCalculation
    {
        public static double CalculateFactor(double q)
        {
            // Uses a new instance per call because the calculation overwrites its q field.
            var calculations = new FactorCalculation(q);

            return calculations.CalculateFactor();
        }

        private class FactorCalculation
        {
            private const double C2 = 0.34657359027997264;
            private const double C4 = 0.09236119914713957;

            private double q;

            public FactorCalculation(double q)
            {
                MaxQ = 1e8;
                MinQ = 1.1;
                LargeF = 1.0;
                SmallF = 0.01;

                this.q = q;
            }

            private double MaxQ { get; set; }

            private double MinQ { get; set; }

            private double LargeF { get; set; }

            private double SmallF { get; set; }

            public double CalculateFactor()
            {
                TakeReciprocalIfNecessary();

                return DoCalculateFactor();
            }

            private void TakeReciprocalIfNecessary()
            {
                // Makes q and 1/q give the same factor; for example, q 0.5 becomes 2. A q of zero
                // becomes infinity and falls into the above-MaxQ branch, giving 0.01.
                if (q < 1)
                {
                    q = 1.0 / q;
                }
            }

            private double DoCalculateFactor()
            {
                double result;

                if (q > MaxQ)
                {
                    result = SmallF;
                }
                else if (q < MinQ)
                {
                    result = ApproximateVanDerPauwEquation();
                }
                else
                {
                    result = SolveVanDerPauwEquation();
                }

                return ClipResult(result);
            }

            private double ApproximateVanDerPauwEquation()
            {
                // Near q = 1 the factor is a short series in eps squared: q 1.05 gives eps of
                // about 0.0244 and a factor of about 0.99979, and q exactly 1 gives 1.
                var eps = (q - 1.0) / (q + 1.0);

                var c2 = eps * eps;
                var c4 = c2 * c2;

                return 1.0 - C2 * c2 - C4 * c4;
            }

            private double SolveVanDerPauwEquation()
            {
                var xl = VanDerPauwEquationSolver.VanDerPauwEquation(SmallF, q);
                var xh = VanDerPauwEquationSolver.VanDerPauwEquation(LargeF, q);

                // Without a sign change between 0.01 and 1 there is no bracketed root, so 0.0 is
                // returned, which ClipResult then raises to 0.01.
                return xl * xh >= 0.0 ? 0.0 : DoSolveVanDerPauwEquation();
            }

            private double ClipResult(double result)
            {
                if (result < SmallF)
                {
                    return SmallF;
                }

                if (result > LargeF)
                {
                    return LargeF;
                }

                return result;
            }

            private double DoSolveVanDerPauwEquation()
            {
                var solver = new VanDerPauwEquationSolver(q, SmallF, LargeF);

                return solver.Solve();
            }
        }

        private class VanDerPauwEquationSolver
        {
            private const double Ln2 = 0.693147180559945;

            private readonly double q;
            private double df;

            private double xh;
            private double xl;
            private double rts;
            private double dxold;
            private double dx;
            private double f;

            public VanDerPauwEquationSolver(double q, double smallF, double largeF)
            {
                MaxIteration = 200;
                Accuracy = 1e-5;

                this.q = q;

                // Orients the bracket so the equation is negative at xl and positive at xh, which
                // ExecuteIteration relies on when it replaces one end. The first guess is the
                // midpoint, 0.505 for the default range.
                if (VanDerPauwEquation(smallF, this.q) < 0.0)
                {
                    xl = smallF;
                    xh = largeF;
                }
                else
                {
                    xl = largeF;
                    xh = smallF;
                }

                rts = 0.5 * (smallF + largeF);
                dxold = Math.Abs(largeF - smallF);
                dx = dxold;
                f = VanDerPauwEquation(rts, this.q);
                df = DerivativeOfVanDerPauw(rts);
            }

            private double Accuracy { get; set; }

            private int MaxIteration { get; set; }

            /// <summary>
            /// At f equal to 1 the added term is zero anyway, since exp(ln 2)/2 is 1 and acosh(1)
            /// is 0; the near-exact check just skips computing it.
            /// </summary>
            public static double VanDerPauwEquation(double f, double q)
            {
                var result = (1.0 - q) / (1.0 + q);

                if (!f.AlmostEqual(1.0, 1e-50))
                {
                    result += f / Ln2 * Acosh(Math.Exp(Ln2 / f) / 2.0);
                }

                return result;
            }

            public double Solve()
            {
                // Returns the current estimate after 200 iterations even if the 1e-5 step
                // tolerance was never met.
                for (var iteration = 0; iteration < MaxIteration; iteration++)
                {
                    if (ExecuteIteration())
                    {
                        break;
                    }
                }

                return rts;
            }

            private static double Acosh(double value)
            {
                // Returns 0 instead of NaN for arguments below 1, where acosh is undefined.
                return value < 1.0 ? 0.0 : Math.Log(value + Math.Sqrt(value * value - 1.0));
            }

            // evaluate the derivative of the vanderPauw equation
            private static double DerivativeOfVanDerPauw(double f)
            {
                var deriv1 = Math.Sqrt(Math.Exp(2.0 * Ln2 / f) / 4 - 1.0);
                var deriv2 = Acosh(Math.Exp(Ln2 / f) / 2) / Ln2;
                var deriv3 = Math.Exp(Ln2 / f) / (2.0 * f * deriv1);

                return deriv2 - deriv3;
            }

            private bool ExecuteIteration()
            {
                // Takes a Newton step from rts unless that step would be unsuitable, in which case
                // it halves the bracket instead.
                if (ShouldSwitchToBiSection())
                {
                    dxold = dx;
                    dx = 0.5 * (xh - xl);
                    rts = xl + dx;
                }
                else
                {
                    dxold = dx;
                    dx = f / df;
                    rts -= dx;
                }

                if (Math.Abs(dx) < Accuracy)
                {
                    return true;
                }

                f = VanDerPauwEquation(rts, q);
                df = DerivativeOfVanDerPauw(rts);

                // Moves whichever bracket end has the same sign as the new value, which keeps the
                // root enclosed.
                if (f < 0.0)
                {
                    xl = rts;
                }
                else
                {
                    xh = rts;
                }

                return false;
            }

            private bool ShouldSwitchToBiSection()
            {
                var c1 = (rts - xh) * df - f;
                var c2 = (rts - xl) * df - f;

                // c1 and c2 having the same sign means the Newton step would leave [xl, xh]; the
                // second test catches a Newton step larger than half the step taken before the
                // last one.
                return c1 * c2 >= 0.0 || Math.Abs(2.0 * f) > Math.Abs(dxold * df);
            }
        }
    }
}
