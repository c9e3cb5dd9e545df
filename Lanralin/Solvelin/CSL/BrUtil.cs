/*
 * Packs a double into an int and back, with low tag bits giving the scale. An even code is a whole
 * number shifted left by one. Odd codes carry hundredths, ten-thousandths or thousands. The static
 * oldSecVals flag switches both directions to a plain hundredths format, so it must be the same
 * when encoding and decoding.
 */
using System;

namespace Solvelin.CSL
{
    public sealed class BrUtil
    {
        public static bool oldSecVals = false;
        static double[] multby = { 0.0001, 1e-6, 1e-8, 1000.0 };

        private BrUtil() { }

        private static Int32 ChopDoubleToLong(double v)
        {
            return (int)v;
        }

        public static int dtosv(double v)
        {
            double av = v;
            double plus = 0.5;

            if (av < 0)
            {
                av = -v;
                plus = -0.5;
            }

            if (av >= 5000000.0)
            {
                if (av >= 100000000000.0)
                {
                    v = (v > 0) ? (99999999000.0) : (-99999999000.0);
                }
                if (av >= 1000000000.0)
                {
                    // Tag 13 sets the bits that select multby[3], so svtod multiplies by 1000:
                    // 2,500,000,000 is stored as 2,500,000.
                    return ((int)((v * 0.001) + plus) << 4) + 13;
                }
                return (int)(v + plus) << 1;
            }
            Int32 l = ChopDoubleToLong(v);
            if (l == v)
            {
                return l << 1;
            }
            if (oldSecVals)
            {
                l = ChopDoubleToLong((v * 100) + plus);
                if (l % 100 != 0)
                {
                    return (l << 1) | 1;
                }
                return (l / 100) << 1;
            }
            // Above 13420 the value times 10000, shifted left by four, would pass int.MaxValue.
            // For example 1.2345 gives 12345, encoded as (12345<<4)|1 = 197521, and svtod returns
            // 12345*0.0001.
            if (av <= 13420.0)
            {
                l = ChopDoubleToLong((v * 10000) + plus);
                if (l % 100 != 0)
                {
                    return (l << 4) | 1;
                }
            }
            l = ChopDoubleToLong((v * 100) + plus);
            if (l % 100 != 0)
            {
                // For example 20000.5 gives 2000050, encoded as (2000050<<2)|3; svtod shifts right
                // by two and multiplies by 0.01.
                return (l << 2) | 3;
            }
            return (l / 100) << 1;
        }

        public static double svtod(Int32 val)
        {
            if ((val & 1) == 0)
            {
                return val >> 1;
            }
            if (oldSecVals)
            {
                return (val >> 1) * 0.01;
            }
            if ((val & 3) == 3)
            {
                val >>= 2;
                if (val % 100 != 0)
                {
                    return val * 0.01;
                }
                return val * 0.01 * 0.015625;
            }
            return (val >> 4) * multby[(val & 12) >> 2];
        }


        /// <summary>
        /// The decoded value is truncated toward zero, so 1.2345 yields 1.
        /// </summary>
        public static int svtoi(int l)
        {
            return (int)svtod(l);
        }

    }////
}
