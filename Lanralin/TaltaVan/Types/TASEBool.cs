/*
 * Turns single-character flag strings into booleans. Each subclass accepts only "1" or "0" and
 * keeps the raw text for ToString, while the base class converts implicitly to bool.
 */
using System;

namespace TaltaVan.Types
{
    public abstract class TASEBool
    {
        protected bool l;

        protected String s;

        /// <summary>
        /// Reads the stored flag directly, so converting a null reference throws
        /// NullReferenceException.
        /// </summary>
        public static implicit operator bool(TASEBool x)
        {
            return x.l;
        }

        protected TASEBool()
        {
        }

        public override String ToString()
        {
            return l.ToString();
        }

    }

    [Serializable]
    public class TASETAIndex : TASEBool
    {
        public TASETAIndex(String p)
        {
            s = p;
            switch (p)
            {
                case "1":
                    l = true;
                    break;
                case "0":
                    l = false;
                    break;
                // Any other input throws, including null, empty or padded text such as " 1", so a
                // bad field stops construction instead of defaulting to false.
                default:
                    throw new System.Exception("Unrecognized value - " + p);
            }
        }

        public override String ToString()
        {
            return s;
        }
    }

    [Serializable]
    public class TASEThousandIndicator : TASEBool
    {
        public TASEThousandIndicator(String p)
        {
            s = p;
            switch (p)
            {
                case "1":
                    l = true;
                    break;
                case "0":
                    l = false;
                    break;
                default:
                    throw new System.Exception("Unrecognized value - " + p);
            }
        }

        public override String ToString()
        {
            return s;
        }
    }

}
