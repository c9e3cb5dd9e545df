/*
 * Serves per-item message data to the host through the data-provider interface, backed by the
 * shared MessageServiceManager singleton. Initialize registers two fields and starts the singleton
 * with a days-back setting. GetData then asks the singleton for the item symbol's messages and
 * returns either their count or their comma-joined identifiers. GetStatus reports the singleton's
 * state, RSS flag and URL. Close stops the singleton, so Initialize must run before any field can
 * resolve.
 */
using Lanralin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Lanralin.Message;

namespace Lanralin.Core
{
    public class ItemMessagesProvider : ILanralinDataProvider, ICoreNotify
    {
        string m_Name = "ItemMessagesProvider";
        /// <summary>
        /// Filled only by DefineField during Initialize, so before that GetData answers NotFound
        /// for every field.
        /// </summary>
        Dictionary<string, FieldInfo> m_Fields = new Dictionary<string, FieldInfo>();

        public ItemMessagesProvider()
        {
        }

        public string GetName()
        {
            return m_Name;
        }

        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            string sStatus = MessageServiceManager.Instance.State.ToString();
            XmlElement r = doc.CreateElement(GetName());
            r.SetAttribute("RSSServerState", sStatus);
            r.SetAttribute("AllowRSS", MessageServiceManager.Instance.AllowRSS.ToString());
            // A null URL is written as an empty attribute rather than omitting it.
            r.SetAttribute("RssUrl", MessageServiceManager.Instance.GetRssUrl()??"");
            return r;
        }

        public bool Initialize(ICoreServer server)
        {
            Formatter Formatter_2 = new Formatter("0");
            this.DefineField("itemmesgscount", "מספר הודעות לנייר", typeof(int), Formatter_2, false);
            this.DefineField("itemmesgsids", "רשימת מזהה הודעות לנייר", typeof(string), new Formatter(), true);
            // The configured value is handed straight to the singleton's Initialize.
            int DaysBack = FensaVio.Misc.GetAppConfigInt("userSettings/Lanralin.Core.Properties.Settings", "MessagesDaysBack", 0) ;
            MessageServiceManager.Instance.Initialize(server, DaysBack);
            return true;
        }

        /// <summary>
        /// Rejects empty or already-registered symbols with a plain Exception, and stores the new
        /// field under its lowercased Symbol.
        /// </summary>
        FieldInfo DefineField(string symbol, string caption, Type dataType, Formatter formatter, bool isInternal)
        {
            if (!string.IsNullOrEmpty(symbol) && !this.m_Fields.ContainsKey(symbol))
            {
                symbol = symbol.ToLower();
                FieldInfo field = new FieldInfo(symbol, "", caption, null, this.m_Name, dataType, formatter, null, isInternal);
                this.m_Fields.Add(field.Symbol, field);
                return field;
            }
            else
                throw new Exception(m_Name + ": Symbol already exist");

        }

        public bool SupportParmLess
        {
            get { return true; }
        }

        public object GetData(string userId, Item item, Field f, Context context = null)
        {
            if (item == null || string.IsNullOrEmpty(item.Symbol) || f == null || string.IsNullOrEmpty(f.Symbol))
                return CoreResult.InvalidParameters;
            // Lowercased to match the keys DefineField stored, so "ItemMesgsCount" finds
            // "itemmesgscount".
            string sField = f.Symbol.ToLower();
            if (!this.m_Fields.ContainsKey(sField))
                return CoreResult.NotFound;
            string status;
            // A non-empty status or a null result means no data, and the code falls through to
            // NotAvailable.
            LanralinSeurityMessage msgs = MessageServiceManager.Instance.GetSymbolMessagesData(item.Symbol, out status);
            // For example, with status empty and a result of Count 3 and ids [5, 9], the count
            // field gives 3 and the ids field gives "5,9".
            if (string.IsNullOrEmpty(status) && msgs != null)
                switch (sField)
                {
                    case "itemmesgscount":
                        return msgs.Count;
                    case "itemmesgsids":
                        // The field is a string: the identifiers joined by commas.
                        return string.Join(",", msgs.MessageIds);
                }

            return CoreResult.NotAvailable;
        }

        public object GetFieldInfo(string userId, Field f)
        {
            FieldInfo info;
            // Answers null, not a CoreResult code, when the field is unknown.
            if ((f == null) || string.IsNullOrEmpty(f.Symbol) || !this.m_Fields.TryGetValue(f.Symbol, out info))
                return null;
            return info;
        }

        public FieldInfoList GetAllFields(string userId)
        {
            FieldInfoList list = new FieldInfoList();
            // Copies the values into a new list, so callers cannot alter the registered set.
            list.AddRange(this.m_Fields.Values.ToArray<FieldInfo>());
            return list;
        }

        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }

        public ItemInfoList GetAllItems(string userId)
        {
            return null;
        }

        public void OnUserLogin(string user, string software, string version)
        {
        }

        public void OnUserLogoff(string user, string token)
        {
        }

        public string GetAttribute()
        {
            return null;
        }

        public void Close()
        {
            // Stops the shared singleton, which every user of MessageServiceManager.Instance sees.
            MessageServiceManager.Instance.Stop();
        }

        public void OnNotification(string msg)
        {
        }

    }
}
