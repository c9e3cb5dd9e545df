/*
 * Wraps decimals parsed from feed text and formats them as fixed-width columns. The base class
 * parses a string or takes a decimal, and it converts implicitly to decimal and string. Each
 * subclass adds an implicit conversion from decimal and overrides ToString with its own width,
 * blanking and sign rules.
 */
using System;


namespace TaltaVan.Types
{
    [Serializable]
    public class TASEDecimalBase
    {
        protected decimal d;

        public static implicit operator decimal(TASEDecimalBase x)
        {
            return x.d;
        }

        /// <summary>
        /// Uses the raw decimal's ToString, not the overridden column format, so string conversion
        /// of any subclass gives plain digits; a price of 5 converts to "5", not "      5".
        /// </summary>
        public static implicit operator string(TASEDecimalBase x)
        {
            return x.d.ToString();
        }

        public static implicit operator TASEDecimalBase(decimal x)
        {
            return new TASEDecimalBase(x);
        }

        public TASEDecimalBase(string p)
        {
            // Whitespace-only text gives zero. Otherwise decimal.Parse follows the current culture
            // and throws on non-numeric text, and a null string throws at Trim.
            if (p.Trim().Length == 0)
                d = decimal.Zero;
            else
                d = decimal.Parse( p );
        }
        
        public TASEDecimalBase(decimal p)
        {
            d = p;
        }

        protected TASEDecimalBase()
        {
        }

        public override string ToString()
        {
            return d.ToString();
        }
    }

    [Serializable]
    public class TASECTCILimitDecimal : TASEDecimalBase
    {
        public TASECTCILimitDecimal(string p)
            : base(p)
        {
        }

        public TASECTCILimitDecimal(decimal p)
            : base(p)
        {
        }

        public override string ToString()
        {
            // Zero-padded to nine digits with no decimals, so 1234 prints "000001234" and 12.6
            // rounds to "000000013".
            return d.ToString("000000000");
        }

        public static implicit operator TASECTCILimitDecimal(decimal x)
        {
            return new TASECTCILimitDecimal(x);
        }
    }

    [Serializable]
    public class TASEDecimalPrice : TASEDecimalBase
    {
        public TASEDecimalPrice(string p)
            : base(p)
        {
        }

        public TASEDecimalPrice(decimal p)
            : base(p)
        {
        }

        public static implicit operator TASEDecimalPrice(decimal x)
        {
            return new TASEDecimalPrice(x);
        }

        public override string ToString()
        {
            // Whole numbers print without decimals and other values with two, right-aligned to
            // seven characters. For example, 150 gives "    150" and 12.5 gives "  12.50". Zero
            // gives seven spaces and 0.5 gives "    .50", because '#' drops a lone zero. Whole
            // values beyond the Int32 range throw OverflowException.
            if( decimal.Compare(d,decimal.Truncate(d))==0)
                return Convert.ToInt32(d).ToString("#######").PadLeft(7);
            else
                return d.ToString("####.00").PadLeft(7);
        }
    }

    [Serializable]
    public class TASEDecimalExercisePrice : TASEDecimalBase
    {
        public TASEDecimalExercisePrice(string p)
            : base(p)
        {
        }

        public TASEDecimalExercisePrice(decimal p)
            : base(p)
        {
        }

        public static implicit operator TASEDecimalExercisePrice(decimal x)
        {
            return new TASEDecimalExercisePrice(x);
        }

        public override string ToString()
        {
            // Zero prints as nine spaces, leaving a blank column; 85 gives "    85.00".
            if (d == 0)
                return "         ";
            return d.ToString("######.00").PadLeft(9);
        }
    }

    [Serializable]
    public class TASEDecimalChangePrice : TASEDecimalBase
    {
        public TASEDecimalChangePrice(string p)
            : base(p)
        {
        }

        public TASEDecimalChangePrice(decimal p)
            : base(p)
        {
        }
        
        public static implicit operator TASEDecimalChangePrice(decimal x)
        {
            return new TASEDecimalChangePrice(x);
        }

        public override string ToString()
        {
            // This is a three-section format, so positives get "+", negatives get "-", and zero
            // gets eight spaces. For example, 1.5 gives "   +1.50" and -0.3 gives "   -0.30". A
            // value such as 0.001 that rounds to zero also falls into the blank section.
            return d.ToString("+###0.00;-###0.00;        ").PadLeft(8);
        }

    }

    [Serializable]
    public class TASEDecimalChangePriceYield : TASEDecimalBase
    {
        public TASEDecimalChangePriceYield(string p)
            : base(p)
        {
        }

        public TASEDecimalChangePriceYield(decimal p)
            : base(p)
        {
        }

        public static implicit operator TASEDecimalChangePriceYield(decimal x)
        {
            return new TASEDecimalChangePriceYield(x);
        }

        public override string ToString()
        {
            // Zero prints as eight blanks. The single-section format keeps the minus sign, so -3.2
            // gives "   -3.20".
            if (d == decimal.Zero)
                return "        ";
            return d.ToString("#####.00").PadLeft(8);
        }
    }

    [Serializable]
    public class TASEDecimalYiled : TASEDecimalBase
    {
        public TASEDecimalYiled(string p)
            : base(p)
        {
        }

        public TASEDecimalYiled(decimal p)
            : base(p)
        {
        }

        public static implicit operator TASEDecimalYiled(decimal x)
        {
            return new TASEDecimalYiled(x);
        }
        public override string ToString()
        {
            // Same scheme at width seven, so 4.75 gives "   4.75".
            if (d == decimal.Zero)
                return "       ";
            return d.ToString("####.00").PadLeft(7);
        }
    }

    [Serializable]
    public class TASEDecimalIndexValue : TASEDecimalBase
    {
        public TASEDecimalIndexValue(string p)
            : base(p)
        {
        }

        public TASEDecimalIndexValue(decimal p)
            : base(p)
        {
        }

        public static implicit operator TASEDecimalIndexValue(decimal x)
        {
            return new TASEDecimalIndexValue(x);
        }

        public override string ToString()
        {
            // Zero is not blanked here and prints as "    .00", because '#' drops the integer
            // zero.
            return d.ToString("####.00").PadLeft(7);
        }
    }

    [Serializable]
    public class TASEDecimalOpenInterestPercentage : TASEDecimalBase
    {
        public TASEDecimalOpenInterestPercentage(string p)
            : base(p)
        {
        }

        public TASEDecimalOpenInterestPercentage(decimal p)
            : base(p)
        {
        }

        public static implicit operator TASEDecimalOpenInterestPercentage(decimal x)
        {
            return new TASEDecimalOpenInterestPercentage(x);
        }

        public override string ToString()
        {
            if (d < decimal.Zero)
            {
                // Magnitudes up to 100 keep one decimal and larger ones are rounded to whole
                // numbers, so the signed text fits the 7-character column, e.g. -12.34 gives "
                //  -12.3" and 250 gives "   +250".
                if (d >= -100)
                    return ("-" + (-d).ToString("###0.0")).PadLeft(7);
                else
                    return ("-" + (-d).ToString("######")).PadLeft(7);
            }
            else if (d > decimal.Zero)
            {
                // The 100 boundary is inclusive, so 100 prints " +100.0" while 100.4 prints "
                // +100".
                if (d <= 100)
                    return ("+" + d.ToString("###0.0")).PadLeft(7);
                else
                    return ("+" + d.ToString("######")).PadLeft(7);
            }
            else
                return "    0.0";
        }
    }
}
