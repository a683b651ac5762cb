using System;

namespace Utilities
{
    /// <summary>
    /// Numeric helpers for the configuration editors.
    /// </summary>
    public static class Formulas
    {
        /// <summary>
        /// Numerator over denominator
        /// </summary>
        public struct Fraction
        {
            public int N;
            public int D;
        }

        /// <summary>
        /// Finds the fraction with the smallest denominator whose value lies within
        /// of64_accuracy * |value| of the value. Example: 31.25 gives 125/4, and pi with 0.001 gives
        /// 22/7.
        /// </summary>
        public static Fraction RealToFraction(double of64_value, double of64_accuracy)
        {
            double f64_tolerance = Math.Abs(of64_accuracy * of64_value);
            double f64_low = Math.Max(Math.Abs(of64_value) - f64_tolerance, 0.0);
            double f64_high = Math.Abs(of64_value) + f64_tolerance;

            // The value is written as (s64_n0 * y + s64_n1) / (s64_d0 * y + s64_d1), where y runs
            // over [f64_low, f64_high]. Each step takes the whole part of the interval off y and
            // replaces y by the reciprocal of the rest, until a whole number lies in the interval;
            // the first such number gives the smallest denominator.
            long s64_n0 = 1, s64_n1 = 0, s64_d0 = 0, s64_d1 = 1;
            while (true)
            {
                double f64_whole = Math.Ceiling(f64_low);
                if (f64_whole <= f64_high)
                {
                    long s64_whole = (long)f64_whole;
                    int sn_sign = (of64_value < 0) ? -1 : 1;
                    return new Fraction { N = sn_sign * (int)(s64_n0 * s64_whole + s64_n1), D = (int)(s64_d0 * s64_whole + s64_d1) };
                }

                double f64_floor = Math.Floor(f64_low);
                long s64_floor = (long)f64_floor;
                long s64_temp = s64_n0;
                s64_n0 = s64_n0 * s64_floor + s64_n1;
                s64_n1 = s64_temp;
                s64_temp = s64_d0;
                s64_d0 = s64_d0 * s64_floor + s64_d1;
                s64_d1 = s64_temp;

                double f64_temp = f64_low;
                f64_low = 1.0 / (f64_high - f64_floor);
                f64_high = 1.0 / (f64_temp - f64_floor);
            }
        }
    }
}
