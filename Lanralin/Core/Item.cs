using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using fastJSON;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class Item : CoreStringObject
    {
        /// <summary>
        /// Nice name for view 
        /// null or "" meens default view
        /// </summary>
        [DataMember]
        public string ViewType;
        /// <summary> Context retreived from spread row.  
        /// Context like "{T0,T1,T2}" means case when this row will  show T0 after T1 and T2 before T1
        /// Seated to null by default 
        /// </summary>
        [DataMember]
        public Context Context;

        private int m_HashCode;

        /// <summary>
        /// Create Item from string WITHOUT view name
        /// </summary>
        /// <param name="symbol">Plain symbol name</param>
        /// <param name="viewType">Nice name for view- usually empty string or null</param>
        protected Item(string symbol, string viewType) : base(symbol)
        {
            // '@' separates the view in the full symbol, so a plain symbol containing it could not
            // round-trip.
            if (symbol.IndexOf('@') != -1) throw new Exception("Bad symbol name- cannot contain '@'");
            ViewType = viewType;
        }

        /// <summary>
        /// Create Item from string 
        /// </summary>
        /// <param name="fullSymbol">FullSymbol in @"{context}symbol@view"</param>
        public Item(string fullSymbol) : base(fullSymbol)
        {
            FullSymbol = fullSymbol;
        }

        /// <summary>
        /// Item's full symbol with context and view
        /// </summary>
        [DataMember]
        public string FullSymbol
        {
            get { return GetFullSymbol(true, true); }
            set
            {
                if (value == null) throw new Exception("Item: FullSymbol cannot be null");
                SetFullSymbol(value);
                // Resetting the cached hash makes GetHashCode recompute it from the new
                // UniqueSymbol. Context or ViewType set directly do not reset it.
                m_HashCode = 0;
            }
        }

        /// <summary> Unique symbol (symbol+context) </summary>
        [XmlIgnore]
        public string UniqueSymbol
        {
            get { return GetFullSymbol(false, true); }
        }

        /// <summary> Regular symbol without context </summary>
        [XmlIgnore]
        public string NoContextSymbol
        {
            get { return GetFullSymbol(true, false); }
        }

        /// <summary> All symbol parts without object type: [context]symbol@[view] </summary>
        private string GetFullSymbol(bool withview, bool withcontext)
        {
            if (m_Symbol == null) return null;
            string res = m_Symbol;
            if (withcontext && Context != null)
                res = "{" + Context + "}" + m_Symbol;
            string view = ViewType ?? string.Empty;
            if (withview && view != string.Empty)
                res = res + "@" + view;
            return res;
        }

        /// <summary> Set all symbol parts without object type: [context]symbol@[view] </summary>
        private void SetFullSymbol(string fs)
        {
            if (fs == "")
            {
                ViewType = null;
                m_Symbol = fs;
                return;
            }
            // A leading "{...}" is taken as the context and the rest is parsed as symbol and view.
            // Example: "{T0,T1}abc@v" gives context T0,T1, symbol abc, view v.
            if (fs[0] == '{' && fs == (rx)@"^\{[^\}]+\}")
            {
                var strcontext = rx.D0;
                fs = rx.Post;
                Context = new Context(strcontext);
            }

            if (fs.IndexOf('@') < 0)
            {
                ViewType = null;
                // Symbols are stored lower-cased, so equality and hashing ignore the case of the
                // symbol but not of the context.
                m_Symbol = fs.FastToLower();
                return;
            }

            string[] ss = fs.Split('@');
            // Only the first two '@' parts are used, so "a@b@c" gets view "b".
            if (ss.Length > 1) ViewType = ss[1];
            else ViewType = null;
            m_Symbol = ss[0].FastToLower();
        }

        public string GetContextString()
        {
            if (Context == null) return null;
            return Context.ToString();
        }

        public bool SameSymbol(object obj)
        {
            Item that = obj as Item;
            if (that == null) return false;
            if (string.Compare(Symbol, that.Symbol) != 0) return false;
            return true;
        }

        public override int GetHashCode()
        {
            // A hash of exactly 0 is recomputed on every call, which gives the same result.
            if (m_HashCode == 0)
                m_HashCode = UniqueSymbol.GetHashCode();
            return m_HashCode;
        }

        /// <summary>
        /// Equality uses symbol plus context and ignores the view, matching GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            Item that = obj as Item;
            if (that == null) return false;
            if (string.Compare(UniqueSymbol, that.UniqueSymbol) != 0) return false;
            return true;
        }

        public override string ToString()
        {
            return FullSymbol.ToString();
        }

        [XmlIgnore]
        public static readonly Item Empty = new Item(string.Empty);
    }

    public class ItemHeader : Item
    {
        public bool Collapsed;
        public string Caption;
        public int Level = 1;

        public ItemHeader(string s) : base(s)
        {
            // Header form is "level(+|-)^symbol^caption", where "+" marks it collapsed. Example:
            // "2+^abc^Title" gives level 2, collapsed, symbol abc. The base constructor has
            // already parsed the whole string before FullSymbol is reassigned here.
            if(s == (rx)@"^(\d+)([-+])\^([^\^]+)\^")
            {
                var symbol = rx.D3;
                var level = rx.D1;
                var collapsed = rx.D2;
                var title = rx.Post;

                FullSymbol = symbol;
                Level = int.Parse(level);
                Collapsed = collapsed == "+";
                Caption = title;
            }
        } 

        public ItemHeader(string caption, string symbol, int level = 1) : base(symbol)
        {
            Level = level;
            Caption = caption;
        }
    }

    public class ItemFooter : Item
    {
        public string Caption;
        public int Level = 1;

        public ItemFooter(string s) : base(s)
        {
            // Footer form is "level^symbol^caption". Example: "1^abc^Total" gives level 1, symbol
            // abc, caption Total.
            if (s == (rx)@"^(\d+)\^([^\^]+)\^")
            {
                var symbol =rx.D2;
                var level = rx.D1;
                var title = rx.Post;

                FullSymbol = symbol;
                Level = int.Parse(level);
                Caption = title;
            }
        }

        public ItemFooter(string caption, string symbol, int level = 1) : base(symbol)
        {
            Level = level;
            Caption = caption;
        }
    }
}
