using System;
using System.Windows;
using Solvelin.Ace;
using Lanralin.Core;
using Lanralin;
using System.Web;

namespace Solvelin.Ace.UI
{
    public class CellData
    {
        #region Private members

        private DateTime m_LastUpdate;

        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="CellData"/> class.
        /// </summary>
        public CellData()
        {
            // MinValue marks the cell as never updated, so IsRecentlyUpdated is false until
            // LastUpdate is set.
            m_LastUpdate = DateTime.MinValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CellData"/> class.
        /// </summary>
        public CellData(CellData cd)
        {
            Item = cd.Item;
            Column = cd.Column;
            Value = cd.Value;
            Stance = cd.Stance;
            LastUpdate = cd.LastUpdate;
        }

        #endregion

        public Item Item { get; set; }
        public FieldInfo Column { get; set; }
        public virtual string Value { get; set; }
        public StanceValue Stance { get; set; }

        /// <summary>
        /// Gets or sets representing the last time of change.
        /// </summary>
        /// <value>The  last update.</value>
        public DateTime LastUpdate
        {
            get { return m_LastUpdate; }
            internal set { m_LastUpdate = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [recently updated].
        /// </summary>
        /// <value><c>true</c> if [recently updated]; otherwise, <c>false</c>.</value>
        public bool RecentlyUpdated { get; set; }

        /// <summary>
        /// Determines whether [is recently updated] [the specified h time].
        /// </summary>
        /// <param name="htime"></param>
        /// <returns>
        ///   <c>true</c> if [is recently updated] [the specified H time]; otherwise, <c>false</c>.
        /// </returns>
        internal bool IsRecentlyUpdated(double htime)
        {
            // htime is in seconds, and LastUpdate must be in UTC for the comparison to hold. For
            // example, an update 2 s ago with htime 3 counts as recent.
            return (DateTime.UtcNow - m_LastUpdate).TotalSeconds < htime;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            CellData other = obj as CellData;
            if (other == null)
                return false;
            // Stance is not part of equality, and GetHashCode is not overridden to match.
            if (this.m_LastUpdate != other.m_LastUpdate)
                return false;
            if (this.RecentlyUpdated != other.RecentlyUpdated)
                return false;
            if (this.Item == null)
            {
                if (other.Item != null)
                    return false;
            }
            else if (!Item.Equals(other.Item))
                return false;
            if (this.Column == null)
            {
                if (other.Column != null)
                    return false;
            }
            else if (!Column.Equals(other.Column))
                return false;
            if (this.Value == null)
            {
                if (other.Value != null)
                    return false;
            }
            else if (!Value.Equals(other.Value))
                return false;
            return true;
        }

        /// <summary>
        /// Returns the value
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            if (Item == null)
                return "";

            // if we are looking at a grouping header, then the Item is not truly an item
            // but actually an instance of ItemHeader, which we don't display as number

            if (Item is ItemHeader)
                return Item.ToString();

            string txt = string.Empty;
            if (Value != null)
                txt = Value;

            // Hides values that start with a word between exclamation marks, with optional leading
            // space, and hides "NaN", so the cell shows as empty.
            if (txt == (rx)@"^\s*!\w+!" || txt == "NaN")
                return string.Empty;

            return txt;
        }
    }


    public class LinkCellData : CellData
    {

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="LinkCellData"/> class.
        /// </summary>
        public LinkCellData()
        { }


        /// <summary>
        /// Initializes a new instance of the <see cref="LinkCellData"/> class.
        /// </summary>
        public LinkCellData(CellData cd)
            : base(cd)
        { }
        #endregion

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>The value.</value>
        public override string Value
        {
            get
            {
                // Shows Text when it is set, otherwise the Url; assigning Value only sets Text.
                if (string.IsNullOrEmpty(Text))
                    return Url;
                else
                    return Text;
            }
            set
            {
                Text = value;
            }
        }

        public string Url;


        public string Text;

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            LinkCellData other = obj as LinkCellData;
            if (other == null)
                return false;
            // Compares Url and Text first, then the base fields; a plain CellData is never equal
            // to a LinkCellData from this side.
            if (this.Url != other.Url || this.Text != other.Text)
                return false;
            return base.Equals(obj);
        }



        /// <summary>
        /// tries parsing the string as an url. everything that starts with http:// or an
        /// intuitive html-link is passed unchanged but everything else creates a
        /// google search for it, and everything that starts with www or look like a
        /// full domain-name gets a www. and an http as necessary to work as a link
        /// </summary>
        /// <param name="s"></param>
        /// <param name="text"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool TryParseLink(string s, out string text, out string url)
        {
            text = url = null;
            if (string.IsNullOrEmpty(s))
                return false;

            if (CoreResult.IsCoreError(s))
                return false;

            // A scheme-prefixed string becomes the url with a null text, so Value shows the url.
            if (s == (rx_i)"^(https?|ftp|file)://")
            {
                url = s;
                return true;
            }

            if (s == (rx_i)@"^[a-z][a-z0-9\.]*\.[a-z]{2,3}(\.[a-z]{2,3})?(/|$)")
            {
                text = s;
                if (s != (rx_i)"^www\\.")
                    s = "www." + s;
                url = "http://" + s;
                return true;
            }

            // Only a single anchor with a double-quoted href matches; rx.D1 and rx.D2 hold the
            // captured href and link text.
            if (s == (rx)@"^\s*<a\s+href=""([^""]+)"">(.*?)</a>\s*$")
            {
                url = rx.D1;
                text = rx.D2;
                return true;
            }

            // Anything else becomes a web search link for the text, so the method returns true for
            // every non-empty, non-error input.
            url = "http://www.google.com/search?q=" + System.Web.HttpUtility.UrlEncode(s);
            text = s;
            return true;
        }
    }
}
