/*
 * Base for objects identified by one symbol string. The symbol constructor lowercases ASCII
 * letters and strips the old "solvelin:" prefix; equality, hash and text all come from that
 * symbol.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    /// <summary>
    /// Provides "value semantics" for string wrapper objects.
    /// 
    /// </summary>
    [DataContract(Namespace = "")]
    public class CoreStringObject
    {
        private const string prefix = "solvelin:";

        protected string m_Symbol = string.Empty;

        public CoreStringObject() { }

        protected CoreStringObject(string symbol)
        {
            if (symbol == null)
                throw new Exception("CoreStringObject with null symbol is illegal");
            // Lowercasing runs before the prefix check, so "SOLVELIN:Abc" becomes "abc".
            m_Symbol = symbol.FastToLower();
            RemoveOldStylePrefix();
        }

        [DataMember]
        public string Symbol
        {
            get { return m_Symbol; }
            // The setter stores the value as given, with no lowercasing or prefix removal, so a
            // symbol set here may differ in case from a constructed one and then compares unequal.
            set { m_Symbol = value; }
        }

        protected virtual void RemoveOldStylePrefix()
        {
            // The length test keeps a symbol that is exactly "solvelin:", which would otherwise
            // become empty.
            if (m_Symbol != null && m_Symbol.Length > prefix.Length && m_Symbol[0] == prefix[0] && m_Symbol.StartsWith(prefix))
                m_Symbol = m_Symbol.Remove(0, prefix.Length);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is CoreStringObject o))
                return false;
            return Symbol == o.Symbol;
        }

        public override int GetHashCode()
        {
            return m_Symbol.GetHashCode();
        }

        public override string ToString()
        {
            return m_Symbol;
        }

        public virtual bool IsEmpty
        {
            get
            {
                return String.IsNullOrEmpty(m_Symbol);
            }
        }

    }
}
