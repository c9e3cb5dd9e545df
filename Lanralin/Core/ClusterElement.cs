/*
 * Holds one cluster symbol with its kind and an optional context, all three marked as DataMember
 * fields. ToString renders the symbol by kind and puts any context in front, and Equals and
 * GetHashCode both use all three fields, so equal elements hash alike.
 */
using System;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    /// <summary>
    /// One symbol in a cluster; equality and hashing use Symbol, Kind and Context together.
    /// </summary>
    public class ClusterElement
    {
        [DataMember]
        public String Symbol;
        [DataMember]
        public ClusterElementKind Kind;
        [DataMember]
        public String Context;
        public ClusterElement() { }
        public ClusterElement(String s, ClusterElementKind k, String context = null)
        {
            Symbol = s;
            Kind = k;
            Context = context;
        }

        public override string ToString()
        {
            String s;

            switch (Kind)
            {
                case ClusterElementKind.Leaf:
                case ClusterElementKind.Chain:
                case ClusterElementKind.Operator:
                case ClusterElementKind.Field:
                    s = Symbol;
                    break;

                case ClusterElementKind.Header:
                    // A header is wrapped in single quotes, so Symbol Total prints as 'Total'.
                    s = String.Format("'{0}'", Symbol);
                    break;

                default:
                    // An unrecognised kind returns here, so no context prefix is added.
                    return "Error";
            }
            
            // With Context "x" and Symbol "a", a leaf prints as {x}a.
            if (Context != null)
                s = "{" + Context + "}" + s;
            return s;
        }
        public override bool Equals(object obj)
        {
            ClusterElement n = obj as ClusterElement;
            if (n == null )
                return false;
            // String == compares by value, and two null Contexts count as equal.
            return Symbol == n.Symbol && Kind == n.Kind && Context == n.Context;
        }
        public override int GetHashCode()
        {
            // A null Symbol hashes to 0 whatever Kind and Context are, which still agrees with
            // Equals.
            if (Symbol == null)
                return 0;
            int x = Symbol.GetHashCode() ^ Kind.GetHashCode();

            // A null Context adds nothing, so the hash is Symbol's hash XOR Kind's hash.
            if (Context != null)
                x ^= Context.GetHashCode();

            return x;
        }
    }
}
