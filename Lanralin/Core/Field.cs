/*
 * Describes a data field addressed by text of the form symbol@namespace@provider, with an optional
 * trailing {context}. The full-symbol constructor and the FullSymbol setter split such text into
 * m_Symbol, NameSpace, DataProvider and Context, and the FullSymbol getter rebuilds it from them.
 * Equality and the cached hash both go through that rebuilt string. FieldChain is a FieldInfo
 * flagged as a chain that holds its member FieldInfos in Content.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class Field : CoreStringObject
    {
        [DataMember]
        public string NameSpace;

        /// <summary>
        /// May be null.
        /// </summary>
        [DataMember]
        public string DataProvider;

        /// <summary>
        /// May be null.
        /// </summary>
        [DataMember]
        public Context Context;

        /// <summary>
        /// Lazy, single-threaded, is reset when FullSymbol is set
        /// </summary>
        int m_HashCode;

        /// <summary>
        /// The base constructor has already rejected null and lowercased the symbol. A symbol with
        /// '@' is refused because FullSymbol joins the parts with '@' and reparsing splits on it. A
        /// non-null namespace is validated, then lowercased.
        /// </summary>
        protected Field(string symbol, string nameSpace)
            : base(symbol)
        {
            if (symbol.IndexOf('@') != -1)
                throw new Exception("Bad symbol name- cannot contain '@'");
            if (!IsValidNamspace(nameSpace))
                throw new Exception("Field: invalid namespace name");
            if (nameSpace != null)
                NameSpace = nameSpace.ToLower();
        }

        public Field(string fullSymbol)
            : base(fullSymbol)
        {
            // The base constructor has already lowercased the text, so "ONELINE@@OPENPRICE" parses
            // to symbol "oneline", NameSpace "" and DataProvider "openprice".
            this.FullSymbol = m_Symbol;
            if (!IsValidNamspace(this.NameSpace))
                throw new Exception("Field: invalid namespace name");
        }

        public Field() { }

        /// <summary>
        /// e.g. ONELINE@@OPENPRICE
        /// </summary>
        [DataMember]
        public string FullSymbol
        {
            get
            {
                if (m_Symbol == null)
                    return null;
                string fullSymbol = m_Symbol;
                string nameSpace = NameSpace ?? String.Empty;
                string provider = DataProvider ?? String.Empty;
                // A provider forces the namespace slot even when it is empty, so the example above
                // rebuilds as "oneline@@openprice". Null and empty parts rebuild the same, which
                // makes such Fields equal.
                if (provider != String.Empty)
                    fullSymbol += "@" + nameSpace + "@" + provider;
                else if (nameSpace != String.Empty)
                    fullSymbol += "@" + nameSpace;
                if (Context != null)
                    fullSymbol += "{" + Context.ToString() + "}";
                return fullSymbol;
            }
            set
            {
                if (value == null)
                    throw new Exception("Field: FullSymbol cannot be null");
                // No lowercasing or namespace check happens on this path; only the constructors do
                // those.
                SetFullSymbol(value);
                m_HashCode = 0;
            }
        }

        [XmlIgnore]
        public string SymbolWithNamSpace
        {
            get
            {
                if (m_Symbol == null)
                    return null;
                string fullSymbol = m_Symbol;
                string nameSpace = NameSpace ?? String.Empty;
                if (nameSpace != String.Empty)
                    fullSymbol += "@" + nameSpace;
                return fullSymbol;
            }
        }

        private void SetFullSymbol(string value)
        {
            // Clearing Context first keeps an old context from surviving. The empty test must come
            // before value[value.Length - 1], which would be index -1 for "", and text with no '@'
            // that does not end in '}' is stored whole.
            Context = null;
            // Shortcuts
            if (value == "" || value.IndexOf('@') < 0 && value[value.Length - 1] != '}')
            {
                NameSpace = null;
                DataProvider = null;
                m_Symbol = value;
                return;
            }
            // Separate into context and the rest
            var splitBySign = value.Split('@');
            // Only text ending in '}' has its last '@' part examined for a context; if one is
            // taken, that part is replaced by the trimmed pre text before the parts are assigned
            // below.
            if (value[value.Length - 1] == '}' && splitBySign[splitBySign.Length - 1] == (rx)"\\{[^\\}]+\\}$")
            {
                var contextString = rx.D0;
                var pre = rx.Pre.Trim();
                Context = new Context(contextString);
                splitBySign[splitBySign.Length - 1] = pre;
            }

            // Parts map by position: "a@ns@prov" gives symbol "a", NameSpace "ns" and DataProvider
            // "prov"; "a@ns" leaves DataProvider null, and any parts after the third are ignored.
            NameSpace = splitBySign.Length > 1 ? splitBySign[1] : null;
            DataProvider = splitBySign.Length > 2 ? splitBySign[2] : null;
            m_Symbol = splitBySign[0];
        }

        public string GetContextString()
        {
            if (Context == null)
                return null;
            return Context.ToString();
        }

        /// <summary>
        /// Assigning NameSpace, DataProvider, Context or Symbol directly does not clear the cache,
        /// so only changes made through FullSymbol are reflected in later hashes.
        /// </summary>
        public override int GetHashCode()
        {
            if (m_HashCode == 0)
                m_HashCode = FullSymbol.GetHashCode();
            return m_HashCode;
        }

        public override bool Equals(object obj)
        {
            var o = obj as Field;
            if (o == null)
                return false;
            if (string.Compare(this.FullSymbol, o.FullSymbol) != 0)
                return false;
            return true;
        }

        public override string ToString()
        {
            return FullSymbol.ToString();
        }

        /// <summary>
        /// Null or empty counts as valid, so a Field may have no namespace.
        /// </summary>
        public static bool IsValidNamspace(string ns)
        {
            if (String.IsNullOrEmpty(ns))
                return true;
            return ns == (rx)"^[a-zA-Z][A-Za-z!_\\d$]*";
        }

        [XmlIgnore]
        public readonly static Field Empty = new Field("");
    }

    [DataContract(Namespace = "")]
    public class FieldChain : FieldInfo
    {
        [DataMember]
        public FieldInfo[] Content;

        public FieldChain(string symbol, string caption)
            : this(symbol, caption, null)
        {

        }

        /// <summary>
        /// The two-argument form passes a null source; both forms mark the FieldInfo as a chain.
        /// </summary>
        public FieldChain(string symbol, string caption, string source)
            : base(symbol, caption, source)
        {
            this.IsChain = true;
        }
    }


    public class FieldChainList : List<FieldChain> { }

}
