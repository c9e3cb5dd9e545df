/*
 * Shows the core's live state in small WinForms windows and edits a few of its settings. Each
 * CoreTextPopup subclass only supplies GetText; the base class builds a read-only monospace box
 * and fills it at Load and on each tick of its timer. UserMonitorPopup fills a ListView instead
 * and opens a UserInfoPopup for a double-clicked user. CoreSettingsForm subclasses list their
 * settings with Add, and the OK button hands each edited value to MainForm.SetoToconfig.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Lanralin.Core.Properties;

namespace Lanralin.Core
{
    // The core window's information and settings popups: each shows what the core reports
    // (counters, core info, caches, clusters, users, the hub client, the dealer) as text or a
    // list, refreshed while open; the settings forms write core.exe.config (MainForm.SetoToconfig).

    /// <summary>A read-only text view that shows Text() and refreshes it every Interval ms (0 = once).</summary>
    public abstract class CoreTextPopup : Form
    {
        protected readonly TextBox m_Text = new TextBox();
        /// <summary>
        /// This is the System.Windows.Forms timer, so Tick runs on the UI thread and Fill can set
        /// the TextBox directly without invoking.
        /// </summary>
        private readonly Timer m_Timer = new Timer();

        protected CoreTextPopup(string caption, int interval)
        {
            Text = caption;
            Size = new Size(700, 500);
            m_Text.Multiline = true;
            m_Text.ReadOnly = true;
            m_Text.ScrollBars = ScrollBars.Both;
            m_Text.WordWrap = false;
            m_Text.Font = new Font(FontFamily.GenericMonospace, 9);
            m_Text.Dock = DockStyle.Fill;
            Controls.Add(m_Text);
            // Fill runs once at Load whatever the interval, so a popup built with interval 0 still
            // shows its text once and never refreshes.
            Load += (s, e) => Fill();
            // With 0 or a negative interval the timer is never started and no FormClosed handler
            // is added for it.
            if (interval > 0)
            {
                m_Timer.Interval = interval;
                m_Timer.Tick += (s, e) => Fill();
                m_Timer.Start();
                FormClosed += (s, e) => m_Timer.Dispose();
            }
        }

        private void Fill()
        {
            // Any exception from GetText becomes the box's text instead of escaping the Load or
            // Tick handler, and the next tick simply tries again.
            try
            {
                m_Text.Text = GetText();
            }
            catch (Exception ex)
            {
                m_Text.Text = ex.Message;
            }
        }

        protected abstract string GetText();
    }

    /// <summary>The calls counted by each service.</summary>
    public class CountersPopup : CoreTextPopup
    {
        public CountersPopup() : base("Counters", 1000) { }

        protected override string GetText()
        {
            var lines = new List<string>();
            foreach (var kv in Program.AceServer.GetCoreCounters())
            {
                lines.Add(kv.Key);
                // Each service name is followed by its counters, indented four spaces, with the
                // name left-aligned in 32 characters and the count right-aligned in 10.
                lines.AddRange(kv.Value.GetCounters().Select(c => string.Format("    {0,-32}{1,10}", c.Item1, c.Item2)));
            }
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>The core's information (GetCoreInfo) as XML.</summary>
    public class CoreInfoPopup : CoreTextPopup
    {
        public CoreInfoPopup() : base("Core Info", 0) { }

        protected override string GetText()
        {
            XmlDocument doc = Program.AceServer.GetCoreInfo("");
            // The document's OuterXml is parsed again as an XElement only so that ToString gives
            // indented XML.
            return System.Xml.Linq.XElement.Parse(doc.OuterXml).ToString();
        }
    }

    /// <summary>What the core's caches hold.</summary>
    public class CacheInfoPopup : CoreTextPopup
    {
        private readonly NorvaNoServer m_Core;

        public CacheInfoPopup(NorvaNoServer core) : base("Cache Info", 2000)
        {
            m_Core = core;
        }

        protected override string GetText()
        {
            // Three blocks, each on its own lines: cached memory, field statistics and UDF
            // statistics.
            return m_Core.CachedMemoryString(Environment.NewLine) + Environment.NewLine + m_Core.GetFieldsStats() + Environment.NewLine + m_Core.GetUDFStats();
        }
    }

    /// <summary>The user defined fields' calculations (their statistics).</summary>
    public class UdfDebugPopup : CoreTextPopup
    {
        public UdfDebugPopup() : base("UDF Queue", 1000) { }

        protected override string GetText()
        {
            return Program.AceServer.GetUDFStats();
        }
    }

    /// <summary>The hub client's connection and counts.</summary>
    public class HubClienCounterPopup : CoreTextPopup
    {
        public HubClienCounterPopup() : base("Hub Client", 1000) { }

        protected override string GetText()
        {
            var doc = new XmlDocument();
            // The new empty XmlDocument only serves as the factory for the status element; the
            // element is reparsed for indented output.
            return System.Xml.Linq.XElement.Parse(HubClientManager2.Instance.GetStatus(doc).OuterXml).ToString();
        }
    }

    /// <summary>The dealer the core got its token from, the token and its services.</summary>
    public class DealerInfoPopup : CoreTextPopup
    {
        public DealerInfoPopup() : base("Dealer", 0) { }

        protected override string GetText()
        {
            var sm = Program.AceServer.SecurityManager;
            // The first line reads "Dealer: none" when no dealer URL is known.
            var lines = new List<string> { "Dealer: " + (sm.ActualDealerUrl ?? "none") };
            var t = sm.InternalCoreToken;
            if (t != null)
            {
                lines.Add("Token: " + t.Id + " expires " + t.ExpiresAt.ToString("dd-MM-yy HH:mm:ss"));
                lines.Add("Services: " + t.Services);
            }
            // The token's services are listed even when there is no token, each on its own line
            // indented four spaces as key = value.
            if (sm.InternalCoreTokenServices != null)
                lines.AddRange(sm.InternalCoreTokenServices.Select(kv => "    " + kv.Key + " = " + kv.Value));
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>The values of a cluster, asked by its query.</summary>
    public class ClusterDebugPopup : CoreTextPopup
    {
        private readonly TextBox m_Query = new TextBox { Dock = DockStyle.Top };

        public ClusterDebugPopup() : base("Cluster Values", 0)
        {
            var button = new Button { Text = "Get", Dock = DockStyle.Top };
            // The button writes GetText's result straight into the box; at Load the query box is
            // still empty, so the popup starts empty.
            button.Click += (s, e) => m_Text.Text = GetText();
            Controls.Add(button);
            Controls.Add(m_Query);
        }

        protected override string GetText()
        {
            // An empty query returns empty text without calling the core.
            if (string.IsNullOrEmpty(m_Query.Text))
                return "";
            CellArrayResponse resp = Program.AceServer.GetClusterValues("", m_Query.Text);
            if (!string.IsNullOrEmpty(resp.Error))
                return resp.Error;
            // One line per cell as [row,column] value, for example "[2,5] 10.3" for the cell at
            // row 2, column 5.
            return string.Join(Environment.NewLine, resp.Cells.Select(c => string.Format("[{0},{1}] {2}", c.Row, c.Column, c.Value)));
        }
    }

    /// <summary>A cluster of a session: its query and rows.</summary>
    internal class ClusterInfoPopup : CoreTextPopup
    {
        private readonly ClusterClientData m_Data;

        public ClusterInfoPopup(ClusterClientData data) : base("Cluster", 2000)
        {
            m_Data = data;
        }

        protected override string GetText()
        {
            Cluster c = m_Data.Cluster;
            // Argument {1} is reused as the line separator, giving five lines: query, user, row
            // count, done flag and last access time.
            return string.Format("Query: {0}{1}User: {2}{1}Rows: {3}{1}Done: {4}{1}Last access: {5:dd-MM-yy HH:mm:ss}",
                c.Query, Environment.NewLine, c.UserId, c.GetResultItems().Count, c.Done, m_Data.LastAccess);
        }
    }

    /// <summary>The clusters' filtering statistics (all, or a user's).</summary>
    public class ClustersFilterInfoPopup : CoreTextPopup
    {
        private readonly string m_UserId;

        /// <summary>
        /// With no user id the statistics of every user are shown.
        /// </summary>
        public ClustersFilterInfoPopup() : this(null) { }

        public ClustersFilterInfoPopup(string userId) : base("Clusters Filtering", 2000)
        {
            m_UserId = userId;
        }

        protected override string GetText()
        {
            var stats = ClusterManager.Instance.m_FilterStats;
            var lines = new List<string> { string.Format("CPU: {0:0.0}%", ClusterManager.Instance.ClusterFilterCPU) };
            // The statistics collection is enumerated while holding its own lock.
            lock (stats)
            {
                // A null m_UserId keeps every entry, otherwise only that user's; entries are
                // ordered by total time, heaviest first.
                foreach (var kv in stats.Where(kv => m_UserId == null || kv.Key.UserId == m_UserId).OrderByDescending(kv => kv.Value.TotalMilliseconds))
                {
                    lines.Add(string.Format("{0} count={1} avg={2:0.0}ms max={3}ms last={4:HH:mm:ss} {5}", kv.Value.ClusterId, kv.Value.Count,
                        kv.Value.AverageTimeMs, kv.Value.MaxTime, kv.Value.LastCalculatedAt, kv.Key.Query));
                }
            }
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>The connected users and their calls; double click a user for its session.</summary>
    public class UserMonitorPopup : Form
    {
        private readonly ListView m_List = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        private readonly Timer m_Timer = new Timer { Interval = 2000 };

        public UserMonitorPopup(MainForm owner)
        {
            Text = "Users";
            Size = new Size(700, 400);
            m_List.Columns.Add("User", 200);
            m_List.Columns.Add("Software", 100);
            m_List.Columns.Add("Type", 60);
            m_List.Columns.Add("Calls", 300);
            Controls.Add(m_List);
            // A double click opens a UserInfoPopup for the selected row's user, found again by the
            // first two fields of the tuple kept in the row's Tag.
            m_List.DoubleClick += (s, e) =>
            {
                if (m_List.SelectedItems.Count == 0)
                    return;
                var user = (Tuple<string, string, string>)m_List.SelectedItems[0].Tag;
                var token = Program.AceServer.SecurityManager.FindToken(user.Item1, user.Item2);
                // When the token is no longer found (for example the session ended since the last
                // refresh), nothing opens; a type of "R" opens the popup with false as its second
                // argument.
                if (token != null)
                    new UserInfoPopup(token, user.Item3 != "R").Show(owner);
            };
            Load += (s, e) => Fill();
            m_Timer.Tick += (s, e) => Fill();
            m_Timer.Start();
            FormClosed += (s, e) => m_Timer.Dispose();
        }

        private void Fill()
        {
            var sm = Program.AceServer.SecurityManager;
            m_List.BeginUpdate();
            // The list is cleared and rebuilt on every 2-second refresh, so a selection does not
            // survive it; BeginUpdate and EndUpdate keep the rebuild from repainting row by row.
            m_List.Items.Clear();
            foreach (var user in sm.GetUsers())
            {
                var token = sm.FindToken(user.Item1, user.Item2);
                // The calls column is the user's statistics as space-separated name=value pairs,
                // and empty when the user has no token.
                string calls = token == null ? "" : string.Join(" ", sm.GetUserStats(token.Id).Select(s => s.Item1 + "=" + s.Item2));
                m_List.Items.Add(new ListViewItem(new[] { user.Item1, user.Item2, user.Item3, calls }) { Tag = user });
            }
            m_List.EndUpdate();
        }
    }

    /// <summary>A form of named settings of core.exe.config; OK writes them (the core then restarts).</summary>
    public abstract class CoreSettingsForm : Form
    {
        private readonly TableLayoutPanel m_Table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        /// <summary>
        /// One entry per setting: the settings class's full name, the setting name, its config
        /// group and the box holding the edited text.
        /// </summary>
        private readonly List<Tuple<string, string, string, TextBox>> m_Settings = new List<Tuple<string, string, string, TextBox>>();

        protected CoreSettingsForm(string caption)
        {
            Text = caption;
            Size = new Size(500, 300);
            // Its DialogResult of OK closes the form when it is shown with ShowDialog, and
            // AcceptButton makes Enter click it too.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            ok.Click += (s, e) => Save();
            Controls.Add(m_Table);
            Controls.Add(ok);
            AcceptButton = ok;
        }

        /// <summary>A setting: its section (settings class), name, group and current value.</summary>
        protected void Add(Type section, string name, string group, object value)
        {
            // Convert.ToString gives an empty string for a null value, so the box never starts
            // with null text.
            var box = new TextBox { Text = Convert.ToString(value), Width = 250 };
            // The table has two columns, so each label and its box fill one row.
            m_Table.Controls.Add(new Label { Text = name, AutoSize = true });
            m_Table.Controls.Add(box);
            m_Settings.Add(Tuple.Create(section.FullName, name, group, box));
        }

        private void Save()
        {
            foreach (var s in m_Settings)
                MainForm.SetoToconfig(s.Item1, s.Item2, SettingsSerializeAs.String, s.Item4.Text.Trim(), s.Item3);
        }
    }

    /// <summary>The core's ports and HTTP address.</summary>
    public class BasicConfigForm : CoreSettingsForm
    {
        public BasicConfigForm() : base("Basic Config")
        {
            // The ports come from the WCFService settings class and the address and data folder
            // from Settings, so each pair is written under a different section name.
            Add(typeof(WCFService), "tcpPort", "applicationSettings", WCFService.Default.tcpPort);
            Add(typeof(WCFService), "httpPort", "applicationSettings", WCFService.Default.httpPort);
            Add(typeof(Settings), "HttpServerAddress", "applicationSettings", Settings.Default.HttpServerAddress);
            Add(typeof(Settings), "AppDataFolder", "applicationSettings", Settings.Default.AppDataFolder);
        }
    }

    /// <summary>The log's levels and file naming.</summary>
    public class LoggerSettingsForm : CoreSettingsForm
    {
        public LoggerSettingsForm() : base("Logger Settings")
        {
            // FileVerbosity is written to the userSettings group while the other two use
            // applicationSettings; each group has to match where that setting lives in
            // core.exe.config.
            Add(typeof(Settings), "FileVerbosity", "userSettings", Settings.Default.FileVerbosity);
            Add(typeof(Settings), "ScreenVerbosity", "applicationSettings", Settings.Default.ScreenVerbosity);
            Add(typeof(Settings), "RenameType", "applicationSettings", Settings.Default.RenameType);
        }
    }
}
