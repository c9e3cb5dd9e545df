/*
 * Shows a login dialog that collects the user name, password and connection mode, checks them
 * against the dealer web server and, on success, writes them back into the AceApplicationOptions
 * given through AceOptions. On load, AfterLoad copies the saved options into the controls. Each
 * connection radio button routes to OnConnCheckedChanged, which rewrites the dealer and services
 * URL boxes for that mode. In Custom mode the user's own text is kept in m_InternalIIsUrl and
 * m_InternalCoreUrl, so it comes back after switching modes. OK builds the dealer URL with
 * GetIISUrl, parses the services text, checks that the server is reachable and requests a token
 * before it fills the public properties and closes. The options object must be set before the form
 * is shown, because OK writes into it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Lanralin;
using FensaVio;
using Lanralin.Web;

namespace Solvelin.Ace.UI
{
	public partial class FindCoreUrl : Form
	{
		/// <summary>
		/// The draw style is applied only after InitializeComponent, because the controls must
		/// already exist. The link colors are set afterwards, so these are the last colors assigned
		/// to the links.
		/// </summary>
		public FindCoreUrl()
		{
			InitializeComponent();
			DrawStyle theStyle = MziGui.Application.GetDrawStyle(this);
			DrawStyle.ApplyDrawStyle(this, theStyle);
			m_DealerLink.LinkColor = Color.LightBlue;
			m_ChangePassLnk.LinkColor = Color.LightBlue;
			m_ForgotPassLnk.LinkColor = Color.LightBlue;


		}
		public bool EnableCancelButton
		{
			set { m_CancelBtn.Enabled = value; }
			get { return m_CancelBtn.Enabled; }
		}


		/// <summary>
		/// These properties are filled only by a successful OK. After a cancel they keep their
		/// previous values.
		/// </summary>
		public string CoreUrl { get; private set; }
		public string IISUrl { get; private set; }
		public string UserId { get; private set; }
		public string Password { get; private set; }
		public DealerConnection DealerConn { get; private set; }
		/// <summary>
		/// Result is None after load, OK after a successful OK and Cancel after the cancel button.
		/// </summary>
		public DialogResult Result { get; private set; }

		/// <summary>
		/// InitControlVisibility runs first and hides every advanced control. AfterLoad may then
		/// check m_AdvancedCheck again from the saved mode, and its CheckedChanged handler shows
		/// those controls.
		/// </summary>
		private void FindCoreUrl_Load(object sender, EventArgs e)
		{
			InitControlVisibility();
			AfterLoad();
		}

		public AceApplicationOptions AceOptions
		{
			get { return m_Options; }
			set { m_Options = value; }
		}

		// disable close button
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				cp.ClassStyle |= CP_NOCLOSE_BUTTON;
				return cp;
			}
		}

		/// <summary>
		/// Maps service names to URLs. It is replaced on load from the saved options and again on
		/// OK from the services text.
		/// </summary>
		public Dictionary<string, string> OverridSecvicesList = new Dictionary<string, string>();
		private AceApplicationOptions m_Options;

		public bool LocalHostSupported { get; set; }

		/// <summary>
		/// Stays true unless the chosen core URL starts with "!". OK then strips that mark and sets
		/// this to false.
		/// </summary>
		public bool RunCore { get; private set; } = true;

		private void AfterLoad()
		{
			Result = DialogResult.None;
			// Starts from the internet default and is replaced below only when the options hold a
			// saved dealer URL.
			m_IISUrlTxt.Text = CoreUrlHelper.GetDealerInternetUrl();
			if (m_Options != null)
			{
				var error = "";
				OverridSecvicesList = AceApplicationOptions.ParseOverrideServices(m_Options.OverrideServices, out error);
				var overrideServices = m_Options.OverrideServices;
				// Cleared first, so the DNS box stays empty when the saved services have no hub
				// DNS entry.
				m_CoreDnsTxt.Text = "";
				if (OverridSecvicesList.TryGetValue(Misc.CoreHubDnsName, out string dns))
				{
					m_CoreDnsTxt.Text = dns;
					// For a mode that does not use the hub DNS, the entry is dropped from the text
					// shown in the services box. The DNS box still shows it.
					if (!IsSupportCoreHubDns(m_Options.DealerConnection))
					{
						OverridSecvicesList.Remove(Misc.CoreHubDnsName);
						overrideServices = AceApplicationOptions.OverrideServicesToString(OverridSecvicesList);
					}
				}


				if (!string.IsNullOrEmpty(m_Options.IISUrl)) //if previous IISUrl exist in options, use it
				{
					m_IISUrlTxt.Text = m_Options.IISUrl;
				}

				m_UserTxt.Text = m_Options.UserId;
				// The stored password goes through Misc.XorStringWithPassword here, and again when
				// OK saves it.
				m_PasswsTxt.Text = Misc.XorStringWithPassword(m_Options.Password);

				// advanced parameters
				m_ProxyUrlTxt.Text = m_Options.ProxyUrl;
				m_CoreUrlTxt.Text = overrideServices;

				DealerConn = m_Options.DealerConnection;
				// A saved mode other than Auto opens the advanced section.
				m_AdvancedCheck.Checked = DealerConn != DealerConnection.Auto;
			}

			// if user not logged in, take environment name
			if (string.IsNullOrEmpty(m_UserTxt.Text))
			{
				m_UserTxt.Text = Environment.UserName;
			}

			// Snapshots that let Custom mode restore these values after the user switches modes.
			m_InternalIIsUrl = m_IISUrlTxt.Text;
			m_InternalCoreUrl = m_CoreUrlTxt.Text;

			// Checking the saved mode's radio raises its CheckedChanged. OnConnCheckedChanged may
			// then replace the URL boxes with that mode's defaults, while Custom restores the
			// snapshots above.
			SetConnControlsVisibility();
		}


		/// <summary>
		/// Only Auto and Local honour a hub DNS typed by the user.
		/// </summary>
		private bool IsSupportCoreHubDns(DealerConnection conn) => conn == DealerConnection.Auto || conn == DealerConnection.Local;

		/// <summary>
		/// An empty DNS box falls back to the helper's local dealer URL. Otherwise the DNS text
		/// itself is used.
		/// </summary>
		private string GetDefaultHubUrl()
		{
			if (string.IsNullOrEmpty(m_CoreDnsTxt.Text))
				return CoreUrlHelper.GetDealerLocalUrl();
			return m_CoreDnsTxt.Text;
		}
		private string GetDefaultTerminalUrl()
		{
			if (string.IsNullOrEmpty(m_CoreDnsTxt.Text))
				return CoreUrlHelper.GetDealerLiteUrl();
			return m_CoreDnsTxt.Text;
		}

		/// <summary>
		/// The leading "!" on the core URL makes OK skip starting the local server and set RunCore
		/// to false.
		/// </summary>
		private string GetTerminalServices()
		{
			return "core:!" + CoreUrlHelper.GetTCPLocalUrl() + ", " + CoreUrlHelper.GetInternalServicesUrl();
		}

		private string GetIISUrl()
		{
			DealerConnection realConn;
			string dnsname;
			return GetIISUrl(out realConn, out dnsname);
		}
		private string GetIISUrl(out DealerConnection realConn, out string dnsname)

		{
			var iisurl = "";
			iisurl = m_IISUrlTxt.Text;
			if (iisurl == "")
				iisurl = CoreUrlHelper.GetDealerInternetUrl();
			if (!CoreUrlHelper.IsEmptyServiceUrl(iisurl) && !Regex.IsMatch(iisurl, @"^https?://", RegexOptions.IgnoreCase)) // dealer url without scheme
				iisurl = "http://" + iisurl;

			// change dealer url according to connection and existe intranet corehub
			realConn = DealerConn;
			// The base DNS name is replaced by the trimmed, lower-cased DNS text only in Auto or
			// Local mode.
			dnsname = Misc.BaseCoreHubDNS;
			if (!string.IsNullOrEmpty(m_CoreDnsTxt.Text) && IsSupportCoreHubDns(DealerConn))
				dnsname = m_CoreDnsTxt.Text.Trim().ToLower();

			string realDnsName = null;
			// The helper may report a different real connection and DNS name, and both outputs are
			// overwritten with them. In Auto mode the box holds two URLs joined by " ; ", and that
			// string is passed through as it is.
			iisurl = CoreUrlHelper.GetDealerRealUrl(DealerConn, iisurl, dnsname, out realConn, out realDnsName);
			if (!string.IsNullOrEmpty(realDnsName))
			{
				dnsname = realDnsName;
			}

			return iisurl;

		}
		private void m_OkBtn_Click(object sender, EventArgs e)
		{
			var error = "";

			var coreUrl = "";
			var cur = Cursor;
			var realConn = DealerConn;
			var dnsname = Misc.BaseCoreHubDNS;
			var iisUrl = GetIISUrl(out realConn, out dnsname);

			var val = m_CoreUrlTxt.Text;
			// In Auto mode the services box is ignored. The internal services URL is used when the
			// real connection resolved to Local, otherwise an empty string.
			if (DealerConn == DealerConnection.Auto)
				val = realConn == DealerConnection.Local ? CoreUrlHelper.GetInternalServicesUrl() : "";

			OverridSecvicesList = AceApplicationOptions.ParseOverrideServices(val, out error);
			// A parse error resets the list and shows a translated message with a format hint, and
			// the dialog stays open.
			if (!string.IsNullOrEmpty(error))
			{
				OverridSecvicesList = new Dictionary<string, string>();
				var trans = error;
				if (error.StartsWith("!error!svcname")) trans = "חסר שם שירות";
				else if (error.StartsWith("!error!parse failed")) trans = "שגיאת פורמט";
				error = $"{trans}\n{error}\n\nFormat: core:[net.tcp://]core.example[:4070]";
				AceMessageBox.Show(this, "שגיאה", error);
				return;
			}


			OverridSecvicesList.TryGetValue("core", out coreUrl);
			if (CoreUrlHelper.IsEmptyServiceUrl(coreUrl))
				coreUrl = CoreUrlHelper.GetTCPLocalUrl();
			if (coreUrl != "" && !coreUrl.StartsWith("!") && !coreUrl.ToLower().StartsWith("net.tcp://"))  // add net.tcp prefix
				coreUrl = "net.tcp://" + coreUrl;

			var postForCore = coreUrl != "" && coreUrl.StartsWith("!");
			try
			{//try start local host if it is localhost url
				// The local server is started only for a local TCP core that is not marked with
				// "!". A failure shows an error and keeps the dialog open.
				if (CoreUrlHelper.IsTCPLocalUrl(coreUrl) && !postForCore)
					AceApplication.TryStartServer();

			}
			catch (Exception ex)
			{
				AceMessageBox.Show(this, "שגיאה", "בעיה בהפעלת השרת");
				return;
			}

			if (string.IsNullOrEmpty(iisUrl))
			{
				AceMessageBox.Show(this, "פרטי התחברות שגויים", "כתובת שרת לא חוקית");
				return;
			}
			// A user name must not be blank, must not contain '-' and must be a valid file name.
			if (m_UserTxt.Text.Trim() == "" || m_UserTxt.Text.Contains("-") || !AceFile.IsValidFileName(m_UserTxt.Text))
			{
				var msg = "שם משתמש מכיל תוים לא חוקיים";
				if (m_UserTxt.Text.Trim() == "") msg = "שם משתמש חסר";
				AceMessageBox.Show("פרטי משתמש שגויים", msg);
				return;
			}

			cur = Cursor;
			// From here on, each return path restores the previous cursor.
			Cursor = Cursors.WaitCursor;

			var userAgent = MziGui.Application.Name;
			var tocken = "";
			var helper = new LanralinDealerHelper(false);
			var proxyUrl = m_ProxyUrlTxt.Text;
			var attributes = new Dictionary<string, string>();

			// check server is reachable
			if (!Http.CheckUrlStatus(iisUrl, proxyUrl))
			{
				Cursor = cur;
				AceMessageBox.Show(this, "מגמה 20/20 - תקלת התחברות לשרת אינטרנט",
					"לא ניתן להתחבר לשרת");
				return;
			}


			tocken = helper.GetToken(iisUrl, m_UserTxt.Text, m_PasswsTxt.Text,
				userAgent, "", ref attributes, proxyUrl);
			// A null token, or one starting with "!error!", means the login failed. The helper's
			// connection error is translated, with a generic message used when it is empty.
			if (tocken == null || tocken.StartsWith("!error!"))
			{
				error = helper.ConnectionError;
				if (string.IsNullOrEmpty(error))
					error = "לא ניתן להתחבר לשרת";
				var trans = AceApplication.TranslateWebErrorToHeb(error, iisUrl);

				Cursor = cur;
				AceMessageBox.Show(this, "מגמה 20/20 - תקלת התחברות לשרת אינטרנט", trans);
				return;
			}

			CoreUrl = coreUrl;
			if (coreUrl.StartsWith("!"))
			{
				CoreUrl = coreUrl.Substring(1);
				RunCore = false;
			}
			UserId = m_UserTxt.Text;
			Password = m_PasswsTxt.Text;
			IISUrl = iisUrl;
			// The DNS name is set globally. It is stored in the services list only when it differs
			// from the base name.
			Misc.SetCoreHubDns(dnsname);
			if (dnsname != Misc.BaseCoreHubDNS)
				OverridSecvicesList[Misc.CoreHubDnsName] = dnsname;


			// update options 
			m_Options.OverrideServices = AceApplicationOptions.OverrideServicesToString(OverridSecvicesList);
			m_Options.OverridSecvicesList = OverridSecvicesList;
			m_Options.IISUrl = IISUrl;
			m_Options.DealerConnection = DealerConn;
			m_Options.CoreUrl = CoreUrl;
			m_Options.ProxyUrl = m_ProxyUrlTxt.Text;

			// The proxy is also applied to Http globally, not only saved in the options.
			Http.ProxyUrl = m_Options.ProxyUrl;
			m_Options.UserId = UserId;
			m_Options.Password = Misc.XorStringWithPassword(Password);
			Cursor = cur;
			Result = DialogResult.OK;
			Close();
		}

		private void m_CancelBtn_Click(object sender, EventArgs e)
		{
			Result = DialogResult.Cancel;
			Close();
		}

		private void m_Advanced_CheckedChanged(object sender, EventArgs e)
		{
			// Shows or hides every advanced control together, and refills an empty dealer box with
			// the internet default.
			m_AdvancedPanel.Visible = m_ProxyUrlTxt.Visible = m_ProxyLbl.Visible = m_IISUrlTxt.Visible
				= m_CoreLabel.Visible = m_IISLabel.Visible = m_CoreUrlTxt.Visible = m_AdvancedCheck.Checked;

			if (m_IISUrlTxt.Text == "")
				m_IISUrlTxt.Text = CoreUrlHelper.GetDealerInternetUrl();
			SetAdvancedLabels();
		}

		private void InitControlVisibility()
		{
			m_AdvancedPanel.Visible = m_AdvancedCheck.Checked;
			m_AdvancedCheck.Checked = false;
			// Forcing Checked to false raises the checkbox handler only if it was checked before.
			m_CoreUrlTxt.Visible = m_AdvancedCheck.Checked = false;
			m_IISLabel.Visible = false;
			m_CoreLabel.Visible = false;

			m_IISUrlTxt.Visible = false;
			m_ProxyLbl.Visible = false;
			m_ProxyUrlTxt.Visible = false;

			SetAdvancedLabels();
		}

		private void SetConnControlsVisibility()
		{
			// Each radio is set from DealerConn, and each change raises OnConnCheckedChanged.
			m_AutoConn.Checked = DealerConn == DealerConnection.Auto;
			m_InternetConn.Checked = DealerConn == DealerConnection.Internet;
			m_LocalComm.Checked = DealerConn == DealerConnection.Local;
			m_LiteConn.Checked = DealerConn == DealerConnection.Lite;
			m_CustomConn.Checked = DealerConn == DealerConnection.Custom;
			SetAdvancedLabels();
		}


		private void m_UserTxt_TextChanged(object sender, EventArgs e)
		{
			// Hyphens are removed as they are typed. The assignment raises this handler again, but
			// that second pass finds no hyphen and stops.
			if (m_UserTxt.Text.Contains("-"))
			{
				System.Media.SystemSounds.Beep.Play();
				m_UserTxt.Text = m_UserTxt.Text.Replace("-", "");
			}
		}

		private void m_DealerLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			m_DealerLink.LinkVisited = true;
			// Only trailing whitespace is trimmed. For example, "dealer.example" becomes
			// "dealer.example/home/signup-ace".
			string iisUrl = m_IISUrlTxt.Text == "" ? CoreUrlHelper.GetDealerInternetUrl() : m_IISUrlTxt.Text;
			iisUrl = iisUrl.TrimEnd();
			if (!iisUrl.EndsWith("/")) // if no trailing slash
				iisUrl += "/";
			iisUrl += "home/signup-ace";
			Misc.RunProcess(iisUrl, false);


		}

		private void m_AutoConn_CheckedChanged(object sender, EventArgs e)
		{
			OnConnCheckedChanged();
		}

		private void m_InternetConn_CheckedChanged(object sender, EventArgs e)
		{
			OnConnCheckedChanged();
		}

		private void m_LocalComm_CheckedChanged(object sender, EventArgs e)
		{
			OnConnCheckedChanged();

		}

		private void m_TerminalConn_CheckedChanged(object sender, EventArgs e)
		{
			OnConnCheckedChanged();
		}

		private void m_CustomConn_CheckedChanged(object sender, EventArgs e)
		{
			OnConnCheckedChanged();
		}

		/// <summary>
		/// Runs for the radio being unchecked as well as the one being checked, and on every DNS
		/// edit. The else-if chain acts only on whichever radio is checked now.
		/// </summary>
		private void OnConnCheckedChanged()
		{
			if (m_AutoConn.Checked)
			{
				DealerConn = DealerConnection.Auto;
				m_IISUrlTxt.Text = GetDefaultHubUrl() + " ; " + CoreUrlHelper.GetDealerInternetUrl();
				m_CoreUrlTxt.Text = "";
			}
			else if (m_InternetConn.Checked)
			{
				DealerConn = DealerConnection.Internet;
				m_IISUrlTxt.Text = CoreUrlHelper.GetDealerInternetUrl();
				m_CoreUrlTxt.Text = "";
			}
			else if (m_LocalComm.Checked)
			{
				DealerConn = DealerConnection.Local;
				m_IISUrlTxt.Text = GetDefaultHubUrl();
				m_CoreUrlTxt.Text = CoreUrlHelper.GetInternalServicesUrl();
			}
			else if (m_LiteConn.Checked)
			{
				DealerConn = DealerConnection.Lite;
				m_IISUrlTxt.Text = GetDefaultTerminalUrl();
				m_CoreUrlTxt.Text = GetTerminalServices();
			}
			else if (m_CustomConn.Checked)
			{
				DealerConn = DealerConnection.Custom;
				if (!string.IsNullOrEmpty(m_InternalIIsUrl))
				{
					m_IISUrlTxt.Text = m_InternalIIsUrl;
				}
				else if (m_IISUrlTxt.Text.Contains(";"))
				{
					m_IISUrlTxt.Text = Regex.Replace(m_IISUrlTxt.Text, @"\s*;.*$", "");
				}
				m_CoreUrlTxt.Text = (!string.IsNullOrEmpty(m_InternalCoreUrl)) ? m_InternalCoreUrl : "";
			}


			SetAdvancedLabels();
		}

		private void SetAdvancedLabels()
		{
			// The URL boxes are editable only in Custom mode. The DNS box is shown in Auto, Local
			// and Lite modes.
			m_CoreUrlTxt.Enabled = (m_IISUrlTxt.Enabled = m_CustomConn.Checked);
			m_CoreDnsLbl.Visible = m_CoreDnsTxt.Visible = (DealerConn == DealerConnection.Auto
				|| DealerConn == DealerConnection.Local || DealerConn == DealerConnection.Lite);
		}

		/// <summary>
		/// Updated only while Custom is checked, so the default texts written for other modes never
		/// replace the user's own Custom values.
		/// </summary>
		string m_InternalIIsUrl = "";
		string m_InternalCoreUrl = "";

		private void m_IISUrlTxt_TextChanged(object sender, EventArgs e)
		{
			if (m_CustomConn.Checked)
				m_InternalIIsUrl = m_IISUrlTxt.Text;
		}

		private void m_CoreUrlTxt_TextChanged(object sender, EventArgs e)
		{
			if (m_CustomConn.Checked)
				m_InternalCoreUrl = m_CoreUrlTxt.Text;
		}

		private void m_ChangePassLnk_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// A user name is required before the password dialog opens. Its new password is copied
			// into the box only when the dialog returns OK.
			if (string.IsNullOrEmpty(m_UserTxt.Text))
			{
				AceMessageBox.Show("התחברות", "הזן בבקשה את שם המשתמש");
				return;
			}

			var iisUrl = GetIISUrl();
			ChangePasswordForm frm = CoreUrlHelper.ShowChangePasswordForm(AceOptions, iisUrl, 
				m_UserTxt.Text, m_PasswsTxt.Text, false);
			if (frm != null && frm.DialogResult == DialogResult.OK)
				m_PasswsTxt.Text = frm.NewPassWord;
		}

		private void m_CoreDnsTxt_TextChanged(object sender, EventArgs e)
		{
			// Re-running the mode logic makes the URL boxes follow the new DNS text.
			OnConnCheckedChanged();
		}

		private void m_ForgotPassLnk_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (string.IsNullOrEmpty(m_UserTxt.Text))
			{
				AceMessageBox.Show("התחברות", "הזן בבקשה את שם המשתמש");
				return;
			}

			var iisUrl = GetIISUrl();
			ForgotPasswordForm frm = CoreUrlHelper.ShowForgotPasswordForm(AceOptions, iisUrl, m_UserTxt.Text);
			// After the recovery dialog returns OK, the phone number is stored in the options
			// through the same XOR helper. The change-password dialog then opens with its last
			// argument set to true.
			if (frm == null || frm.DialogResult != DialogResult.OK)
				return;
			AceOptions.RecoveryPhone = Misc.XorStringWithPassword(frm.PhoneNumber);

			ChangePasswordForm ch_frm = CoreUrlHelper.ShowChangePasswordForm(AceOptions, iisUrl, 
				m_UserTxt.Text, m_PasswsTxt.Text, true);
			if (ch_frm != null && ch_frm.DialogResult == DialogResult.OK)
				m_PasswsTxt.Text = ch_frm.NewPassWord;
		}
	}
}
