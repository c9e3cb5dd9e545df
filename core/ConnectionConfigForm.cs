/*
 * Loads the server role, credentials, hub listener and advanced HubClient settings into the
 * dialog's controls, and writes them back through MainForm.SetoToconfig, NorvaNoServer settings
 * and core properties. On Load the saved CoreMode picks one of seven mode radios; when no mode was
 * saved, a mode is inferred from the stored hub mode, the credentials and the hub flags. Checking
 * a mode radio runs SetControlsVisibilty, which sets the Enabled state that SaveToConfig later
 * reads to decide which fields to write. SaveToConfig turns the checked radio back into a CoreMode
 * and a CoreHubMode, writes several keys only when they differ, then calls
 * UpdateHubServerProperties and SaveCoreConfig. Load must run before any save, because the
 * first-value fields it fills are what SaveToConfig compares against.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.Properties;
using Lanralin.UI;

namespace Lanralin.Core
{
    /// <summary>
    /// Dialog that loads the server role, credentials and hub listener settings into controls, and
    /// writes them back to the application configuration on Save or Ok.
    /// </summary>
    public class ConnectionConfigForm : Form
    {
        /// <summary>
        /// Hub mode as it was on load. Used so HubMode is written only when it changes.
        /// </summary>
        CoreHubMode m_HubModeFirstVal;
        /// <summary>
        /// Port taken from the stored listener prefix on load, or 0 when the prefix does not match.
        /// The port box shows it unless the Direct Socket radio is chosen.
        /// </summary>
        int m_prefixPort;
        /// <summary>
        /// Overwritten by GetPrefixPort on load and by the protocol radios on save.
        /// </summary>
        string m_prefixProtocol = "http";
        /// <summary>
        /// Stored socket listen port as read on load. A value above zero selects the Direct Socket
        /// radio.
        /// </summary>
        int m_socketPortFirstVal;
        /// <summary>
        /// Stored listener prefix as read on load. The empty initial value is replaced before
        /// GetPrefixPort parses it.
        /// </summary>
        string m_httpPrefixFirstVal = "";

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TextBox m_TextPass;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox m_TextUser;
        private System.Windows.Forms.Label label3;
        /// <summary>
        /// Holds the dealer URL, or the TaseIPAndPort value when Spider mode is loaded. In SubHub
        /// its TextChanged handler copies it into the download box.
        /// </summary>
        private System.Windows.Forms.TextBox m_TextDealer;
        /// <summary>
        /// Relabelled "Spider" or "Dealer" by SetControlsVisibilty, depending on the Center radio.
        /// </summary>
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.RadioButton m_RadioCenter;
        private System.Windows.Forms.RadioButton m_RadioCore1;
        private System.Windows.Forms.RadioButton m_RadioHub;
        private System.Windows.Forms.RadioButton m_RadioLocal;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button m_ButtonOk;
        private System.Windows.Forms.Button m_ButtonCancel;
        private System.Windows.Forms.TextBox m_CoreRoot;
        private System.Windows.Forms.Label m_CoreRootLbl;
        private System.Windows.Forms.Button m_OpenFolderDlgBtn;
        private System.Windows.Forms.FolderBrowserDialog m_FolderBrowserDialog;
        private System.Windows.Forms.TextBox m_Download;
        private System.Windows.Forms.Label m_DownloadLbl;
        private System.Windows.Forms.TextBox m_Rss;
        private System.Windows.Forms.Label m_RssLbl;
        private System.Windows.Forms.Button m_ButtonSave;
        private System.Windows.Forms.RadioButton m_RadioApi;
        private System.Windows.Forms.TextBox m_TextServerId;
        private System.Windows.Forms.Label label5;
        /// <summary>
        /// Its Enabled state also drives the port box and the two disconnect timing fields.
        /// </summary>
        private System.Windows.Forms.Panel m_PanelHub;
        private System.Windows.Forms.RadioButton m_RadioHubHttps;
        private System.Windows.Forms.RadioButton m_RadioHubSocket;
        private System.Windows.Forms.RadioButton m_RadioHubHttp;
        private System.Windows.Forms.Label m_HubServerLabel;
        /// <summary>
        /// One box serves all three listener radios. It holds the socket port in Direct Socket mode
        /// and the port inside the HTTP(S) prefix otherwise.
        /// </summary>
        private System.Windows.Forms.TextBox m_HubListenPort;
        private System.Windows.Forms.Label m_HubListenPortLbl;
        /// <summary>
        /// Only shows or hides m_AdvancedPanel. The values in the hidden panel are still saved.
        /// </summary>
        private System.Windows.Forms.CheckBox m_CheckAdvanced;
        private System.Windows.Forms.Panel m_AdvancedPanel;
        private System.Windows.Forms.Label label6;
        /// <summary>
        /// Saved unscaled as MaxKeepAliveFails. On load it is clamped to 1..100, which matches the
        /// designer Minimum of 1 and the NumericUpDown default Maximum of 100.
        /// </summary>
        private System.Windows.Forms.NumericUpDown m_KeepAliveTries;
        private System.Windows.Forms.NumericUpDown m_HubClientTimeout;
        private System.Windows.Forms.Label label7;
        /// <summary>
        /// A DropDownList whose three fixed item texts are matched literally by GetUploadForCombo
        /// and SetUploadMode.
        /// </summary>
        private System.Windows.Forms.ComboBox m_UploadCombo;
        private System.Windows.Forms.Label m_UploadLbl;
        /// <summary>
        /// Saved as the HubFileWait core property, and only in Hub and SubHub. On load the stored
        /// value is assigned only if it parses as a decimal; otherwise the box keeps its current
        /// value.
        /// </summary>
        private System.Windows.Forms.NumericUpDown m_HubFileWait;
        private System.Windows.Forms.Label m_HubFileWaitLabel;
        private System.Windows.Forms.RadioButton m_RadioSubHub;
        private System.Windows.Forms.RadioButton m_RadioLite;
        /// <summary>
        /// Shown as "corez" when the stored value is empty, and saved exactly as typed.
        /// </summary>
        private System.Windows.Forms.TextBox m_TextServiceType;
        private System.Windows.Forms.Label label8;
        /// <summary>
        /// Seconds in the box, milliseconds in HubClient.UpdatesTimeout, with a range of 1..900.
        /// </summary>
        private System.Windows.Forms.NumericUpDown m_HubUpdatesTimeout;
        private System.Windows.Forms.Label label9;
        /// <summary>
        /// Saved unscaled to HubServer.DisconnectDelay. Its range of 5..3600 matches the clamp
        /// applied on load.
        /// </summary>
        private System.Windows.Forms.NumericUpDown m_DisconnectDelay;
        private System.Windows.Forms.Label label10;
        /// <summary>
        /// Saved unscaled to HubServer.NoDisconnectOnStart and labelled "Since Start". Its range of
        /// 30..3600 matches the clamp applied on load.
        /// </summary>
        private System.Windows.Forms.NumericUpDown m_NoDisconnectOnStart;
        private System.Windows.Forms.Label label11;

        /// <summary>
        /// Only builds the controls. Stored values are filled in later by
        /// ConnectionConfigForm_Load, which InitializeComponent attaches to the Load event.
        /// </summary>
        public ConnectionConfigForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired to all seven mode radios but not to the three listener radios. WinForms raises
        /// CheckedChanged for both the radio losing its check and the one gaining it, so one switch
        /// runs SetControlsVisibilty twice.
        /// </summary>
        private void RadioButton_CheckedChanged(object sender, EventArgs e)
        {
            SetControlsVisibilty();
        }

        void m_ButtonCancel_Click(object sender, EventArgs e)
        {
            // Set before Close so that a caller's ShowDialog returns Cancel. Nothing is written.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Writes settings in a fixed order: credentials, server identity, HubMode, hub listener,
        /// NoUserData, CoreMode, download and RSS, hub flags, advanced HubClient values, then
        /// SaveCoreConfig. Many branches test control Enabled flags, so SetControlsVisibilty must
        /// already reflect the checked radio. The only return statement returns true, and neither
        /// caller checks the result.
        /// </summary>
        bool SaveToConfig()
        {
            Logger.WriteInfo("... Saving Config Connection changes");
            string dealerUrl = "";
            string userName = "";
            string password = "";
            // Credentials are read only while the dealer box is enabled, which is every mode
            // except Local. In Local mode empty strings are written, so the stored dealer
            // credentials are cleared.
            if (m_TextDealer.Enabled)
            {
                dealerUrl = m_TextDealer.Text;
                userName = m_TextUser.Text;
                // Stored encrypted. ConnectionConfigForm_Load reverses this with
                // GetUnencryptedPassword, so the two calls must change together.
                password = NorvaNoServer.Instance.SecurityManager.GetEncryptedPassword(m_TextPass.Text);
            }
            string pname;

            // The Center radio stores its credentials under K300Provider in applicationSettings.
            // Every other mode stores them under Connection in userSettings, with the password
            // first passed through GetEncryptedPassword.
            if (m_RadioCenter.Checked)
            {
                pname = "Lanralin.Core.Properties.K300Provider";
                MainForm.SetoToconfig(pname, "TaseIPAndPort", SettingsSerializeAs.String, dealerUrl, "applicationSettings");
                MainForm.SetoToconfig(pname, "TaseUser", SettingsSerializeAs.String, userName, "applicationSettings");
                // Here the box text is written as typed, and the Spider branch of
                // ConnectionConfigForm_Load reads TasePassword back without decrypting. In this
                // branch the Connection settings are left as they were.
                MainForm.SetoToconfig(pname, "TasePassword", SettingsSerializeAs.String, m_TextPass.Text, "applicationSettings");
            }
            else
            {
                pname = typeof(Connection).FullName;
                // Both the in-memory Connection.Default and the configuration file receive the
                // same three values.
                Connection.Default.DealerUrl = dealerUrl;
                Connection.Default.UserName = userName;
                Connection.Default.Password = password;
                MainForm.SetoToconfig(pname, "DealerUrl", SettingsSerializeAs.String, dealerUrl, "userSettings");
                MainForm.SetoToconfig(pname, "UserName", SettingsSerializeAs.String, userName, "userSettings");
                MainForm.SetoToconfig(pname, "Password", SettingsSerializeAs.String, password, "userSettings");
            }

            //server properties
            pname = typeof(Lanralin.Core.Properties.Secure).FullName;
            // Saved in every mode. An empty Name box stores an empty ServerId, which GetMyserverId
            // shows as the machine name on the next load.
            Lanralin.Core.Properties.Secure.Default.ServerId = m_TextServerId.Text;
            MainForm.SetoToconfig(pname, "ServerId", SettingsSerializeAs.String, m_TextServerId.Text, "userSettings");
            Lanralin.Core.Properties.Secure.Default.ServiceType = m_TextServiceType.Text;
            MainForm.SetoToconfig(pname, "ServiceType", SettingsSerializeAs.String, m_TextServiceType.Text, "userSettings");

            //core properties
            pname = typeof(Settings).FullName;
            CoreHubMode coreHubMode = default(CoreHubMode);
            // Stays Standalone only when none of the seven mode radios is checked.
            CoreMode coreMode = CoreMode.Standalone;
            if (m_RadioLocal.Checked)
            {
                coreMode = CoreMode.Tester;
            }
            else if (m_RadioApi.Checked)
            {
                coreMode = CoreMode.Dealer;
            }
            else if (m_RadioCore1.Checked)
            {
                coreMode = CoreMode.Hub;

            }
            else if (m_RadioHub.Checked)
            {
                coreMode = CoreMode.Center;
            }
            else if (m_RadioSubHub.Checked)
            {
                coreMode = CoreMode.Publisher;
            }
            else if (m_RadioLite.Checked)
            {
                coreMode = CoreMode.Api;
            }
            else if (m_RadioCenter.Checked)
            {
                coreMode = CoreMode.Spider;
            }
            // Local, API and Lite give None, Center gives Spider, and Core1, Hub and SubHub give
            // FirstCore.
            if (m_RadioLocal.Checked || m_RadioApi.Checked || m_RadioLite.Checked)
            {
                coreHubMode = CoreHubMode.None;
            }
            else if (m_RadioCenter.Checked)
            {
                coreHubMode = CoreHubMode.Spider;
            }
            else 
            {
                coreHubMode = CoreHubMode.FirstCore;
            }

            // HubMode is written only when it differs from the value captured on load, so an
            // unchanged mode leaves that setting untouched.
            if (m_HubModeFirstVal != coreHubMode)
            {
                MainForm.SetoToconfig(pname, nameof(Settings.HubMode), SettingsSerializeAs.String, coreHubMode.ToString(), "userSettings");
            }

            // Relies on m_HubListenPort.Enabled, so its early return skips the listener settings
            // in Local, API and Lite.
            UpdateHubServerProperties();

            bool noUserData = Settings.Default.NoUserData;
            // NoUserData is true only for the Api mode, which is the Lite radio. For example,
            // choosing Lite while the stored NoUserData is false makes both sides false, so "True"
            // is written; an unchanged value is not rewritten.
            bool hasUserData = coreMode != CoreMode.Api;
            if (hasUserData == noUserData)
            {
                Settings.Default.NoUserData = !hasUserData;
                MainForm.SetoToconfig(pname, "NoUserData", SettingsSerializeAs.String, (!hasUserData).ToString(), "userSettings");
            }

            // Each radio maps to a differently named mode: Local to Tester, API to Dealer, Core1
            // to Hub, Hub to Center, SubHub to Publisher, Lite to Api, Center to Spider. The
            // switch in ConnectionConfigForm_Load must stay the exact inverse of the chain above,
            // or a saved mode reopens on the wrong radio.
            if (coreMode != NorvaNoServer.Instance.Mode)
            {
                NorvaNoServer.Instance.Mode = coreMode;
                MainForm.SetoToconfig(pname, "CoreMode", SettingsSerializeAs.String, coreMode.ToString(), "userSettings");
            }

            // The download box is enabled only under the Center radio, so this write happens only
            // in Spider mode, and only when the text differs from the stored value.
            if (m_Download.Enabled && m_Download.Text != Settings.Default.LanralinDownloadServer)
            {
                MainForm.SetoToconfig(pname, "LanralinDownloadServer", SettingsSerializeAs.String, m_Download.Text, "userSettings");
            }

            // In Publisher mode the dealer URL is copied to three places: the HubClient URL, the
            // download server and the RSS URL. The HubClient copy is what lets the form recognise
            // Publisher mode when it loads again.
            if (coreMode == CoreMode.Publisher)
            {
                if (dealerUrl != Lanralin.Core.Properties.HubClient.Default.HttpURL)
                {
                    MainForm.SetoToconfig("Lanralin.Core.Properties.HubClient", "HttpURL", SettingsSerializeAs.String, dealerUrl, "applicationSettings");
                }
                if (dealerUrl != Settings.Default.LanralinDownloadServer)
                {
                    MainForm.SetoToconfig(pname, "LanralinDownloadServer", SettingsSerializeAs.String, dealerUrl, "userSettings");
                }
                if (dealerUrl != Settings.Default.RssUrl)
                {
                    MainForm.SetoToconfig(pname, "RssUrl", SettingsSerializeAs.String, dealerUrl, "userSettings");
                }
            }
            else
            {
                // Clearing HttpURL outside Publisher mode keeps a later load from reading this
                // server as Publisher.
                MainForm.SetoToconfig("Lanralin.Core.Properties.HubClient", "HttpURL", SettingsSerializeAs.String, "", "applicationSettings");
                // Every mode except Center disables the download box, so outside Publisher and
                // Spider the stored download server is cleared.
                if (!m_Download.Enabled)
                {
                    MainForm.SetoToconfig(pname, "LanralinDownloadServer", SettingsSerializeAs.String, "", "userSettings");
                }
                // The RSS box is enabled only for Hub and SubHub. SubHub takes the Publisher
                // branch, so only Hub writes the trimmed text here; every other mode clears
                // RssUrl.
                if (m_Rss.Enabled)
                {
                    MainForm.SetoToconfig(pname, "RssUrl", SettingsSerializeAs.String, m_Rss.Text.Trim(), "userSettings");
                }
                else
                {
                    MainForm.SetoToconfig(pname, "RssUrl", SettingsSerializeAs.String, "", "userSettings");
                }
            }

            // Hub and SubHub make this server a core hub. Lite also turns on IsDealerProxy and
            // CoreHub, and the load code uses IsDealerProxy to choose between Api and Dealer.
            bool isCenter = m_RadioHub.Checked || m_RadioSubHub.Checked;
            NorvaNoServer.Instance.IsCoreHub = isCenter;
            bool isMaster = isCenter || m_RadioLite.Checked;
            NorvaNoServer.Instance.IsDealerProxy = isMaster;
            // Stores the same flag as the text "True" or "False" under the CoreHub core property.
            NorvaNoServer.Instance.SetCoreProperty("CoreHub", isMaster.ToString(), true);
            // The send wait and upload policy are saved only for hub roles, the same modes in
            // which those controls are shown.
            if (isCenter)
            {
                NorvaNoServer.Instance.SetCoreProperty("HubFileWait", m_HubFileWait.Value.ToString(), true);
                SetUploadMode();
            }

            // The CoreRoot box is enabled only for Hub and SubHub, so other modes keep the stored
            // CoreRoot. An empty box saves an empty string.
            if (m_CoreRoot.Enabled && m_CoreRoot.Text != null)
            {
                NorvaNoServer.Instance.SetCoreProperty("CoreRoot", m_CoreRoot.Text.Trim(), true);
            }

            pname = typeof(Lanralin.Core.Properties.HubClient).FullName;
            // Saved unscaled, unlike the two timeouts that follow.
            MainForm.SetoToconfig(pname, "MaxKeepAliveFails", SettingsSerializeAs.String, m_KeepAliveTries.Value.ToString(), "applicationSettings");
            // The boxes hold seconds and the config holds milliseconds. For example, 10 is saved
            // as "10000".
            MainForm.SetoToconfig(pname, "Timeout", SettingsSerializeAs.String, (m_HubClientTimeout.Value * 1000).ToString(), "applicationSettings");
            MainForm.SetoToconfig(pname, "UpdatesTimeout", SettingsSerializeAs.String, (m_HubUpdatesTimeout.Value * 1000).ToString(), "applicationSettings");
            // Runs after every SetCoreProperty call in this method (CoreHub, HubFileWait,
            // UploadSecurity and CoreRoot).
            NorvaNoServer.Instance.SaveCoreConfig();

            // This is the only return statement.
            return true;
        }

        /// <summary>
        /// Saves while keeping the dialog open. The changes take effect only after a restart.
        /// </summary>
        void m_ButtonSave_Click(object sender, EventArgs e)
        {
            // The success message is shown after SaveToConfig returns, without checking its
            // result.
            SaveToConfig();
            MessageBoxTopMost.Show(string.Format("נשמר בהצלחה\n\nיש להפעיל מחדש את התוכנית להחלת השינויים"),
                                   "NorvaNoServer",
                                   MessageBoxButtons.OK,
                                   MessageBoxIcon.Information);

        }


        /// <summary>
        /// Asks for confirmation first. Choosing Cancel leaves the dialog open with nothing saved.
        /// </summary>
        void m_ButtonOk_Click(object sender, EventArgs e)
        {
            // The confirmation is shown before anything is saved.
            string msg = "save changes and restart";
            DialogResult answer = MessageBoxTopMost.Show(msg, "NorvaNoServer",
                                                  MessageBoxButtons.OKCancel,
                                                  MessageBoxIcon.Information);
            if (answer != DialogResult.OK)
            {
                return;
            }

            // Saving comes before setting DialogResult and closing, so the caller sees OK only
            // after the settings are written.
            SaveToConfig();
            DialogResult = DialogResult.OK;
            Close();
        }

        int GetPrefixPort(string prefix, out string protocol)
        {
            // Assigned first so the out parameter has a value on every path.
            protocol = "";
            // When the prefix is null or the comparison fails, the protocol falls back to "http"
            // and the port to 0, which then appears in the port box.
            if ((prefix ?? "") != (Lanralin.rx_i)"(http(s?))://\\*:(\\d+)/?")
            {
                protocol = "http";
                return 0;
            }
            protocol = Lanralin.rx.D1;
            return int.Parse(Lanralin.rx.D3);
        }
        /// <summary>
        /// Records the stored socket port and prefix in the first-value fields, picks the listener
        /// radio and fills the port box. For example, a stored HubListenPort of 5000 checks Direct
        /// Socket and shows "5000", whatever the prefix holds.
        /// </summary>
        private void LoadHubServerProperties()
        {
            m_socketPortFirstVal = HubServer.Default.HubListenPort;
            m_httpPrefixFirstVal = HubServer.Default.HubListenerPrefix;
            // Also sets m_prefixProtocol, which decides between the Https and Http radios below.
            m_prefixPort = GetPrefixPort(m_httpPrefixFirstVal, out m_prefixProtocol);

            // A socket port above zero takes precedence over any prefix. Otherwise the prefix
            // protocol chooses between Https and Http.
            if (m_socketPortFirstVal > 0)
            {
                m_RadioHubSocket.Checked = true;
            }
            else if (m_prefixProtocol.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                m_RadioHubHttps.Checked = true;
            }
            else
            {
                m_RadioHubHttp.Checked = true;
            }
            // When the prefix did not match, this shows "0".
            m_HubListenPort.Text = m_RadioHubSocket.Checked ? m_socketPortFirstVal.ToString() : m_prefixPort.ToString();
            // The clamps match the designer's Minimum and Maximum, so out-of-range stored values
            // load without throwing.
            m_DisconnectDelay.Value = Math.Min(Math.Max(HubServer.Default.DisconnectDelay, 5), 3600);
            m_NoDisconnectOnStart.Value = Math.Min(Math.Max(HubServer.Default.NoDisconnectOnStart, 30), 3600);
        }

        void UpdateHubServerProperties()
        {
            // The port box is disabled in Local, API and Lite modes, so those modes leave all
            // HubServer settings as they were.
            if (!m_HubListenPort.Enabled)
            {
                return;
            }
            int port = 0;
            string listenPort = m_HubListenPort.Text.Trim();
            // An empty or non-numeric port falls back to 133. The corrected value is written back
            // to the box so the user sees what was saved.
            if (listenPort == "" || !int.TryParse(m_HubListenPort.Text, out port))
            {
                port = 133;
            }
            m_HubListenPort.Text = port.ToString();


            string pname = typeof(HubServer).FullName;
            // In Direct Socket mode the protocol keeps its loaded value, but it goes unused
            // because the prefix is empty.
            if (m_RadioHubHttp.Checked)
            {
                m_prefixProtocol = "http";
            }
            else if (m_RadioHubHttps.Checked)
            {
                m_prefixProtocol = "https";
            }
            string prefix = m_RadioHubSocket.Checked ? "" : $"{m_prefixProtocol}://*:{port}/";
            int socketPort = m_RadioHubSocket.Checked ? port : 0;

            MainForm.SetoToconfig(pname, nameof(HubServer.HubListenerPrefix), SettingsSerializeAs.String, prefix, "applicationSettings");
            MainForm.SetoToconfig(pname, nameof(HubServer.HubListenPort), SettingsSerializeAs.String, socketPort.ToString(), "applicationSettings");
            MainForm.SetoToconfig(pname, nameof(HubServer.DisconnectDelay), SettingsSerializeAs.String, m_DisconnectDelay.Value.ToString(), "applicationSettings");
            MainForm.SetoToconfig(pname, nameof(HubServer.NoDisconnectOnStart), SettingsSerializeAs.String, m_NoDisconnectOnStart.Value.ToString(), "applicationSettings");

        }

        /// <summary>
        /// The order matters: credentials and hub listener values first, then mode inference and
        /// radio selection (which raises CheckedChanged), then the Spider credential override, the
        /// remaining fields, and a final SetControlsVisibilty.
        /// </summary>
        void ConnectionConfigForm_Load(object sender, EventArgs e)
        {
            string dealerUrl = Connection.Default.DealerUrl?.Trim();
            string userName = Connection.Default.UserName?.Trim();
            // In Spider mode this decrypted value is replaced by TasePassword below.
            string passwordUnencrypted = NorvaNoServer.Instance.SecurityManager.GetUnencryptedPassword(Connection.Default.Password);
            m_TextDealer.Text = dealerUrl;
            m_TextUser.Text = userName;
            m_TextPass.Text = passwordUnencrypted;
            m_TextServerId.Text = GetMyserverId();
            var serviceName = Lanralin.Core.Properties.Secure.Default.ServiceType?.Trim();
            // An empty or missing service type is shown as "corez".
            if (string.IsNullOrEmpty(serviceName))
            {
                serviceName = "corez";
            }
            m_TextServiceType.Text = serviceName;
            LoadHubServerProperties();
            CoreHubMode coreHubMode ;
            // Enum.TryParse accepts a member name or a numeric string. Anything else leaves the
            // default shown below.
            if (!Enum.TryParse(Settings.Default.HubMode, out coreHubMode))
            {
                // An unparsable or missing HubMode is treated as None.
                coreHubMode = CoreHubMode.None; // default coming from tester
            }

            CoreMode coreMode = NorvaNoServer.Instance.Mode;
            // Standalone means no mode was saved, so a role is inferred from the stored hub mode,
            // the credentials and the hub flags.
            if (coreMode == CoreMode.Standalone)
            {
                // For example, a hub mode without the Spider bit, with the dealer URL and user
                // name filled and IsDealerProxy true, becomes Api, which checks the Lite radio.
                if (((coreHubMode & CoreHubMode.Spider) == 0)) // not a center itself
                {
                    // Missing credentials, or the user name equal to the literal shown, fall back
                    // to Tester.
                    if (string.IsNullOrEmpty(dealerUrl) || string.IsNullOrEmpty(userName) || userName == (Lanralin.rx_i)"@@user@@")
                    {
                        coreMode = CoreMode.Tester;
                    }
                    else if (NorvaNoServer.Instance.IsDealerProxy)
                    {
                        coreMode = CoreMode.Api;
                    }
                    else
                    {
                        coreMode = CoreMode.Dealer;
                    }
                }
                else if (((coreHubMode & CoreHubMode.None) == 0))
                {
                    coreMode = CoreMode.Spider;
                }
                else if (NorvaNoServer.Instance.IsCoreHub)
                {
                    coreMode = CoreMode.Center;
                    // A Center whose dealer URL equals the HubClient URL is shown as Publisher.
                    // This works because saving in Publisher mode copies the dealer URL into
                    // HubClient.HttpURL, and saving in any other mode clears that URL.
                    if (dealerUrl == HubClient.Default.HttpURL)
                    {
                        coreMode = CoreMode.Publisher;
                    }
                }
                else
                {
                    coreMode = CoreMode.Hub;
                }
            }

            // There is no Standalone case, because every branch of the inference above replaces
            // Standalone.
            switch (coreMode)
            {
                case CoreMode.Tester:
                    // The designer already checks Local, so this assignment raises no
                    // CheckedChanged; the final SetControlsVisibilty call covers that case.
                    m_RadioLocal.Checked = true;
                    break;
                case CoreMode.Dealer:
                    m_RadioApi.Checked = true;
                    break;
                case CoreMode.Hub:
                    m_RadioCore1.Checked = true;
                    break;
                case CoreMode.Center:
                    m_RadioHub.Checked = true;
                    break;
                case CoreMode.Publisher:
                    m_RadioSubHub.Checked = true;
                    break;
                case CoreMode.Api:
                    m_RadioLite.Checked = true;
                    break;
                case CoreMode.Spider:
                    m_RadioCenter.Checked = true;
                    break;
            }
            // Holds the parsed or defaulted value, not the stored text. An unparsable stored
            // HubMode counts as None, so saving a None mode leaves that stored text unchanged.
            m_HubModeFirstVal = coreHubMode;

            //load Base on Mode
            if (coreMode == CoreMode.Spider)
            {
                //load k300Ip
                m_TextDealer.Text = Lanralin.Core.Properties.K300Provider.Default.TaseIPAndPort?.Trim();
                m_TextUser.Text = Lanralin.Core.Properties.K300Provider.Default.TaseUser?.Trim();
                m_TextPass.Text = Lanralin.Core.Properties.K300Provider.Default.TasePassword?.Trim();
            }

            // A null core property is shown as an empty box.
            m_CoreRoot.Text = NorvaNoServer.Instance.GetCoreProperty("CoreRoot") ?? "";
            m_Rss.Text = Lanralin.Core.Properties.Settings.Default.RssUrl ?? "";
            m_Download.Text = Settings.Default.LanralinDownloadServer;

            // Only Center and Publisher read the stored upload policy. Other modes show index 0
            // ("All Files"), which is never saved because SetUploadMode runs only for hub roles.
            if (coreMode == CoreMode.Center || coreMode == CoreMode.Publisher)
            {
                // set upload security
                m_UploadCombo.SelectedItem = GetUploadForCombo(NorvaNoServer.Instance.GetCoreProperty("UploadSecurity"));
            }
            else
            {
                m_UploadCombo.SelectedIndex = 0;
            }

            // Clamped because assigning a Value outside Minimum..Maximum throws.
            m_KeepAliveTries.Value = Math.Min(Math.Max(HubClient.Default.MaxKeepAliveFails, 1), 100);
            // Stored milliseconds are converted to seconds and clamped to the box range before
            // assignment, because NumericUpDown throws when Value is outside Minimum..Maximum. For
            // example, 500 ms becomes 0 and is raised to 1.
            m_HubClientTimeout.Value = Math.Min(Math.Max(HubClient.Default.Timeout / 1000, 1), 120);
            m_HubUpdatesTimeout.Value = Math.Min(Math.Max(HubClient.Default.UpdatesTimeout / 1000, 1), 900);
            var v = NorvaNoServer.Instance.GetCoreProperty("HubFileWait");
            decimal hfw;
            // An empty or unparsable HubFileWait leaves the box's current value in place.
            if (!string.IsNullOrEmpty(v) && decimal.TryParse(v, out hfw))
            {
                m_HubFileWait.Value = hfw;
            }
            // Called again after every text box is filled, because the radio CheckedChanged events
            // above ran before the download and RSS fields were loaded.
            SetControlsVisibilty();
        }

        /// <summary>
        /// The match ignores case, so "Log" or "LOG" selects "Only Log Files".
        /// </summary>
        private string GetUploadForCombo(string v)
        {
            if (v == null)
            {
                v = "none";
            }
            // The returned strings must match the designer combo items exactly. Null or unknown
            // values map to "Upload Not Allowed".
            switch (v.ToLower())
            {
                case "all":
                    return "All Files";
                case "log":
                    return "Only Log Files";
                case "none":
                default:
                    return "Upload Not Allowed";
            }
        }

        /// <summary>
        /// Reads the combo's displayed Text, which for a DropDownList is the selected item.
        /// </summary>
        private void SetUploadMode()
        {
            string combo = m_UploadCombo.Text;
            string v;
            // The inverse of GetUploadForCombo. Any unmatched text saves "none".
            switch (combo) 
            {
                case "All Files":
                    v = "all";
                    break;
                case "Only Log Files":
                    v = "log";
                    break;
                case "Upload Not Allowed":
                default:
                    v = "none";
                    break;
            }
            NorvaNoServer.Instance.SetCoreProperty("UploadSecurity", v, true);
        }

        /// <summary>
        /// An empty ServerId falls back to the machine name.
        /// </summary>
        string GetMyserverId()
        {
            string myId = Lanralin.Core.Properties.Secure.Default.ServerId;
            if (String.IsNullOrEmpty(myId))
            {
                myId = Environment.MachineName;
            }
            return myId;
        }


        /// <summary>
        /// This is the one place where the checked radio becomes Enabled and Visible flags.
        /// SaveToConfig reads the Enabled state of the dealer, port, download, RSS and CoreRoot
        /// boxes to decide what to write.
        /// </summary>
        void SetControlsVisibilty()
        {
            // Enabled in every mode except Local. When disabled, SaveToConfig writes empty
            // credentials.
            m_TextDealer.Enabled =
            m_TextUser.Enabled =
            m_TextPass.Enabled = m_RadioCore1.Checked || m_RadioHub.Checked || m_RadioSubHub.Checked || m_RadioApi.Checked || m_RadioLite.Checked || m_RadioCenter.Checked;

            if (m_RadioCenter.Checked)
            {
                label2.Text = "Spider";
            }
            else
            {
                label2.Text = "Dealer";
            }

            // Enabled only for Core1, Hub, SubHub and Center.
            m_PanelHub.Enabled = m_HubServerLabel.Enabled = m_RadioHubHttp.Enabled = m_RadioHubHttps.Enabled = m_RadioHubSocket.Enabled
                = !m_RadioLocal.Checked && !m_RadioApi.Checked && !m_RadioLite.Checked;

            // The port box and the disconnect timing fields follow the hub panel, so they are
            // active only in modes that run a hub listener.
            m_HubListenPort.Enabled = m_HubListenPortLbl.Enabled =
            m_DisconnectDelay.Visible = label10.Visible = m_NoDisconnectOnStart.Visible = label11.Visible = m_PanelHub.Enabled;

            // Shared storage, RSS, upload policy and send wait all follow the same Hub-or-SubHub
            // test, matching the isCenter test in SaveToConfig.
            m_CoreRoot.Enabled =
            m_OpenFolderDlgBtn.Enabled = m_RadioHub.Checked || m_RadioSubHub.Checked;
            // Enabled only under the Center radio. SaveToConfig relies on this when deciding
            // whether to write or clear LanralinDownloadServer.
            m_Download.Enabled =
            m_DownloadLbl.Enabled = m_RadioCenter.Checked;
            m_Rss.Enabled =
            m_RssLbl.Enabled = m_RadioHub.Checked || m_RadioSubHub.Checked;
            m_UploadCombo.Enabled =
            m_UploadLbl.Enabled = m_RadioHub.Checked || m_RadioSubHub.Checked;

            m_HubFileWait.Visible = 
            m_HubFileWaitLabel.Visible = m_RadioHub.Checked || m_RadioSubHub.Checked;

            // In SubHub the download address follows the dealer URL when it is empty. In every
            // other mode the address is reset to the stored value, discarding any unsaved edit
            // whenever the radio changes.
            if (m_RadioSubHub.Checked)
            {
                // For example, with SubHub selected, an empty download box and the dealer URL "x",
                // the download box becomes "x". A non-empty download box is left alone.
                if (string.IsNullOrEmpty(m_Download.Text))
                {
                    m_Download.Text = m_TextDealer.Text;
                }
            }
            else
            {
                m_Download.Text = Settings.Default.LanralinDownloadServer;
            }
        }

        void m_OpenFolderDlgBtn_Click(object sender, EventArgs e)
        {
            // The current CoreRoot text is used as the starting folder when it exists.
            var szDir = m_CoreRoot.Text;
            // An empty or missing folder starts the browser at the run directory.
            if (string.IsNullOrEmpty(szDir) || !Directory.Exists(szDir))
            {
                szDir = AceFile.Instance.RunDir;
            }
            m_FolderBrowserDialog.SelectedPath = szDir;
            m_FolderBrowserDialog.RootFolder = Environment.SpecialFolder.Desktop;
            DialogResult result = m_FolderBrowserDialog.ShowDialog();
            // Cancelling the browser leaves the CoreRoot box unchanged.
            if (result == DialogResult.OK)
            {
                m_CoreRoot.Text = m_FolderBrowserDialog.SelectedPath;
            }
        }

        private void m_CheckAdvanced_CheckedChanged(object sender, EventArgs e)
        {
            // Hiding the panel does not stop SaveToConfig from writing the panel's values.
            m_AdvancedPanel.Visible = m_CheckAdvanced.Checked;
        }

        private void m_TextDealer_TextChanged(object sender, EventArgs e)
        {
            // Keeps the download address tracking the dealer URL while SubHub is selected.
            if (m_RadioSubHub.Checked)
            {
                // Unlike SetControlsVisibilty, this overwrites the download box on every change,
                // even when it already holds text.
                m_Download.Text = m_TextDealer.Text;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes designer-owned components only when called from Dispose(), not from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls, sets their ranges and defaults, and wires the handlers: the seven
        /// mode radios to RadioButton_CheckedChanged, the dealer box's TextChanged, the Ok, Cancel,
        /// Save, Advanced and folder buttons, and the form's Load event. Local and Http start
        /// checked, the advanced panel starts hidden, and the NumericUpDown ranges set here are the
        /// ones the Load clamps mirror.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.m_TextServiceType = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.m_RadioLite = new System.Windows.Forms.RadioButton();
            this.m_RadioSubHub = new System.Windows.Forms.RadioButton();
            this.m_UploadCombo = new System.Windows.Forms.ComboBox();
            this.m_UploadLbl = new System.Windows.Forms.Label();
            this.m_CheckAdvanced = new System.Windows.Forms.CheckBox();
            this.m_AdvancedPanel = new System.Windows.Forms.Panel();
            this.m_HubFileWait = new System.Windows.Forms.NumericUpDown();
            this.m_HubFileWaitLabel = new System.Windows.Forms.Label();
            this.m_HubClientTimeout = new System.Windows.Forms.NumericUpDown();
            this.label7 = new System.Windows.Forms.Label();
            this.m_KeepAliveTries = new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.m_PanelHub = new System.Windows.Forms.Panel();
            this.m_RadioHubHttps = new System.Windows.Forms.RadioButton();
            this.m_RadioHubSocket = new System.Windows.Forms.RadioButton();
            this.m_RadioHubHttp = new System.Windows.Forms.RadioButton();
            this.m_HubServerLabel = new System.Windows.Forms.Label();
            this.m_HubListenPort = new System.Windows.Forms.TextBox();
            this.m_HubListenPortLbl = new System.Windows.Forms.Label();
            this.m_TextServerId = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.m_RadioApi = new System.Windows.Forms.RadioButton();
            this.m_Rss = new System.Windows.Forms.TextBox();
            this.m_RssLbl = new System.Windows.Forms.Label();
            this.m_Download = new System.Windows.Forms.TextBox();
            this.m_DownloadLbl = new System.Windows.Forms.Label();
            this.m_OpenFolderDlgBtn = new System.Windows.Forms.Button();
            this.m_CoreRoot = new System.Windows.Forms.TextBox();
            this.m_CoreRootLbl = new System.Windows.Forms.Label();
            this.m_TextPass = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.m_TextUser = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.m_TextDealer = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.m_RadioCenter = new System.Windows.Forms.RadioButton();
            this.m_RadioCore1 = new System.Windows.Forms.RadioButton();
            this.m_RadioHub = new System.Windows.Forms.RadioButton();
            this.m_RadioLocal = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.m_ButtonOk = new System.Windows.Forms.Button();
            this.m_ButtonCancel = new System.Windows.Forms.Button();
            this.m_FolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.m_ButtonSave = new System.Windows.Forms.Button();
            this.m_HubUpdatesTimeout = new System.Windows.Forms.NumericUpDown();
            this.label9 = new System.Windows.Forms.Label();
            this.m_DisconnectDelay = new System.Windows.Forms.NumericUpDown();
            this.label10 = new System.Windows.Forms.Label();
            this.m_NoDisconnectOnStart = new System.Windows.Forms.NumericUpDown();
            this.label11 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.m_AdvancedPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_HubFileWait)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_HubClientTimeout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_KeepAliveTries)).BeginInit();
            this.m_PanelHub.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_HubUpdatesTimeout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_DisconnectDelay)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_NoDisconnectOnStart)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.panel1.Controls.Add(this.m_TextServiceType);
            this.panel1.Controls.Add(this.label8);
            this.panel1.Controls.Add(this.m_RadioLite);
            this.panel1.Controls.Add(this.m_RadioSubHub);
            this.panel1.Controls.Add(this.m_UploadCombo);
            this.panel1.Controls.Add(this.m_UploadLbl);
            this.panel1.Controls.Add(this.m_CheckAdvanced);
            this.panel1.Controls.Add(this.m_AdvancedPanel);
            this.panel1.Controls.Add(this.m_PanelHub);
            this.panel1.Controls.Add(this.m_TextServerId);
            this.panel1.Controls.Add(this.label5);
            this.panel1.Controls.Add(this.m_RadioApi);
            this.panel1.Controls.Add(this.m_Rss);
            this.panel1.Controls.Add(this.m_RssLbl);
            this.panel1.Controls.Add(this.m_Download);
            this.panel1.Controls.Add(this.m_DownloadLbl);
            this.panel1.Controls.Add(this.m_OpenFolderDlgBtn);
            this.panel1.Controls.Add(this.m_CoreRoot);
            this.panel1.Controls.Add(this.m_CoreRootLbl);
            this.panel1.Controls.Add(this.m_TextPass);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.m_TextUser);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.m_TextDealer);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.m_RadioCenter);
            this.panel1.Controls.Add(this.m_RadioCore1);
            this.panel1.Controls.Add(this.m_RadioHub);
            this.panel1.Controls.Add(this.m_RadioLocal);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(497, 384);
            this.panel1.TabIndex = 0;
            // 
            // m_TextServiceType
            // 
            this.m_TextServiceType.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.m_TextServiceType.Location = new System.Drawing.Point(320, 42);
            this.m_TextServiceType.Name = "m_TextServiceType";
            this.m_TextServiceType.Size = new System.Drawing.Size(164, 20);
            this.m_TextServiceType.TabIndex = 53;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(278, 45);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(31, 13);
            this.label8.TabIndex = 52;
            this.label8.Text = "Type";
            // 
            // m_RadioLite
            // 
            this.m_RadioLite.AutoSize = true;
            this.m_RadioLite.Location = new System.Drawing.Point(319, 12);
            this.m_RadioLite.Name = "m_RadioLite";
            this.m_RadioLite.Size = new System.Drawing.Size(42, 17);
            this.m_RadioLite.TabIndex = 51;
            this.m_RadioLite.Text = "Lite";
            this.m_RadioLite.UseVisualStyleBackColor = true;
            this.m_RadioLite.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
            // 
            // m_RadioSubHub
            // 
            this.m_RadioSubHub.AutoSize = true;
            this.m_RadioSubHub.Location = new System.Drawing.Point(249, 12);
            this.m_RadioSubHub.Name = "m_RadioSubHub";
            this.m_RadioSubHub.Size = new System.Drawing.Size(64, 17);
            this.m_RadioSubHub.TabIndex = 50;
            this.m_RadioSubHub.Text = "SubHub";
            this.m_RadioSubHub.UseVisualStyleBackColor = true;
            this.m_RadioSubHub.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
            // 
            // m_UploadCombo
            // 
            this.m_UploadCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_UploadCombo.FormattingEnabled = true;
            this.m_UploadCombo.Items.AddRange(new object[] {
            "All Files",
            "Only Log Files",
            "Upload Not Allowed"});
            this.m_UploadCombo.Location = new System.Drawing.Point(99, 250);
            this.m_UploadCombo.Name = "m_UploadCombo";
            this.m_UploadCombo.Size = new System.Drawing.Size(121, 21);
            this.m_UploadCombo.TabIndex = 49;
            // 
            // m_UploadLbl
            // 
            this.m_UploadLbl.AutoSize = true;
            this.m_UploadLbl.Location = new System.Drawing.Point(13, 254);
            this.m_UploadLbl.Name = "m_UploadLbl";
            this.m_UploadLbl.Size = new System.Drawing.Size(68, 13);
            this.m_UploadLbl.TabIndex = 48;
            this.m_UploadLbl.Text = "Upload Type";
            // 
            // m_CheckAdvanced
            // 
            this.m_CheckAdvanced.AutoSize = true;
            this.m_CheckAdvanced.Location = new System.Drawing.Point(15, 286);
            this.m_CheckAdvanced.Name = "m_CheckAdvanced";
            this.m_CheckAdvanced.Size = new System.Drawing.Size(75, 17);
            this.m_CheckAdvanced.TabIndex = 0;
            this.m_CheckAdvanced.Text = "Advanced";
            this.m_CheckAdvanced.UseVisualStyleBackColor = true;
            this.m_CheckAdvanced.CheckedChanged += new System.EventHandler(this.m_CheckAdvanced_CheckedChanged);
            // 
            // m_AdvancedPanel
            // 
            this.m_AdvancedPanel.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.m_AdvancedPanel.Controls.Add(this.m_NoDisconnectOnStart);
            this.m_AdvancedPanel.Controls.Add(this.label11);
            this.m_AdvancedPanel.Controls.Add(this.m_DisconnectDelay);
            this.m_AdvancedPanel.Controls.Add(this.label10);
            this.m_AdvancedPanel.Controls.Add(this.m_HubUpdatesTimeout);
            this.m_AdvancedPanel.Controls.Add(this.label9);
            this.m_AdvancedPanel.Controls.Add(this.m_HubFileWait);
            this.m_AdvancedPanel.Controls.Add(this.m_HubFileWaitLabel);
            this.m_AdvancedPanel.Controls.Add(this.m_HubClientTimeout);
            this.m_AdvancedPanel.Controls.Add(this.label7);
            this.m_AdvancedPanel.Controls.Add(this.m_KeepAliveTries);
            this.m_AdvancedPanel.Controls.Add(this.label6);
            this.m_AdvancedPanel.Location = new System.Drawing.Point(0, 309);
            this.m_AdvancedPanel.Name = "m_AdvancedPanel";
            this.m_AdvancedPanel.Size = new System.Drawing.Size(494, 68);
            this.m_AdvancedPanel.TabIndex = 47;
            this.m_AdvancedPanel.Visible = false;
            // 
            // m_HubFileWait
            // 
            this.m_HubFileWait.Increment = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.m_HubFileWait.Location = new System.Drawing.Point(404, 10);
            this.m_HubFileWait.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.m_HubFileWait.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            -2147483648});
            this.m_HubFileWait.Name = "m_HubFileWait";
            this.m_HubFileWait.Size = new System.Drawing.Size(50, 20);
            this.m_HubFileWait.TabIndex = 6;
            // 
            // m_HubFileWaitLabel
            // 
            this.m_HubFileWaitLabel.AutoSize = true;
            this.m_HubFileWaitLabel.Location = new System.Drawing.Point(341, 12);
            this.m_HubFileWaitLabel.Name = "m_HubFileWaitLabel";
            this.m_HubFileWaitLabel.Size = new System.Drawing.Size(57, 13);
            this.m_HubFileWaitLabel.TabIndex = 5;
            this.m_HubFileWaitLabel.Text = "Send Wait";
            // 
            // m_HubClientTimeout
            // 
            this.m_HubClientTimeout.Increment = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.m_HubClientTimeout.Location = new System.Drawing.Point(121, 10);
            this.m_HubClientTimeout.Maximum = new decimal(new int[] {
            120,
            0,
            0,
            0});
            this.m_HubClientTimeout.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.m_HubClientTimeout.Name = "m_HubClientTimeout";
            this.m_HubClientTimeout.Size = new System.Drawing.Size(45, 20);
            this.m_HubClientTimeout.TabIndex = 4;
            this.m_HubClientTimeout.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(13, 12);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(96, 13);
            this.label7.TabIndex = 3;
            this.label7.Text = "KeepAlive Timeout";
            // 
            // m_KeepAliveTries
            // 
            this.m_KeepAliveTries.Location = new System.Drawing.Point(282, 10);
            this.m_KeepAliveTries.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.m_KeepAliveTries.Name = "m_KeepAliveTries";
            this.m_KeepAliveTries.Size = new System.Drawing.Size(45, 20);
            this.m_KeepAliveTries.TabIndex = 2;
            this.m_KeepAliveTries.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(188, 12);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(81, 13);
            this.label6.TabIndex = 0;
            this.label6.Text = "KeepAlive Tries";
            // 
            // m_PanelHub
            // 
            this.m_PanelHub.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.m_PanelHub.Controls.Add(this.m_RadioHubHttps);
            this.m_PanelHub.Controls.Add(this.m_RadioHubSocket);
            this.m_PanelHub.Controls.Add(this.m_RadioHubHttp);
            this.m_PanelHub.Controls.Add(this.m_HubServerLabel);
            this.m_PanelHub.Controls.Add(this.m_HubListenPort);
            this.m_PanelHub.Controls.Add(this.m_HubListenPortLbl);
            this.m_PanelHub.Location = new System.Drawing.Point(0, 142);
            this.m_PanelHub.Name = "m_PanelHub";
            this.m_PanelHub.Size = new System.Drawing.Size(497, 25);
            this.m_PanelHub.TabIndex = 37;
            // 
            // m_RadioHubHttps
            // 
            this.m_RadioHubHttps.AutoSize = true;
            this.m_RadioHubHttps.Location = new System.Drawing.Point(150, 3);
            this.m_RadioHubHttps.Name = "m_RadioHubHttps";
            this.m_RadioHubHttps.Size = new System.Drawing.Size(50, 17);
            this.m_RadioHubHttps.TabIndex = 46;
            this.m_RadioHubHttps.Text = "Https";
            this.m_RadioHubHttps.UseVisualStyleBackColor = true;
            // 
            // m_RadioHubSocket
            // 
            this.m_RadioHubSocket.AutoSize = true;
            this.m_RadioHubSocket.Location = new System.Drawing.Point(206, 3);
            this.m_RadioHubSocket.Name = "m_RadioHubSocket";
            this.m_RadioHubSocket.Size = new System.Drawing.Size(90, 17);
            this.m_RadioHubSocket.TabIndex = 45;
            this.m_RadioHubSocket.Text = "Direct Socket";
            this.m_RadioHubSocket.UseVisualStyleBackColor = true;
            // 
            // m_RadioHubHttp
            // 
            this.m_RadioHubHttp.AutoSize = true;
            this.m_RadioHubHttp.Checked = true;
            this.m_RadioHubHttp.Location = new System.Drawing.Point(99, 3);
            this.m_RadioHubHttp.Name = "m_RadioHubHttp";
            this.m_RadioHubHttp.Size = new System.Drawing.Size(45, 17);
            this.m_RadioHubHttp.TabIndex = 44;
            this.m_RadioHubHttp.TabStop = true;
            this.m_RadioHubHttp.Text = "Http";
            this.m_RadioHubHttp.UseVisualStyleBackColor = true;
            // 
            // m_HubServerLabel
            // 
            this.m_HubServerLabel.AutoSize = true;
            this.m_HubServerLabel.Location = new System.Drawing.Point(12, 5);
            this.m_HubServerLabel.Name = "m_HubServerLabel";
            this.m_HubServerLabel.Size = new System.Drawing.Size(61, 13);
            this.m_HubServerLabel.TabIndex = 43;
            this.m_HubServerLabel.Text = "Hub Server";
            // 
            // m_HubListenPort
            // 
            this.m_HubListenPort.Location = new System.Drawing.Point(404, 2);
            this.m_HubListenPort.Name = "m_HubListenPort";
            this.m_HubListenPort.Size = new System.Drawing.Size(81, 20);
            this.m_HubListenPort.TabIndex = 42;
            // 
            // m_HubListenPortLbl
            // 
            this.m_HubListenPortLbl.AutoSize = true;
            this.m_HubListenPortLbl.Location = new System.Drawing.Point(372, 5);
            this.m_HubListenPortLbl.Name = "m_HubListenPortLbl";
            this.m_HubListenPortLbl.Size = new System.Drawing.Size(26, 13);
            this.m_HubListenPortLbl.TabIndex = 41;
            this.m_HubListenPortLbl.Text = "Port";
            // 
            // m_TextServerId
            // 
            this.m_TextServerId.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.m_TextServerId.Location = new System.Drawing.Point(99, 42);
            this.m_TextServerId.Name = "m_TextServerId";
            this.m_TextServerId.Size = new System.Drawing.Size(165, 20);
            this.m_TextServerId.TabIndex = 36;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 45);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(35, 13);
            this.label5.TabIndex = 35;
            this.label5.Text = "Name";
            // 
            // m_RadioApi
            // 
            this.m_RadioApi.AutoSize = true;
            this.m_RadioApi.Location = new System.Drawing.Point(150, 12);
            this.m_RadioApi.Name = "m_RadioApi";
            this.m_RadioApi.Size = new System.Drawing.Size(42, 17);
            this.m_RadioApi.TabIndex = 34;
            this.m_RadioApi.Text = "API";
            this.m_RadioApi.UseVisualStyleBackColor = true;
            this.m_RadioApi.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
            // 
            // m_Rss
            // 
            this.m_Rss.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.m_Rss.Location = new System.Drawing.Point(99, 198);
            this.m_Rss.Name = "m_Rss";
            this.m_Rss.Size = new System.Drawing.Size(386, 20);
            this.m_Rss.TabIndex = 32;
            // 
            // m_RssLbl
            // 
            this.m_RssLbl.AutoSize = true;
            this.m_RssLbl.Location = new System.Drawing.Point(12, 201);
            this.m_RssLbl.Name = "m_RssLbl";
            this.m_RssLbl.Size = new System.Drawing.Size(25, 13);
            this.m_RssLbl.TabIndex = 31;
            this.m_RssLbl.Text = "Rss";
            // 
            // m_Download
            // 
            this.m_Download.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.m_Download.Location = new System.Drawing.Point(99, 224);
            this.m_Download.Name = "m_Download";
            this.m_Download.Size = new System.Drawing.Size(386, 20);
            this.m_Download.TabIndex = 30;
            // 
            // m_DownloadLbl
            // 
            this.m_DownloadLbl.AutoSize = true;
            this.m_DownloadLbl.Location = new System.Drawing.Point(12, 227);
            this.m_DownloadLbl.Name = "m_DownloadLbl";
            this.m_DownloadLbl.Size = new System.Drawing.Size(60, 13);
            this.m_DownloadLbl.TabIndex = 29;
            this.m_DownloadLbl.Text = "Downloads";
            // 
            // m_OpenFolderDlgBtn
            // 
            this.m_OpenFolderDlgBtn.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.m_OpenFolderDlgBtn.Location = new System.Drawing.Point(463, 169);
            this.m_OpenFolderDlgBtn.Name = "m_OpenFolderDlgBtn";
            this.m_OpenFolderDlgBtn.Size = new System.Drawing.Size(22, 23);
            this.m_OpenFolderDlgBtn.TabIndex = 28;
            this.m_OpenFolderDlgBtn.Text = "...";
            this.m_OpenFolderDlgBtn.UseVisualStyleBackColor = true;
            this.m_OpenFolderDlgBtn.Click += new System.EventHandler(this.m_OpenFolderDlgBtn_Click);
            // 
            // m_CoreRoot
            // 
            this.m_CoreRoot.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.m_CoreRoot.Location = new System.Drawing.Point(99, 171);
            this.m_CoreRoot.Name = "m_CoreRoot";
            this.m_CoreRoot.Size = new System.Drawing.Size(358, 20);
            this.m_CoreRoot.TabIndex = 27;
            // 
            // m_CoreRootLbl
            // 
            this.m_CoreRootLbl.AutoSize = true;
            this.m_CoreRootLbl.Location = new System.Drawing.Point(12, 174);
            this.m_CoreRootLbl.Name = "m_CoreRootLbl";
            this.m_CoreRootLbl.Size = new System.Drawing.Size(81, 13);
            this.m_CoreRootLbl.TabIndex = 26;
            this.m_CoreRootLbl.Text = "Shared Storage";
            // 
            // m_TextPass
            // 
            this.m_TextPass.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.m_TextPass.Enabled = false;
            this.m_TextPass.Location = new System.Drawing.Point(99, 119);
            this.m_TextPass.Name = "m_TextPass";
            this.m_TextPass.Size = new System.Drawing.Size(386, 20);
            this.m_TextPass.TabIndex = 21;
            this.m_TextPass.UseSystemPasswordChar = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 122);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(53, 13);
            this.label4.TabIndex = 20;
            this.label4.Text = "Password";
            // 
            // m_TextUser
            // 
            this.m_TextUser.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.m_TextUser.Enabled = false;
            this.m_TextUser.Location = new System.Drawing.Point(99, 93);
            this.m_TextUser.Name = "m_TextUser";
            this.m_TextUser.Size = new System.Drawing.Size(386, 20);
            this.m_TextUser.TabIndex = 19;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 96);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(57, 13);
            this.label3.TabIndex = 18;
            this.label3.Text = "UserName";
            // 
            // m_TextDealer
            // 
            this.m_TextDealer.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.m_TextDealer.Enabled = false;
            this.m_TextDealer.Location = new System.Drawing.Point(99, 67);
            this.m_TextDealer.Name = "m_TextDealer";
            this.m_TextDealer.Size = new System.Drawing.Size(386, 20);
            this.m_TextDealer.TabIndex = 17;
            this.m_TextDealer.TextChanged += new System.EventHandler(this.m_TextDealer_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 70);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(38, 13);
            this.label2.TabIndex = 16;
            this.label2.Text = "Dealer";
            // 
            // m_RadioCenter
            // 
            this.m_RadioCenter.AutoSize = true;
            this.m_RadioCenter.Location = new System.Drawing.Point(434, 12);
            this.m_RadioCenter.Name = "m_RadioCenter";
            this.m_RadioCenter.Size = new System.Drawing.Size(56, 17);
            this.m_RadioCenter.TabIndex = 15;
            this.m_RadioCenter.Text = "Center";
            this.m_RadioCenter.UseVisualStyleBackColor = true;
            this.m_RadioCenter.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
            // 
            // m_RadioCore1
            // 
            this.m_RadioCore1.AutoSize = true;
            this.m_RadioCore1.Location = new System.Drawing.Point(375, 12);
            this.m_RadioCore1.Name = "m_RadioCore1";
            this.m_RadioCore1.Size = new System.Drawing.Size(53, 17);
            this.m_RadioCore1.TabIndex = 14;
            this.m_RadioCore1.Text = "Core1";
            this.m_RadioCore1.UseVisualStyleBackColor = true;
            this.m_RadioCore1.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
            // 
            // m_RadioHub
            // 
            this.m_RadioHub.AutoSize = true;
            this.m_RadioHub.Location = new System.Drawing.Point(198, 12);
            this.m_RadioHub.Name = "m_RadioHub";
            this.m_RadioHub.Size = new System.Drawing.Size(45, 17);
            this.m_RadioHub.TabIndex = 13;
            this.m_RadioHub.Text = "Hub";
            this.m_RadioHub.UseVisualStyleBackColor = true;
            this.m_RadioHub.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
            // 
            // m_RadioLocal
            // 
            this.m_RadioLocal.AutoSize = true;
            this.m_RadioLocal.Checked = true;
            this.m_RadioLocal.Location = new System.Drawing.Point(93, 12);
            this.m_RadioLocal.Name = "m_RadioLocal";
            this.m_RadioLocal.Size = new System.Drawing.Size(51, 17);
            this.m_RadioLocal.TabIndex = 12;
            this.m_RadioLocal.TabStop = true;
            this.m_RadioLocal.Text = "Local";
            this.m_RadioLocal.UseVisualStyleBackColor = true;
            this.m_RadioLocal.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 14);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(34, 13);
            this.label1.TabIndex = 11;
            this.label1.Text = "Mode";
            // 
            // m_ButtonOk
            // 
            this.m_ButtonOk.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.m_ButtonOk.Location = new System.Drawing.Point(6, 390);
            this.m_ButtonOk.Name = "m_ButtonOk";
            this.m_ButtonOk.Size = new System.Drawing.Size(75, 23);
            this.m_ButtonOk.TabIndex = 1;
            this.m_ButtonOk.Text = "Ok";
            this.m_ButtonOk.UseVisualStyleBackColor = true;
            this.m_ButtonOk.Click += new System.EventHandler(this.m_ButtonOk_Click);
            // 
            // m_ButtonCancel
            // 
            this.m_ButtonCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.m_ButtonCancel.Location = new System.Drawing.Point(87, 390);
            this.m_ButtonCancel.Name = "m_ButtonCancel";
            this.m_ButtonCancel.Size = new System.Drawing.Size(75, 23);
            this.m_ButtonCancel.TabIndex = 2;
            this.m_ButtonCancel.Text = "Cancel";
            this.m_ButtonCancel.UseVisualStyleBackColor = true;
            this.m_ButtonCancel.Click += new System.EventHandler(this.m_ButtonCancel_Click);
            // 
            // m_ButtonSave
            // 
            this.m_ButtonSave.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.m_ButtonSave.Location = new System.Drawing.Point(410, 390);
            this.m_ButtonSave.Name = "m_ButtonSave";
            this.m_ButtonSave.Size = new System.Drawing.Size(75, 23);
            this.m_ButtonSave.TabIndex = 3;
            this.m_ButtonSave.Text = "Save";
            this.m_ButtonSave.UseVisualStyleBackColor = true;
            this.m_ButtonSave.Click += new System.EventHandler(this.m_ButtonSave_Click);
            // 
            // m_HubUpdatesTimeout
            // 
            this.m_HubUpdatesTimeout.Increment = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.m_HubUpdatesTimeout.Location = new System.Drawing.Point(121, 40);
            this.m_HubUpdatesTimeout.Maximum = new decimal(new int[] {
            900,
            0,
            0,
            0});
            this.m_HubUpdatesTimeout.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.m_HubUpdatesTimeout.Name = "m_HubUpdatesTimeout";
            this.m_HubUpdatesTimeout.Size = new System.Drawing.Size(45, 20);
            this.m_HubUpdatesTimeout.TabIndex = 8;
            this.m_HubUpdatesTimeout.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(13, 42);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(88, 13);
            this.label9.TabIndex = 7;
            this.label9.Text = "Updates Timeout";
            // 
            // m_DisconnectDelay
            // 
            this.m_DisconnectDelay.Increment = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.m_DisconnectDelay.Location = new System.Drawing.Point(282, 40);
            this.m_DisconnectDelay.Maximum = new decimal(new int[] {
            3600,
            0,
            0,
            0});
            this.m_DisconnectDelay.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.m_DisconnectDelay.Name = "m_DisconnectDelay";
            this.m_DisconnectDelay.Size = new System.Drawing.Size(45, 20);
            this.m_DisconnectDelay.TabIndex = 10;
            this.m_DisconnectDelay.Value = new decimal(new int[] {
            60,
            0,
            0,
            0});
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(188, 42);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(91, 13);
            this.label10.TabIndex = 9;
            this.label10.Text = "Disconnect Delay";
            // 
            // m_NoDisconnectOnStart
            // 
            this.m_NoDisconnectOnStart.Increment = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.m_NoDisconnectOnStart.Location = new System.Drawing.Point(404, 40);
            this.m_NoDisconnectOnStart.Maximum = new decimal(new int[] {
            3600,
            0,
            0,
            0});
            this.m_NoDisconnectOnStart.Minimum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.m_NoDisconnectOnStart.Name = "m_NoDisconnectOnStart";
            this.m_NoDisconnectOnStart.Size = new System.Drawing.Size(50, 20);
            this.m_NoDisconnectOnStart.TabIndex = 12;
            this.m_NoDisconnectOnStart.Value = new decimal(new int[] {
            180,
            0,
            0,
            0});
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(341, 42);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(59, 13);
            this.label11.TabIndex = 11;
            this.label11.Text = "Since Start";
            // 
            // ConnectionConfigForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 425);
            this.Controls.Add(this.m_ButtonSave);
            this.Controls.Add(this.m_ButtonCancel);
            this.Controls.Add(this.m_ButtonOk);
            this.Controls.Add(this.panel1);
            this.Name = "ConnectionConfigForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Configure Connection";
            this.Load += new System.EventHandler(this.ConnectionConfigForm_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.m_AdvancedPanel.ResumeLayout(false);
            this.m_AdvancedPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_HubFileWait)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_HubClientTimeout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_KeepAliveTries)).EndInit();
            this.m_PanelHub.ResumeLayout(false);
            this.m_PanelHub.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_HubUpdatesTimeout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_DisconnectDelay)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_NoDisconnectOnStart)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
