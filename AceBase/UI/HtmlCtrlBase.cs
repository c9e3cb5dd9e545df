/*
 * Hosts an HTML page in a browser control and exchanges JSON-shaped script calls with it. The
 * static constructor sets JSON options and loads every .htm template from the app data folder into
 * a shared dictionary, encoded as JavaScript string text. Messages sent before the page reports
 * "ready" wait in a queue under m_SyncObj and go out in order ahead of the next send. OnNavigate
 * clears that queue and the record of pushed templates, so a fresh page gets them again. The page
 * URL is a local file path plus query parameters, and page notifications set ready state, handle
 * layout, or enable an Excel export toolbar command whose menu items send export messages back.
 */
using Solvelin.Ace.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Web;
using System.Windows.Forms;
using Solvelin.AIEBrowser;
using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// HTML-based connection CTRL base class
    /// </summary>
    public abstract class HtmlCtrlBase : WebBrowserControl
    {
        static HtmlCtrlBase()
        {
            jsonParams = new fastJSON.JSONParameters();
            jsonParams.SerializeNullValues = false;
            jsonParams.EnableAnonymousTypes = true;
            jsonParams.UseEscapedUnicode = false;

            // Runs once per process before first use of the type, so templates are read from disk
            // only here or through ReloadHtmlSource.
            LoadHtmlSource();
        }

        protected static Lanralin.Collections.DSi<string> m_htmlSources;
        protected static fastJSON.JSONParameters jsonParams;

        protected string m_HtmlPage = String.Empty;
        protected bool HasOptionToolbar = false;
        /// <summary>
        /// Template names already pushed to the current page; TrySendTemplate uses it to send each
        /// template at most once per page load.
        /// </summary>
        protected HashSet<string> m_ppdPushed = new HashSet<string>();
        protected object m_SyncObj = new object();
        protected bool m_HtmlReady = false;
        protected Queue<JSMessage> m_PendingMessages = new Queue<JSMessage>();
        protected string m_HtmlLayoutParameters = "";
        /// <summary>
        /// Serializes EvalScript calls from separate threads; it is distinct from m_SyncObj, which
        /// guards the queue and ready flag.
        /// </summary>
        private object m_EvalSyncObj = new object();
        protected volatile bool SendClusterUpdatesInTimer = false;

        public HtmlCtrlBase(string html_page)
        {
            SupportSetCodeJS = true;
            m_HtmlPage = html_page;

            Cluster.Enabled = false;
        }

        private static void LoadHtmlSource()
        {
            m_htmlSources = new Lanralin.Collections.DSi<string>();
            // Directory.GetFiles throws if the templates folder does not exist, which would fail
            // the static constructor.
            foreach (string fname in Directory.GetFiles(Path.Combine(Lanralin.AceFile.Instance.AceAppData, "web\\html\\templates"), "*.htm"))
            {
                string key = Path.GetFileNameWithoutExtension(fname);
                // The key is the bare file name, so "grid.htm" is stored under "grid"; the source
                // is JavaScript-string encoded so it can sit inside a script literal.
                string src = HttpUtility.JavaScriptStringEncode(File.ReadAllText(fname));

                m_htmlSources[key] = src;
            }
        }
        public static void ReloadHtmlSource()
        {
            // Replaces the shared dictionary; instances keep their m_ppdPushed sets, so templates
            // already pushed are not resent.
            LoadHtmlSource();
        }

        protected virtual void TrySendTemplate(string template)
        {
            string tmp = null;

            // The name is recorded before the lookup, so a missing template throws on the first
            // call and later calls for it return silently.
            if (m_ppdPushed.Contains(template)) return;
            m_ppdPushed.Add(template);

            if (!m_htmlSources.TryGetValue(template, out tmp)) throw (Lanralin.E)("missing html source " + template);

            // Goes through Send, so a template requested before the page is ready is queued like
            // any other message.
            Send("ppd.load", template, tmp);
        }

        protected virtual void OnNavigate()
        {
            // Held under m_SyncObj so clearing cannot interleave with Send flushing the queue.
            lock (m_SyncObj)
            {
                m_PendingMessages.Clear();
                m_ppdPushed.Clear();
            }
        }

        [Saveable]
        [DefaultValue("")]
        public string HtmlLayoutParameters
        {
            get
            {
                return m_HtmlLayoutParameters;
            }
            set
            {
                m_HtmlLayoutParameters = value;
            }
        }

        protected override aiebrowser GetBrowser()
        {
            // The browser type is fixed to CHROME here whatever the host supports.
            aiefarm.BROWSER_TYPE browserType = aiefarm.BROWSER_TYPE.CHROME;
            Logger.WriteVerbose("{0}.GetBrowser({1})", this.GetType(), browserType);
            return aiefarm.GetBrowser(Form.ActiveForm, browserType);
        }
        protected override void browser__HTMLNotify(aieBrowserEventArgs e)
        {
            if (e.Url == "ready")
            {
                lock (m_SyncObj)
                {
                    // The flag is set under the same lock Send reads it with; queued messages are
                    // flushed by the next Send, not here.
                    m_HtmlReady = true;
                }
                OnHtmlReady();
            }
            else if (e.Url == (rx)"^layout=")
            {
                OnHtmlLayout();
            }
            else if (e.Url == (rx_i)"setexcelcommands") //send from html when ready
            {
                // Updates an already built export command at once; GetCurrentCommands applies the
                // same flag when it builds the command later.
                m_SupportExcelCommand = true;
                if (m_ExportCommand != null)
                    m_ExportCommand.Visible = m_SupportExcelCommand;


            }
            else
                base.browser__HTMLNotify(e);
        }

        #region communication with cluster html file
        public virtual void Send(string message, string info, Object data = null)
        {
            // Order is kept: if three messages are sent before ready and a fourth after, the page
            // receives 1, 2, 3, 4.
            lock (m_SyncObj)
            {
                JSMessage nmsg = new JSMessage(message, info, data);
                if (!m_HtmlReady)
                {
                    m_PendingMessages.Enqueue(nmsg);
                    return;
                }
                while (m_PendingMessages.Count > 0)
                {
                    JSMessage msg = m_PendingMessages.Dequeue();
                    DoSend(msg);
                }
                DoSend(nmsg);
            }
        }
        protected virtual void DoSend(JSMessage msg)
        {
            try
            {
                string jsonData = StringifyMessageData(msg);
                if (jsonData == null) return;
                // With Revision 5, Kind "resize", Info "" and data {"width":10} on BrowserType 0
                // this gives {"revision":5, "message":"resize", "info":"", "data": {"width":10}};
                // any other BrowserType wraps the data in single quotes. Kind and Info are
                // inserted as-is.
                string str = String.Format(
                                "{{\"revision\":{0}, \"message\":\"{1}\", \"info\":\"{2}\", \"data\": {4}{3}{4}}}",
                                msg.Revision, msg.Kind, msg.Info, jsonData, browser_.BrowserType != 0 ? "'" : "");

                // Any exception from formatting or evaluation is swallowed, so a message to a dead
                // browser is dropped without notice.
                lock (m_EvalSyncObj)
                {
                    browser_.EvalScript("OnAceMessage(" + str + ")");
                }
            }
            catch
            {
                //the browser in ded
            }
        }
        protected virtual string StringifyMessageData(JSMessage msg)
        {
            // Null data becomes an empty object; anything else is used through ToString, so string
            // data is passed as raw JSON text.
            return (msg.Data ?? "{}").ToString();
        }
        protected virtual string GetServerIp()
        {
            return CoreClient.GetCoreHttpUrl();
        }
        protected virtual string GetTypeName()
        {
            return this.GetType().Name;
        }
        #endregion
        protected virtual string GetUrl(Item it)
        {
            // Returns null when there is no item or the page file cannot be found, and GetUri then
            // returns null too.
            if (it == null)
                return null;

            string url = "";
            string localPath = AceFile.Instance.GetFile(null, "web\\html", m_HtmlPage);
            if (localPath == null)
                return null;

            string core = GetServerIp();
            string session = CoreClient.SessionId;

            // A file URI with an empty host; the query values that follow are appended as-is,
            // without URL encoding.
            url = new UriBuilder()
            {
                Path = localPath,
                Host = "",
                Scheme = "file://"
            }.ToString() + "?seccode=";
            // The symbol is added only when items are supported and it has no '#', otherwise
            // seccode stays empty.
            if (m_SupportItems && it.FullSymbol != null && !it.FullSymbol.Contains("#"))
                url += it.FullSymbol;

            if (!String.IsNullOrEmpty(core))
                url += "&ip=" + core;

            if (!String.IsNullOrEmpty(session))
                url += "&session=" + session;


            string cssFile = AceSkinManager.Instance.CurrentSkin.GetCssFname(PrivateColorRef);
            if (!String.IsNullOrEmpty(cssFile))
                url = url + "&skin=" + cssFile;

            string layoutParameters = HtmlLayoutParameters;
            if (!String.IsNullOrEmpty(layoutParameters))
                url += "&layout=" + layoutParameters;
            if (SupportAccount && Context != null && !String.IsNullOrEmpty(Context.Symbol))
                url = url + "&context={" + Context.ToString() + "}";
            url = url + "&control=" + GetTypeName();
            return url;
        }
        protected override Uri GetUri(Item it)
        {
            string url = GetUrl(it);
            if (url == null)
                return null;
            else
                return new Uri(url);
        }
        protected void OnHtmlSkinChanged()
        {
            string cssFile = AceSkinManager.Instance.CurrentSkin.GetCssFname(PrivateColorRef);

            // Backslashes are doubled, so a\b becomes a\\b, because the data text is placed
            // unescaped inside the script call.
            cssFile = cssFile.Replace("\\", "\\\\");

            Send("skin.load", "", cssFile);
        }
        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();

            // While m_FirstTime is set only the base handling runs, so no skin message is sent and
            // no new cluster id is requested.
            if (m_FirstTime)
                return;

            OnHtmlSkinChanged();

            Item active = GetActiveItem();
            // A new cluster id is requested only when an active, non-empty item exists.
            if (active != null && active != Item.Empty)
            {
                Cluster.GetNewClusterId(true);
            }
        }
        protected string NormalizeJson(object value)
        {
            // Null gives the JSON literal null and booleans give lowercase true or false.
            if (value == null)
                return "null";

            string s = value.ToString();

            if (value is bool)
                return s.ToLower();

            if (s == null)
                return "null";

            s += (rx)@"""|'" / "";

            // JavaScriptStringEncode also escapes the wrapping quotes, so abc becomes \"abc\".
            s = HttpUtility.JavaScriptStringEncode("\"" + s + "\"");

            //In this JscriptStringEncode method single qoute encoded (by  \'),
            //So i've encoded the % sign if it passed as part of message.
            s += (rx)@"\\%" / "\\\\\\%";
            return s;
        }
        protected void SendResize()
        {
            // Width and height are the control's current size; before the page is ready this
            // message is queued.
            string str = String.Format("{{ \"width\":{0}, \"height\":{1} }}", this.Width, this.Height);

            Send("resize", "", str);
        }
        protected override void OnResize(EventArgs e)
        {
            // The page is told the new size before base resize handling runs.
            SendResize();
            base.OnResize(e);
        }
        protected virtual void OnHtmlReady()
        {
        }
        protected virtual void OnHtmlLayout()
        {
            HtmlLayoutParameters = rx.Post;
        }
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Send("focus", "on", "{}");
        }
        public override void MenuClick(string component, string cmd, string parm)
        {
            // Only the two export commands are handled here; every other command goes to the base
            // class.
            if (cmd == "DoExportToExcel")
            {
                DoExportToExcel();
                return;
            }
            if (cmd == "DoExportToExcelEx")
            {
                DoExportToExcelEx();
                return;
            }
            base.MenuClick(component, cmd, parm);
        }

        public void DoExportToExcel()
        {
            Send("dbexport", "");
        }
        public void DoExportToExcelEx()
        {
            Send("dbexportex", "");
        }

        private bool m_SupportExcelCommand;
        private AceSimpleCommand m_ExportCommand;
        public override List<ICommand> GetCurrentCommands(object caller)
        {
            List<ICommand> coms = base.GetCurrentCommands(caller);

            // An inactive control, or a call with a non-null caller, returns the base commands
            // without the export command.
            if (!ActiveStatus)
                return coms;

            if (caller != null)
                return coms;

            var img = ImageLoader.Load("Solvelin.Ace.UI.Resources.excel.png;Mzi");
            // The command and its two sub-commands are created once and reused; only the image is
            // reloaded on later calls.
            if (m_ExportCommand == null)
            {
                m_ExportCommand = new AceSimpleCommand(null, img, null);
                m_ExportCommand.ToolbarName = "כללי";
                m_ExportCommand.AddSubCommand(new AceSimpleCommand("תמונת מצב", null, this, "DoExportToExcel"));
                m_ExportCommand.AddSubCommand(new AceSimpleCommand("תמונת מצב חיצוני", null, this, "DoExportToExcelEx"));
            }
            else
                m_ExportCommand.Image = img;
            // Stays hidden until the page sends its Excel commands notification.
            m_ExportCommand.Visible = m_SupportExcelCommand;
            coms.Add(m_ExportCommand);
            return coms;
        }
    }
}
