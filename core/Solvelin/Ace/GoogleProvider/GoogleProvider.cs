/*
 * Serves item fields from a web quotes service for items whose symbol starts with google:, keeping
 * one JSON-decoded quote per symbol in a concurrent dictionary. GetData fetches a symbol on the
 * caller's thread the first time it is asked, and afterwards only reads the dictionary. The timer
 * armed by Initialize refetches every known symbol each round. It is one-shot and rearmed at the
 * end of each round, so rounds do not overlap and a slow round delays the next one. A failed fetch
 * is logged and its message kept for GetStatus, and the symbol's previous entry stays in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using Lanralin.Core;

namespace Solvelin.Ace.GoogleProvider
{
    /// <summary>
    /// Quotes of symbols from a web quotes service, the way the Yahoo provider has them: an item
    /// "google:&lt;symbol&gt;" asked of it is fetched every fetchTimer ms from the url (with {0}
    /// replaced by the symbol), whose answer is a JSON object of the symbol's fields (last, change,
    /// name...), each a field of the item. Off unless enabled.
    /// </summary>
    public class GoogleProvider : ILanralinDataProvider
    {
        public const string Prefix = "google:";

        private readonly string m_Url;
        private readonly int m_FetchTimer;
        private readonly ConcurrentDictionary<string, Dictionary<string, object>> m_Quotes = new ConcurrentDictionary<string, Dictionary<string, object>>();
        private Timer m_Timer;
        private string m_LastError = "";

        public GoogleProvider(bool enabled, string url, int fetchTimer)
        {
            Enabled = enabled;
            m_Url = url;
            // Intervals below a second are raised to one second: 500 becomes 1000, and 60000 stays
            // 60000.
            m_FetchTimer = Math.Max(fetchTimer, 1000);
        }

        public bool Enabled { get; set; }

        public string GetName()
        {
            return "google";
        }

        public string GetAttribute()
        {
            return null;
        }

        public bool SupportParmLess
        {
            get { return false; }
        }

        public bool Initialize(ICoreServer server)
        {
            // Period Infinite makes the timer fire once, and FetchTimer rearms it. Initialize must
            // run before any round, because only Initialize creates the timer.
            m_Timer = new Timer(FetchTimer, null, m_FetchTimer, Timeout.Infinite);
            return true;
        }

        private void FetchTimer(object state)
        {
            if (Enabled && !string.IsNullOrEmpty(m_Url))
            {
                // ToArray takes a snapshot, so symbols that GetData adds during a round wait for
                // the next round.
                foreach (string symbol in m_Quotes.Keys.ToArray())
                    Fetch(symbol);
            }
            m_Timer.Change(m_FetchTimer, Timeout.Infinite);
        }

        private void Fetch(string symbol)
        {
            try
            {
                string text;
                using (var wc = new WebClient())
                    text = wc.DownloadString(string.Format(m_Url, Uri.EscapeDataString(symbol)));
                var values = fastJSON.json.ToObject<Dictionary<string, object>>(text);
                // The values are copied into a case-insensitive dictionary, so a field symbol Last
                // matches the key last.
                m_Quotes[symbol] = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
                m_LastError = "";
            }
            catch (Exception e)
            {
                m_LastError = e.Message;
                Lanralin.AceLogger.WriteError("GoogleProvider: cannot fetch {0}: {1}", symbol, e.Message);
            }
        }

        public object GetData(string userId, Item item, Field f, Context context = null)
        {
            if (item == null || f == null)
                return CoreResult.InvalidParameters;
            if (!Enabled || !item.Symbol.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                return CoreResult.NotFound;
            // The symbol is trimmed and lowercased, so google:ABC and google: abc share one cache
            // entry.
            string symbol = item.Symbol.Substring(Prefix.Length).Trim().ToLower();
            Dictionary<string, object> quote;
            if (!m_Quotes.TryGetValue(symbol, out quote))
            {
                // The null placeholder keeps the symbol in the cache even if the fetch fails. The
                // timer then retries it each round, and until one succeeds GetData answers
                // NotAvailable without fetching again.
                m_Quotes[symbol] = null;
                Fetch(symbol);
                m_Quotes.TryGetValue(symbol, out quote);
            }
            object value;
            if (quote == null || !quote.TryGetValue(f.Symbol, out value) || value == null)
                return CoreResult.NotAvailable;
            double d;
            // Numeric text is parsed with invariant rules: 12.5 gives the double 12.5, while 1,234
            // fails under NumberStyles.Float and is returned as the string.
            if (value is string && double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            // Integral numbers become doubles too; values of any other type are returned as they
            // are.
            if (value is long || value is int)
                return Convert.ToDouble(value);
            return value;
        }

        public object GetFieldInfo(string userId, Field f)
        {
            return null;
        }

        public FieldInfoList GetAllFields(string userId)
        {
            return null;
        }

        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            if (!Enabled || symbol == null || !symbol.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                return null;
            return new ItemInfo(symbol, symbol.Substring(Prefix.Length).Trim(), ItemType.Stock);
        }

        public ItemInfoList GetAllItems(string userId)
        {
            return null;
        }

        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            var el = doc.CreateElement("Provider");
            el.SetAttribute("Name", GetName());
            el.SetAttribute("Enabled", Enabled.ToString());
            // The count includes symbols whose fetch never succeeded, which are held as null.
            el.SetAttribute("Items", m_Quotes.Count.ToString());
            el.SetAttribute("Error", m_LastError);
            return el;
        }

        public void OnUserLogin(string user, string software, string version)
        {
        }

        public void OnUserLogoff(string user, string token)
        {
        }

        public void OnNotification(string msg)
        {
        }

        public void Close()
        {
            if (m_Timer != null)
                m_Timer.Dispose();
        }
    }
}
