/*
 * Maps between names and values of T through two static tables shared by all instances with the
 * same T, so each instance wraps one registered value. AddValues must register a name and value
 * pair before the string or T constructors accept it. Instances convert implicitly to T and
 * explicitly to their registered name, and compare and hash by the wrapped value alone.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TaltaVan.Types
{
    [System.Serializable]
    public class TASEEnumBase<T>
    {
        /// <summary>
        /// Each closed generic type has its own pair of tables. Add throws on a duplicate name or
        /// value, and because ms_vals is filled first, a duplicate value leaves its name in ms_vals
        /// only.
        /// </summary>
        static Dictionary<string, T> ms_vals = new Dictionary<string, T>();
        static Dictionary<T, string> ms_rvals = new Dictionary<T, string>();

        protected T l;

        public static void AddValues(string s, T v)
        {
            ms_vals.Add(s, v);
            ms_rvals.Add(v, s);
        }

        public static implicit operator T(TASEEnumBase<T> x)
        {
            return x.l;
        }

        public TASEEnumBase(string p)
        {
            string v = p;
            // A null or empty name falls back to the first registered key containing a space, in
            // dictionary enumeration order. If there is no such key, v still equals p and the
            // constructor throws.
            if (string.IsNullOrEmpty(p))
            {
                foreach(var k in ms_vals.Keys)
                {
                    if (Regex.Match(k, " +").Success)
                    {
                        v = k;
                        break;
                    }
                }

                if (v == p)
                {
                    throw new Exception(l.GetType().Name + "Can't be created from empty string");
                }
            }

            if( !ms_vals.ContainsKey( v ) )
            {
                throw new Exception( "Unrecognized " + l.GetType().Name + ": " + v );
            }
            l = ms_vals[ v ]; 
        }

        public TASEEnumBase(T p)
        {
            if( !ms_rvals.ContainsKey( p ) )
            {
                throw new Exception( "Unrecognized " + l.GetType().Name + ": " + p );
            }
            l = p;
        }

        public TASEEnumBase()
        {
            // Takes the first value Enum.GetValues returns, so T must be an enum. This value isn't
            // checked against the tables, and ToString throws KeyNotFoundException if it was never
            // registered.
            Array a = Enum.GetValues(typeof(T));
            l = (T) a.GetValue(0);
        }

        public override string ToString()
        {
            return ms_rvals[l];
        }

        public static explicit operator string(TASEEnumBase<T> x)
        {
            return x.ToString();
        }

        public static bool operator ==(TASEEnumBase<T> a, TASEEnumBase<T> b)
        {
            // If both are null, or both are same instance, return true.
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // Return true if the fields match:
            return a.l.Equals(b.l);
        }

        public static bool operator !=(TASEEnumBase<T> a, TASEEnumBase<T> b)
        {
            return !(a == b);
        }

        public override bool Equals(System.Object o)
        {
            if (o == null)
            {
                return false;
            }

            TASEEnumBase<T> p = o as TASEEnumBase<T>;
            if ((object)p == null)
            {
                return false;
            }

            // Return true if the fields match:
            return l.Equals(p.l);
        }

        public override int GetHashCode()
        {
            return l.GetHashCode();
        }
    }
}
