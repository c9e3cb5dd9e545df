/*
 * Shows a live, per-table statistics window for one hub user, built from the user, address, token
 * and start text passed to the constructor. Load fills the header labels, turning the token into
 * machine text and that into OS text, then starts a one-second timer. Each tick rebuilds the grid
 * from the stats XML returned by NorvaNoServer.Instance.HubServerStats. Closing the form stops the
 * timer. The two buttons log, then forward a disconnect or a delay-stats reset for the same user.
 */
using Lanralin.Core.HubManagers;
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Linq;
using Lanralin;

namespace Lanralin.Core.HubManagers
{
    public partial class HubUserStatsPopup : Form
    {
        /// <summary>
        /// Raw user string. It is the exact key matched against each Client Name attribute and is
        /// passed to Disconnect and Reset. The label shows only the GetUserText form of it.
        /// </summary>
        private string m_User;
        private string m_Address;
        private string m_Machine;
        /// <summary>
        /// Used only in the window title.
        /// </summary>
        private string m_StartAt;
        /// <summary>
        /// Created in Load and stopped in FormClosed, so FormClosed expects Load to have run first.
        /// </summary>
        private Timer m_Timer;

        public HubUserStatsPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so controls exist before the fields are set. The
        /// fields reach the screen only when Load runs.
        /// </summary>
        public HubUserStatsPopup(string User, string address, string token, string startAt)
            : this()
        {
            m_User = User;
            m_Address = address;
            m_Machine = GetMachineFromToken(token);
            m_StartAt = startAt;
        }

        private string GetMachineFromToken(string token)
        {
            string error = null;
            // A parsed token is trusted only if it is non-null and no error text came back.
            // Anything else falls through to the rx comparison.
            LorroRix.Token lanralinToken = LorroRix.Token.Parse(token, NorvaNoServer.Instance.Secure.Options, out error);
            if (lanralinToken != null && 
                string.IsNullOrEmpty(error))
                return lanralinToken.Machine; 

            rx rx = (rx_i)"machine:([^!]+)!";
            // If the comparison holds, the whole token is used as the machine text; otherwise
            // rx.D1 is used.
            if (token != rx)
                return token;

            return rx.D1;
        }

        private void HubUserStatsPopup_Load(object sender, EventArgs e)
        {
            this.Text = string.Format("Hub Stats for user {0} (Started @ {1})", m_User, m_StartAt);
            m_LabelUser.Text = GetUserText(m_User);
            m_LabelAddress.Text = m_Address;
            m_LabelMachine.Text = GetOsText(m_Machine);

            m_Timer = new Timer();
            m_Timer.Tick += new EventHandler(M_Timer_Tick);
            m_Timer.Interval = 1000;
            m_Timer.Start();
        }

        private string GetUserText(string u)
        {
            rx rx = "!([^!]+)!";
            // If the comparison holds, the raw user string is shown unchanged; otherwise rx.D1 is
            // shown.
            if (u != rx)
                return u;

            return rx.D1;
        }

        private string GetOsText(string m)
        {
            rx rx = "WIN:";
            // Machine text that fails the first rx comparison is returned as is. Otherwise rx.Post
            // is examined further.
            if (m != rx)
                return m;

            string version = rx.Post;
            rx = (rx_i)"^(.*?)\\.(.*?)\\.(\\d+)\\.(\\d+)\\.(\\d+)$";
            // If this second comparison holds, only the rx.Post text is returned, without the rest
            // of the machine text.
            if (version != rx)
                return version;

            bool isServer = rx.D1 != "C";
            string major = rx.D2;
            string minor = rx.D3;
            string build = rx.D4;
            int buildNumber = 0;
            // An unparsable D5 leaves the build number at 0, which counts as Windows 10.
            if (!int.TryParse(rx.D5, out buildNumber))
                buildNumber = 0;

            bool isWin10 = minor == "10";
            // Only a D3 value of exactly "10" gets the friendly name. Any other value returns the
            // full original machine text.
            if (!isWin10)
                return m;

            // Build 22000 or higher is labelled 11. For example, with D1 "C", D2 "10", D3 "10" and
            // D5 "22631", the result is "Windows 11 Client Version 10 Build 22631". With D5
            // "19045", it is "Windows 10 Client Version 10 Build 19045".
            bool isWin11 = buildNumber >= 22000;
            string os = "Windows ";
            if (isWin11)
                os += "11";
            else
                os += "10";
            if (isServer)
                os += " Server";
            else
                os += " Client";

            os += " Version " + major + " Build " + buildNumber.ToString();
            return os; 
        }

        private void M_Timer_Tick(object sender, EventArgs e)
        {
            // The WinForms timer ticks on the UI thread. This check stops a tick from touching a
            // form that is already being torn down.
            if (this.Disposing || this.IsDisposed)
                return;

            FillStats();           
        }

        private void FillStats()
        {
            // The sort column and order are saved before the rows are cleared, so the user's sort
            // survives the once-per-second rebuild.
            DataGridViewColumn sortedColumn = m_TablesGrid.SortedColumn;
            SortOrder sortOrder = m_TablesGrid.SortOrder;
          
            // Rows are cleared before the stats are fetched, so the grid stays empty whenever no
            // stats are available.
            m_TablesGrid.Rows.Clear();
            XElement stats = NorvaNoServer.Instance.HubServerStats?.GetStats();
            if (stats == null)
                return;

            var clients = stats.Descendants("Client");
            if (clients == null)
                return;

            foreach (var client in clients)
            {
                string User = client.Attribute("Name").Value;
                // Only clients whose Name exactly equals m_User contribute rows. Every matching
                // client adds its tables, so duplicate names would add duplicate rows.
                if (User != m_User)
                    continue;

                var tables = client.Descendants("Table");
                foreach (var table in tables)
                {
                    string name = table.Attribute("Name").Value;

                    double total = 0;
                    // Each numeric attribute that fails to parse shows as 0, and each time
                    // attribute shows as DateTime.MinValue. A bad value blanks one cell instead of
                    // dropping the row.
                    if (!double.TryParse(table.Attribute("Total").Value, out total))
                        total = 0;

                    double speed = 0;
                    if (!double.TryParse(table.Attribute("Speed").Value, out speed))
                        speed = 0;

                    int blocked = 0;
                    if (!int.TryParse(table.Attribute("Blocked").Value, out blocked))
                        blocked = 0;

                    long lastBlockedTime = 0;
                    if (!long.TryParse(table.Attribute("LastBlockedTime").Value, out lastBlockedTime))
                        lastBlockedTime = 0;

                    int sendUpdatesLeft = 0;
                    if (!int.TryParse(table.Attribute("SendUpdatesLeft").Value, out sendUpdatesLeft))
                        sendUpdatesLeft = 0;

                    int sendMaxUpdatesLeft = 0;
                    if (!int.TryParse(table.Attribute("SendMaxUpdatesLeft").Value, out sendMaxUpdatesLeft))
                        sendMaxUpdatesLeft = 0;

                    double sendDelay = 0;
                    if (!double.TryParse(table.Attribute("SendDelay").Value, out sendDelay))
                        sendDelay = 0;

                    double sendMaxDelay = 0;
                    if (!double.TryParse(table.Attribute("SendMaxDelay").Value, out sendMaxDelay))
                        sendMaxDelay = 0;

                    double sendMaxDelayEver = 0;
                    if (!double.TryParse(table.Attribute("SendMaxDelayEver").Value, out sendMaxDelayEver))
                        sendMaxDelayEver = 0;

                    DateTime sendMaxDelayEverTime;
                    if (!DateTime.TryParse(table.Attribute("SendMaxDelayEverTime").Value, out sendMaxDelayEverTime))
                        sendMaxDelayEverTime = DateTime.MinValue;

                    int aliveUpdatesLeft = 0;
                    if (!int.TryParse(table.Attribute("AliveUpdatesLeft").Value, out aliveUpdatesLeft))
                        aliveUpdatesLeft = 0;

                    int aliveMaxUpdatesLeft = 0;
                    if (!int.TryParse(table.Attribute("AliveMaxUpdatesLeft").Value, out aliveMaxUpdatesLeft))
                        aliveMaxUpdatesLeft = 0;

                    double aliveDelay = 0;
                    if (!double.TryParse(table.Attribute("AliveDelay").Value, out aliveDelay))
                        aliveDelay = 0;

                    double aliveMaxDelay = 0;
                    if (!double.TryParse(table.Attribute("AliveMaxDelay").Value, out aliveMaxDelay))
                        aliveMaxDelay = 0;

                    double aliveMaxDelayEver = 0;
                    if (!double.TryParse(table.Attribute("AliveMaxDelayEver").Value, out aliveMaxDelayEver))
                        aliveMaxDelayEver = 0;

                    DateTime aliveMaxDelayEverTime;
                    if (!DateTime.TryParse(table.Attribute("AliveMaxDelayEverTime").Value, out aliveMaxDelayEverTime))
                        aliveMaxDelayEverTime = DateTime.MinValue;

                    // Values are added by position, so their order must match the column order set
                    // up in InitializeComponent.
                    m_TablesGrid.Rows.Add(
                        name,
                        total,
                        speed,
                        blocked,
                        lastBlockedTime,
                        sendUpdatesLeft,
                        sendMaxUpdatesLeft,
                        sendDelay,
                        sendMaxDelay,
                        sendMaxDelayEver,
                        sendMaxDelayEverTime,
                        aliveUpdatesLeft,
                        aliveMaxUpdatesLeft,
                        aliveDelay,
                        aliveMaxDelay,
                        aliveMaxDelayEver,
                        aliveMaxDelayEverTime);
                }
            }

            // The saved column is re-applied after the rebuild. Any saved order other than
            // Ascending sorts descending.
            if (sortedColumn != null)
                m_TablesGrid.Sort(sortedColumn, sortOrder == SortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending);
        }

        private void HubUserStatsPopup_FormClosed(object sender, FormClosedEventArgs e)
        {
            m_Timer.Stop();
        }

        private void m_ButtonDisconnect_Click(object sender, EventArgs e)
        {
            Logger.WriteInfo("HubUserStatsPopup - Clicked 'Disconnect' for user {0}", m_User);
            // Asks the hub server to disconnect by the raw user string, not by address.
            NorvaNoServer.Instance.HubServer.DisconnectUser(m_User);
        }

        private void m_ButtonReset_Click(object sender, EventArgs e)
        {
            Logger.WriteInfo("HubUserStatsPopup - Clicked 'Reset' for user {0}", m_User);
            // Passes both user and address. The reset is silently skipped when HubServerStats is
            // null.
            NorvaNoServer.Instance.HubServerStats?.ResetDelayStats(m_User, m_Address);
        }
    }
}
