/*
 * Exposes the outer fields to the core server as an external provider. Initialize keeps the server
 * in a static field that field lookups use, loads the fields, and starts a background thread. That
 * thread reloads the fields once shortly after start and then whenever a recorded file changes.
 * GetData resolves a field by symbol, lets it produce the item's value, and scales Double results
 * by the field's multiplier.
 */
using System;
using System.Collections.Generic;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.OuterFields;
using FensaVio;
using System.Collections.Concurrent;
using System.Threading;

namespace Lanralin.Core
{
    public class OuterFieldsProvider : ExternalProvider
    {
        private OuterFieldsManager m_FieldsManager;
        /// <summary>
        /// Static so that OuterField lookups can query other fields through it; Initialize sets it
        /// before the fields load.
        /// </summary>
        internal static ICoreServer CoreServer;
        private Thread m_FileCheckThread;
        internal const string AppConfigSectionName = "applicationSettings/Lanralin.Core.Properties.OuterFieldsProvider";      

        public OuterFieldsProvider() : base()
        {
            m_FieldsManager = new OuterFieldsManager(this);
        }

        public override string GetName()
        {
            return "OuterFields";
        }

        public override bool Initialize(ICoreServer server)
        {
            CoreServer = server;

            bool ret = m_FieldsManager.Initialize();        
            if (ret)
            {
                m_FileCheckThread = new Thread(FileCheckThread);
                m_FileCheckThread.IsBackground = true;
                m_FileCheckThread.Name = "OuterFieldsFileCheck";
                m_FileCheckThread.Start();
            }

            return ret;
        }

        /// <summary>
        /// The sleep value is in milliseconds. The first pass runs after 3 s, does the full reload
        /// that also loads CSV values, and clears the providers' cache. Later passes run every 10 s
        /// and only check files; a detected change sets firstRun, so the reload happens on the next
        /// pass.
        /// </summary>
        private void FileCheckThread()
        {
            bool firstRun = true;
            int sleepSec = 3000;
            while (true)
            {
                Thread.Sleep(sleepSec);

                if (firstRun)
                {
                    m_FieldsManager.Initialize();
                    CoreServer.ClearProvidersCache();
                    firstRun = false;
                }
                else
                    firstRun = m_FieldsManager.IsFilesChanged();

                sleepSec = 10000;
            }
        }

        public override Object GetData(string userId, Item item, Field f, Context context = null)
        {
            if (item == null || f == null)
                return CoreResult.InvalidParameters;

            var symb = f.Symbol;
            // One leading underscore is dropped, so _yield and yield name the same field.
            if (!string.IsNullOrEmpty(symb) && symb[0] == '_')
                symb = symb.Remove(0, 1);

            var field = m_FieldsManager.GetOField(symb);
            if (field == null)
                return CoreResult.NotFound;

            Object val;
            CoreError error;
            // On failure the CoreError itself is returned as the data result.
            if (field.TryGetValue(userId, item, context, out val, out error) == false)
                return error;

            // Only boxed Double values are scaled; for example, a multiplier of 2 turns 1.5 into
            // 3.
            if (val is Double && field.Multiplier != 1.0)
                val = field.Multiplier * (Double)val;

            return val;
        }

        public override Object GetFieldInfo(string userId, Field f)
        {
            // Looks up the symbol as given, without the underscore strip that GetData applies.
            var fi = m_FieldsManager.GetOField(f.Symbol);
            if (fi == null)
                return CoreResult.NotFound;

            return fi.Field;
        }

        public override FieldInfoList GetAllFields(string userId)
        {
            return m_FieldsManager.GetAllFields();
        }

        public override ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }

        public override ItemInfoList GetAllItems(string userId)
        {
            return null;
        }

        public override void OnNotification(string msg)
        {
            base.OnNotification(msg);
            // A csvFilesChangedNotify message triggers a full reload.
            if (msg == CoreResult.csvFilesChangedNotify.ToString())
                m_FieldsManager.Initialize();
        }
    }

}
