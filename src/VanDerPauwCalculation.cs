/*
 * Finds the van der Pauw correction factor for a given q, keeping the result between 0.01 and 1.
 * CalculateFactor wraps the value in a FactorCalculation, which first replaces a q below 1 with
 * its reciprocal. It then returns a fixed small factor for very large q, a polynomial
 * approximation near 1, or the result of a numeric root search otherwise. The root search runs in
 * VanDerPauwEquationSolver, which brackets the root between the small and large factor and mixes
 * Newton steps with bisection.
 */
using MathNet.Numerics;
using System;

namespace PrisaDex
{
    public static class VanDerPauwCalculation
    {
        public static double CalculateFactor(double q)
        {
            var curveFunction = new FactorCalculation(q);

            return curveFunction.CalculateFactor();
        }

        private class FactorCalculation
        {
            public FactorCalculation(double q)
            {
                // These are the limits used by DoCalculateFactor: q above 1e8 maps straight to the
                // small factor, and q below 1.1 uses the approximation. Every result is clipped to
                // [SmallF, LargeF].
                MaxQ = 100000000;
                MinQ = 1.1;
                LargeF = 1;
                SmallF = 0.01;
                this.q = q;
            }

            private double MaxQ { get; set; }
            private double MinQ { get; set; }
            private double LargeF { get; set; }
            private double SmallF { get; set; }
            private double q;

            public double CalculateFactor()
            {
                TakeReciprocalIfNecessary();

                return DoCalculateFactor();
            }

            /// <summary>
            /// Makes q at least 1 so the ranges below work for either ordering; for example, 0.5
            /// becomes 2. A q of 0 becomes positive infinity, which exceeds MaxQ and yields SmallF.
            /// </summary>
            private void TakeReciprocalIfNecessary()
            {
                if (q < 1)
                {
                    q = 1 / q;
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

            /// <summary>
            /// Series in z = (q-1)/(q+1). At q = 1, z is 0 and the factor is exactly 1.
            /// </summary>
            private double ApproximateVanDerPauwEquation()
            {
                var z = (q - 1) / (q + 1);
                var z2 = z * z;
                var z4 = z2 * z2;

                return 1.0 - (c2 * z2) - (c4 * z4);
            }

            /// <summary>
            /// Solves only when the equation changes sign between SmallF and LargeF; the negated
            /// test also sends a NaN product to the solver. With no sign change it returns 0, which
            /// ClipResult raises to SmallF.
            /// </summary>
            private double SolveVanDerPauwEquation()
            {
                var ya = VanDerPauwEquationSolver.VanDerPauwEquation(SmallF, q);
                var yb = VanDerPauwEquationSolver.VanDerPauwEquation(LargeF, q);

                if (!(ya * yb >= 0))
                {
                    return DoSolveVanDerPauwEquation();
                }

                return 0.0;
            }

            private double ClipResult(double f)
            {
                if (f < SmallF)
                {
                    return SmallF;
                }

                if (f > LargeF)
                {
                    return LargeF;
                }
                return f;
            }

            private double DoSolveVanDerPauwEquation()
            {
                var vanderPauwSolver = new VanDerPauwEquationSolver(q, SmallF, LargeF);
                var solution = vanderPauwSolver.Solve();

                return solution;
            }

            private const double c2 = 0.34657359027997264;
            private const double c4 = 0.09236119914713957;
        }

        private class VanDerPauwEquationSolver
        {
            public VanDerPauwEquationSolver(double q, double smallF, double largeF)
            {
                MaxIteration = 200;
                Accuracy = 0.00001;
                this.q = q;

                // Orients the bracket so the equation is negative at xl and positive at xh, which
                // ExecuteIteration relies on when it moves an end. The search starts at the
                // middle, which is 0.505 for the default bounds.
                if (VanDerPauwEquation(smallF, this.q) < 0)
                {
                    xl = smallF;
                    xh = largeF;
                }
                else
                {
                    xl = largeF;
                    xh = smallF;
                }

                rts = .5 * (smallF + largeF);
                dxold = Math.Abs(largeF - smallF);
                dx = dxold;
                f = VanDerPauwEquation(rts, this.q);
                // The derivative is first evaluated at the midpoint and refreshed at each new
                // estimate, so the Newton steps use the current slope.
                df = DerivativeOfVanDerPauw(rts);
            }

            private double Accuracy { get; set; }

            private int MaxIteration { get; set; }

            /// <summary>
            /// Evaluates (1-q)/(1+q) plus f/ln2 times acosh(exp(ln2/f)/2). At f equal to 1 the
            /// second term is zero (acosh of 1), so it is skipped; for q = 3 the value there is
            /// -0.5.
            /// </summary>
            public static double VanDerPauwEquation(double f, double q)
            {
                var result = (1 - q) / (1 + q);

                if (!f.AlmostEqual(1, 1e-50))
                {
                    result += f / Ln2 * Acosh(Math.Exp(Ln2 / f) / 2);
                }

                return result;
            }

            private readonly double q;
            private double df;
            private double xh;
            private double xl;
            private double rts;
            private double dxold;
            private double dx;
            private double f;
            private const double Ln2 = 0.693147180559945;

            /// <summary>
            /// Runs at most 200 iterations and returns the latest estimate whether or not the step
            /// fell below Accuracy.
            /// </summary>
            public double Solve()
            {
                for (var j = 0; j < MaxIteration; j++)
                {
                    if (ExecuteIteration())
                    {
                        break;
                    }
                }
                return rts;
            }


            /// <summary>
            /// Returns 0 for arguments below 1, where the real inverse hyperbolic cosine is
            /// undefined.
            /// </summary>
            private static double Acosh(double value)
            {
                return value < 1 ? 0 : Math.Log(value + Math.Sqrt(value * value - 1));
            }

            private static double DerivativeOfVanDerPauw(double f)
            {
                var dF1 = Math.Sqrt((Math.Exp(2 * Ln2 / f) / 4) - 1);
                var dF2 = Acosh(Math.Exp(Ln2 / f) / 2) / Ln2;
                var dF3 = (Math.Exp(Ln2 / f) / (2 * f * dF1));
                var dF = dF2 - dF3;
                return dF;
            }

            /// <summary>
            /// A step shorter than 0.00001 ends the search before f and df are refreshed. Otherwise
            /// the new estimate replaces whichever end has the same sign, so the root stays
            /// bracketed.
            /// </summary>
            private bool ExecuteIteration()
            {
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
                    rts = rts - dx;
                }

                if (Math.Abs(dx) < Accuracy)
                {
                    return true;
                }

                f = VanDerPauwEquation(rts, q);
                df = DerivativeOfVanDerPauw(rts);

                if (f < 0)
                {
                    xl = rts;
                }
                else
                {
                    xh = rts;
                }

                return false;
            }

            /// <summary>
            /// Chooses bisection when the Newton step would land outside [xl, xh], or when that
            /// step would not be shorter than half the step before last.
            /// </summary>
            private bool ShouldSwitchToBiSection()
            {
                var step1 = ((rts - xh) * df) - f;
                var step2 = ((rts - xl) * df) - f;

                return step1 * step2 >= 0 || Math.Abs(2.0 * f) > Math.Abs(dxold * df);
            }
        }
    }
}
