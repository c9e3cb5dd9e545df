using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Lanralin;
using Lanralin.Core;

using Lanralin.CoreClient;

namespace Solvelin.Ace.UI {
	public class AceAbout : About, ICoreInfoUser {
		#region Inner classes
		private enum ShowState {  Expanded, Collapsed };
		#endregion

		#region Fields
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label m_VersionLabel;
		private System.Windows.Forms.Label m_Version;
		private System.Windows.Forms.Label m_Perms;
		private System.Windows.Forms.Label m_PermsLabel;
		private System.Windows.Forms.Label m_RSSServer;
		private System.Windows.Forms.Label m_RSSServerLabel;
		private System.Windows.Forms.Label m_Downloads;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label m_PozServer;
		private System.Windows.Forms.Label m_PozServerLabel;
		private System.Windows.Forms.Label m_CoreRoot;
		private System.Windows.Forms.Label label5;
		private Label m_coreURL;
		private Label label6;
		private Label m_StatisticUpd;
		private Label label7;
		private Label label4;
		private Label m_UpCore;
		private ToolTip m_ToolTip;
		private bool first_time = true;

		private ShowState m_ShowState;
		private Timer m_Timer;
		private Button m_ExpandBtn;
		private Label label8;
		private Label m_Yahoo;
		private PictureBox m_StatusPictureBox;
		bool m_IsUseHistConnection;
		#endregion

		#region Properties
		public string LastValue { get; set; }
		#endregion

		#region Constructor
		public AceAbout () {
			InitializeComponent();
			SetStatus("לא מחובר", null, null);
			
			m_ToolTip = new ToolTip();

			this.Load += new EventHandler(AceAbout_Load);

			UpdateShowState();

			InitTimer();
		}

		void InitTimer () {
			m_Timer = new Timer();
			m_Timer.Interval = 1000;
			m_Timer.Tick += new EventHandler(m_Timer_Tick);
			m_Timer.Start();
		}

		void m_Timer_Tick(object sender, EventArgs e) {
			if (this.IsDisposed || !this.Visible)
				return;
			SetDataServersInfo();
		}

		private void AceAbout_Load(object sender, EventArgs e) {
			if(DesignMode) {
				return;
			}

			if(first_time) {
				OnSkinChanged();
				Application.CurrentSkinChanged += HandleCurrentSkinChanged;
			
				CoreClient.Instance.RegisterCoreClientUser(this);

				m_VersionLabel.Text = "גירסת " + ((IMziObject)Application).Caption;

				first_time = false;
				m_Yahoo.Text = "לא קיים";
			}
			SetVersionLabel();
			SetPermissionsLabel();
			SetDataServersInfo();
		}
		#endregion


		#region Public methods
		public void SetStatus(string descr, string status, string image) {
			SetConnectionStatus(descr, image);
		}

		protected override void SetConnectionStatus(string status, string image) {
			base.SetConnectionStatus(status, image);
			if (image != null) {
				image = Regex.Replace(image, "^_", "", RegexOptions.IgnoreCase);
				image = Regex.Replace(image, "\\.ico$", ".png", RegexOptions.IgnoreCase);
				// convert ico to png
				m_StatusPictureBox.Image = Util.ImageLoader.Load(image);
			}
		}

		protected override void OnStatusLabelClicked() {
			SystemStatusPopup statuspopup = new SystemStatusPopup();
			statuspopup.ShowDialog(Application.AceBar);
		}

		#endregion

		#region Lnadscape
		void HandleCurrentSkinChanged(object sender, EventArgs e) {
			OnSkinChanged();
		}

		void OnSkinChanged()
		{
			if (AceSkinManager.Instance.CurrentSkin == null)
				return;
			DrawStyle ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this);

			ApplyDrawStyle(this, ds);
			foreach (Control c in Controls)
				ApplyDrawStyle(c, ds);

			m_AceFinanceStatusLbl.LinkColor = ds.ForeColor;
		}

		void ApplyDrawStyle(Control c, DrawStyle ds) {
			c.BackColor = ds.BackColor;
			c.ForeColor = ds.ForeColor;
			c.Font = ds.Font;
		}
		#endregion

		#region Update methods

		string GetCompileKind() {
#if DEBUG
			return "debug";
#else
			return "Release";
#endif
		}

		void SetVersionLabel() {
			string ver = FensaVio.Misc.GetVersionString(Application.Version);
			string compiler = GetCompileKind();
			
			if (compiler == "debug")
				ver += " " + compiler;

			if (ServicePackManager.Instance.ServicePackNum > 0)
				ver += " SP" + ServicePackManager.Instance.ServicePackNum.ToString();

			m_Version.Text = ver;
		}

		void SetDataServersInfo() {
			string coreroot = CoreClient.Instance.GetCoreProperty("CoreRoot");
			if (string.IsNullOrEmpty(coreroot))
				coreroot = "None";

			string coreurl = AceBase.ApplicationOptions.RemoteCoreDescription;
			if (string.IsNullOrEmpty(coreurl) || !coreurl.StartsWith(CoreClient.Instance.CoreUrl))
				coreurl = CoreClient.Instance.CoreUrl;
			if (string.IsNullOrEmpty(coreurl))
				coreurl = "None";

			GetLanralinDayDBConnection();
			GetHistDBConnection();

			m_IsUseHistConnection = IsUseNetHistConnection();

			string rss_url = CoreClient.Instance.GetRssUrl();
			if (string.IsNullOrEmpty(rss_url))
				rss_url = "None";

			string basetype = CoreClient.Instance.GetCoreProperty("AccountTypeName");
			if (string.IsNullOrEmpty(basetype))
				basetype = "None";
			else
				if (basetype == (rx_i)"^toren")
					basetype += " : " + CoreClient.Instance.GetCoreProperty("TorenURL");
				else
					basetype += " : " + CoreClient.Instance.GetCoreProperty("AccountConnectionString");

			if (string.IsNullOrEmpty(CoreClient.Instance.ActualDealerUrl)) {
				if (CoreClient.Instance.M2KConnectionMode == "tcp") {
					label5.Text = "כתובת שרת MTCPSERV";
					string tcp = CoreClient.Instance.M2KTcpServe;
					if (string.IsNullOrEmpty(tcp))
						tcp = "default";
					m_CoreRoot.Text = tcp;
				} else { // legacy
					label5.Text = "בסיס שרת THUB";
					m_CoreRoot.Text = coreroot;
				}
			} else {
				label5.Text = "שרת דילר";
				m_CoreRoot.Text = CoreClient.Instance.ActualDealerUrl;
			}
			

			Dictionary<string,string> tokens = CoreClient.Instance.TokenServices;
			string corez;
			if (!tokens.TryGetValue("corez", out corez))
				corez = "???";

			string downloads;
			if (!tokens.TryGetValue("downloads", out downloads))
				downloads = "???";

			string up = CoreClient.Instance.UpCoreName ?? "";

			m_coreURL.Text = coreurl;
			m_Downloads.Text = downloads;
			m_RSSServer.Text = rss_url;
			m_PozServer.Text = basetype;
			m_UpCore.Text = string.Format("{0} ({1})", corez, up);
			m_StatisticUpd.Text = string.Format("U {0} / R {1} / C {2}", 
				CoreClient.Instance.ClusterUpdCount, 
				CoreClient.Instance.ClusterRefreshCount,
				CoreClient.Instance.ActiveClustersCount);
		}

		string GetHistDBConnection() {
			string s = CoreClient.Instance.GetCoreProperty("HistDBConnection");
			if (!string.IsNullOrEmpty(s))
			{
				if (s.ToLower() == (rx)"^data source\\s*=\\s*")
				{
					s = CoreClient.Instance.GetCorePath(rx.Post);
					return @"Data Source=" + s;
				}
				return s;
			}
			return "None";
		}

		string GetLanralinDayDBConnection() {
			string s = CoreClient.Instance.GetCoreProperty("LanralinDayDBConnection");
			if (!string.IsNullOrEmpty(s))
			{
				if (s.ToLower() == (rx)"^data source\\s*=\\s*")
				{
					s = CoreClient.Instance.GetCorePath(rx.Post);
					return @"Data Source=" + s;
				}
				return s;
			}
			return "None";
		}
	
		bool IsUseNetHistConnection() {
			string s = CoreClient.Instance.GetCoreProperty("UseNetHistConnection");
			bool val = false;
			if(!bool.TryParse(s, out val))
				val = false;
			return val;
		}

		private void m_HistServer_MouseHover(object sender, EventArgs e) {
			string s = string.Format("{0}\nמחובר לבסיס נתונים {1}", m_Downloads.Text, m_IsUseHistConnection ? "ברשת" : "מקומי");
			m_ToolTip.SetToolTip(m_Downloads, s);
		}

		private void m_RSSServer_MouseHover(object sender, EventArgs e) {
			m_ToolTip.SetToolTip(m_RSSServer, m_RSSServer.Text);
		}

		private void m_PozServer_MouseHover(object sender, EventArgs e) {
			m_ToolTip.SetToolTip(m_PozServer, m_PozServer.Text);
		}

		private void m_CoreRoot_MouseHover(object sender, EventArgs e) {
			m_ToolTip.SetToolTip(m_CoreRoot, GetTokenToolTipText());
		}

		void SetPermissionsLabel() {
			m_Perms.Text = GetPermissions();
		}

		string GetPermissions()
		{
			string[] strs = CoreClient.Instance.GetPermissionsString().Split(new char[] { ':' });
			return string.Join(" | ", strs);
		}

		string GetTokenToolTipText() {
			string tok = CoreClient.Instance.LoginToken;
			CoreToken ct;
			if (!CoreToken.TryParse(tok, out ct, false, false))
				return tok;
			var txt = new StringBuilder();
			txt.Append("User:   "); txt.AppendLine(ct.UserId);
			txt.Append("Permissions: "); txt.AppendLine(GetPermissions());
			txt.Append("Until: "); txt.Append(ct.ExpiresAt);
			return txt.ToString();
		}

		void m_ExpandBtn_Click(object sender, EventArgs e) {
			if (m_ShowState == ShowState.Expanded)
				m_ShowState = ShowState.Collapsed;
			else
				m_ShowState = ShowState.Expanded;

			UpdateShowState();
		}

		void UpdateShowState() {
		}

		#region Core User Interface

		public void ProcessResult(XElement elm) {
			if (elm == null)
				return;

			Action ac = new Action(() => {
				SetExtProviderInfo(elm);
			});

			Application.AceBar.Invoke(ac);
		}

		void SetExtProviderInfo(XElement elm) {
			try {
				string[] ups = new string[] { "yahoo", "google" };

				string provider = null;
				string status = "";
				string updtime = "";
				foreach (string p in ups) {
					if (GetProviderInfo(elm, p, out status, out updtime)) {
						provider = p;
						break;
					}
				}

				if (provider == null) {
					m_Yahoo.Text = "לא קיים";
					return;
				}

				switch (provider) {
					case "yahoo":
						provider = "יאהו";
						break;
					case "google":
						provider = "גוגל";
						break;
				}

				m_Yahoo.Text = provider + " - " + status;
				if (updtime != "")
					m_Yahoo.Text += " - עדכון אחרון ב-" + updtime;

			} catch (Exception ex) {
				AceLogger.WriteException(ex);
			}
		}

		bool GetProviderInfo(XElement elm, string provider, out string status, out string update) {
			status = "";
			update = "";
			XElement node = elm.Element(provider);
			if (node == null)
				return false;

			XAttribute enabled = node.Attribute("Enabled");
			if (enabled == null || enabled.Value == "False")
				return false;

			XElement lastupd = node.Element("Updates");

			XAttribute stat = node.Attribute("Status");
			if (stat == null)
				status = "לא ידוע";
			else {
				status = stat.Value;
				switch (status) {
					case "Disabled":
						status = "לא פעיל";
						break;
					case "Uninitialized":
						status = "לא מאותחל";
						break;
					case "Initialized":
						status = "מאותחל";
						break;
					case "Connected":
						status = "פעיל";
						break;
					case "Disconnected":
						status = "מנותק";
						break;
					case "Blocked":
						status = "חסום";
						break;
				}
			}

			update = "";
			if (lastupd != null) {
				XAttribute tm = lastupd.Attribute("Time");
				if (tm != null)
					update = tm.Value;
			}
			return true;
		}

		public void OnConnected() {
		}

		public void OnPermissions() {
		}
		#endregion

		private void AceAbout_KeyDown(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Escape) {
				this.Close();
			}
		}

		private void m_LoadedAssembliesLV_KeyDown(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Escape) {
				this.Close();
			}
		}

		#endregion

		protected override void Dispose(bool disposing) {
			if (disposing) {
				m_Timer.Stop();

				if (components != null) 
					components.Dispose();

				Application.CurrentSkinChanged -= HandleCurrentSkinChanged;
				CoreClient.Instance.UnRegisterCoreClientUser(this);
			}
			base.Dispose(disposing);
		}

		#region Designer generated region
		private void InitializeComponent() {
			this.m_VersionLabel = new System.Windows.Forms.Label();
			this.m_Version = new System.Windows.Forms.Label();
			this.m_Perms = new System.Windows.Forms.Label();
			this.m_PermsLabel = new System.Windows.Forms.Label();
			this.m_RSSServer = new System.Windows.Forms.Label();
			this.m_RSSServerLabel = new System.Windows.Forms.Label();
			this.m_Downloads = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.m_PozServer = new System.Windows.Forms.Label();
			this.m_PozServerLabel = new System.Windows.Forms.Label();
			this.m_CoreRoot = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.m_coreURL = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.m_StatisticUpd = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.m_UpCore = new System.Windows.Forms.Label();
			this.m_ExpandBtn = new System.Windows.Forms.Button();
			this.label8 = new System.Windows.Forms.Label();
			this.m_Yahoo = new System.Windows.Forms.Label();
			this.m_StatusPictureBox = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.m_StatusPictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// m_ContinueBtn
			// 
			this.m_ContinueBtn.Visible = false;
			this.m_ContinueBtn.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.m_ContinueBtn.Location = new System.Drawing.Point(283, 60);
			this.m_ContinueBtn.Size = new System.Drawing.Size(77, 25);
			this.m_ContinueBtn.Text = "סגור";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
			this.label1.Location = new System.Drawing.Point(193, 9);
			this.label1.Size = new System.Drawing.Size(138, 16);
			this.label1.Text = "אודות מגמה 20/20z";
			this.label1.AutoSize = false;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(359, 220);
			this.label2.Size = new System.Drawing.Size(219, 16);
			// 
			// m_LoadedAssembliesLV
			// 
			this.m_LoadedAssembliesLV.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.m_LoadedAssembliesLV.BackColor = System.Drawing.SystemColors.Control;
			this.m_LoadedAssembliesLV.Location = new System.Drawing.Point(15, 241);
			this.m_LoadedAssembliesLV.Size = new System.Drawing.Size(560, 226);
			this.m_LoadedAssembliesLV.KeyDown += new System.Windows.Forms.KeyEventHandler(this.m_LoadedAssembliesLV_KeyDown);
			// 
			// columnHeader2
			// 
			this.columnHeader2.Width = 316;
			// 
			// m_AceFinanceStatusLbl
			// 
			this.m_AceFinanceStatusLbl.Location = new System.Drawing.Point(448, 43);
			this.m_AceFinanceStatusLbl.Size = new System.Drawing.Size(130, 16);
			this.m_AceFinanceStatusLbl.Text = "סטטוס חיבור";
			// 
			// m_AceFinanceStatusValueLbl
			// 
			this.m_AceFinanceStatusValueLbl.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
			this.m_AceFinanceStatusValueLbl.AutoSize = true;
			this.m_AceFinanceStatusValueLbl.Location = new System.Drawing.Point(12, 43);
			this.m_AceFinanceStatusValueLbl.Size = new System.Drawing.Size(52, 14);
			this.m_AceFinanceStatusValueLbl.Text = "Uknown";
			// 
			// m_VersionLabel
			// 
			this.m_VersionLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.m_VersionLabel.Location = new System.Drawing.Point(441, 26);
			this.m_VersionLabel.Name = "m_VersionLabel";
			this.m_VersionLabel.Size = new System.Drawing.Size(137, 16);
			this.m_VersionLabel.TabIndex = 7;
			this.m_VersionLabel.Text = "גירסת מגמה 20/20z";
			// 
			// m_Version
			// 
			this.m_Version.AutoSize = true;
			this.m_Version.Location = new System.Drawing.Point(12, 26);
			this.m_Version.Name = "m_Version";
			this.m_Version.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_Version.Size = new System.Drawing.Size(59, 14);
			this.m_Version.TabIndex = 8;
			this.m_Version.Text = "Unknown";
			// 
			// m_Perms
			// 
			this.m_Perms.AutoSize = true;
			this.m_Perms.Location = new System.Drawing.Point(12, 94);
			this.m_Perms.Name = "m_Perms";
			this.m_Perms.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_Perms.Size = new System.Drawing.Size(11, 14);
			this.m_Perms.TabIndex = 10;
			this.m_Perms.Text = " ";
			// 
			// m_PermsLabel
			// 
			this.m_PermsLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.m_PermsLabel.Location = new System.Drawing.Point(465, 94);
			this.m_PermsLabel.Name = "m_PermsLabel";
			this.m_PermsLabel.Size = new System.Drawing.Size(113, 16);
			this.m_PermsLabel.TabIndex = 9;
			this.m_PermsLabel.Text = "הרשאות";
			// 
			// m_RSSServer
			// 
			this.m_RSSServer.AutoSize = true;
			this.m_RSSServer.Location = new System.Drawing.Point(12, 128);
			this.m_RSSServer.Name = "m_RSSServer";
			this.m_RSSServer.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_RSSServer.Size = new System.Drawing.Size(67, 14);
			this.m_RSSServer.TabIndex = 14;
			this.m_RSSServer.Text = "RSS Server";
			this.m_RSSServer.MouseHover += new System.EventHandler(this.m_RSSServer_MouseHover);
			// 
			// m_RSSServerLabel
			// 
			this.m_RSSServerLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.m_RSSServerLabel.Location = new System.Drawing.Point(465, 128);
			this.m_RSSServerLabel.Name = "m_RSSServerLabel";
			this.m_RSSServerLabel.Size = new System.Drawing.Size(113, 16);
			this.m_RSSServerLabel.TabIndex = 13;
			this.m_RSSServerLabel.Text = "שרת RSS";
			// 
			// m_Downloads
			// 
			this.m_Downloads.AutoSize = true;
			this.m_Downloads.Location = new System.Drawing.Point(12, 111);
			this.m_Downloads.Name = "m_Downloads";
			this.m_Downloads.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_Downloads.Size = new System.Drawing.Size(66, 14);
			this.m_Downloads.TabIndex = 12;
			this.m_Downloads.Text = "Downloads";
			this.m_Downloads.MouseHover += new System.EventHandler(this.m_HistServer_MouseHover);
			// 
			// label3
			// 
			this.label3.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.label3.Location = new System.Drawing.Point(426, 111);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(152, 16);
			this.label3.TabIndex = 15;
			this.label3.Text = "שרת קבצים";
			// 
			// m_PozServer
			// 
			this.m_PozServer.AutoSize = true;
			this.m_PozServer.Location = new System.Drawing.Point(12, 145);
			this.m_PozServer.Name = "m_PozServer";
			this.m_PozServer.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_PozServer.Size = new System.Drawing.Size(65, 14);
			this.m_PozServer.TabIndex = 17;
			this.m_PozServer.Text = "Poz Server";
			this.m_PozServer.MouseHover += new System.EventHandler(this.m_PozServer_MouseHover);
			// 
			// m_PozServerLabel
			// 
			this.m_PozServerLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.m_PozServerLabel.Location = new System.Drawing.Point(465, 145);
			this.m_PozServerLabel.Name = "m_PozServerLabel";
			this.m_PozServerLabel.Size = new System.Drawing.Size(113, 16);
			this.m_PozServerLabel.TabIndex = 16;
			this.m_PozServerLabel.Text = "חשבונות";
			// 
			// m_CoreRoot
			// 
			this.m_CoreRoot.AutoSize = true;
			this.m_CoreRoot.Location = new System.Drawing.Point(12, 77);
			this.m_CoreRoot.Name = "m_CoreRoot";
			this.m_CoreRoot.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_CoreRoot.Size = new System.Drawing.Size(36, 14);
			this.m_CoreRoot.TabIndex = 19;
			this.m_CoreRoot.Text = "None";
			this.m_CoreRoot.MouseHover += new System.EventHandler(this.m_CoreRoot_MouseHover);
			// 
			// label5
			// 
			this.label5.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.label5.Location = new System.Drawing.Point(465, 77);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(113, 16);
			this.label5.TabIndex = 18;
			this.label5.Text = "בסיס שרת THUB";
			// 
			// m_coreURL
			// 
			this.m_coreURL.AutoSize = true;
			this.m_coreURL.Location = new System.Drawing.Point(12, 60);
			this.m_coreURL.Name = "m_coreURL";
			this.m_coreURL.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_coreURL.Size = new System.Drawing.Size(59, 14);
			this.m_coreURL.TabIndex = 21;
			this.m_coreURL.Text = "Unknown";
			// 
			// label6
			// 
			this.label6.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.label6.Location = new System.Drawing.Point(426, 60);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(152, 16);
			this.label6.TabIndex = 20;
			this.label6.Text = "שרת קור";
			// 
			// m_StatisticUpd
			// 
			this.m_StatisticUpd.AutoSize = true;
			this.m_StatisticUpd.Location = new System.Drawing.Point(12, 203);
			this.m_StatisticUpd.Name = "m_StatisticUpd";
			this.m_StatisticUpd.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_StatisticUpd.Size = new System.Drawing.Size(59, 14);
			this.m_StatisticUpd.TabIndex = 24;
			this.m_StatisticUpd.Text = "Unknown";
			// 
			// label7
			// 
			this.label7.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.label7.Location = new System.Drawing.Point(461, 203);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(117, 16);
			this.label7.TabIndex = 23;
			this.label7.Text = "סטטיסטיקה עדכונים";
			// 
			// label4
			// 
			this.label4.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.label4.Location = new System.Drawing.Point(441, 162);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(137, 16);
			this.label4.TabIndex = 25;
			this.label4.Text = "שרת קור על";
			// 
			// m_UpCore
			// 
			this.m_UpCore.AutoSize = true;
			this.m_UpCore.Location = new System.Drawing.Point(12, 162);
			this.m_UpCore.Name = "m_UpCore";
			this.m_UpCore.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_UpCore.Size = new System.Drawing.Size(47, 14);
			this.m_UpCore.TabIndex = 26;
			this.m_UpCore.Text = "UpCore";
			// 
			// m_ExpandBtn
			// 
			this.m_ExpandBtn.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.m_ExpandBtn.FlatAppearance.BorderSize = 0;
			this.m_ExpandBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_ExpandBtn.Location = new System.Drawing.Point(193, 60);
			this.m_ExpandBtn.Margin = new System.Windows.Forms.Padding(0);
			this.m_ExpandBtn.Name = "m_ExpandBtn";
			this.m_ExpandBtn.Size = new System.Drawing.Size(77, 25);
			this.m_ExpandBtn.TabIndex = 22;
			this.m_ExpandBtn.Text = "הרחב";
			this.m_ExpandBtn.UseVisualStyleBackColor = true;
			this.m_ExpandBtn.Visible = false;
			this.m_ExpandBtn.Click += new System.EventHandler(this.m_ExpandBtn_Click);
			// 
			// label8
			// 
			this.label8.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.label8.Location = new System.Drawing.Point(461, 178);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(117, 16);
			this.label8.TabIndex = 27;
			this.label8.Text = "ספק נתונים חיצוני";
			// 
			// m_Yahoo
			// 
			this.m_Yahoo.AutoSize = true;
			this.m_Yahoo.Location = new System.Drawing.Point(12, 180);
			this.m_Yahoo.Name = "m_Yahoo";
			this.m_Yahoo.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_Yahoo.Size = new System.Drawing.Size(40, 14);
			this.m_Yahoo.TabIndex = 28;
			this.m_Yahoo.Text = "yahoo";
			// 
			// m_StatusPictureBox
			// 
			this.m_StatusPictureBox.Location = new System.Drawing.Point(426, 43);
			this.m_StatusPictureBox.Name = "m_StatusPictureBox";
			this.m_StatusPictureBox.Size = new System.Drawing.Size(16, 16);
			this.m_StatusPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.m_StatusPictureBox.TabIndex = 29;
			this.m_StatusPictureBox.TabStop = false;
			// 
			// AceAbout
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(590, 479);
			this.Controls.Add(this.m_StatusPictureBox);
			this.Controls.Add(this.m_Yahoo);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.m_ExpandBtn);
			this.Controls.Add(this.m_UpCore);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.m_StatisticUpd);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.m_coreURL);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.m_CoreRoot);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.m_PozServer);
			this.Controls.Add(this.m_PozServerLabel);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.m_RSSServer);
			this.Controls.Add(this.m_RSSServerLabel);
			this.Controls.Add(this.m_Downloads);
			this.Controls.Add(this.m_Perms);
			this.Controls.Add(this.m_PermsLabel);
			this.Controls.Add(this.m_Version);
			this.Controls.Add(this.m_VersionLabel);
			this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AceAbout";
			this.ShowInTaskbar = false;
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.AceAbout_KeyDown);
			this.Controls.SetChildIndex(this.m_VersionLabel, 0);
			this.Controls.SetChildIndex(this.m_Version, 0);
			this.Controls.SetChildIndex(this.m_PermsLabel, 0);
			this.Controls.SetChildIndex(this.m_Perms, 0);
			this.Controls.SetChildIndex(this.m_Downloads, 0);
			this.Controls.SetChildIndex(this.m_RSSServerLabel, 0);
			this.Controls.SetChildIndex(this.m_RSSServer, 0);
			this.Controls.SetChildIndex(this.label3, 0);
			this.Controls.SetChildIndex(this.m_PozServerLabel, 0);
			this.Controls.SetChildIndex(this.m_PozServer, 0);
			this.Controls.SetChildIndex(this.label5, 0);
			this.Controls.SetChildIndex(this.m_CoreRoot, 0);
			this.Controls.SetChildIndex(this.label6, 0);
			this.Controls.SetChildIndex(this.m_coreURL, 0);
			this.Controls.SetChildIndex(this.label7, 0);
			this.Controls.SetChildIndex(this.m_StatisticUpd, 0);
			this.Controls.SetChildIndex(this.label4, 0);
			this.Controls.SetChildIndex(this.m_UpCore, 0);
			this.Controls.SetChildIndex(this.m_ExpandBtn, 0);
			this.Controls.SetChildIndex(this.m_LoadedAssembliesLV, 0);
			this.Controls.SetChildIndex(this.label2, 0);
			this.Controls.SetChildIndex(this.m_ContinueBtn, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.m_AceFinanceStatusLbl, 0);
			this.Controls.SetChildIndex(this.m_AceFinanceStatusValueLbl, 0);
			this.Controls.SetChildIndex(this.label8, 0);
			this.Controls.SetChildIndex(this.m_Yahoo, 0);
			this.Controls.SetChildIndex(this.m_StatusPictureBox, 0);
			((System.ComponentModel.ISupportInitialize)(this.m_StatusPictureBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
		}
}
