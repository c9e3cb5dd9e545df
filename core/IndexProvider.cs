/*
 * A provider of index rates: a one-shot timer downloads the JSON report, builds a new dictionary
 * of rows keyed by lower-cased IndexID and swaps it in whole. The lookup methods and GetStatus
 * read whatever dictionary is current. The static Fields table maps a field symbol to its display
 * name, data type and value extractor, and GetData, GetFieldInfo and GetAllFields all use it.
 * Initialize must run first, because it creates the timer and starts the first fetch; Close
 * disposes the timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using fastJSON;
using Lanralin.Core.Properties;

namespace Lanralin.Core
{
    /// <summary>
    /// The indices' rates: every Indx.FetchTimer ms the index report (IndexResponseJs: one row per
    /// index) is read from Indx.Url, and each index (its IndexID is the item) gives the fields
    /// below: last rate, change, time and date of the rate and its rate type.
    /// </summary>
    public class IndexProvider : ExternalProvider
    {
        /// <summary>
        /// Keys are matched case-sensitively against the field symbol. "last" and "lasttrade" read
        /// the same value, as do "time" and "updatetime".
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, Type, Func<IndexRecordJs, object>>> Fields =
            new Dictionary<string, Tuple<string, Type, Func<IndexRecordJs, object>>>
            {
                { "last", Tuple.Create("Last", typeof(double), (Func<IndexRecordJs, object>)(r => ToDouble(r.lastIndexRate))) },
                { "change", Tuple.Create("Change", typeof(double), (Func<IndexRecordJs, object>)(r => ToDouble(r.Change))) },
                { "time", Tuple.Create("Time", typeof(string), (Func<IndexRecordJs, object>)(r => r.time)) },
                { "tradedate", Tuple.Create("Trade Date", typeof(string), (Func<IndexRecordJs, object>)(r => r.TradeDate)) },
                { "ratetype", Tuple.Create("Rate Type", typeof(string), (Func<IndexRecordJs, object>)(r => r.IndexTradingRateType)) },
                // the names the client's views ask the last rate and its time by (the K300 provider answers
                // lasttrade with its last, and updatetime is its time of the item's update)
                { "lasttrade", Tuple.Create("Last", typeof(double), (Func<IndexRecordJs, object>)(r => ToDouble(r.lastIndexRate))) },
                { "updatetime", Tuple.Create("Update Time", typeof(string), (Func<IndexRecordJs, object>)(r => r.time)) },
            };

        /// <summary>
        /// Fetch never edits this in place; it assigns a new dictionary, so readers see either the
        /// old rows or the new ones. Its keys are lower-case.
        /// </summary>
        private Dictionary<string, IndexRecordJs> m_Rows = new Dictionary<string, IndexRecordJs>();
        private Timer m_Timer;
        private DateTime m_LastFetch = DateTime.MinValue;
        private string m_LastError = "";

        public override string GetName()
        {
            return "indx";
        }

        public override bool Initialize(ICoreServer server)
        {
            CoreServer = server;
            // The timer is created disarmed and started only after the assignment, so FetchTimer's
            // call to m_Timer.Change never finds m_Timer null.
            m_Timer = new Timer(FetchTimer, null, Timeout.Infinite, Timeout.Infinite);
            m_Timer.Change(0, Timeout.Infinite);
            return true;
        }

        private void FetchTimer(object state)
        {
            Fetch();
            // The timer is re-armed only after Fetch returns, so fetches never overlap. The wait
            // is at least one second: a FetchTimer of 500 gives 1000 ms.
            m_Timer.Change(Math.Max(Indx.Default.FetchTimer, 1000), Timeout.Infinite);
        }

        /// <summary>
        /// Reads the report once; the rows replace the previous ones only when it was read whole.
        /// </summary>
        internal bool Fetch()
        {
            try
            {
                string text;
                using (var wc = new WebClient())
                    text = wc.DownloadString(Indx.Default.Url);
                var report = json.ToObject<IndexResponseJs>(text);
                var rows = new Dictionary<string, IndexRecordJs>();
                // A report with no rows array yields an empty dictionary, which clears every item.
                // Rows without an IndexID are skipped, and IDs that differ only in case overwrite
                // each other, so the last one wins.
                foreach (var row in report.rows ?? new IndexRecordJs[0])
                {
                    if (!string.IsNullOrEmpty(row.IndexID))
                        rows[row.IndexID.ToLower()] = row;
                }
                m_Rows = rows;
                m_LastFetch = DateTime.Now;
                m_LastError = "";
                return true;
            }
            catch (Exception e)
            {
                // On failure the previous rows and LastFetch stay as they were, and GetStatus
                // shows the message.
                m_LastError = e.Message;
                AceLogger.WriteError("IndexProvider: cannot read {0}: {1}", Indx.Default.Url, e.Message);
                return false;
            }
        }

        private static object ToDouble(string s)
        {
            double d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            // A rate that cannot be parsed is returned as this result object instead of a double.
            return CoreResult.InvalidValue;
        }

        public override object GetData(string userId, Item item, Field f, Context context = null)
        {
            if (item == null || f == null)
                return CoreResult.InvalidParameters;
            Tuple<string, Type, Func<IndexRecordJs, object>> field;
            // Checks run in order: null arguments, then an unknown field (NotFound), then an
            // unknown item (NoItemFound).
            if (!Fields.TryGetValue(f.Symbol, out field))
                return CoreResult.NotFound;
            IndexRecordJs row;
            if (!m_Rows.TryGetValue(item.Symbol.ToLower(), out row))
                return CoreResult.NoItemFound;
            return field.Item3(row);
        }

        public override object GetFieldInfo(string userId, Field f)
        {
            Tuple<string, Type, Func<IndexRecordJs, object>> field;
            if (f == null || !Fields.TryGetValue(f.Symbol, out field))
                return null;
            return new FieldInfo(f.Symbol, field.Item1) { DataType = field.Item2, Formatter = new Formatter() };
        }

        public override FieldInfoList GetAllFields(string userId)
        {
            var list = new FieldInfoList();
            foreach (string symbol in Fields.Keys)
                list.Add((FieldInfo)GetFieldInfo(userId, new Field(symbol)));
            return list;
        }

        public override ItemInfo GetItemInfo(string userId, string symbol)
        {
            // The item is matched case-insensitively but returned with the caller's spelling,
            // whereas GetAllItems lists the lower-case keys.
            if (symbol == null || !m_Rows.ContainsKey(symbol.ToLower()))
                return null;
            return new ItemInfo(symbol, symbol, ItemType.Index);
        }

        public override ItemInfoList GetAllItems(string userId)
        {
            return new ItemInfoList(m_Rows.Keys.Select(s => new ItemInfo(s, s, ItemType.Index)));
        }

        public override XmlElement GetStatus(string userId, XmlDocument doc)
        {
            var el = doc.CreateElement("Provider");
            el.SetAttribute("Name", GetName());
            el.SetAttribute("Url", Indx.Default.Url);
            el.SetAttribute("Items", m_Rows.Count.ToString());
            // Shows DateTime.MinValue until the first fetch succeeds.
            el.SetAttribute("LastFetch", m_LastFetch.ToString("dd-MM-yy HH:mm:ss"));
            el.SetAttribute("Error", m_LastError);
            return el;
        }

        public override void Close()
        {
            if (m_Timer != null)
                m_Timer.Dispose();
        }
    }
}
