using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Linq;

using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.Core.Curve;
using FensaVio;

using Solvelin.AIEBrowser;
using Solvelin.Ace.Util;

using CoreClient = Lanralin.CoreClient;
using Misc = FensaVio;
using Locale = Solvelin.Ace.Util.Locale;

namespace Solvelin.Ace.UI
{

	//================================================= AceApplication =====

	/// -<summary>
	/// AceApplication - represents the UserInterface application
	/// </summary>
	public class AceApplication : MziObjectNoId, IApplication, ICoreMainClient, ICoreFileNotifyUser
	{
		#region Members
		private static MziMainForm m_AppBar;
		private ObjectBrowser m_ObjectBrowser;
		private bool m_Dirty=false;
		private DateTime	m_StartTime;
		private AceApplicationOptions	m_Options;
		private AceFileSystemWatcher m_SystemWatcher;
		private AceMenuHelper m_MenuHelper = new AceMenuHelper();
		private AceAbout m_About = new AceAbout();
		private MziZoneCollection m_ZoneCollection = new MziZoneCollection();
		private MziNotebookCollection m_MziNotebookCollection = new MziNotebookCollection();
		private ExtraWindowCollection m_ExtraWindowCollection = new ExtraWindowCollection();
		private MziPageCollection m_AcePageCollection = new MziPageCollection();
		private DrawStyle m_DefaultDrawStyle = new DrawStyle(System.Drawing.Color.Orange, System.Drawing.Color.Black, new System.Drawing.Font("Arial", 9.0f));

		private const int m_MinSupportedLayoutVersion = 1;
		private const int m_CurrentLayoutVersion = 2;

		private System.Windows.Forms.Timer m_ApplicationTimer;
		private LanralinServiceStatus m_RssStatus = new LanralinServiceStatus("rss", "connection", 10);
		private AceRestartHelper m_AceRestart = new AceRestartHelper();
		private string m_2020FnamePath = @"..\..\" + "2020";

		private string LayoutFilePath;
		private string m_UserLayoutFolder;
		private const string CoreCacheFileName = "coreobjects.ace";
		private const string DefaultLayoutName = "Layout.ace";
		private MouseEventsDispatcher m_TickerDispatcher;
		public const int WM_CLOSE = 0x0010;
		private MziZone m_SelectedZone;
		private XmlElement m_BarTickerXml;
		private VoidDelegateBool m_ExitDelegate;
		private IntPtr wParam;
		private IntPtr lParam;

		#endregion
	//----------------------------------------------------------------------
		public string UserLayoutFolder {
			get {
				if (string.IsNullOrEmpty(m_UserLayoutFolder)) {
					m_UserLayoutFolder = Path.Combine(AceFile.Instance.UserAppData, LayoutDir);
					}
				return m_UserLayoutFolder;
				}
			}
	//----------------------------------------------------------------------
		string LayoutBackupFolder {
			get { return Path.Combine(UserLayoutFolder, "Backup"); }
			}
	//----------------------------------------------------------------------
		/// -<summary>
		/// AceApplication ctor
		/// </summary>
		/// -<param name="Options">
		/// Application options
		/// </param>
		public AceApplication(AceApplicationOptions Options) {

			Lanralin.Logger.WriteVerbose("AceApplication init");
			Trace.Assert(Options != null);
			AceBase.Application = this;

			m_StartTime = DateTime.Now;
			m_Options = Options;

			if (FensaVio.Misc.CheckFirstRun(true)) {
				Lanralin.Logger.WriteInfo("First Run after install");
				CopyLegacyFiles();
			}

			FensaVio.Misc.WriteVersionFile();
			bool security_init = FensaVio.Misc.InitSecurity("ace");
			if (!security_init) {
				AceLogger.WriteError("Failed to init Misc.Security - verifying files may not work");
			}

			//------ Gui Stuff ------
			MziGui.PageLeftEdgeToolbars = true;
			MziGui.NewPageWithFloatingWindow = true;	// 3.6.0 default was false
			MziGui.AllowFramewinCrossings = true;	// 8.9.214
			MziGui.SplitterPanelInfoText = "לפתיחת חלונות חדשים F10 לחץ על ";

			if (Args.bopt("-l")) {
				string path = Args.Opt["-l"];
				string absPath = Path.Combine(Lanralin.AceFile.Instance.RunDir, path);
				if (File.Exists(absPath)) {
					LayoutFilePath = absPath;
				}
			}
			if (Args.bopt("-debugimg")) {
				ImageLoader.Debug = true;
			}

			// register for events
			m_Options.PropertyChanged += new EventHandler(m_HandleOptionsPropertyChanged);
			m_Options.PropertyChangedWithInfo += new PropertChangedEventHandler(HandleOptionsPropertyWithInfo);
			SkinManager.CurrentSkinChanged += new SkinEventHandler(HandleCurrentSkinChanged);
			OnAceApplicationEvent(AceApplicationEventType.AppInit, null, null);
			m_Options.LayoutOptions.PropertyChanged += new EventHandler(HandleLayoutOptionsPropertyChanged);

			LoadCacheObjects();
			AceBase.LoadItemTypeTemplates();

			AutoSaveManager.Instance.Initialize(m_Options.AutoSaveOptions);
			LanralinSystemStatus.AddServiceStatus(m_RssStatus);

			InitApplicationTimer();
			InitPopupNewsTimer();
			InitFilesCleanup();
			AceFile.Instance.CreateUserFolder(null, LayoutBackupFolder);
			if (!string.IsNullOrEmpty(LayoutBackupFolder)) {
				m_SystemWatcher = new AceFileSystemWatcher();
				m_SystemWatcher.Path = LayoutBackupFolder;
				m_SystemWatcher.NotifyFilter = NotifyFilters.Size;
				m_SystemWatcher.ReallyChanged += new FileSystemEventHandler(HandleSystemWatcherChanged);
				m_SystemWatcher.EnableRaisingEvents = true;
			}

			// check client/down in run folder
			TryCreateDirectory(ClientDown);
			CoreFilesWatcher.Instance.Initialize(ClientDown, "*.*");

			ListenToAceFiles(); // Ace File Check Stage1:new daily file update

			// Initialisation of the CoreClient
			bool loadtest = m_Options.RemoteCoreOnly;
			// init userid and pass

			string userid = m_Options.UserId;
			string password = FensaVio.Misc.XorStringWithPassword(m_Options.Password);
			string iisurl = m_Options.IISUrl;
			DealerConnection dc = m_Options.DealerConnection;
			iisurl = CoreUrlHelper.GetDealerRealUrl(m_Options.DealerConnection, iisurl, null, out dc);

			// set core url
			string coreurl = m_Options.CoreUrl;
			if (CoreUrlHelper.IsEmptyServiceUrl(coreurl)) {
				coreurl = CoreUrlHelper.GetTCPLocalUrl();
			}
			// set proxy
			Lanralin.Web.Http.ProxyUrl = m_Options.ProxyUrl;
			if (m_Options.NoSslCert) {
				Lanralin.Web.Http.AcceptallSslCertificates();
			}

			CoreClient.CoreClient.Instance.SetRemoteTokenDuration(m_Options.TokenDuration);
			CoreClient.CoreClient.Instance.SpreadNicDuration = m_Options.SpreadOptions.NicDuration;

			// see if we never ran a successful initialize
			if (string.IsNullOrEmpty(iisurl) || string.IsNullOrEmpty(userid)) {
				// bring up find core form
				FindCoreUrl frm = CoreUrlHelper.ShowFindCoreUrlForm(m_Options, IsSupportLocalCore());
				if (frm.Result == DialogResult.OK) {
					userid = frm.UserId;
					password = frm.Password;
					coreurl = frm.CoreUrl;
					iisurl = frm.IISUrl;
					loadtest = !CoreUrlHelper.IsTCPLocalUrl(coreurl) || !frm.RunCore;
				}
				else {
					// exit the app if the user insists
					coreurl = "";
				}
			}
			else {
				if (m_Options.ShowLoader)
					StartSplashScreen();
			}

			// the second input is for running the on-line core
			if (coreurl == (rx)"^!") {
				coreurl = Lanralin.rx.Post;
				loadtest = true;
			}
			SetClientUpdateInterval(CoreUrlHelper.IsTCPLocalUrl(coreurl), true);


			// start the data query process - should prob have a big lock before that...

			int updInterval = m_Options.LocalDataUpdateInterval;
			if (coreurl == m_Options.RemoteCoreUrl)
				updInterval = m_Options.RemoteDataUpdateInterval;
			InitCoreClient(userid, password, iisurl, coreurl, updInterval, m_Options.OverridSecvicesList);
			Logger.WriteVerbose("AceApplication after init core client");
			// Save the connection data to the registry...
			WriteConnectionDataToRegistry(iisurl, coreurl, userid, password, m_Options.ProxyUrl);

			CoreClient.CoreClient.Instance.RegisterCoreClientUser(this);

			// if we are using only tcp/localhost
			if (CoreUrlHelper.IsTCPLocalUrl(CoreClient.CoreClient.Instance.CoreUrl)) {
				if (!loadtest) {
					TryStartServer();
				}
			}

			CurveDataManager.Instance.CoreClient = CoreClient.CoreClient.Instance;
			AcePopupManager.Instance.Initialize();
			CopyDownFilesToCore();
			m_MenuHelper.Start();
			Logger.WriteVerbose("AceApplication init done");
			}
		//------------------------------------------------------------------
		void CopyLegacyFiles() {
			if (!AfterFirstRunForm.IsNeedToCopyLegacy(m_Options))
				return;
			AfterFirstRunForm form = new AfterFirstRunForm();
			form.AceOptions = m_Options;
			form.ShowDialog();
			}
		//---------------------------------------------------------------------
		void LoadCacheObjects() {
			XmlDocument xd = new XmlDocument();
			if (!AceFile.Instance.TryReadUserXmlFile(null, xd, CoreCacheFileName))
				return;
			List<string> item_syms = ReadCacheSymbols(xd, "Cache/Items/Item");
			if (item_syms.Count > 0) {
				CoreClient.CoreClient.Instance.SetItemsToCache(item_syms);
				}
			List<string> field_syms = ReadCacheSymbols(xd, "Cache/Fields/Field");
			if (field_syms.Count > 0) {
				CoreClient.CoreClient.Instance.SetFieldsToCache(field_syms);
				}

			Logger.WriteInfo("Loaded {0} items, {1} fields to cache from file {2}", item_syms.Count, field_syms.Count, CoreCacheFileName);
			}
		//---------------------------------------------------------------------
		List<string> ReadCacheSymbols(XmlDocument doc, string xpath) {
			List<string> reList = new List<string>();
			XmlNodeList list = doc.SelectNodes(xpath);
			if (list == null)
				return reList;
			foreach (XmlNode el in list) {
				string innertext = el.InnerText;
				if (!string.IsNullOrEmpty(innertext))
					reList.Add(innertext);
				}
			return reList;
			}

		//---------------------------------------------------------------------
		void SaveCacheItems() {
			IEnumerable<string> itemListX = CoreClient.CoreClient.Instance.GetCachedItems();
			IEnumerable<string> fieldListX = CoreClient.CoreClient.Instance.GetCachedFields();
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("Cache");
			WriteCacheSymbols(doc, root, "Items", "Item", itemListX);
			WriteCacheSymbols(doc, root, "Fields", "Field", fieldListX);
			doc.AppendChild(root);

			if (!AceFile.Instance.TryWriteUserXmlFile(null, doc, CoreCacheFileName)) {
				AceLogger.WriteError("unable to save items cache file {0}", CoreCacheFileName);
				}
			}
		//---------------------------------------------------------------------
		void WriteCacheSymbols(XmlDocument doc, XmlElement root, string xp1, string xp2, IEnumerable<string> symbols) {
			XmlElement xel = doc.CreateElement(xp1);
			foreach (string s in symbols) {
				XmlElement subEl = doc.CreateElement(xp2);
				subEl.InnerText = s;
				xel.AppendChild(subEl);
				}
			root.AppendChild(xel);
			}
		//-----------------------------------------------------------------------
		void InitCoreClient(string userid, string password, string iisUrl, string coreurl, int updInterval, Dictionary<string,string> svcList) {
			if (CoreClient.CoreClient.Instance.SpreadHelper != null && m_Options.SpreadOptions != null)
				CoreClient.CoreClient.Instance.SpreadHelper.ReqFromCoreCount = m_Options.SpreadOptions.SpreadRequestsCount;
			Lanralin.Web.Http.SetProxyMode(m_Options.WebProxyMode);
			while (!CoreClient.CoreClient.Instance.Initialize(iisUrl, coreurl, userid, password, Name, Version.ToString(), updInterval, ClientDown, svcList)) {
				AceLogger.WriteError("Failed to init CoreClient");
				// result is false if the core has responded
				string err0 = TranslateWebErrorToHeb(CoreClient.CoreClient.Instance.GetInternetConnectionLastError(), iisUrl);
				if (string.IsNullOrEmpty(err0))
					err0 = "שגיאה פנימית בחיבור לשרת"; // show some error
				string caption = "מגמה 20/20 - תקלת תקשורת לשרת משתמשים";
				if (AceMessageBox.Show(
					AceMessageBoxButtons.OKCancel,
					AceMessageBoxResult.OK,
					Locale.GetString(caption),
					err0)
					== AceMessageBoxResult.Cancel) {
					AceMessageBox.Show(AceMessageBoxButtons.OK, AceMessageBoxResult.OK, Locale.GetString(caption),
						"{0}", CoreClient.CoreClient.Instance.GetInternetConnectionLastErrorDetails());
					}
				// try run the find core window again
				Logger.WriteInfo("Opening FindCore dialog");
				FindCoreUrl frm = CoreUrlHelper.ShowFindCoreUrlForm(m_Options, IsSupportLocalCore());
				if (frm.Result == DialogResult.OK) {
					userid = frm.UserId;
					password = frm.Password;
					coreurl = frm.CoreUrl;
					iisUrl = frm.IISUrl;
					SetClientUpdateInterval(CoreUrlHelper.IsTCPLocalUrl(coreurl), true);
				}
				else {
					// exit the app if the user insists
					AceLogger.WriteError("exiting due to init error");
					Environment.Exit(98);
				}
			}

		}
		//------------------------------------------------------------------------
		public static string TranslateWebErrorToHeb(string err0, string address) {
			if (string.IsNullOrEmpty(err0)) {
				return "";
				}
			string err = err0.ToLower();
			if (err.Contains("the remote name could not be resolved")) {
				return "לא ניתן להתחבר, בדוק את החיבור שלך לאינטרנט.\n"
					+ "\n"
					+ "פרטים טכניים:\n"
					+ "כתובת השרת\n"
					+ address + "\n"
					+ "לא ניתנת לזיהוי.\n"
					+ "DNS Error";
				}
			else if (err.Contains("(404)")) {
				return "לא ניתן להתחבר, שרת לא חוקי 404 \n " + address;
				}
			else if (err.Contains("no such user")) {
				return "לא ניתן להתחבר, שם משתמש לא קיים";
				}
			else if (err.Contains("bad user/password")) {
				return "לא ניתן להתחבר, שם משתמש/סיסמה שגויים";
				}
			else if (err.Contains("!rol!")) {
				return "לא ניתן להתחבר, משתמש לא מאושר";
				}
			else if (err.Contains("internalerror")) {
				return "שאיאה פנימית בהתחברות לשרת, נא לפנות לתמיכה\n " + address;
				}
			else if (err.Contains("userclosed")) {
				return "לא ניתן להתחבר, משתמש סגור";
				}
			else if (err.Contains("usernotexist")) {
				return "לא ניתן להתחבר, שם משתמש לא קיים";
				}
			else if (err.Contains("passwordneedchange") || err.Contains("badpasswordandneedchange")) {
				return "יש להחליף סיסמה";
				}
			else if (err.Contains("badpassword")) {
				return "לא ניתן להתחבר, סיסמה שגויה";
				}
			else if (err.Contains("prognotallowed")) {
				return "לא ניתן להתחבר, תוכנה לא מוגדרת למשתמש";
				}
			else if (err.Contains("passwordexpired")) {
				return "לא ניתן להתחבר, הסיסמה פקעה";
				}
			else if (err.Contains("userexpired")) {
				return "לא ניתן להתחבר, משתמש פקע";
				}
			else if (err.Contains("toomanyusers")) {
				return "לא ניתן להתחבר כרגע עקב ריבוי משתמשים מחוברים למערכת";
				}
			else if (err.Contains("dealer url is not accessible")) {
				return "לא ניתן להתחבר לשרת, כתובת שגויה\n" + address;
				}
			else if (err.Contains("could not connect to toren")) {
				return "לא ניתן להתחבר לטורן";
				}
			else if (err.Contains("empty token")) {
				return "לא ניתן להתחבר לשרת, התקבל טוקן ריק";
				}
			else {
				return "שגיאה בהתחברות לשרת\n" + err + "\n" + address;
				}
			}
		//---------------------------------------------------------------------
		private void WriteConnectionDataToRegistry(string iis, string uri, string userid, string password, string proxyurl) {
			if (!m_Options.WriteConnInfoToReg)
				return;
			if (string.IsNullOrEmpty(uri))
				uri = CoreUrlHelper.GetTCPLocalUrl();
			AceRegistry.SaveToRegistry("CoreClient", "IISUrl", iis);
			AceRegistry.SaveToRegistry("CoreClient", "CoreUrl", uri);
			AceRegistry.SaveToRegistry("CoreClient", "User", userid);
			AceRegistry.SaveToRegistry("CoreClient", "UseHttp", false);
			AceRegistry.SaveToRegistry("CoreClient", "Password", FensaVio.Misc.XorStringWithPassword(password));
			AceRegistry.SaveToRegistry("CoreClient", "ProxyUrl", proxyurl);
			}
		#region AceFile update
		//-----------------------------------------------------------------------
		VoidDelegateVoid m_OnNewAceDaily;
		FileInfoUser m_AceDailyUser;
		FileInfoUser m_AceSpUser;
		void OnNewAceDaily() {
			if (m_OnNewAceDaily == null)
				m_OnNewAceDaily = new VoidDelegateVoid(DoAceDaily);

			if (m_AppBar.InvokeRequired) {
				m_AppBar.BeginInvoke(m_OnNewAceDaily);
				return;
				}

			DoAceDaily();
			}
		//---------------------------------------------------------------------
		void DoAceDaily() {
			Logger.WriteInfo("Daily file update");
			LoadMenus();
			}
		//---------------------------------------------------------------------
		public void OnNotifyCoreFile(FileInfo fi) {
			if (fi == null)
				return;

			if (fi.Name.StartsWith("core", StringComparison.InvariantCultureIgnoreCase)) {
				CopyFileForCore(fi);
				}
			else if (string.Compare(fi.Name, ServicePackFileName, true) == 0) {
				TryPerformServicePack();
				}
			else if (string.Compare(fi.Name, DailyFileName, true) == 0) {
				string daily_file = Path.Combine(ClientDown, DailyFileName);
				if (!File.Exists(daily_file)) {
					AceLogger.WriteError("Daily file is not exist.");
					return;
					}

				FensaVio.Misc.ExtractZip(daily_file, "none", Lanralin.AceFile.Instance.RunDir, null
					, new string[] { @"\.ace$" }, true);

				OnNewAceDaily();
				}
			}
		//---------------------------------------------------------------------
		string DailyFileName {
			get { return "m20daily.zip"; }
			}
		//---------------------------------------------------------------------
		string ClientDown {
			get { return Path.Combine(AceFile.Instance.RunDir, "ClientDown"); }
			}
		//---------------------------------------------------------------------
		void CopyFileForCore(FileInfo fi) {
			if (!CoreClient.CoreClient.Instance.HasDealer || !CoreUrlHelper.IsTCPLocalUrl(CoreClient.CoreClient.Instance.CoreUrl))
				return;

			string coredir = Path.GetDirectoryName(GetLocalCorePath());
			if (string.IsNullOrEmpty(coredir)) {
				AceLogger.WriteError("Cant copy file {0} to core - cant find core", fi.Name);
				return;
				}

			coredir = Path.Combine(coredir, "CoreDown");
			try {
				if (!Directory.Exists(coredir)) {
					Directory.CreateDirectory(coredir);
					}
				}
			catch (Exception x) {
				AceLogger.WriteException(x, string.Format("Cant copy file {0} to core - cant create core dir {1}", fi.Name, coredir));
				}

			coredir = Path.Combine(coredir, "core");

			if (!AceUpdFilesCopier.NeedToCopyFile(fi, coredir))
				return;

			DateTime starttime = DateTime.Now;
			Logger.WriteInfo("Start Copy Core daily file {0}", fi.FullName);
			string destFile = Path.Combine(coredir, fi.Name);
			if (AceUpdFilesCopier.TryCopyFile(fi.FullName, destFile))
				Logger.WriteInfo("End Copy Core file {0}", fi.FullName);
			else
				AceLogger.WriteError("Failed to Copy Core file {0} [{1} ms]", fi.FullName,
					(DateTime.Now - starttime).TotalMilliseconds);
			}
		//---------------------------------------------------------------------
		void CopyDownFilesToCore() {
			Logger.WriteVerbose("Copying Down files from {0} to Core", ClientDown);
			if (!Directory.Exists(ClientDown))
				return;
			DirectoryInfo downDi = new DirectoryInfo(ClientDown);
			try {
				foreach (FileInfo fi in downDi.GetFiles()) {
					CopyFileForCore(fi);
					}
				}
			catch (Exception x) {
				AceLogger.WriteException(x, "Exception in copying files from " + ClientDown + " to Core");
				}
			}

		//---------------------------------------------------------------------
		void ListenToAceFiles() {
			m_AceDailyUser = new FileInfoUser(null, DailyFileName, ClientDown);
			m_AceSpUser = new FileInfoUser(null, ServicePackFileName, ClientDown);
			CoreClient.CoreClient.Instance.RegisterCoreClientUser(m_AceDailyUser);
			CoreClient.CoreClient.Instance.RegisterCoreClientUser(m_AceSpUser);
			CoreFilesWatcher.Instance.RegisterNotifyUser(this);
			}
		//---------------------------------------------------------------------
		void LoadMenus() {
			if (!LanralinMenuManager.Instance.LoadMenus())
				throw new AceException("Unable to load menus file");
			}
		//---------------------------------------------------------------------
		void HandleSystemWatcherChanged(object sender, FileSystemEventArgs e) {
			List<FileInfo> files = AceFile.Instance.GetUserFiles(null, true, @"Layouts\Backup");
			files.Sort(new AceFile.FileTimeComparer());
			if (files.Count <= m_Options.LayoutOptions.MaxNumOfFiles)
				return;
			// remove first one
			int i = 0;
			if (files.Count > i)
				files[i].Delete();
			}
		//---------------------------------------------------------------------
		void HandleLayoutOptionsPropertyChanged(object sender, EventArgs e) {
			}
		//---------------------------------------------------------------------
		void m_HandleOptionsPropertyChanged(object sender, EventArgs e) {
			SaveOptions();
			}
		//---------------------------------------------------------------------
		void HandleOptionsPropertyWithInfo(object sender, PropertyEventArgs e) {
			MziGui.OnAceApplicationEvent(AceApplicationEventType.AppOptionsChanged, e.Name, e.Value);
			}
		//---------------------------------------------------------------------
		#endregion
		//-----------------------------------------------------------------------
		#region Commands
		public void DownloadDbCoreCommand() {
			CoreClient.CoreClient.Instance.ProviderCommand("DownloadDB");
			}
		//---------------------------------------------------------------------
		public void ResetHubTablesCoreCommand() {
			CoreClient.CoreClient.Instance.ProviderCommand("ResetHubTables");
			}
		//---------------------------------------------------------------------
		public void OpenProgramFolder() {
			OpenFolder(AceFile.Instance.RunDir);
			}
		//---------------------------------------------------------------------
		public void OpenApplicationDataFolder() {
			OpenFolder(AceFile.Instance.UserAppData);
			}
		//---------------------------------------------------------------------
		public void OpenThubAceFolder() {
			string cmd = "openthubacefolder";
			Logger.WriteInfo("Send Command: {0}", cmd);
			CoreClient.CoreClient.Instance.ProviderCommand(cmd);
			}
		//---------------------------------------------------------------------
		void OpenFolder(string folder) {
			string errorMsg = null;
			if (folder != null && folder.StartsWith("!error")) {
				errorMsg = folder;
				}
			else if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) {
				errorMsg = string.Format("לא ניתן לפתוח מחיצת {0}", folder);
				}
			if (errorMsg != null) {
				AceMessageBox.Show("שגיאה", errorMsg);
				return;
				}

			try {
				FensaVio.Misc.RunProcess(folder);
				}
			catch {
				}
			}
		//---------------------------------------------------------------------
		public void OpenFolderForMenu(string parm) {
			if (string.IsNullOrEmpty(parm))
				return;
			Cursor oldCur = m_AppBar.Cursor;
			m_AppBar.Cursor = Cursors.WaitCursor;

			try {
				string folder = GetFolderRealName(parm);
				string val;
				if (GetPropertyFromCore(folder, out val)) {
					folder = CoreClient.CoreClient.Instance.GetCorePath(val);
					}
				OpenFolder(folder);
				}
			catch {
				// ignore
				}
			m_AppBar.Cursor = oldCur;
			}
		//---------------------------------------------------------------------
		string GetFolderRealName(string s) {
			s = s.ToLower();
			s = s.Replace("%appdata%", AceFile.Instance.UserAppData);
			s = s.Replace("%rundir%", AceFile.Instance.RunDir);
			s = s.Replace("%user%", m_Options.UserId);
			string core = GetLocalCorePath();
			if (core != null) {
				core = Path.GetDirectoryName(core);
				}
			if (core != null) {
				s = s.Replace("%core%", core);
				}
			return s;
			}
		//---------------------------------------------------------------------
		bool GetPropertyFromCore(string s, out string prop) {
			prop = "";
			s = s.ToLower();
			int count = 0;
			string pre = "";
			string tryrx = @"^(core:)(.*);";
			string tryrxu = @"^(coreuser:)(.*);";
			while (count < 5 && (s == (rx_i)tryrx || s == (rx_i)tryrxu)) {
				if (count == 0)
					pre += rx.Pre;
				count++;
				string subst;
				if (rx.D1 == "core:") {
					subst = CoreClient.CoreClient.Instance.GetCoreProperty(rx.D2);
					}
				else {
					subst = CoreClient.CoreClient.Instance.GetCoreUserProperty(rx.D2);
					}
				if (subst.StartsWith("!error")) {
					prop = subst;
					return false;
					}
				pre += subst;
				s = rx.Post;
				}
			if (count == 0)
				return false;
			pre += s;
			prop = pre;
			return true;
			}
		//---------------------------------------------------------------------
		public void CopySamplesFiles() {
			string cmd = "copysamplesfiles";
			Logger.WriteInfo("Send Command: {0}", cmd);
			CoreClient.CoreClient.Instance.ProviderCommand(cmd);
			}

		//---------------------------------------------------------------------
		public string LayoutDir {
			get { return "Layouts"; }
			}
		//---------------------------------------------------------------------
		void CopyMdiLayout(string layoutDir) {
			try {
				string mdiSubDir = Path.Combine(layoutDir, "Mdi");
				string mdiFile = AceFile.Instance.GetFile(null, mdiSubDir, DefaultLayoutName);
				if (!string.IsNullOrEmpty(mdiFile)) {
					// try to get existing file name
					string layFile = AceFile.Instance.GetFile(null, layoutDir, DefaultLayoutName);
					if (!string.IsNullOrEmpty(layFile)) {
						string s = DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss");
						string newname = string.Format("layout{0}.ace", s);
						string fileOnRev = Path.Combine(
							AceFile.Instance.UserAppData, layoutDir, newname);
						Logger.WriteInfo("Backbup layout file from {0} to {1}", layFile, fileOnRev);
						File.Move(layFile, fileOnRev);
						}
					else {
						// make a new one
						layFile = Path.Combine(AceFile.Instance.UserAppData, layoutDir, DefaultLayoutName);
						}
					File.Copy(mdiFile, layFile);
					}
				}
			catch (Exception x) {
				AceLogger.WriteException(x, "fail to copy/load mdi layout file");
				} ;
			}
		//---------------------------------------------------------------------
		void CheckFirstRunAfterInstall() {
			string installInf = "install.inf";
			if (!File.Exists(installInf))
				return;
			try {
				File.Delete(installInf);
				}
			catch {
				AceLogger.WriteError("fail to delete {0} file", installInf);
				}
			if (Screen.AllScreens.Length > 1)
				return;
			string fname = AceFile.Instance.GetFile(null, LayoutDir, DefaultLayoutName);
			if (!string.IsNullOrEmpty(fname) && !AceFile.Instance.IsSysPath(fname))
				return;
			// copy default layout for one screen
			string srcFile = Path.Combine(
				AceFile.Instance.AceAppData, LayoutDir, "LayOneScn.ace");
			string destFile = Path.Combine(
				AceFile.Instance.UserAppData, LayoutDir, DefaultLayoutName);
			Logger.WriteInfo("Screens={0}: Copy default Layout {0} to {1}", srcFile, destFile);
			try {
				File.Copy(srcFile, destFile);
				}
			catch {
				AceLogger.WriteError("fail to copy file {0} to {1}", srcFile, destFile);
				}
			}
		//---------------------------------------------------------------------
		string GetLayoutFileName() {
			string layoutFile = LayoutFilePath;
			string layoutDir = LayoutDir;
			if (m_Options.OldAppType == "Mdi") {
				Logger.WriteInfo("Mdi AppType exist - use Mdi layout file");
				CopyMdiLayout(layoutDir);
				}
			if (string.IsNullOrEmpty(layoutFile)) {
				layoutFile = AceFile.Instance.GetFile(null, layoutDir, DefaultLayoutName);
				}
			if (string.IsNullOrEmpty(layoutFile)) {
				// fall back to the empty layout
				layoutFile = AceFile.Instance.GetFile(null, layoutDir, "empty.ace");
				}
			Trace.Assert(!string.IsNullOrEmpty(layoutFile), "No layout file was found");
			return layoutFile;
			}

		//---------------------------------------------------------------------

		public void SendLayout() {
			bool copySpFileValue = m_Options.SpreadOptions.CopySpreadFileToLayout;
			if (!copySpFileValue)
				m_Options.SpreadOptions.CopySpreadFileToLayout = true;
			SaveLayout(true, null);
			if (!copySpFileValue)
				m_Options.SpreadOptions.CopySpreadFileToLayout = false;
			string layFile = GetLayoutFileName();
			MailMessageForm sendMsg = new MailMessageForm(layFile);
			sendMsg.ShowDialog();
			}
		//---------------------------------------------------------------------
		void FixupPageControls(XmlElement page, Dictionary<string, string> idmap) {
			const string xp1 = "MziMesh/Solvelin.Ace.UI.MziMesh/RootPanel/Solvelin.Ace.UI.MultiSplitter"
				+ "/MziPanelCollection/Solvelin.Ace.UI.MziPanelCollection/Solvelin.Ace.UI.MziSplitterPanel"
				+ "/Control/Solvelin.Ace.UI.MziArticle/ControlViewCollection/Solvelin.Ace.UI.MziControlViewCollection"
				+ "/Solvelin.Ace.UI.MziControlView";
			const string xp2 = "MziMesh/Solvelin.Ace.UI.MziMesh/RootPanel/Solvelin.Ace.UI.MultiSplitter"
				+ "/Control/Solvelin.Ace.UI.MziSplitterPanel"
				+ "/Control/Solvelin.Ace.UI.MziArticle/ControlViewCollection/Solvelin.Ace.UI.MziControlViewCollection"
				+ "/Solvelin.Ace.UI.MziControlView";
			const string xp3 = "MziMesh/Solvelin.Ace.UI.MziMesh/AceFrameWinCollection/Solvelin.Ace.UI.MziFrameWinCollection"
				+ "/Solvelin.Ace.UI.MziFrameWin/MziSplitterPanel/Solvelin.Ace.UI.MziSplitterPanel"
				+ "/Control/Solvelin.Ace.UI.MziArticle/ControlViewCollection/Solvelin.Ace.UI.MziControlViewCollection"
				+ "/Solvelin.Ace.UI.MziControlView";
			foreach (XmlElement xel in page.SelectNodes(xp1)) {
				if (xel == null)
					continue;
				string cid = xel.GetAttribute("MziControl");
				if (idmap.ContainsKey(cid)) {
					string newId = idmap[cid];
					xel.SetAttribute("MziControl", newId);
					}
				}
			foreach (XmlElement xel in page.SelectNodes(xp2)) {
				if (xel == null)
					continue;
				string cid = xel.GetAttribute("MziControl");
				if (idmap.ContainsKey(cid)) {
					string newId = idmap[cid];
					xel.SetAttribute("MziControl", newId);
					}
				}
			foreach (XmlElement xel in page.SelectNodes(xp3)) {
				if (xel == null)
					continue;
				string cid = xel.GetAttribute("MziControl");
				if (idmap.ContainsKey(cid)) {
					string newId = idmap[cid];
					xel.SetAttribute("MziControl", newId);
					}
				}
			}
		//---------------------------------------------------------------------
		void DetailsFixupIds(XmlElement el) {
			Dictionary<string, string> idmap = new Dictionary<string, string>();
			int ictrl = 1, ipage = 1, ibook = 1;
			// controls
			XmlNode nctrls = el.SelectSingleNode("LoadedControls/Solvelin.Ace.UI.MziControlCollection");
			if (nctrls == null)
				return;
			foreach (XmlElement xel in nctrls.ChildNodes) {
				if (xel == null)
					continue;
				string oldid = xel.GetAttribute("Id");
				string newid = "@DCTRL_" + (ictrl++).ToString("0000");
				idmap.Add(oldid, newid);
				xel.SetAttribute("Id", newid);
				}
			// pages
			XmlNode npages = el.SelectSingleNode("PageCollection/Solvelin.Ace.UI.MziPageCollection");
			if (npages == null)
				return;
			foreach (XmlElement xel in npages) {
				if (xel == null)
					continue;
				string oldid = xel.GetAttribute("Id");
				string newid = "@DPAGE_" + (ipage++).ToString("0000");
				idmap.Add(oldid, newid);
				xel.SetAttribute("Id", newid);
				XmlNode nmesh = xel.SelectSingleNode("MziMesh/Solvelin.Ace.UI.MziMesh");
				if (nmesh != null) {
					nmesh.Attributes.RemoveNamedItem("ActivePanelId");
					}
				FixupPageControls(xel, idmap);
				}
			// notebooks
			XmlNode nbooks = el.SelectSingleNode("WindowCollection/Solvelin.Ace.UI.MziNotebookCollection");
			if (nbooks == null)
				return;
			foreach (XmlElement xel in nbooks) {
				if (xel == null)
					continue;
				string oldId = xel.GetAttribute("Id");
				string newId = "@DBOOK_" + (ibook++).ToString("0000");
				idmap.Add(oldId, newId);
				xel.SetAttribute("Id", newId);
				foreach (XmlElement pgellel in xel.SelectNodes("PageViewCollection/Solvelin.Ace.UI.MziPageViewCollection/Solvelin.Ace.UI.MziPageView")) {
					if (pgellel == null)
						continue;
					string pgId = pgellel.GetAttribute("MziPage");
					if (idmap.ContainsKey(pgId)) {
						pgellel.SetAttribute("MziPage", idmap[pgId]);
						}
					}
				}
			// zones
			XmlNode nzones = el.SelectSingleNode("ZoneCollection/Solvelin.Ace.UI.MziZoneCollection");
			if (nzones == null)
				return;
			foreach (XmlElement winvel in nzones.SelectNodes("Solvelin.Ace.UI.MziZone/WindowViewCollection/Solvelin.Ace.UI.MziNotebookViewCollection/Solvelin.Ace.UI.MziNotebookView")) {
				if (winvel == null)
					continue;
				string nbId = winvel.GetAttribute("MziNotebook");
				if (idmap.ContainsKey(nbId)) {
					winvel.SetAttribute("MziNotebook", idmap[nbId]);
					}
				}
			}
		#endregion
		//---------------------------------------------------------------------
		public void OpenAlertsList() {
			AlertActionPerformer.Instance.OpenStatusControl();
			}
		//---------------------------------------------------------------------
		public void OpenAlert(string itemId, string templateName) {
			templateName = templateName.ToLower();
			Alert[] alelarr = CoreClient.CoreClient.Instance.GetAlerts(itemId, false);
			int alertId = -1;
			for (int i=0; i<alelarr.Length; i++) {
				if (alelarr[i].TemplateId == templateName) {
					alertId = alelarr[i].Id;
					break;
					}
				}
			if (alertId != -1)
				templateName = null;
			AlertActionPerformer.Instance.OpenEditor(itemId, alertId, templateName);
			}
		//---------------------------------------------------------------------
		public void OpenAlertsOccurredLog() {
			AlertActionPerformer.Instance.OpenOccurredLogControl();
			}
		//---------------------------------------------------------------------
		/// -<summary>
		/// Free some memory.. Hopefully
		/// </summary>
		public void FreeMemory() {
			AceCommandManager.Clear();
			GC.GetTotalMemory(false);
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.GetTotalMemory(false);
			}

		#region IMziObject Members
		public object GetObjectToStyle() {
			return null;
			}
		#endregion

		//---------------------------------------------------------------------
		public void AnnoyingWindows() {
			int counter = m_Options.AnnoyingMessages.Count;
			StringBuilder sb = new StringBuilder("חלונות מציקים הם חלונות המציגים שאלות.");
			sb.Append("\n");
			sb.Append("כגון: \"האם אתה בטוח?\"");
			sb.Append("\n");
			if (counter > 0) {
				sb.AppendFormat("{0} '{1}' {2}.", "יש במערכת כרגע", counter, "חלונות מסוג זה שהוסתרו");
				sb.Append("\n");
				sb.Append("האם להחזיר אותם להצגה?");
				if (AceMessageBox.Show(AceMessageBoxButtons.YesNo,
					AceMessageBoxResult.Yes,
					"חלונות מציקים",
					sb.ToString()) == AceMessageBoxResult.Yes)
				{
					m_Options.AnnoyingMessages.Clear();
					}
				}
			else {
				sb.Append("כרגע אין חלונות מסוג זה במערכת.");
				AceMessageBox.Show("חלונות מציקים", sb.ToString());
				}
			}
		//---------------------------------------------------------------------
		public void LoadM2kLayout() {
			int zone_id = -1;
			// -1 is all zones 
			const bool autoLoad = false;
			M2kLayoutLoader.Instance.LoadM2kLayout(this.ZoneCollection.SelectedZone, zone_id, autoLoad);
			}
		//---------------------------------------------------------------------
		public void AutoLoadM2kLayout() {
			int zone_id = -1;
			// -1 is all zones 
			const bool autoLoad = false;
			M2kLayoutLoader.Instance.AutoLoadM2kLayout(this.ZoneCollection.SelectedZone, zone_id, autoLoad);
			}
		//---------------------------------------------------------------------
		public static bool TryStartServer() {
			string corepath = GetLocalCorePath();
			if (string.IsNullOrEmpty(corepath))
				throw new AceException("Cant find a Core to run");

			ProcessStartInfo psi = new ProcessStartInfo(corepath);
			FileInfo fi = new FileInfo(corepath);
			psi.WorkingDirectory = fi.Directory.FullName;
			psi.WindowStyle = ProcessWindowStyle.Minimized;
			psi.Arguments = "-runcheck";

			Process proc = FensaVio.Misc.RunProcess(psi);
			if (proc == null) {
				AceLogger.WriteError("Failed to Run core {0} (unsigned?)", corepath);
				return false;
				}

			const int waitTime = 500;

			if (proc.WaitForExit(waitTime)) {
				int retc = proc.ExitCode;
				Logger.WriteInfo("Local server retc={0}", retc);
				if (retc == 1)
					return true;
				}
			return false;
			}
		//---------------------------------------------------------------------
		internal static string GetLocalCorePath() {
			string corefilename = "core.exe";
			string appdir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

			string corepath = Path.Combine(appdir, @"..\core", corefilename);   // run from common
																				// in case of debug
			if (appdir == (rx_i)@"(bin\\(debug|release))\\?$") {
				string predir = rx.Pre;
				string bitness = rx.D1.ToLower();
				bitness += "64"; // support x64 only
				corepath = Path.Combine(predir, @"..\NorvaNo\NorvaNoServer", bitness, corefilename);
				}

			if (File.Exists(corepath)) {
				return corepath;
				}
			return null;
			}
		//---------------------------------------------------------------------
		public static bool IsCoreInstalled() {
			return !string.IsNullOrEmpty(GetLocalCorePath());
			}

		//---------------------------------------------------------------------

		private bool IsSupportLocalCore() {
			return IsCoreInstalled();
			}

		//---------------------------------------------------------------------
		private bool m_SavingLayout;
		public bool SavingLayout {
			get { return m_SavingLayout; }
			}
		//---------------------------------------------------------------------
		/// -<summary>
		/// This function handles application like events - sends them to the event handler
		/// </summary>
		/// -<param name="eventType">
		/// Event Type
		/// </param>
		/// -<param name="data">
		/// data
		/// </param>
		/// -<param name="data1">
		/// data1
		/// </param>
		public void OnAceApplicationEvent(AceApplicationEventType eventType, object data, object data1) {
			if (eventType == AceApplicationEventType.LayoutSaveBegin)
				m_SavingLayout = true;
			if (eventType == AceApplicationEventType.LayoutSaveEnd)
				m_SavingLayout = false;
			if (AceApplicationEvent != null) {
				AceApplicationEventArgs args = new AceApplicationEventArgs(eventType, data, data1);
				AceApplicationEvent(this, args);
				}
			}

		//---------------------------------------------------------------------
		private Image m_AppImage;
		public Image Image {
			get { return m_AppImage; }
			}

		private Icon m_AppIcon;
		public Icon Icon {
			get { return m_AppIcon; }
			}
		//---------------------------------------------------------------------
		internal bool m_Closing = false;
		internal void InitGui() {
			try {
				SetLayoutScreens();
				CheckFirstRunAfterInstall();

				string fullLayoutName = GetLayoutFileName();
				if (Args.bopt("-lay")) {
					string val = Args.Opt["-lay"];
					fullLayoutName = val;
					if (!Path.IsPathRooted(fullLayoutName))
						fullLayoutName = Path.Combine(AceFile.Instance.RunDir, fullLayoutName);
					if (!File.Exists(fullLayoutName))
						throw new AceException("Unable to find layout file (-lay) '{0}'", val);
					}

				int layoutVersion;
				XmlElement layoutEl = LoadFileToXmlElement(fullLayoutName, out layoutVersion);
				if (layoutEl == null)
					return; // should never get here

				// whether moved old version file
				bool movedOldLayout = (layoutVersion < m_CurrentLayoutVersion) && !Args.bopt("-lay");
				if (movedOldLayout) {
					if (MoveOldLayout(fullLayoutName)) {
						fullLayoutName = GetLayoutFileName();
						layoutEl = LoadFileToXmlElement(fullLayoutName, out layoutVersion);
						if (layoutEl == null)
							return; // should never get here
						}
					else {
						movedOldLayout = false;
						}
					}

				// App image/icon
				try {
					m_AppImage = ImageLoader.Load("2020.png");
					m_AppIcon = ImageLoader.LoadIcon("2020.ico");
					}
				catch (Exception x) {
					AceLogger.WriteException(x, "failed to load app image/icon");
					}

				CreateMainForm();
				m_IsLoading = true;

				m_AppBar.SetStatusInfo("__disconnect1.ico", "Unknown", "לא מחובר");

				InitBrowser();

				if (m_Options.HookKeys) {
					InterceptKeys.Initialize();
					}

				AceControlsManager.Instance.LoadFrom(m_AppBar.GetType().Assembly);
				Assembly NorvaNoAssembly = Assembly.GetAssembly(typeof(AceBase));
				AceControlsManager.Instance.LoadFrom(NorvaNoAssembly);

				AceControlsManager.Instance.LoadFrom(Assembly.GetEntryAssembly());

				ParamTreeHelper.Instance.UpdateCoreClientParams();
				WelvaTia.QueryConfig.Instance.Init();
				LoadControls();
				LoadSkins();

				LanralinMenuManager.Instance.MenuFileName = "LanralinMenu2.xml";
				LoadMenus();

				m_AppBar.Closing += new CancelEventHandler(m_AppBar_Closing);

				// parse layout xml here
				LayoutFromXmlElement(layoutEl);

				if (m_MziNotebookCollection.Count == 0) {
					AceLogger.WriteError("Error loading layout - no notebooks");
					AceMessageBox.Show("שגיאה", "תקלה בטעינת תצורה");
					Application.Exit();
					}

				// create object browser 
				m_ObjectBrowser = new ObjectBrowser();
				m_ObjectBrowser.Closing += new CancelEventHandler(HandleObjectBrowserClosing);

				m_ZoneCollection.PropertyChanged += new EventHandler(m_ZoneCollection_PropertyChanged);
				m_ZoneCollection.SelectedZone = m_SelectedZone;

				if (movedOldLayout) {
					AceMessageBox.Show(m_AppBar, AceMessageBoxButtons.OK, AceMessageBoxResult.OK, "פרישת מגמה 20/20",
						"נטענה פרישת הגירסה החדשה.\n"
						+ "הפרישה הקודמת נשמרה.\n"
						+ "לטעינת הפרישה הישנה בחר בתפריט \"פרישה - טען פרישה מגירסה קודמת\""
						);
					}

				AdjustLayoutToScreen(true);

				ExtraWindowCollection.ShowWindows();

				// Start Alert Action Performer
				int AlertActionPerformerInterval = 500;
				if (!IsLocalServer)
					AlertActionPerformerInterval = 2000;
				AlertActionPerformer.Instance.Start(AlertActionPerformerInterval);

				Dirty = false;

				m_IsLoading = false;

				OnAceApplicationEvent(AceApplicationEventType.AppFinishInit, null, null);

				if (m_Options.ExcelAddinAutoRegister) {
					Logger.WriteInfo("Auto AddinRegister");
					DoAddinRegister(true);
					}

				const string upgrade_op_name = "AceClient";
				string down = ClientDown;

				// TA/SP
				InitializeServicePack(down);
				string afterUpgFilePrefix = "m20zupg";
				string upgrade_op_file = afterUpgFilePrefix + ".zip";
				AceUpgradeManager.Instance.Initialize(upgrade_op_name, down, upgrade_op_file, m_AceRestart);
				if (AceUpgradeManager.Instance.IsAfterUpgrade) {
					AceUpgradeManager.Instance.UpdateAceOptions();
					FixLoggerOptions();
					}
				AceUpgradeManager.Instance.StartListenToNewUpgFiles();

				CoreFilesWatcher.Instance.SetReady();
				}
			finally {
				StopSplashScreen();
				}
			}
		//---------------------------------------------------------------------
		void FixLoggerOptions() {
			if (Logger.FileVerbosity != SourceLevels.Off)
				return;
			// this file was logged with SourceLevels.Off,
			// but after update logger shall be restored to Information level
			try {
				Logger.FileVerbosity = SourceLevels.Information;
				m_Options.LoggerOptions.FileVerbosity = Logger.FileVerbosity;
				SaveOptions();
				}
			catch (Exception x) {
				AceLogger.WriteException(x, "failed to fix logger verbosity");
				}
			}
		//---------------------------------------------------------------------
		void CreateMainForm() {
			Stopwatch sw = new Stopwatch();
			sw.Start();

			m_AppBar = new MziMainForm();

			m_AppBar.Visible = true;
			m_AppBar.Size = new Size(0, 0);
			m_AppBar.Text = Caption;
			try {
				m_AppBar.Icon = ImageLoader.LoadIcon("2020.ico");
				}
			catch (Exception x) {
				AceLogger.WriteException(x, "failed to load appbar icon");
				}
			m_AppBar.ShowInTaskbar = false;
			m_AppBar.SetTrayBalloon(Caption, 2000);

			long t1 = sw.ElapsedMilliseconds;
			sw.Stop();

			Logger.WriteInfo("== AppBar creation took {0} msecs ==", t1);
			}
		//---------------------------------------------------------------------
		void InitBrowser() {
			// init browser
			aiefarm.BROWSER_TYPE browserType = aiefarm.BROWSER_TYPE.CHROME;
			bool isV9 = FensaVio.Misc.IsExplorer9_Or_Later;
			if ((m_Options.BrowserOptions == BrowserOptions.IExplorer) && isV9)
				browserType = aiefarm.BROWSER_TYPE.INTERNET;
			aiefarm.Initialize("", browserType
				, AceMain.AChromeHostName, AceMain.AChromeNewHostName);
			}
		//-----------------------------------------------------------------------
		bool TryCreateDirectory(string dir) {
			try {
				Directory.CreateDirectory(dir);
				}
			catch {
				return false;
				}
			return true;
			}
		//---------------------------------------------------------------------
		static string GetTimeSpanString(TimeSpan ts) {
			return string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
			}
		#region Utils
		//---------------------------------------------------------------------
		private void LoadControls() {
			Logger.WriteInfo("Loading controls...");
			string aceControlsDll = Path.Combine(AceFile.Instance.RunDir, @"AceControls.Dll");
			this.AceControlsManager.LoadFrom(aceControlsDll);
			string spreadSheetControlDll = Path.Combine(AceFile.Instance.RunDir, @"SpreadSheetControl.Dll");
			this.AceControlsManager.LoadFrom(spreadSheetControlDll);

			string pluginsFolder = Path.Combine(AceFile.Instance.RunDir, @"Controls");
			if (Directory.Exists(pluginsFolder)) {
				string[] dlls = Directory.GetFiles(pluginsFolder, "*.dll", SearchOption.TopDirectoryOnly);
				Logger.WriteInfo("{0} dlls found in folder {1}", dlls.Length, pluginsFolder);
				foreach (string dll in dlls) {
					try {
						AceControlsManager.LoadFrom(dll);
						}
					catch (Exception ex) {
						AceLogger.WriteError("Failed to load controls from {0}. {1}", dll, ex.Message);
						}
					}
				}
			else {
				Logger.WriteInfo("0 dlls found in folder {0}", pluginsFolder);
				}
			Logger.WriteInfo("Done loading controls.");
			OnAceApplicationEvent(AceApplicationEventType.DllLoaded, null, null);
			}

		//---------------------------------------------------------------------
		private void LoadSkins() {
			object skin = AceSkinManager.Instance.CurrentSkin;
			}
		//---------------------------------------------------------------------
		private void m_ZoneCollection_PropertyChanged(object sender, EventArgs e) {
			Dirty = true;
			}
		//---------------------------------------------------------------------
		private void m_AppBar_Closing(object sender, CancelEventArgs e) {
			m_Closing = true;
			SaveOptions();
			if (BeforeExit != null) {
				BeforeExit(this, e);
				}
			if (e.Cancel) {
				m_Closing = false;
				return;
				}

			AcePopupManager.Instance.SuspendUpdates();
			// SaveCurrentLayout
			SaveLayout(true /*cleanOrphans */, null);
			aiefarm.End();
			SaveCacheItems();
			AceMessagesManager.Instance.StopUpdate();
			AcePopupManager.Instance.AbortUpdate();
			AceFile.Instance.ClearTempFolders(null);

			if (InterceptKeys.IsInitialized) {
				InterceptKeys.Dispose();
				}

			CoreClient.CoreClient.Instance.DisconnectFromCore();
			CoreClient.CoreClient.Instance.EndUpdates();
			CoreClient.CoreClient.Instance.SetDisconnectedOnExit();
			}

		//---------------------------------------------------------------------
		private void PromptSaveLayout(CancelEventArgs e, bool saveAs) {
			if (SilentExit)
				return;

			String prompt = Locale.GetString("האם תרצה לשמור את הפרישה?");
			SuspendDesktopAlerts = true;
			Form mform = Dimmer.DimForm;
			if (mform == null)
				mform = AceBar;
			AceMessageBoxResult res = AceMessageBox.Show(mform,
				AceMessageBoxButtons.YesNoCancel,
				AceMessageBoxResult.Yes,
				Locale.GetString("שמירת פרישה"),
				prompt
				);
			Dimmer.Stop();

			switch (res) {
				case AceMessageBoxResult.Yes: {
					// save layout
					if (saveAs)
						SaveLayoutAs(true);
					else
						SaveLayout(true, null);
					break;
					}
				case AceMessageBoxResult.Cancel: {
					e.Cancel = true;
					break;
					}
				case AceMessageBoxResult.No: {
					// do nothing
					break;
					}
				}
			if (!m_Closing || e.Cancel)
				SuspendDesktopAlerts = false;
			}
		//---------------------------------------------------------------------
		MachineState m_MachineState = null;
		public event CancelEventHandler BeforeExit;
		//---------------------------------------------------------------------
		public void ShowMachineStateForm() {
			if (m_MachineState == null) {
				m_MachineState = new MachineState();
				}
			m_MachineState.ShowDialog();
			}
		//---------------------------------------------------------------------
		public void ConfigLogger() {
			LoggerDialog dlg = new LoggerDialog();
			dlg.ShowDialog(AceBar);
			}
		//-----------------------------------------------------------------------
		public void ShowAboutForm() {
			m_About.ShowDialog();	// It is modal so do not worry
			}
		//------------------------------------------------------------------------
		public void ShowMaintenanceForm() {
			}
		//-----------------------------------------------------------------------
		public string ShowSaveTemplateDialog(string folder, string file, string caption) {
			SaveTemplateForm saveTemplateForm = new SaveTemplateForm(folder, file, caption);
			saveTemplateForm.InitializeLabels();
			switch (saveTemplateForm.ShowDialog(MziGui.Application.AceBar)) {
				case DialogResult.Yes:
					return "ow";
				case DialogResult.OK:
					return "save:" + saveTemplateForm.TemplateFile;
				case DialogResult.Retry:
					return "saveas";
				case DialogResult.Abort:
					return "reset";
				default:
					return null;
				}
			}
		//---------------------------------------------------------------------
		public void ShowAfterSaveTemplateMessage(bool success, string action, string filename) {
			if (!success)
				return;
			if (action == (rx)"^save:") {
				AceMessageBox.ShowAnnoying(AceBar, "שמירת תבנית", "השמירה בוצעה בהצלחה.\r\nלפתיחת התבנית בחר בתפריט \"חדש - משתמש\"");
				}
			}
		//---------------------------------------------------------------------
		public void LoadEmptyLayout() {
			string layoutFileName = AceFile.Instance.GetFile(null, LayoutDir, "empty.ace");
			Trace.Assert(!string.IsNullOrEmpty(layoutFileName), "Fail to load empty.ace layout file");

			CancelEventArgs ev = new CancelEventArgs();
			PromptSaveLayout(ev, true);
			if (ev.Cancel)
				return;

			Logger.WriteInfo("Start loading Empty layout");
			OnAceApplicationEvent(AceApplicationEventType.LayoutLoadBegin, null, null);
			LayoutFromFile(layoutFileName);
			OnAceApplicationEvent(AceApplicationEventType.LayoutLoadEnd, null, null);
			List<AceScreen> layList = new List<AceScreen>(); ;
			CompareLayoutAndScreens(layList);
			// adjust all zones to screen
			foreach (MziZone zone in this.ZoneCollection) {
				zone.AdjustLayoutToScreen(layList);
				}
			}
		//---------------------------------------------------------------------
		public void LoadLayoutFromFile() {
			OpenFileDialog od = new OpenFileDialog();
			od.Filter = "ACE files (*.ace)|*.ace|All files (*.*)|*.*";
			od.InitialDirectory = UserLayoutFolder;
			od.Title = "בחר קובץ תצורה";
			od.FilterIndex = 0;
			od.RestoreDirectory = true;
			if (od.ShowDialog() != DialogResult.OK)
				return;
			string od_filename = od.FileName;
			try {
				OnAceApplicationEvent(AceApplicationEventType.LayoutLoadBegin, null, null);
				LayoutFromFile(od_filename);
				OnAceApplicationEvent(AceApplicationEventType.LayoutLoadEnd, null, null);
				}
			catch {
				}
			}
		//---------------------------------------------------------------------
		public void LoadDefaultLayout() {
			string dir = Path.Combine(AceFile.Instance.AceAppData, LayoutDir);
			string layFN;
			if (Screen.AllScreens.Length > 1)
				layFN = DefaultLayoutName;
			else
				layFN = "LayOneScn.ace";
			string lay = Path.Combine(dir, layFN);
			if (!File.Exists(lay)) {
				AceMessageBox.Show("תצורה", "שאיגה בטעינת תצורה");
				return;
				}
			try {
				OnAceApplicationEvent(AceApplicationEventType.LayoutLoadBegin, null, null);
				LayoutFromFile(lay);
				OnAceApplicationEvent(AceApplicationEventType.LayoutLoadEnd, null, null);
				}
			catch {
				}
			}

		//---------------------------------------------------------------------
		public string GetLayoutFileName(bool forceUseEmpty) {
			string layoutFile = LayoutFilePath;
			Keys modKeys = Control.ModifierKeys;
			string defaultLay = DefaultLayoutName;
			bool useDefault = string.IsNullOrEmpty(layoutFile);

			if (forceUseEmpty || (!useDefault && !File.Exists(layoutFile))
				|| !AceFile.Instance.FileExists(null, LayoutDir, defaultLay)) {
				if (!forceUseEmpty)
					Logger.WriteInfo("Layout file {0} does not exist. Using a default one", layoutFile);
				layoutFile = "empty.ace";
				useDefault = false;
				}

			if (useDefault)
				layoutFile = defaultLay;
			return layoutFile;
			}
		//---------------------------------------------------------------------
		public void LoadLayout(bool forceUseEmpty) {
			string file_name = GetLayoutFileName(forceUseEmpty);
			OnAceApplicationEvent(AceApplicationEventType.LayoutLoadBegin, null, null);
			LayoutFromFile(file_name);
			OnAceApplicationEvent(AceApplicationEventType.LayoutLoadEnd, null, null);
			}
		//---------------------------------------------------------------------
		public void RestoreLayout() {
			string s = "שחזור התצורה מהבוקר יגרום למחיקת כל השינויים שנעשו"
				+ " מאז השמירה האחרונה.\r\n"
				+ "האם להמשיך ולטעון את התצורה האחרונה שנשמרה?";
			if (AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.Yes, Caption, s) != AceMessageBoxResult.Yes)
				return;
			LoadLayout(false);
			}
		//---------------------------------------------------------------------
		string GetPrevVersionLayoutFileName() {
			return Path.Combine(Path.Combine(AceFile.Instance.UserAppData, LayoutDir), DefaultLayoutName + ".prv");
			}

		//---------------------------------------------------------------------
		public bool HasPrevVersionLayout {
			get { return File.Exists(GetPrevVersionLayoutFileName()); }
			}
		//---------------------------------------------------------------------
		public void LoadPrevVersionLayout() {
			string prevname = GetPrevVersionLayoutFileName();
			if (!File.Exists(prevname)) {
				AceLogger.WriteError("LoadPrevVersionLayout() - file {0} not found", prevname);
				return;
				}
			try {
				OnAceApplicationEvent(AceApplicationEventType.LayoutLoadBegin, null, null);
				LayoutFromFile(prevname);
				OnAceApplicationEvent(AceApplicationEventType.LayoutLoadEnd, null, null);
				}
			catch {
				}
			}
		//---------------------------------------------------------------------
		void RemoveDetailsZoneFromElement(XmlElement el) {
			XmlElement zonecoll = (XmlElement)el.SelectSingleNode("ZoneCollection/Solvelin.Ace.UI.MziZoneCollection");
			if (zonecoll == null)
				return;
			// remove definition zones
			HashSet<XmlNode> torem = new HashSet<XmlNode>();
			foreach (XmlNode zoneNode in zonecoll.ChildNodes) {
				XmlElement z = zoneNode as XmlElement;
				if (z != null && z.GetAttribute("IsDefinitionZone")=="True") {
					torem.Add(zoneNode);
					}
				}
			if (torem.Count == 0)
				return;
			// now remove all zones
			foreach (XmlNode xel in torem) {
				zonecoll.RemoveChild(xel);
				}
			RemoveOrphanControls(el);
			}
		//---------------------------------------------------------------------
		public XmlElement BarTickerXml {
			get { return m_BarTickerXml; }
			}
		//---------------------------------------------------------------------
		bool LayoutFromXmlElement(XmlElement layoutEl) {
			try {
				// check if it is a details layout and then remove the zone 
				RemoveDetailsZoneFromElement(layoutEl);
				Logger.WriteInfo("Starting loading layout...");
				Stopwatch sw = new Stopwatch();
				sw.Start();

				bool lazyLoad = bool.Parse(layoutEl.GetAttribute("LazyLoading"));
				LazyLoading = lazyLoad;
				long t1 = sw.ElapsedMilliseconds;

				// control templates
				XmlElement contTempEl = (XmlElement)layoutEl.SelectSingleNode("LoadedControls/Solvelin.Ace.UI.MziControlCollection");
				MziControlCollection controlTemplates = new MziControlCollection();
				controlTemplates.LoadFromElement(contTempEl);
				long t2 = sw.ElapsedMilliseconds;

				// bar ticker
				m_BarTickerXml = layoutEl.SelectSingleNode("BarTickerTemplate/Solvelin.Ace.UI.MziObjectTemplate/Data/Solvelin.Ace.UI.BarTicker") as XmlElement;
				long t3 = sw.ElapsedMilliseconds;

				// screens
				XmlElement lscreens = (XmlElement)layoutEl.SelectSingleNode("LayoutScreens/Solvelin.Ace.UI.AceScreenCollection");
				if (lscreens != null) {
					m_LayoutScreens.LoadFromElement(lscreens);
					}
				// Page collection
				long t4 = sw.ElapsedMilliseconds;
				XmlElement pages = (XmlElement)layoutEl.SelectSingleNode("PageCollection/Solvelin.Ace.UI.MziPageCollection");
				if (pages != null) {
					MziPageCollection tempColl = new MziPageCollection();
					tempColl.LoadFromElement(pages);
					HashSet<string> alreadyLoaded = new HashSet<string>();
					foreach(MziPage p in tempColl) {
						if(alreadyLoaded.Contains(p.Id)) {
							AceLogger.WriteError("LayoutFromXmlElement(): Duplicate Page Id: {0}", p.Id);
							}
						else {
							alreadyLoaded.Add(p.Id);
							m_AcePageCollection.Add(p);
							}
						}
					}

				// Notebooks collection
				long t5 = sw.ElapsedMilliseconds;
				XmlElement books = (XmlElement)layoutEl.SelectSingleNode("WindowCollection/Solvelin.Ace.UI.MziNotebookCollection");
				if (books != null) {
					MziNotebookCollection tempColl = new MziNotebookCollection();
					tempColl.LoadFromElement(books);
					foreach (MziNotebook book in tempColl) {
						m_MziNotebookCollection.Add(book);
						}
					}
				// Extra windows collection
				long t6 = sw.ElapsedMilliseconds;
				XmlElement exwin = (XmlElement)layoutEl.SelectSingleNode("ExtraWindowCollection/Solvelin.Ace.UI.ExtraWindowCollection");

				m_ExtraWindowCollection.CloseAndClearAll();
				if (exwin != null) {
					ExtraWindowCollection tempColl = new ExtraWindowCollection();
					tempColl.LoadFromElement(exwin);
					foreach (ExtraWindow extra in tempColl) {
						m_ExtraWindowCollection.Add(extra);
						}
					}

				long t6a = sw.ElapsedMilliseconds;
				this.ExtraWindowCollection.ShowWindows();

				// Zone
				MziZone zone = null;
				m_SelectedZone = null;
				XmlElement zoneCol = (XmlElement)layoutEl.SelectSingleNode("ZoneCollection/Solvelin.Ace.UI.MziZoneCollection");
				if (zoneCol != null) {
					string selId = zoneCol.GetAttribute("SelectedZone");
					foreach (XmlNode zoneNode in zoneCol.ChildNodes) {
						// if too many zones - exit
						if (m_ZoneCollection.Count >= MaxAllowedZones) {
							break;
							}
						// load from file
						MziZone loadedZone = new MziZone();
						loadedZone.LoadFromElement(zoneNode as XmlElement);
						m_ZoneCollection.Add(loadedZone);
						if (loadedZone.Id == selId) {
							zone = loadedZone;
							}
						}
					if (zone != null) {
						m_SelectedZone = zone;
						}
					}

				long t7 = sw.ElapsedMilliseconds;
				long tf = sw.ElapsedMilliseconds;
				sw.Stop();

				Logger.WriteInfo("Layout finished {0}... AppBar {1},LoadedControls {2}, BarTickerTemplate {3} LayoutScreens {4} PageCollection {5}, WindowCollection {6}, ZoneCollection {7}, ExtraWindow {8}"
					, tf, t1, t2-t1, t3-t2, t4-t3, t5-t4, t6-t5, t7-t6a, t6a-t6);

				if (m_ZoneCollection != null && m_SelectedZone != null)
					m_ZoneCollection.SelectedZone = m_SelectedZone;
				}
			catch (Exception ex) {
				AceLogger.WriteException(ex);
				return false;
				}
			return true;
			}
		//---------------------------------------------------------------------
		XmlElement LoadFileToXmlElement(string layoutFilePath, out int layoutVersion) {
			layoutVersion = -1;
			if (!Path.IsPathRooted(layoutFilePath)) {
				layoutFilePath = Path.Combine(LayoutDir, layoutFilePath);
				}
			XmlDocument doc = new XmlDocument();

			if (!AceFile.Instance.TryReadUserXmlFile(null, doc, layoutFilePath)) {
				AceMessageBox.Show("שגיאה", "Failed to load XML layout file {0}.",
				   layoutFilePath);
				return null;
				}
			// Get layout version
			string layoutVersionStr = doc.DocumentElement.GetAttribute("LayoutVersion");
			int.TryParse(layoutVersionStr, out layoutVersion);
			if (layoutVersion < m_MinSupportedLayoutVersion) {
				StringBuilder sb = new StringBuilder();
				sb.Append("ישנה בעיה עם הפרישה שהתוכנה מנסה לטעון.");
				sb.Append("\r\n");
				sb.Append("גירסת " + Caption + " הנוכחית");
				sb.Append(" דורשת שהפרישה תהיה מגירסה ");
				sb.Append(m_MinSupportedLayoutVersion.ToString());
				sb.Append(" לפחות");
				sb.Append("\r\n");
				sb.Append("בחר כן אם אתה רוצה להמשיך להשתמש בגירסה שלך");
				sb.Append("\r\n");
				sb.Append("בחר לא אם תרצה לסגור את האפליקציה ולבחון את הבעיה");

				StopSplashScreen();
				if (AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.No, "בעיית גירסה", sb.ToString()) == AceMessageBoxResult.No) {
					// exit the app if the user insists
					Exit();
					}
				}
			return doc.DocumentElement;
			}
		//---------------------------------------------------------------------
		bool MoveOldLayout(string fileName) {
			if (!Path.IsPathRooted(fileName)) {
				fileName = Path.Combine(LayoutDir, fileName);
				}
			if (AceFile.Instance.IsSysPath(fileName)) {
				AceLogger.WriteError("Cant move old layout to .prv. Old layout is system layout! ({0})", fileName);
				return false;
				}
			string levelPref = fileName + @".prv";

			Logger.WriteInfo("Moving old version file: {0} to {1}", fileName, levelPref);

			try {
				File.Move(fileName, levelPref);
				return true;
				}
			catch (Exception x) {
				AceLogger.WriteException(x, string.Format("Failed to move old layout file from {0} to {1}", fileName, levelPref));
				return false;
				}
			}
		//---------------------------------------------------------------------
		void LayoutFromFile(string layoutFilePath) {
			m_IsLoading = true;
			int layoutVersion;
			XmlElement layoutEl = LoadFileToXmlElement(layoutFilePath, out layoutVersion);

			if (layoutEl != null) {
				if (layoutEl.Name == "AceZoneLayout") {
					// Zone file
					LoadSingleZone(layoutFilePath);
					}
				else {
					// Ordinary whole screen layout file
					try {
						ClearAllLayout();
						FreeMemory();
						CoreClient.CoreClient.Instance.RefreshAllClusters();
						UnhookSystemEventUserPreferenceChangedEvent.UnhookObject(null);
						if (!LayoutFromXmlElement(layoutEl)) {
							AceMessageBox.Show("שגיאה", "Failed to load XML layout file {0}",
							   layoutFilePath);
							}
						}
					catch (Exception ex) {
						Lanralin.AceLogger.WriteException(ex);
						if (m_MziNotebookCollection.Count == 0) {
							AceMessageBox.Show("שגיאה", "תקלה בטעינת תצורה");
							Application.Exit();
							}
						}
					}
				}
			m_IsLoading = false;
			}
		//---------------------------------------------------------------------
		private int CompareLayoutAndScreens(List<AceScreen> layList) {
		// layList is for list of layout screens - out parameter
			// compare screen resolution
			int retVal = 0;
			Screen[] allScreen = Screen.AllScreens;
			AceScreenCollection layScreens = this.LayoutScreens;
			for (int i = 0; i < allScreen.Length; i++) {
				AceScreen layScreen;
				if (i < layScreens.Count) {
					layScreen = layScreens[i];
					}
				else {
					// more screens in this computer than we had in layout
					// use last layout screen
					layScreen = layScreens[layScreens.Count - 1];
					}

				Screen currScreen = allScreen[i];
				// first compare screen resolution
				if (currScreen.Bounds.Width != layScreen.Bounds.Width
					|| currScreen.Bounds.Height != layScreen.Bounds.Height) {
					retVal = 1;
					}
				// compare work area only if screen resolution are same
				if (retVal == 0) {
					if (!currScreen.WorkingArea.Equals(layScreen.WorkingArea)) {
						retVal = 2;
						}
					}
				layList.Add(layScreen);
				}
			return retVal;
			}
		//---------------------------------------------------------------------
		public void AdjustLayoutToScreen(bool onInit) {
			try {
				List<AceScreen> layList = new List<AceScreen>();
				int result = CompareLayoutAndScreens(layList);
				// ignore during init if it's the same
				if (onInit && (result != 1))
					return;

				string scr = "מסך";
				if (Screen.AllScreens.Length > 1)
					scr = "מסכים";
				string msg;
				if (result == 1)
					msg = string.Format("הפרישה אינה תואמת את הרזולוציה של ה{0}. האם לנסות לתקן?", scr);
				else if (result == 2)
					msg = string.Format("הפרישה אינה תואמת את גודל שולחן העבודה של {0}. האם לנסות לתקן?", scr);
				else {
					msg = string.Format("הפרישה מותאמת ל{0}. האם להמשיך ולבצע תיקון אטומטי?", scr);
					}

				string title = "התאמת פרישת החלונות ל" + scr;
				if (!onInit) {
					StopSplashScreen();
					if (AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.Yes, title, msg) != AceMessageBoxResult.Yes)
						return;
					}
				// backup current layout
				if (!onInit && string.IsNullOrEmpty(SaveBackupLayout(true)))
					return;

				foreach (MziZone zone in this.ZoneCollection) {
					zone.AdjustLayoutToScreen(layList);
					}
				}
			catch (Exception ex) {
				AceLogger.WriteException(ex, "Failed to  AdjustLayoutToScreen");
				}
			}
		//---------------------------------------------------------------------
		[DllImport("user32", EntryPoint = "PostMessage")]
		private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

		public static void StopSplashScreen() {
			IntPtr window = Lanralin.Windows.Win32.FindWindow(null, "AceSplashScreen");
			if (window == IntPtr.Zero) {
				// not exist
				return;
				}
			PostMessage(window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
			}
		//---------------------------------------------------------------------
		public static void StartSplashScreen() {
			if (Debugger.IsAttached)
				return;
			string splashProgPath = Path.Combine(AceFile.Instance.RunDir, "SplashScreen.exe");
			if (File.Exists(splashProgPath)) {
				FensaVio.Misc.RunProcess(splashProgPath);
				}
			}
		//---------------------------------------------------------------------
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern bool SetForegroundWindow(IntPtr hWnd);
		//---------------------------------------------------------------------
		const int WM_COPYDATA = 0x004A;
		//---------------------------------------------------------------------
		const int WM_MAINTENANCE = 0x007A;
		//---------------------------------------------------------------------

		private static void RemoveOrphanControls(XmlElement layoutEl) {
			string gr = layoutEl.OuterXml;
			XmlNode zoneColl = layoutEl.SelectSingleNode("ZoneCollection/Solvelin.Ace.UI.MziZoneCollection");
			if (zoneColl == null)
				return;

			// create a list of needed notebooks
			HashSet<string> notebookList = new HashSet<string>();
			foreach (XmlNode zoneNode in zoneColl.ChildNodes) {
				XmlNode nv = zoneNode.SelectSingleNode("WindowViewCollection/Solvelin.Ace.UI.MziNotebookViewCollection");
				if (nv != null) {
					foreach (XmlNode xel in nv.ChildNodes) {
						XmlElement el = xel as XmlElement;
						if (el != null) {
							string notebook = el.GetAttribute("MziNotebook");
							if (!string.IsNullOrEmpty(notebook))
								notebookList.Add(notebook);
							}
						}
					}
				}
			// remove all unnecessary notebooks
			XmlNode notebooks = layoutEl.SelectSingleNode("WindowCollection/Solvelin.Ace.UI.MziNotebookCollection");
			HashSet<XmlElement> toRemoveNotebooks = new HashSet<XmlElement>();
			HashSet<string> neededPages = new HashSet<string>();
			if (notebooks != null) {
				foreach (XmlNode xel in notebooks.ChildNodes) {
					XmlElement el = xel as XmlElement;
					if (el != null) {
						string notId = el.GetAttribute("Id");
						if (!notebookList.Contains(notId)) {
							Logger.WriteInfo("Notebook {0} not needed and will not be saved", notId);
							toRemoveNotebooks.Add(el);
							continue;
							}
						// notebook is needed - add all referenced pages
						foreach (XmlElement pageViews in el.SelectNodes("PageViewCollection/Solvelin.Ace.UI.MziPageViewCollection/Solvelin.Ace.UI.MziPageView")) {
							if (pageViews != null) {
								string pageId = pageViews.GetAttribute("MziPage");
								if (!string.IsNullOrEmpty(pageId))
									neededPages.Add(pageId);
								}
							}
						}
					}
				foreach (XmlNode el in toRemoveNotebooks) {
					notebooks.RemoveChild(el);
					}
				}

			// Remove unused pages
			XmlNode pagesNode = layoutEl.SelectSingleNode("PageCollection/Solvelin.Ace.UI.MziPageCollection");
			HashSet<XmlNode> toRemovePages = new HashSet<XmlNode>();
			HashSet<string> pageControls = new HashSet<string>();
			if (pagesNode != null) {
				foreach (XmlNode xel in pagesNode.ChildNodes) {
					XmlElement el = xel as XmlElement;
					string pageId = el.GetAttribute("Id");
					// remove page is not needed
					if (!neededPages.Contains(pageId)) {
						toRemovePages.Add(el);
						Logger.WriteInfo("Page {0} is not used and will not be saved", pageId);
						continue;
						}
					else {
						// remove unnecessary DrawnPanelCollection
						XmlNode drawnpanels = el.SelectSingleNode("DrawnPanelCollection");
						if (drawnpanels != null)
							el.RemoveChild(drawnpanels);
						// get list of controls
						MziControlCollection.SetRequiredControlsFromPage(el, pageControls);
						}
					}
				foreach (XmlNode el in toRemovePages)
					pagesNode.RemoveChild(el);
				}

			// Remove unused controls
			List<XmlElement> toRemControls = new List<XmlElement>();
			XmlNode loadedControls = layoutEl.SelectSingleNode("LoadedControls/Solvelin.Ace.UI.MziControlCollection");
			HashSet<string> existingControls = new HashSet<string>();
			if (loadedControls != null) {
				foreach (XmlNode xel in loadedControls.ChildNodes) {
					XmlElement el = xel as XmlElement;
					if (el != null) {
						string CntId = el.GetAttribute("Id");
						if (!pageControls.Contains(CntId)) {
							toRemControls.Add(el);
							Logger.WriteInfo("Control {0} is not used and will not be saved", CntId);
							}
						else if (existingControls.Contains(CntId)) {
							toRemControls.Add(el);
							Logger.WriteWarning("Control {0} already present in LoadedControls. Will not be saved", CntId);
							}
						else {
							existingControls.Add(CntId);
							}
						}
					}
				foreach (XmlNode xel in toRemControls) {
					loadedControls.RemoveChild(xel);
					}
				}
			}
		//---------------------------------------------------------------------
		public void ErrorMessage(string  message,string sender,string subject) {
			}
		//---------------------------------------------------------------------
		public void ErrorMessage(string message) {
			ErrorMessage(message, Caption, "שגיאה");
			}
		//---------------------------------------------------------------------
		private void HandleObjectBrowserTrayItemDoubleClick(object sender, EventArgs e) {
			ShowPropertiesForObject(this);
			}
		//---------------------------------------------------------------------
		private void HandleObjectBrowserClosing(object sender, CancelEventArgs e) {
			if (m_Closing)
				return;
			e.Cancel = true;
			m_ObjectBrowser.Hide();
			}
		//---------------------------------------------------------------------
		#endregion
		#region Properties
		//---------------------------------------------------------------------
		/// -<summary>
		/// AceBar - The application's AceBar
		/// </summary>
		[AceObject]
		[GlobalizedDisplayName("מגמה 20/20 בר")]
		[Saveable]
		public XMziBar AceBar {
			get { return m_AppBar; }
			}
		//----------------------------------------------------------------------
		public bool SilentMode { get; set; }
		//---------------------------------------------------------------------
		[AceObject]
		[DisplayName("סביבה")]
		public AceEnvironment General {
			get { return AceEnvironment.Instance; }
			}
		//---------------------------------------------------------------------
		/// -<summary>
		/// ZoneCollection - The application's Zone collection
		/// </summary>
		[Saveable]
		[DependsOn("WindowCollection")]
		public MziZoneCollection ZoneCollection {
			get { return m_ZoneCollection; }
			}
		//----------------------------------------------------------------------
		public override string ToString() {
			return Caption;
			}
		//----------------------------------------------------------------------
		private delegate void VoidDelegateBool(bool b);
		//----------------------------------------------------------------------
		public void Exit() {
			Exit(IsLocalServer);
			}
		//----------------------------------------------------------------------
		bool m_OnExistMethod;
		bool m_Exiting;
		public void Exit(bool coreExit) {
			if (m_AppBar == null || m_AppBar.Disposing || m_AppBar.IsDisposed) {
				// Application.Exit closes the windows, whose closing asks to exit again; Mono's
				// Application.Exit, unlike .NET's, does not refuse such a nested call
				if (m_Exiting)
					return;
				m_Exiting = true;
				OnAceApplicationEvent(AceApplicationEventType.ApplicationExit, null, null);
				if (coreExit)
					m_AceRestart.CloseAttachedProcess();
				Application.Exit();
				return;
				}
			if (m_ExitDelegate == null) {
				m_ExitDelegate = new VoidDelegateBool(Exit);
				}
			if (m_AppBar.InvokeRequired) {
				m_AppBar.BeginInvoke(m_ExitDelegate, coreExit);
				}
			else {
				m_OnExistMethod = true;
				m_AppBar.Close();
				if (!m_AppBar.Visible) {
					SuspendDesktopAlerts = true;
					OnAceApplicationEvent(AceApplicationEventType.ApplicationExit, null, null);
					if (coreExit && IsLocalServer)
						m_AceRestart.CloseAttachedProcess();
					Application.Exit();
					}
				m_OnExistMethod = false;
				}
			}
		//---------------------------------------------------------------------
		public void ProviderCommand(object s) {
			string cmd = s as string;
			if (cmd == null)
				return;
			Logger.WriteVerbose("ProviderCommand {0}", cmd);
			CoreClient.CoreClient.Instance.ProviderCommand(cmd);
			}
		//---------------------------------------------------------------------
		public void OpenFindCoreWindow() {
			FindCoreUrl frm = CoreUrlHelper.ShowFindCoreUrlForm(m_Options, IsSupportLocalCore());
			if (frm.Result == DialogResult.OK) {
				CoreClient.CoreClient.Instance.DisconnectFromCore();
				SetClientUpdateInterval(CoreUrlHelper.IsTCPLocalUrl(frm.CoreUrl), true);
				while (!CoreClient.CoreClient.Instance.ReinitConnection(
					frm.IISUrl,
					frm.CoreUrl,
					frm.UserId,
					"ace",
					frm.Password,
					frm.OverridSecvicesList)) {
					// could not connect open dialog again
					string err0 = TranslateWebErrorToHeb(CoreClient.CoreClient.Instance.GetInternetConnectionLastError(), frm.IISUrl);
					if (string.IsNullOrEmpty(err0))
						err0 = "שגיאה פנימית"; // show some error
					System.Windows.Forms.MessageBox.Show(err0, "שגיאה",
						MessageBoxButtons.OK, MessageBoxIcon.Error,
						MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
					frm = CoreUrlHelper.ShowFindCoreUrlForm(m_Options, IsSupportLocalCore());
					if (frm.Result != DialogResult.OK)
						return;
					}
				WriteConnectionDataToRegistry(frm.IISUrl, frm.CoreUrl, frm.UserId, frm.Password, m_Options.ProxyUrl);
				SaveOptions();
				}
			}
		//---------------------------------------------------------------------
		void SetClientUpdateInterval(bool local, bool isInternet) {
			int updateInterval = 500;
			int forceInterval = 100;
			if (!local) {
				updateInterval = 1000;
				forceInterval = 500;
				}

			LanralinHistUser.CoreUpdateInterval = updateInterval;
			LanralinItemTradesClient.CoreUpdateInterval = updateInterval;
			LanralinHistUser.ForceUpdateInterval = forceInterval;
			int maxResults = 50;
			if (local) {
				maxResults = 100;
				}
			else if (isInternet) {
				maxResults = 20;
				}
			CoreClient.CoreClient.Instance.MaxItemSearchResult = maxResults;
			}
		//---------------------------------------------------------------------
		public void MenuCommand(object sender, string cmd, string parm) {
			switch (cmd) {
				case "CopySamplesFiles": case "CopySamplesToCommon":  {
					CopySamplesFiles();
					break;
					}
				case "OpenThubAceFolder":  {
					OpenThubAceFolder();
					break;
					}
				case "DefineParameter":  {
					DefineParameter();
					break;
					}
				case "OpenAlertsList":  {
					OpenAlertsList();
					break;
					}
				case "OpenAlert":  {
					if (string.IsNullOrEmpty(parm))
						break;
					string[] arr = parm.Split(new char[] { ',' });
					if (arr.Length != 2)
						break;
					OpenAlert(arr[0].Trim(), arr[1].Trim());
					break;
					}
				case "OpenAlertsOccurredLog":  {
					OpenAlertsOccurredLog();
					break;
					}
				case "RunLocalCore":  {
					if (m_Options.RemoteCoreOnly)
						break;
					TryStartServer();
					break;
					}
				case "OpenFindCoreWindow":  {
					OpenFindCoreWindow();
					break;
					}
				case "OpenInflationSetDialog":  {
					AceBase.OpenInflationSetDialog();
					break;
					}
				case "OpenChatControl":  {
					OpenChatControl();
					break;
					}
				case "LoadDefaultLayout":  {
					LoadDefaultLayout();
					break;
					}
				case "LoadPrevVersionLayout":  {
					LoadPrevVersionLayout();
					break;
					}
				case "RestoreLayout":  {
					RestoreLayout();
					break;
					}
				case "OpenFolder":  {
					if (string.IsNullOrEmpty(parm))
						break;
					OpenFolderForMenu(parm);
					break;
					}
				case "MachineState":  {
					ShowMachineStateForm();
					break;
					}
				case "ConfigLogger":  {
					ConfigLogger();
					break;
					}
				case "UploadFiles":  {
					UploadFilesDialog dlg = new UploadFilesDialog();
					dlg.ShowDialog(AceBar);
					break;
					}
				case "LoadM2kLayout":  {
					LoadM2kLayout();
					break;
					}
				case "AutoLoadM2kLayout":  {
					AutoLoadM2kLayout();
					break;
					}
				case "PortfolioSnapshot":	{
					// first try split panel form
					MziSplitterPanel p = sender as MziSplitterPanel;
					// then try notebook
					MziNotebook nb = sender as MziNotebook;
					Control senderControl;
					if (p != null)
						senderControl = MziFrameWin.GetAceFrameWin(p);
					else
						senderControl = nb;
					if (senderControl == null)
						senderControl = sender as Control;
					DetailsWindow.Instance.Show(senderControl, null, DetailsWindowType.Portfolio, false);
					break;
					}
				case "StartFile":  {
					StartFileCommand(parm);
					break;
					}
				case "StartUrl":  {
					StartUrlCommand(parm);
					break;
					}
				case "RegisterAddin":  {
					StartAddinRegister();
					break;
					}
				case "OpenItemChooser":  {
					OpenItemChooserMenuCmd(parm);
					break;
					}
				case "Style":  {
					ShowStyleDialog(sender);
					break;
					}
				case "StyleCR":  {
					ShowColorRefDialog(sender);
					break;
					}
				case "ResetSkin":  {
					DeleteUserSkinFile();
					break;
					}
				case "ExpandItemAlt":
				case "ExpandItem":  {
					MziSplitterPanel p = sender as MziSplitterPanel;
					MziNotebook nb = sender as MziNotebook;
					Control senderControl;
					if (p != null)
						senderControl = MziFrameWin.GetAceFrameWin(p);
					else
						senderControl = nb;
					if (senderControl == null)
						senderControl = sender as Control;
					AceBase.ExpandItem(senderControl, parm, cmd == "ExpandItemAlt");
					break;
					}
				case "AieBrowsersInfo":	{
					ShowAieBrowsersInfo();
					break;
					}
				case "DownloadDb":	{
					DownloadDbCoreCommand();
					break;
					}
				case "ResetHubTables":	{
					ResetHubTablesCoreCommand();
					break;
					}
				case "OpenStorageForm":  {
					OpenStorageForm(parm, UserActionType.CreateUserStorage);
					break;
					}
				case "AddStorageField":  {
					OpenStorageForm(parm, UserActionType.AddField);
					break;
					}
				}
			}
		//---------------------------------------------------------------------
		/// <summary>
		/// Opens a storage form (StorageForm, XlsStorageForm) by name over the core's metadata: of a new storage, or of
		/// the storage that holds a field the user names, with a new field.
		/// </summary>
		void OpenStorageForm(string dialog, UserActionType action) {
			string field = null;
			if (action == UserActionType.AddField) {
				field = MziGui.RenameDialogBox("סמל שדה באיחסון (שדה@קבוצה)", "");
				if (string.IsNullOrEmpty(field))
					return;
				}
			System.Xml.Linq.XElement metadata = CoreClient.CoreClient.Instance.GetUserMetadata("storage", field, action);
			if (metadata == null || metadata.Name == "Error") {
				AceMessageBox.Show("איחסון", metadata == null ? "אין איחסון בשרת" : metadata.Value);
				return;
				}
			MziDialogLoader.Open(AceBar, dialog, action, metadata);
			}
		//---------------------------------------------------------------------
		void ShowAieBrowsersInfo() {
			AieBrowsersForm f = new AieBrowsersForm();
			f.Show(AceBar);
			}
		//---------------------------------------------------------------------
		void DeleteUserSkinFile() {
			string skinpath = AceSkinManager.Instance.CurrentSkin.SkinPath;
			skinpath = Path.GetFileName(skinpath);
			if (!AceFile.Instance.TryDelUserFile(null, "Skins", skinpath)) {
				Logger.WriteWarning("Failed to delete user skin file {0}", skinpath);
				}
			try {
				foreach (string csspath in Directory.EnumerateFiles(Path.Combine(AceFile.Instance.UserAppData, @"Skins\css"), "*.css")) {
					File.Delete(csspath);
					}
				}
			catch (Exception x) {
				AceLogger.WriteException(x, "Failed to delete user css file(s)");
				}
			m_Options.SetSkinFileName(skinpath);
			}
		//---------------------------------------------------------------------
		string GetUserSkinPath() {
			string skinpath = AceSkinManager.Instance.CurrentSkin.SkinPath;
			skinpath = Path.GetFileName(skinpath);
			return Path.Combine(AceFile.Instance.UserAppData, @"Skins", skinpath);
			}
		//---------------------------------------------------------------------
		ItemChooserMode StringToItemChooserMode(string s) {
			if(string.IsNullOrEmpty(s))
				return ItemChooserMode.DetailsMode;
			switch (s.ToLower()) {
				case "gridchainmode":
					return ItemChooserMode.GridChainMode;
				case "findmode":
					return ItemChooserMode.FindMode;
				case "selectmode":
					return ItemChooserMode.SelectMode;
				}
			return ItemChooserMode.DetailsMode;
			}

		//---------------------------------------------------------------------
		public void OpenItemChooserMenuCmd(string parm) {
				MziMesh mesh = MziControlHelper.GetMeshAtPoint(Cursor.Position);
				if (mesh == null)
					return;
				MziPage page = MziPage.GetPage(mesh);
				if (page == null)
					return;
				OpenItemChooser(page, StringToItemChooserMode(parm));
			}
		//---------------------------------------------------------------------
		public LanralinAttribsList GetMenu(string parm) {
			if (parm != "RunLocalCore") // for now
				return null;
			LanralinAttribsList list = new LanralinAttribsList();
			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic.Add("name", "RunLocalCore");
			dic.Add("command", "RunLocalCore");
			dic.Add("text", "הפעל שרת נתונים מחדש");
			Image image = ImageLoader.Load("restart.png", true);
			dic.Add("image", image);
			bool onLocalRun = IsLocalServer;
			dic.Add("available", onLocalRun && CanRunLocalCore());
			list.Add(dic);
			return list;
			}
		//---------------------------------------------------------------------
		public object GetProperty(string prop) {
			if (string.IsNullOrEmpty(prop)) {
				// some error
				return null;
				}
			switch (prop.ToLower()) {
				case "isinternetserver": {
						return false;
						}
				case "islocalserver": {
						return true;
						}
				case "isremoteserver": {
						return false;
						}
				case "hasprevlayout": {
						return HasPrevVersionLayout;
						}
				case "singlescreen": {
					return this.LayoutScreens.Count <= 1;
					}
				case "fileexist2020": { // for btn_del_file2020 that help work/testing ccfg file
					return FileExist2020;
					}
				case "ischatserver": {
					return !string.IsNullOrEmpty(CoreClient.CoreClient.Instance.GetChatUrl());
					}
				case "istrading": {
					return (m_Options.TradingMode != TradingModeOptions.NoTrading);
					}
				// This options are for trading buttons to appear
				case "isuserskin": {
					return File.Exists(GetUserSkinPath());
					}
				case "hasprovident": {
					return m_Options.ProvidentFunds;
					}
				case "hasm2k": {
					return CoreClient.CoreClient.Instance.M2KEnabled && CoreClient.CoreClient.Instance.IsCore0;
					}
				case "dealerhasspeedpage": {
					return this.GetDealerVersion() >= 8.1;
					}
				case "dealerurl": {
					return CoreClient.CoreClient.Instance.ActualDealerUrl;
					}
				case "isdebug": {
#if DEBUG
					return true;
#else
					return false;
#endif
					}
				}
			return null;
			}
		//---------------------------------------------------------------------
		double GetDealerVersion() {
			double dv = 0;
			string ver = CoreClient.CoreClient.Instance.DealerVersion;
			if (ver == null)
				return 0;
			ver += (rx)@"^(\d+\.\d+)\.\d+$" / "$1";
			if (!double.TryParse(ver, out dv))
				return 0;
			return dv;
			}
		//---------------------------------------------------------------------
		public bool AllowPermission(string p) {
			string userid = "mycore";
			return CoreClient.CoreClient.Instance.AllowPermission(p, userid);
			}
		//---------------------------------------------------------------------
		public bool IsLocalServer {
			get {
				// it attached to internet or no dealer and not remote only mode
				return (m_Options.IsInternetCore || m_Options.RemoteCoreOnly) == false
				// or
				|| CoreUrlHelper.IsTCPLocalUrl(CoreClient.CoreClient.Instance.CoreUrl);
				}
			}
		//---------------------------------------------------------------------
		bool CanRunLocalCore() {
			if (m_Options.RemoteCoreOnly)
				return false;
			return (Process.GetProcessesByName("core").Length == 0);
			}
		//---------------------------------------------------------------------
		bool m_SilentExit = false;
		public bool SilentExit {
			get { return m_SilentExit; }
			set { m_SilentExit = value; }
			}
		//---------------------------------------------------------------------
		private void StartAddinRegister(bool silent = false) {
			if (AceBar == null)
				return;
			AddinRegisterWin registerWin = new AddinRegisterWin();
			registerWin.ExcelAddinAutoRegister = m_Options.ExcelAddinAutoRegister;
			DialogResult res = registerWin.ShowDialog(AceBar);
			if (res == DialogResult.Cancel)
				return;

			m_Options.ExcelAddinAutoRegister = (res == DialogResult.Yes);
			DoAddinRegister(silent);
			}
		//---------------------------------------------------------------------
		private void DoAddinRegister(bool silent = false) {
			Logger.WriteInfo("AddinRegistry: Do AddinRegistry"); 
			string folder = ExcelAddInUtil.GetAddinIstallFolder(silent);
			if(folder == null || !System.IO.Directory.Exists(folder))
				return;

			string registrator = "adxregistrator.exe";

			string addinPath = Path.Combine(folder,"AceExcelAddIn.dll");
			string registratorPath = Path.Combine(folder, registrator);
			if (!File.Exists(addinPath) || !File.Exists(registratorPath)) {
				AceLogger.WriteError("AddinRegistry: AceExcelAddIn.dll file not found");
				if (!silent) {
					StopSplashScreen();
					AceMessageBox.Show("שגיאה", "חסרים קבצים לתוסף אקסל");
					}
				return;
				}
			string curdir = AceFile.Instance.RunDir;
			try {
				curdir = Directory.GetCurrentDirectory();
				Directory.SetCurrentDirectory(folder);
				}
			catch (Exception x) {
				AceLogger.WriteException(x, "AddinRegistry: fail to change dir to " + folder);
				if (!silent) {
					StopSplashScreen();
					AceMessageBox.Show("שגיאה", "שאיאה בהרצת רישום תוסף אקסל");
					}
				Directory.SetCurrentDirectory(AceFile.Instance.RunDir);
				return;
				}
			string parms = "/install=\"AceExcelAddIn.dll\" /privileges=user"; ;
			try {
				int retc = FensaVio.Misc.RunSilentProg(registrator, parms, false, true);
				Logger.WriteInfo("AddinRegistry: {0} ret={1}", registrator, retc);
				}
			catch (Exception x) {
				AceLogger.WriteException(x, "AddinRegistry: fail to run adxregistrator program");
				if (!silent) {
					StopSplashScreen();
					AceMessageBox.Show("שגיאה", "שאיאה בהרצת רישום תוסף אקסל");
					}
				}
			Directory.SetCurrentDirectory(curdir);
			}
		// ------------------------------ //
		void StartFileCommand(string file) {
			if (string.IsNullOrEmpty(file))
				return;
			string fullpath = file;
			if (!Path.IsPathRooted(fullpath))
				fullpath = Path.Combine(AceFile.Instance.RunDir, fullpath);
			if (!File.Exists(fullpath)) {
				AceMessageBox.Show("מגמה 2020", string.Format("קובץ לא קיים: {0}", file));
				return;
				}
			try {
				if (string.Compare(file, "whatsnew.htm", true)==0) {
					// for whatsnew use Process.Start - would not open otherwise
					Process.Start(file);
					return;
					}
				FensaVio.Misc.RunProcess(fullpath);
				}
			catch (Exception x) {
				AceLogger.WriteException(x, string.Format("could not start file {0} from command line", file));
				}
			}
		//---------------------------------------------------------------------
		void StartUrlCommand(string url) {
			if (string.IsNullOrEmpty(url))
				return;
			try {
				if (url != (rx)@"^\w+://")
					url = "http://" + url;
				FensaVio.Misc.RunProcess(url);
				}
			catch (Exception x) {
				AceLogger.WriteException(x, string.Format("could not start url {0} from command line", url));
				}
			}
		//---------------------------------------------------------------------
		#endregion
		#region ISaveable Members
		//---------------------------------------------------------------------
		/// -<summary>
		/// GetXmlElement()
		/// </summary>
		/// -<param name="doc">
		/// The relevant Xml Document
		/// </param>
		/// -<returns>
		/// The corresponding Xml element
		/// </returns>
		public override XmlElement GetXmlElement(XmlDocument doc) {
			return InternalGetXmlElement(doc);
			}
		//---------------------------------------------------------------------
		private XmlElement InternalGetXmlElement(XmlDocument doc) {
			XmlElement root = doc.CreateElement(typeof(AceApplication).FullName);
			root.SetAttribute("LazyLoading", LazyLoading.ToString());
			root.SetAttribute("Version", Version.ToString());
			root.SetAttribute("LayoutVersion", Convert.ToString(LayoutVersion));

			// Zones
			XmlElement zoneCollElem = doc.CreateElement("ZoneCollection");
			XmlElement zoneCollElemNode = doc.CreateElement(m_ZoneCollection.GetType().FullName);
			if (ZoneCollection.SelectedZone != null) {
				zoneCollElemNode.SetAttribute("SelectedZone", ZoneCollection.SelectedZone.Id);
				}
			zoneCollElem.AppendChild(zoneCollElemNode);
			root.AppendChild(zoneCollElem);

			if (m_ZoneCollection == null)
				return root;

			HashSet<string> neededWindows = new HashSet<string>();
			foreach (MziZone z in m_ZoneCollection) {
				zoneCollElemNode.AppendChild(z.GetXmlElement(doc));
				// check for notebooks
				foreach (MziNotebookView nbview in z.WindowViewCollection) {
					if (nbview.MziNotebook != null) {
						neededWindows.Add(nbview.MziNotebook.Id);
						}
					}
				}
			// Notebooks
			XmlElement notebookElem = doc.CreateElement("WindowCollection");
			XmlElement notebookCollElem = doc.CreateElement(m_MziNotebookCollection.GetType().FullName);
			notebookElem.AppendChild(notebookCollElem);
			root.AppendChild(notebookElem);
			HashSet<string> neededPages = new HashSet<string>();
			foreach (MziNotebook mzig in m_MziNotebookCollection) {
				if (!neededWindows.Contains(mzig.Id))
					continue;
				notebookCollElem.AppendChild(mzig.GetXmlElement(doc));
				foreach (MziPageView pageview in mzig.PageViewCollection) {
					if (pageview.MziPage != null) {
						neededPages.Add(pageview.MziPage.Id);
						}
					}
				}
			// Extra windows
			XmlElement extraWinElem = doc.CreateElement("ExtraWindowCollection");
			XmlElement extraWinCollElem = doc.CreateElement(m_ExtraWindowCollection.GetType().FullName);
			extraWinElem.AppendChild(extraWinCollElem);
			root.AppendChild(extraWinElem);
			foreach (ExtraWindow winG in m_ExtraWindowCollection) {
				// remove closed windows
				if (winG.WindowStatus != ExtraWindow.Status.Closed)
					extraWinCollElem.AppendChild(winG.GetXmlElement(doc));
				}

			// Pages
			XmlElement pagesElem = doc.CreateElement("PageCollection");
			XmlElement pagesCollElem = doc.CreateElement(PageCollection.GetType().FullName);
			// Control id's that may be saved
			HashSet<string> neededControlsInLayout = new HashSet<string>();
			HashSet<string> writtenPageIds = new HashSet<string>();
			foreach (MziPage mzig in PageCollection) {
				if (!neededPages.Contains(mzig.Id))
					continue;
				if (writtenPageIds.Contains(mzig.Id)) {
					Logger.WriteWarning("InternalGetXmlElement(): Duplicate page id {0}", mzig.Id);
					continue;
					}
				writtenPageIds.Add(mzig.Id);
				XmlElement pageEl = mzig.GetXmlElement(doc);
				MziControlCollection.SetRequiredControlsFromPage(pageEl, neededControlsInLayout);
				pagesCollElem.AppendChild(pageEl); // append after GetRequired...
				}
			pagesElem.AppendChild(pagesCollElem);
			root.AppendChild(pagesElem);

			// loaded Controls
			XmlElement loadedControlsElem = doc.CreateElement("LoadedControls");
			XmlElement loadedControlsCollElem = doc.CreateElement(LoadedControls.GetType().FullName);
			loadedControlsElem.AppendChild(loadedControlsCollElem);

			foreach (IMziControl ctrl in LoadedControls) {
				if (neededControlsInLayout.Contains(ctrl.Id)) {
					XmlElement subEl = ctrl.GetXmlElement(doc);
					if (subEl != null)
						loadedControlsCollElem.AppendChild(subEl);
					}
				}

			root.AppendChild(loadedControlsElem);

			XmlElement screenElem = doc.CreateElement("LayoutScreens");
			screenElem.AppendChild(this.LayoutScreens.GetXmlElement(doc));
			root.AppendChild(screenElem);
			return root;
			}
		//---------------------------------------------------------------------
		public void SaveLayout(bool cleanOrphans, string layoutFilePath) {
			NotifyMessage msg = new NotifyMessage("שומר פרישה");
			MziGui.RestoreMaximizedMziControl();
			MziGui.CloseAllJumpouts();
			msg.Refresh();
			CollectMemory();
			SetLayoutScreens();
			if (string.IsNullOrEmpty(layoutFilePath))
				layoutFilePath = Path.Combine(LayoutDir, DefaultLayoutName);

			OnAceApplicationEvent(AceApplicationEventType.LayoutSaveBegin, null, null);

			XmlDocument doc = new XmlDocument();
			XmlElement root = null;
			try {
				root = GetXmlElement(doc);
				}
			catch (Exception x) {
				msg.Close();
				NotifySaveFailure(x);
				return;
				}
			doc.AppendChild(root);

			if (!AceFile.Instance.TryWriteUserXmlFile(null, doc, layoutFilePath, m_Options.LayoutOptions.SaveLayoutBackups)) {
				msg.Close();
				NotifySaveFailure(new AceException("Unable to save layout file {0}.", layoutFilePath));
				return;
				}

			// backup only a few times a day
			string s = DateTime.Now.ToString("yyyy.MM.dd");
			string fname2 = Path.Combine(LayoutBackupFolder, string.Format("layout.{0}.ace", s));
			if (AceFile.Instance.TryCopyFile(null, layoutFilePath, fname2)) {
				Logger.WriteInfo("Backup layout file (to {0})", Path.GetFileName(fname2));
				}
			else {
				Logger.WriteInfo("Layout fail to backup file.");
				}

			Dirty = false;
			OnAceApplicationEvent(AceApplicationEventType.LayoutSaveEnd, null, null);
			msg.Close();
			}
		//---------------------------------------------------------------------
		private void AutoSaveLayout() {
			string s = AceFile.Instance.GetUserNameFile(null, LayoutDir, DefaultLayoutName);
			DateTime now = DateTime.Now;
			if (File.Exists(s)) {
				DateTime dt = File.GetLastWriteTime(s);
				if ((now - dt).TotalHours < m_Options.LayoutOptions.SaveEveryHours)
					return;
				}
			int startAutoSaveHour = m_Options.LayoutOptions.StartAutoSave;
			int endAutoSaveHour = m_Options.LayoutOptions.EndAutoSave;
			if (startAutoSaveHour < endAutoSaveHour) {
				if (now.Hour < startAutoSaveHour || now.Hour >= endAutoSaveHour)
					return;
				}
			// this is the case of night hours
			if (startAutoSaveHour > endAutoSaveHour) {
				if (now.Hour >= endAutoSaveHour && now.Hour < startAutoSaveHour)
					return;
				}
			Logger.WriteInfo("Auto Saving Layout");
			SaveLayout(false/* cleanOrphans */, null);
			}
		//---------------------------------------------------------------------
		public void LoadSingleZone(string filename) {
			if (string.IsNullOrEmpty(filename)) {
				OpenFileDialog od = new OpenFileDialog();
				od.Filter = "ACE files (*.ace)|*.ace|All files (*.*)|*.*";
				od.InitialDirectory = UserLayoutFolder;
				od.Title = "בחר קובץ תצורה";
				od.FilterIndex = 0;
				od.RestoreDirectory = true;
				if (od.ShowDialog() != DialogResult.OK)
					return;
				filename = od.FileName;
				}
			if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
				return;

			Logger.WriteInfo("Loading zone {0}", filename);

			XmlDocument doc = new XmlDocument();

			string err = string.Empty;
			if (!AceFile.Instance.TryReadUserXmlFile(null, doc, filename)) {
				err = "Failed to read zone file";
				}
			else if (doc.DocumentElement.Name != "AceZoneLayout") {
				err = string.Format("{0} \nThis file is not a zone layout", filename);
				}
			else {
				// Try to load single zone
				try {
					if (!ZoneFromXmlElement(doc.DocumentElement)) {
						err = "Failed to load single zone layout";
						}
					}
				catch (Exception ex) {
					err = "Exception while loading zone layout";
					AceLogger.WriteException(ex);
					}
				}
			if (err != string.Empty) {
				AceMessageBox.Show("שגיאה", err);
				}
			}
		//---------------------------------------------------------------------
		private string GetUniqueZoneCaption(string cap) {
			HashSet<string> allCaptions = new HashSet<string>();
			foreach(MziZone z in ZoneCollection) {
				allCaptions.Add(z.Caption);
				}

			const int maxTry = 100;
			int counter = 0;
			string tryCap = cap;
			for (int i = 0; i < maxTry; i++) {
				counter++;
				if (!allCaptions.Contains(tryCap))
					return tryCap;
				tryCap = cap + counter.ToString();
				}

			return null;
			}
		//---------------------------------------------------------------------
		private string GetUniqueId(Random rand, string prefix, HashSet<string> allids) {
			int none = 0;
			while (true) {
				none++;
				if (none > 10000) {
					AceLogger.WriteCriticalError("Something very wrong! - Unable to find unique id");
					throw new AceException("Impossible to find unique Id");
					}
				int rnd = (int)(rand.NextDouble() * 100000);
				string newZId = prefix + "_" + rnd;
				if (!allids.Contains(newZId))
					return newZId;
				// retry otherwise
				}
			}

		//---------------------------------------------------------------------
		bool ZoneFromXmlElement(XmlElement root) {
			XmlElement zoneEl = (XmlElement) root.SelectSingleNode("Solvelin.Ace.UI.MziZone");
			if (zoneEl == null)
				return false;

			Random rand = new Random();

			HashSet<string> zoneIds = new HashSet<string>();
			foreach (MziZone z in ZoneCollection) {
				zoneIds.Add(z.Id);
				}

			string zoneId = GetUniqueId(rand, "zone", zoneIds);
			zoneEl.SetAttribute("Id",zoneId);

			// fixup caption
			string caption = zoneEl.GetAttribute("Caption");
			caption = GetUniqueZoneCaption(caption);
			if (caption == null) {
				AceLogger.WriteError("No unique zone caption can be found!");
				return false;
				}
			zoneEl.SetAttribute("Caption", caption);

			XmlElement contElements = (XmlElement)root.SelectSingleNode("LoadedControls/Solvelin.Ace.UI.MziControlCollection");

			HashSet<string> uniqueCtrls = new HashSet<string>();
			foreach (IMziControl c in LoadedControls) {
				uniqueCtrls.Add(c.Id);
				}

			Dictionary<string, string> oldControlIds = new Dictionary<string, string>();

			MziControlCollection tempCtrlColl = new MziControlCollection();
			if (contElements != null) {
				foreach (XmlNode ctrlNode in contElements.ChildNodes) {
					XmlElement ctrlEl = ctrlNode as XmlElement;
					if (ctrlEl != null) {
						string oldCtrlId = ctrlEl.GetAttribute("Id");
						string newCtrlId = GetUniqueId(rand, "ctrl", uniqueCtrls);

						uniqueCtrls.Add(newCtrlId); // else the following controls will use it twice
						if (!oldControlIds.ContainsKey(oldCtrlId))
							oldControlIds.Add(oldCtrlId, newCtrlId);
						ctrlEl.SetAttribute("Id", newCtrlId);
						}
					}
				}
			XmlNode pgColl = root.SelectSingleNode("PageCollection/Solvelin.Ace.UI.MziPageCollection");
			if (pgColl == null)
				return false;

			HashSet<string> uniquePages = new HashSet<string>();
			foreach (MziPage p in PageCollection) {
				uniquePages.Add(p.Id);
				}

			// Pages
			foreach (XmlNode pg in pgColl) {
				XmlElement pgEl = pg as XmlElement;
				if (pgEl != null) {
					string oldPagId = pgEl.GetAttribute("Id");
					string newPgId = GetUniqueId(rand, "page", uniquePages);
					uniquePages.Add(newPgId);

					oldControlIds.Add(oldPagId, newPgId);

					pgEl.SetAttribute("Id", newPgId);
					// remove active panel, or maximized id
					XmlNode m = pgEl.SelectSingleNode("MziMesh/Solvelin.Ace.UI.MziMesh");
					if (m != null) {
						m.Attributes.RemoveNamedItem("ActivePanelId");
						}
					FixupPageControls(pgEl, oldControlIds);
					}
				}

			// Notebooks
			XmlNode notColl = root.SelectSingleNode("WindowCollection/Solvelin.Ace.UI.MziNotebookCollection");
			if (notColl == null)
				return false;

			HashSet<string> uniqueNotebooks = new HashSet<string>();
			foreach (MziNotebook book in m_MziNotebookCollection) {
				uniqueNotebooks.Add(book.Id);
				}

			foreach (XmlNode notNode in notColl) {
				XmlElement notEl = notNode as XmlElement;
				if (notEl != null) {
					string oldNotId = notEl.GetAttribute("Id");
					string newNotId = GetUniqueId(rand, "book", uniqueNotebooks);
					uniqueNotebooks.Add(newNotId);
					oldControlIds.Add(oldNotId, newNotId);
					notEl.SetAttribute("Id", newNotId);
					// fixup page ids
					foreach (XmlElement pgViewEl in notEl.SelectNodes("PageViewCollection/Solvelin.Ace.UI.MziPageViewCollection/Solvelin.Ace.UI.MziPageView")) {
						if (pgViewEl != null) {
							string oldPgId = pgViewEl.GetAttribute("MziPage");
							if (oldControlIds.ContainsKey(oldPgId)) {
								pgViewEl.SetAttribute("MziPage", oldControlIds[oldPgId]);
								}
							}
						}
					}
				}
			// zone
			// fixup notebooks
			foreach (XmlElement winvel in root.SelectNodes("Solvelin.Ace.UI.MziZone/WindowViewCollection/Solvelin.Ace.UI.MziNotebookViewCollection/Solvelin.Ace.UI.MziNotebookView")) {
				if (winvel != null) {
					string nbId = winvel.GetAttribute("MziNotebook");
					if (oldControlIds.ContainsKey(nbId)) {
						winvel.SetAttribute("MziNotebook", oldControlIds[nbId]);
						}
					}
				}

			// now try to add all the controls to the old ones in LoadedControls
			// (we should not replace! because they are connected with the pages)
			if (contElements != null) {
				tempCtrlColl.LoadFromElement(contElements);
				}

			// Page collection
			XmlElement pg2 = (XmlElement)root.SelectSingleNode("PageCollection/Solvelin.Ace.UI.MziPageCollection");
			MziPageCollection tempPageColl = new MziPageCollection();
			tempPageColl.LoadFromElement(pg2);
			foreach (MziPage p in tempPageColl) {
				m_AcePageCollection.Add(p);
				}
			// Notebook collection
			XmlElement not2 = (XmlElement)root.SelectSingleNode("WindowCollection/Solvelin.Ace.UI.MziNotebookCollection");
			MziNotebookCollection tempNotebColl = new MziNotebookCollection();
			tempNotebColl.LoadFromElement(not2);
			foreach (MziNotebook nb in tempNotebColl) {
				m_MziNotebookCollection.Add(nb);
				}

			MziZone newZone = new MziZone();
			newZone.LoadFromElement(zoneEl);

			ZoneCollection.Add(newZone);

			ZoneCollection.SelectedZone = newZone;

			return true;
			}
		//---------------------------------------------------------------------
		public void SaveCurrentZone() {
			MziZone zone = this.ZoneCollection.SelectedZone;
			if (zone == null)
				return;
			string zoName = @"אזור_" +  zone.Caption + ".ace";
			string fileName = @"Layouts\" + zoName;
			SaveFileDialog sd = new SaveFileDialog();
			sd.Filter = "ACE files (*.ace)|*.ace|All files (*.*)|*.*";
			sd.InitialDirectory = UserLayoutFolder;
			sd.FileName = zoName;
			sd.Title = "בחר קובץ בו תשמר הפרישה";
			sd.OverwritePrompt = true;
			sd.FilterIndex = 0;
			sd.RestoreDirectory = true;
			if (sd.ShowDialog() == DialogResult.OK) {
				fileName = sd.FileName;
				if (string.IsNullOrEmpty(fileName))
					return;
				if (AceFile.Instance.IsSysPath(fileName)) {
					string s = "לא ניתן לשמור קבצים למחיצת " + AceFile.Instance.RunDir;
					AceMessageBox.Show(Caption, s);
					return;
					}

				SaveZone(zone, fileName);
				}
			}
		//---------------------------------------------------------------------
		void SaveZone(MziZone z, string filename) {
			Logger.WriteInfo("Saving zone {0}: ", z.Caption);
			NotifyMessage msg = new NotifyMessage("שומר אזור " + z.Caption);
			MziGui.RestoreMaximizedMziControl();
			MziGui.CloseAllJumpouts();
			msg.Refresh();
			CollectMemory();
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("AceZoneLayout");

			try {
				root.SetAttribute("Caption", z.Caption);
				root.SetAttribute("LayoutVersion", Convert.ToString(LayoutVersion));
				XmlElement zoElem = z.GetXmlElement(doc);
				root.AppendChild(zoElem);

				HashSet<string> neededWindows = new HashSet<string>();
				foreach (MziNotebookView nbview in z.WindowViewCollection) {
					if (nbview.MziNotebook != null) {
						neededWindows.Add(nbview.MziNotebook.Id);
						}
					}
				XmlElement notebookElem = doc.CreateElement("WindowCollection");
				XmlElement notebookCollElem = doc.CreateElement(m_MziNotebookCollection.GetType().FullName);
				notebookElem.AppendChild(notebookCollElem);
				root.AppendChild(notebookElem);
				HashSet<string> neededPages = new HashSet<string>();
				foreach (MziNotebook mzig in m_MziNotebookCollection) {
					if (!neededWindows.Contains(mzig.Id))
						continue;
					notebookCollElem.AppendChild(mzig.GetXmlElement(doc));
					foreach (MziPageView pageview in mzig.PageViewCollection) {
						if (pageview.MziPage != null) {
							neededPages.Add(pageview.MziPage.Id);
							}
						}
					}

				// Pages
				XmlElement pagesElem = doc.CreateElement("PageCollection");
				XmlElement pagesCollElem = doc.CreateElement(PageCollection.GetType().FullName);
				// Control id's that may be saved
				HashSet<string> neededControlsInLayout = new HashSet<string>();
				HashSet<string> neededPagesIds = new HashSet<string>();
				foreach (MziPage mzig in PageCollection) {
					if (!neededPages.Contains(mzig.Id))
						continue;
					if (neededPagesIds.Contains(mzig.Id))
						throw new AceException("Duplicate page id {0}", mzig.Id);
					neededPagesIds.Add(mzig.Id);
					XmlElement pgElDet = mzig.GetXmlElement(doc);
					MziControlCollection.SetRequiredControlsFromPage(pgElDet, neededControlsInLayout);
					pagesCollElem.AppendChild(pgElDet); // append after GetRequired...
					}
				pagesElem.AppendChild(pagesCollElem);
				root.AppendChild(pagesElem);

				// loaded Controls
				XmlElement loadedControlsElem = doc.CreateElement("LoadedControls");
				XmlElement loadedControlsCollElem = doc.CreateElement(LoadedControls.GetType().FullName);
				loadedControlsElem.AppendChild(loadedControlsCollElem);

				foreach (IMziControl ctrl in LoadedControls) {
					if (neededControlsInLayout.Contains(ctrl.Id)) {
						XmlElement ctrlEl = ctrl.GetXmlElement(doc);
						loadedControlsCollElem.AppendChild(ctrlEl);
						}
					}

				root.AppendChild(loadedControlsElem);
				}
			catch (Exception x) {
				msg.Close();
				NotifySaveFailure(x);
				return;
				}
			doc.AppendChild(root);

			if (!AceFile.Instance.TryWriteUserXmlFile(null, doc, filename)) {
				msg.Close();
				NotifySaveFailure(new AceException("Unable to save layout file {0}.", filename));
				return;
				}

			msg.Close();
			}
		//---------------------------------------------------------------------
		private static void NotifySaveFailure(Exception ex) {
			Lanralin.AceLogger.WriteException(ex, "Failed to save layout file");
			AceMessageBox.Show(
				"בעייה בטיפול בקבצים",
				"Unable to save layout file." + "\n" + ex.ToString());
			}
		//---------------------------------------------------------------------
		public string SaveBackupLayout(bool cleanOrphans) {
			MziGui.RestoreMaximizedMziControl();
			MziGui.CloseAllJumpouts();
			CollectMemory();

			// save files with date in file name
			string s = DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss");
			string newname = string.Format("layout{0}.ace", s);

			OnAceApplicationEvent(AceApplicationEventType.LayoutSaveBegin, null, null);

			XmlDocument doc = new XmlDocument();
			XmlElement root = GetXmlElement(doc);
			doc.AppendChild(root);

			if (!AceFile.Instance.TryWriteUserXmlFile(null, doc, LayoutDir, newname)) {
				AceMessageBox.Show(
					"בעייה בטיפול בקבצים",
					"Unable to save backup for layout file." + "\n");
				return null;
				}

			Dirty = false;
			OnAceApplicationEvent(AceApplicationEventType.LayoutSaveEnd, null, null);
			return newname;
			}
		//---------------------------------------------------------------------
		public void SaveLayoutAs(bool cleanOrphans) {
			SaveFileDialog sd = new SaveFileDialog();
			sd.Filter = "ACE files (*.ace)|*.ace|All files (*.*)|*.*";
			sd.InitialDirectory = UserLayoutFolder;
			sd.Title = "בחר קובץ בו תשמר הפרישה";
			sd.OverwritePrompt = true;
			sd.FilterIndex = 0;
			sd.RestoreDirectory = true;
			if (sd.ShowDialog() == DialogResult.OK) {
				string fileName = sd.FileName;
				if (string.IsNullOrEmpty(fileName)) {
					fileName = Path.Combine(LayoutDir, DefaultLayoutName);
					}
				if (AceFile.Instance.IsSysPath(fileName)) {
					string s = "לא ניתן לשמור קבצים למחיצת " + AceFile.Instance.RunDir;
					AceMessageBox.Show(Caption, s);
					return;
					}
				SaveLayout(cleanOrphans, fileName);
				}
			}
		//---------------------------------------------------------------------
		public void SaveOptions() {
			if (!m_Options.SaveOptions()) {
				if (!SilentExit)
					AceMessageBox.Show("בעייה בטיפול בקבצים", "Unable to save options file");
				else
					Logger.WriteInfo("Unable to save options file.\n","בעייה בטיפול בקבצים");
				}
			}
		//---------------------------------------------------------------------
        public void NewZone() {
            NewZoneCommand nzc = new NewZoneCommand();
            AceCommandManager.AddToUndoList(nzc, true);
        }
		//---------------------------------------------------------------------
		[DependsOn("PageCollection")]
		[Saveable]
		public MziNotebookCollection WindowCollection {
			get { return m_MziNotebookCollection; }
			}
		//---------------------------------------------------------------------
		public ExtraWindowCollection ExtraWindowCollection {
			get { return m_ExtraWindowCollection; }
			}
		//---------------------------------------------------------------------
		[DependsOn("LoadedControls")]
		[Saveable]
		public MziPageCollection PageCollection {
			get { return m_AcePageCollection; }
			}
		//--------------------------------------------------------------------

		#endregion
		#region BrowseObjects
		/// -<summary>
		/// ObjectBrowser
		/// </summary>
		[GlobalizedDisplayName("סייר האובייקטים")]
		[AceObject]
		public ObjectBrowser ObjectBrowser {
			get { return m_ObjectBrowser; }
			}
		//---------------------------------------------------------------------
		private object GetObjectForProperties(object c) {
			if (c == null)
				return null;
			if (c == this)
				return this;
			MethodInfo miget = c.GetType().GetMethod("GetObjectForProperties",
				BindingFlags.Instance
				| BindingFlags.NonPublic
				| BindingFlags.Public
				);
			if (miget == null)
				return c;
			return miget.Invoke(c, null);
			}


		//---------------------------------------------------------------------
		public void ShowPropertiesForObject(object aceObject) {
			object c = GetObjectForProperties(aceObject);
			m_ObjectBrowser.Navigate(c);
			m_ObjectBrowser.Show(Control.MousePosition);
			}

		//---------------------------------------------------------------------
		public void ShowPropertyForObject(object aceObject, PropertyInfo pi) {
			m_ObjectBrowser.Visible = false;
			m_ObjectBrowser.NavigateAndShow(aceObject, pi, Control.MousePosition);
			}
		//---------------------------------------------------------------------
		public void ShowObjectBrowser() {
			m_ObjectBrowser.Show(Control.MousePosition);
			}
		//---------------------------------------------------------------------
		public void AddCalculator() {
			}
		//---------------------------------------------------------------------
		public void ShowFormulas() {
			}
		//---------------------------------------------------------------------
		public void AddEditableField() {
			}
		//---------------------------------------------------------------------
		public string GetServerConnectionString(string dbName) {
			return null;
			}
		//---------------------------------------------------------------------
		public void OpenConnectionStringDialog(string dbName) {
			}

		#endregion
		//---------------------------------------------------------------------
		public void InstallExcelAddin() {
			
			// Don't ask the user for a new addin if he already chose not to...
			bool addin_installed = ExcelAddInUtil.IsAddinInstalled();
			if (addin_installed && AceMessageBox.Show(
					AceBar,
					AceMessageBoxButtons.YesNo,
					AceMessageBoxResult.Yes,
					"התקנת תוסף לאקסל",
					"תוסף התוכנה כבר קיים,להתקין שוב?"
				) != AceMessageBoxResult.Yes) {
				return;
				}
			
			ExcelAddInUtil.InstallAddin();
			}
		//---------------------------------------------------------------------
		public static void ConverExcelDDEToAce() {
			FolderBrowserDialog dlg = new FolderBrowserDialog();
			if (dlg.ShowDialog() != DialogResult.OK)
				return;
			string progName = "mdde2acewin.exe";
			if(!File.Exists(progName)) {
				AceMessageBox.Show("שגיאה", "לא ניתן להריץ את תוכנית ההמרה");
				return;
				}
			string progParams = string.Format(@"-dir ""{0}""", dlg.SelectedPath);
			Logger.WriteInfo("Start program {0}", progParams);
			FensaVio.Misc.RunProcess(progName, progParams);
			}
		//---------------------------------------------------------------------
		public AceCommandManager AceCommandManager {
			get { return AceCommandManager.Instance; }
			}
		//---------------------------------------------------------------------
		/// -<summary>
		/// Dirty
		/// </summary>
		public bool Dirty {
			get { return m_Dirty; }
			set { 
				if(m_IsLoading)
					return;
				m_Dirty=value;
				}
			}
		//----------------------------------------------------------------------
		public void ProvideHelp() {
			FensaVio.Misc.RunProcess(m_Options.HelpUrl);
			}
		//-----------------------------------------------------------------------
		[GlobalizedDisplayName("כתבות")]
		public AceControlsManager AceControlsManager {
			get { return AceControlsManager.Instance; }
			internal set { }
			}
		//-----------------------------------------------------------------------
		[GlobalizedDisplayName("סגנונות")]
		public AceSkinManager SkinManager {
			get { return AceSkinManager.Instance; }
			}
		//-----------------------------------------------------------------------
		// lazy loading is not logicaly related to the Ace App though I put it here
		[GlobalizedDisplayName("טעינה עצלה")]
		[Saveable]
		public bool LazyLoading {
			get { return m_Options.LazyLoading; }
			set { m_Options.LazyLoading = value; }
			}
		//-----------------------------------------------------------------------
		[AceObject]
		[GlobalizedDisplayName("אפשרויות")]
		public MziApplicationOptions Options {
			get { return m_Options; }
			}
		//-----------------------------------------------------------------------
		/// -<summary>
		/// Caption
		/// </summary>
		public override string Caption {
			get { return "מגמה 20/20z"; }
			}

		public string ShortCaption {
			get { return "20/20"; }
			}

		//---------------------------------------------------------------------
		public string Name {
			get { return "Ace"; }
			}
		//---------------------------------------------------------------------
		/// -<summary>
		/// MaxAllowedNotebooks
		/// </summary>
		public int MaxAllowedNotebooks {
			get { return 99999; }
			}

		//---------------------------------------------------------------------
		/// -<summary>
		/// MaxAllowedZones
		/// </summary>
		public int MaxAllowedZones {
			get { return 99999; }
			}
		//---------------------------------------------------------------------
		/// -<summary>
		/// MaximizeMode
		/// </summary>
		public MaximizeType MaximizeMode {
			get { return MaximizeType.AutoSize; }
			set { }
			}
		//---------------------------------------------------------------------
		/// -<summary>
		/// AllowSplitters
		/// </summary>
		public bool AllowSplitters {
			get { return true; }
			}
		//---------------------------------------------------------------------
		private void ClearAllLayout() {
			SetLayoutScreens();

			HashSet<MziZone> toRem = new HashSet<MziZone>();
			if (m_ZoneCollection != null) {
				foreach (MziZone zone in m_ZoneCollection) {
					toRem.Add(zone);
					}
				foreach (MziZone zone in toRem) {
					zone.InternalRemove();
					m_ZoneCollection.Remove(zone);
					}
				}
			m_SelectedZone = null;
			AceControlsManager.Instance.LoadedControls.CleanOrphans();
			}
		//---------------------------------------------------------------------
		public void CollectMemory() {
			long mem = GC.GetTotalMemory(false);
			Logger.WriteInfo("Freeing memory. Memory status before is {0}", mem);
			mem = GC.GetTotalMemory(true);
			Logger.WriteInfo("Freeing memory. Memory status after is {0}", mem);
			}
		//---------------------------------------------------------------------
		/// -<summary>
		/// Gets a reference to the current MziControl collection
		/// </summary>
		[Saveable]
		public MziControlCollection LoadedControls {
			get { return AceControlsManager.Instance.LoadedControls; }
			}
		//---------------------------------------------------------------------
		/// -<summary>
		/// Version
		/// </summary>
		[GlobalizedDisplayName("גירסה")]
		[GlobalizedCategory("Properties")]
		[Saveable]
		public Version Version {
			get { return Assembly.GetEntryAssembly().GetName().Version; }
			}

		//--------------------------------------------------------------------
		/// -<summary>
		/// LayoutVersion
		/// </summary>
		[GlobalizedDisplayName("גירסת פריסה")]
		[GlobalizedCategory("Properties")]
		[Saveable]
		public int LayoutVersion {
			get { return m_CurrentLayoutVersion; }
			}
		//---------------------------------------------------------------------
		AceScreenCollection m_LayoutScreens;
		[GlobalizedDisplayName("רזולוציית מסכים של פרישה")]
		[Saveable]
		public AceScreenCollection LayoutScreens {
			get {
				if (m_LayoutScreens == null)
					SetLayoutScreens();
				return m_LayoutScreens;
				}
			set {
				if (value == null)
					return;

				if (value == m_LayoutScreens)
					return;
				foreach (AceScreen screen in value) {
					if (screen.Bounds.Width <= 0 || screen.Bounds.Height <= 0 || screen.WorkingArea.Width <= 0 || screen.WorkingArea.Height <= 0) {
						throw new AceException("Bad LayoutScreens property");
						}
					}
				m_LayoutScreens = value;
				}
			}
		private void SetLayoutScreens() {
			if (m_LayoutScreens == null) {
				m_LayoutScreens = new AceScreenCollection();
				}
			else {
				// init
				m_LayoutScreens.Clear();
				}
			Screen[] allScreen = Screen.AllScreens;
			foreach (Screen screen in allScreen) {
				m_LayoutScreens.Add(new AceScreen(screen));
				}
			}
		/// -<summary>
		/// Ace Application event
		/// </summary>
		public event AceApplicationEventHandler AceApplicationEvent;

		//---------------------------------------------------------------------
		bool m_IsLoading=false;
		public override bool IsLoading {
			get { return m_IsLoading; }
			}
		//----------------------------------------------------------------------
		#region PAD UTIL
		//----------------------------------------------------------------------
		public void DefineParameter() {
			}
		//----------------------------------------------------------------------
		#endregion
		#region IColorStylist Members
		//----------------------------------------------------------------------
		public DrawStyle GetDrawStyle(object componentToStyle) {
			if (componentToStyle == null)
				throw new AceNullParameterException("componentToStyle");
			string typ = componentToStyle.GetType().Name - (rx)@".*\." / "";
			return GetDrawStyle(typ);
			}
		//----------------------------------------------------------------------
		public DrawStyle GetDrawStyle(string elementsPath) {
			return SkinManager.CurrentSkin.GetDrawStyle("Mzi", null, elementsPath);
			}

		//----------------------------------------------------------------------
		public DrawStyle GetMenuDrawStyle(string elementsPath) {
			return SkinManager.CurrentSkin.GetDrawStyle("Menu", null, elementsPath);
			}

		//----------------------------------------------------------------------
		public event SkinEventHandler CurrentSkinChanged;
		//----------------------------------------------------------------------
		/* Note: this handler is hooked to the new skin before the application */
		private void HandleCurrentSkinChanged(object sender, SkinEventArgs e) {
			// update Ace->LanralinMenu draw styles
			DrawStyle mainDs = GetMenuDrawStyle("");
			DrawStyle checkDs = GetMenuDrawStyle("Checked");
			DrawStyle selDs = GetMenuDrawStyle("Selected");
			DrawStyle borderDs = GetMenuDrawStyle("Border");

			LanralinMenuManager.Instance.SetDrawStyles(mainDs, checkDs, selDs, borderDs);
			// the toolbars' renderer (its drop-downs' brushes) takes the new skin's styles too
			MziToolStripRenderer.OnSkinChanged();

			aiefarm.SetBackgroundColor(GetDrawStyle("").BackColor);

			if (CurrentSkinChanged != null) {
				CurrentSkinChanged(sender, e);
				}
			}
		//----------------------------------------------------------------------
		public void ShowStyleDialog(object obj) {
			ShowFieldStyleDialog(obj, null);
			}
		//----------------------------------------------------------------------
		public void ShowColorRefDialog(object obj) {
			SkinManager.ShowColorRefDialog(obj);
			}
		//----------------------------------------------------------------------
		public void ShowFieldStyleDialog(object obj, Lanralin.Core.FieldInfo fieldInfo) {
			SkinManager.ShowStyleDialog(obj, fieldInfo);
			}
		//----------------------------------------------------------------------
		public LanralinAttribsList GetSkinsMenuInfo() {
			LanralinAttribsList list = new LanralinAttribsList();
			List<string> skins = AceSkinManager.Instance.GetAllSkinsNames();
			for (int i = 0; i < skins.Count; i++) {
				Dictionary<string, object> dic = new Dictionary<string, object>();
				string skinName = skins[i];
				// general
				dic.Add("name", string.Format("skinid{0}", i));
				dic.Add("command", string.Format("skinid({0})", i));
				dic.Add("text", skinName);

				Image im;
				if (string.Compare(skinName, AceSkinManager.Instance.CurrentSkin.Name, true) != 0) {
					// not equal
					im = ImageLoader.Load("empty.png");
					}
				else {
					im = ImageLoader.Load("check.png", true);
					}
				dic.Add("image", im);
				list.Add(dic);
				}
			return list;
			}
		//-----------------------------------------------------------------------
		public LanralinAttribsList GetSkinImagesMenuInfo() {
			LanralinAttribsList list = new LanralinAttribsList();
			List<string> skins = AceSkinManager.Instance.GetSkinImagesList();
			for (int i = 0; i < skins.Count; i++) {
				Dictionary<string, object> dic = new Dictionary<string, object>();
				string skinName = skins[i];
				// general
				dic.Add("name", string.Format("skinimagesid{0}", i));
				dic.Add("command", string.Format("skinimagesid({0})", i));
				dic.Add("text", skinName);

				Image im;
				if (string.Compare(skinName, AceBase.ApplicationOptions.SkinImagesName, true) != 0) {
					// not equal
					im = ImageLoader.Load("empty.png");
					}
				else {
					im = ImageLoader.Load("check.png", true);
					}
				dic.Add("image", im);
				list.Add(dic);
				}
			return list;
			}
		//----------------------------------------------------------------------
		public void SwitchSkin(int idx) {
			List<string> skins = AceSkinManager.Instance.GetAllSkinsNames();
			if (idx >= 0 && skins.Count > idx) {
				SwitchSkin(AceSkinManager.Instance.HebToSkinName(skins[idx]));
				}
			}
		//----------------------------------------------------------------------
		public void SwitchSkinImages(int idx) {
			List<string> skinsImages = AceSkinManager.Instance.GetSkinImagesList();
			if (idx >= 0 && skinsImages.Count > idx) {
				SwitchSkinImages(skinsImages[idx]);
				}
			}
		//----------------------------------------------------------------------
		private void SwitchSkin(string skin) {
			m_Options.CurrentSkin = skin;
			}
		//----------------------------------------------------------------------
		private void SwitchSkinImages(string imagesName) {
			m_Options.SkinImagesName = imagesName;
			}
		//-----------------------------------------------------------------------
		public bool ProcessMziKey(object sender, ref Message msg, Keys keyData) {
			MziNotebook nb = sender as MziNotebook;
			if (nb == null)
				return false;
			MziPageView mv = nb.PageViewCollection.SelectedPageView;
			if (mv == null)
				return false;
			MziPage page = mv.MziPage;
			if (page == null)
				return false;
			switch (keyData) {
				case Keys.F9: {
					OpenItemChooser(page, ItemChooserMode.DetailsMode);
					return true;
					}
				case Keys.F10: {
						MziMesh mesh = mv.MziMesh;
						if (mesh != null) {
							mesh.OpenNewFrameWindow();
							return true;
							}
						break;
						}
				case Keys.F3: {
					OpenItemChooser(page, ItemChooserMode.FindMode);
					return true;
					}
				case Keys.F | Keys.Control: {
					OpenItemChooser(page, ItemChooserMode.GridChainMode);
					return true;
					}
				case Keys.F6: {
					page.OpenTool(this.AceControlsManager.GetMziControlDescription("Solvelin.Ace.UI.CompanyChooser"));
					return true;
					}
				case Keys.F7: {
					page.OpenTool(this.AceControlsManager.GetMziControlDescription("Solvelin.Ace.UI.ParamChooser"));
					return true;
					}
				case Keys.F8: {
					page.OpenTool(this.AceControlsManager.GetMziControlDescription("Solvelin.Ace.UI.FieldChooser"));
					return true;
					}
				case Keys.Add | Keys.Control:
					IncreaseFontSize();
					return true;
				case Keys.Subtract | Keys.Control:
					DecreaseFontSize();
					return true;
				}
			return false;
			}
		//---------------------------------------------------------------------
		public bool ProcessMouseWheel(object sender, MouseEventArgs e) {
			return false;
			}
		//---------------------------------------------------------------------
		void IncreaseFontSize() {
			ChangeFontSize(1);
			}
		//-----------------------------------------------------------------------
		void DecreaseFontSize() {
			ChangeFontSize(-1);
			}
		//----------------------------------------------------------------------
		private void ChangeFontSize(int delta) {
			SkinManager.ChangeFontSize(delta);
			}
		//----------------------------------------------------------------------
		public bool SupportDragToTitle(DragEventArgs e) {
			return false;
			}
		//-----------------------------------------------------------------------
		public bool HandleDropOnTitle(DragEventArgs e) {
			return false;
			}

		//-----------------------------------------------------------------------
		private void OpenItemChooser(MziPage page, ItemChooserMode mode) {
			ItemChooser chooser = page.OpenTool(this.AceControlsManager.GetMziControlDescription("Solvelin.Ace.UI.ItemChooser")) as ItemChooser;
			if (chooser == null)
				return;
			chooser.CurrentMode = mode;
			chooser.SetFocus();
			}

		//-----------------------------------------------------------------------

		public void BringToFront() {
			Form w = AceBar;
			if (w == null) {
				return;
				}
			w.Activate();
			SetForegroundWindow(w.Handle);
			w.BringToFront();
			}

		private bool m_SuspendDesktopAlerts = false;

		public bool SuspendDesktopAlerts {
			get { return m_SuspendDesktopAlerts; }
			set { m_SuspendDesktopAlerts = value; }
			}

		//-----------------------------------------------------------------------
		public void FinalCleanup() {
			if (m_ApplicationTimer != null) {
				m_ApplicationTimer.Stop();
				}
			AlertActionPerformer.Instance.Cleanup();
			AceUpgradeManager.Instance.Cleanup();
			if (LoadedControls == null || LoadedControls.Count == 0)
				return;
			foreach (Control ctrl in new List<Control>()) {
				if (ctrl.IsDisposed || ctrl.Disposing) {
					continue;
					}
				ctrl.Dispose();
				}
			}
		//-----------------------------------------------------------------------
		private void InitApplicationTimer() {
			m_ApplicationTimer = new System.Windows.Forms.Timer();
			m_ApplicationTimer.Interval = 1 * 1000;
			m_ApplicationTimer.Tick += new EventHandler(HandleApplicationTimer);
			m_ApplicationTimer.Start();
			}
		//-----------------------------------------------------------------------
		private void HandleApplicationTimer(object sender, EventArgs e) {
			CheckRestoreLogVerbosity();
			if (m_AppBar == null || m_AppBar.IsDisposed)
				return;
			ConnectionStatus status = ConnectionStatus.None;
			try {
				status = CoreClient.CoreClient.Instance.GetConnectionStatus();
				bool m2kConnected = CoreClient.CoreClient.Instance.IsM2kDataConnected; // return DbDataStatus;
				string Core1Connection = CoreClient.CoreClient.Instance.Core1Connection;
				}
			catch (Exception) {
				} /* work around fail */
			AceMessagesManagerState messagesStatus = AceMessagesManagerState.Disconnected;
			try {
				messagesStatus = AceMessagesManager.Instance.State;
				}
			catch (Exception) {
				} /* work around fail */

			// Set LanralinSystemStatus with AceMesage server status
			switch (messagesStatus) {
				case AceMessagesManagerState.Active:
					m_RssStatus.SetStatus("Ok", "מחובר לשרת ההודעות", "מחובר לשרת ההודעות");
					break;
				case AceMessagesManagerState.Disconnected:
					m_RssStatus.SetStatus("Error", "מנותק משרת ההודעות", "מנותק משרת ההודעות");
					break;
				case AceMessagesManagerState.NonFuctional:
					m_RssStatus.SetStatus("Error", "שרת ההודעות לא פעיל", "שרת ההודעות לא פעיל");
					break;
				default:
					m_RssStatus.SetStatus("Error", "שרת הודעות במצב לא ידוע", "שרת הודעות במצב לא ידוע");
					break;
				}

			string status_tooltip = "מתחבר לשרת הנתונים";
			string status_name = "Unknown";
			List<string> icons_list = new List<string>();
			LanralinServiceStatus acss = LanralinSystemStatus.GetSystemStatus();
			if (acss != null) {

				switch (acss.Status.ToLower()) {
					case "ok":
						icons_list.Add("__online.ico");
						break;
					case "ok*":
						icons_list.Add("__partconnect.ico");
						break;
					case "maintain":
						icons_list.Add("__maintain.ico");
						break;
					case "warning":
					case "unknown":
						icons_list.Add("__connecting.ico");
						break;
					case "error":
					default:
						icons_list.Add("__disconnect1.ico");
						icons_list.Add("__disconnect2.ico");
						break;
					}
				status_tooltip = acss.Display;
				status_name = acss.Status;
				}
			else {
				icons_list.Add("__disconnect1.ico");
				}

			if (CoreClient.CoreClient.Instance.IsCoreUpgrading) {
				status_tooltip = "השרת מבצע שידרוג";
				}

			m_AppBar.SetStatusInfo(icons_list, status_name, status_tooltip);
			if (acss != null && status_name != null && status_name != (rx_i)"^ok") {
				status_tooltip += " - " + acss.FullStatus;
				}
			if (m_About != null) {
				m_About.SetStatus(status_tooltip, status_name, icons_list[0]);
				}

			if (status == ConnectionStatus.Connected) {
				AutoSaveManager.Instance.DoAutoSave();
				AutoSaveLayout();
				}
			}
		//-----------------------------------------------------------------------
		void CheckRestoreLogVerbosity() {
			AceLoggerOptions lo = m_Options.LoggerOptions;
			if (lo == null)
				return;
			if (lo.RestoreVerbosityTime == DateTime.MinValue)
				return;
			if (lo.RestoreVerbosityTime < DateTime.Now) {
				Logger.WriteInfo("Restoring Logger Verbosity to {0}", lo.RestoreVerbosity);
				lo.FileVerbosity = lo.RestoreVerbosity;
				lo.RestoreVerbosityTime = DateTime.MinValue;
				Logger.FileVerbosity = lo.FileVerbosity;
				}
			}
		//-----------------------------------------------------------------------
		private System.Windows.Forms.Timer m_PopupNewsTimer = null;
		//-----------------------------------------------------------------------
		private void InitPopupNewsTimer() {
			m_PopupNewsTimer = new System.Windows.Forms.Timer();
			m_PopupNewsTimer.Interval = 500;
			m_PopupNewsTimer.Tick += new EventHandler(Handlem_PopupNewsTimer);
			m_PopupNewsTimer.Start();
			}
		//-----------------------------------------------------------------------
		private void Handlem_PopupNewsTimer(object sender, EventArgs e) {
			if (CoreClient.CoreClient.Instance.GetConnectionStatus() != ConnectionStatus.Connected)
				return;
			AcePopupManager.Instance.PopupMessage();
			}
		//-----------------------------------------------------------------------
		private void InitFilesCleanup() {
			string files = m_Options.FileCleanupOptions.Files;
			bool includeSub = m_Options.FileCleanupOptions.IncludeSubDirectories;
			int maxDays = m_Options.FileCleanupOptions.MaxDays;

			if (!AceFileCleaner.Initialize(files, includeSub, new TimeSpan(Math.Max(maxDays, 7), 0, 0, 0))) {
				AceLogger.WriteError("Failed to initialize file cleanup thread (files={0} , subdir={1} , days={2})", files, includeSub, maxDays);
				return;
				}

			Logger.WriteInfo("Initialized file cleanup thread (files={0} , subdir={1} , days={2})", files, includeSub, maxDays);
			}

		//-----------------------------------------------------------------------
		public void OnConnected() {
			ParamTreeHelper.Instance.UpdateCoreClientParams();
			}
		//-----------------------------------------------------------------------
		public void OnPermissions() {
			}
		//-----------------------------------------------------------------------
		public void OnCoreLoginError(string err) {
			AceLogger.WriteError("CoreClient login fatal error: {0}", err);
			MessageBox.Show(err, "מגמה 20/20 - שגיאה בהתחברות לשרת", MessageBoxButtons.OK, MessageBoxIcon.Error,
					MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
			Environment.Exit(99);
			}
		//-----------------------------------------------------------------------
		public void OnCoreErrorMessage(string err) {
			AceLogger.WriteError("CoreClient error: {0}", err);
			MessageBox.Show(err, "מגמה 20/20 - ניתוק מהשרת", MessageBoxButtons.OK, MessageBoxIcon.Error
					, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly | MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
			}
		//----------------------------------------------------------------------
		public void OnCoreErrorRetry(string msg) {
			DialogResult res;
			AceLogger.WriteError("CoreClient reconnect error");
			res = MessageBox.Show(msg, "מגמה 20/20 - שגיאה בחיבור לשרת", MessageBoxButtons.YesNo, MessageBoxIcon.Error,
					MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly | MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
			if (res == DialogResult.No) {
				Environment.Exit(97);
				}
			}
		//-----------------------------------------------------------------------
		public void RestartApplication() {
			RestartApplication(true, "");
			}
		//-----------------------------------------------------------------------
		public void RestartApplication(bool closeProcess, string cmd, bool ignoreLay = false) {
			Logger.WriteInfo("Restart application");
			m_ApplicationTimer.Stop();
			m_AceRestart.UserFilesFolder = AceFile.Instance.RunDir; // save in here, will remove later
			m_AceRestart.SaveUserFiles();
			if (closeProcess && IsLocalServer && !m_AceRestart.CloseAttachedProcess()) {
				AceLogger.WriteError("faild to end the attached processes");
				}

			if (!m_AceRestart.RerunAce(cmd, ignoreLay))
				m_ApplicationTimer.Start();
			}

		//-----------------------------------------------------------------------
		public void ExitAll() {
			Logger.WriteInfo("Close all");
			Exit(true);
			}
		//-----------------------------------------------------------------------
		public void ExitClient() {
			Logger.WriteInfo("Close only client");
			Exit(false);
			}

		private string ServicePackFileName {
			get { return "m20c0sp.zip"; }
			}
		//-----------------------------------------------------------------------
		void InitializeServicePack(string down) {
			ServicePackManager.Instance.Initialize(Path.Combine(down, ServicePackFileName), "AceClient");
			TryPerformServicePack();
			}
		//-----------------------------------------------------------------------
		void TryPerformServicePack() {
			if (!ServicePackManager.Instance.Check())
				return;
			ServicePackManager.Instance.Extract();
			LoadMenus();
			HtmlCtrlBase.ReloadHtmlSource();
			HtmlClusterBase.ReloadHtmlClusters();
			AceSkinManager.Instance.CurrentSkin.CreateCssSkin(true);
			AceSkinManager.Instance.LoadSkin();
			Logger.WriteInfo("Finished Performing Service Pack {0}", ServicePackManager.Instance.ServicePackNum);
			}
		//---------------------------------------------------------------------
		public bool MenuClick(string component, string cmd, string parm) {
			if (string.IsNullOrEmpty(cmd))
				return false;
			switch (cmd) {
				case "RestartAce": { string s = Locale.GetString("האם אתה בטוח שברצונך לאתחל את " + this.Caption);
					if (AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.Yes, Locale.GetString("אתחול " + this.Caption), s)
						== AceMessageBoxResult.Yes) {
							RestartApplication();
						}
					return true;
					}
				case "ExitAll": {
					ExitAll();
					return true; }
				case "ExitClient": {
					ExitClient();
					return true; }
				case "ClearCache": {
					CoreClient.CoreClient.Instance.ClearAllCache();
					return true; }
				case "DoHierarchyChanged": {
					CoreClient.CoreClient.Instance.OnHierarchyChanged();
					return true; }
				case "ConverExcelDDEToAce": {
					ConverExcelDDEToAce();
					return true; }
				case "OpenAutoSaveOptionsDialog": {
					AutoSaveManager.Instance.OpenAutoSaveOptionsDialog();
					return true; }
				case "ReloadHtmlSource": {
					HtmlCtrlBase.ReloadHtmlSource();
					HtmlClusterBase.ReloadHtmlClusters();
					AceSkinManager.Instance.CurrentSkin.CreateCssSkin(true);
					return true; }
				default:
					break;
				}
			return false;
			}
		//----------------------------------------------------------------------
		public bool FileExist2020 {
			get {
				try {
					return File.Exists(m_2020FnamePath);
					}
				catch {
					return false;
					}
				}
			}
		//----------------------------------------------------------------------
		public void DeleteFile2020() {
			if (!FileExist2020)
				return;
			try {
				File.Delete(m_2020FnamePath);
				Logger.WriteInfo("delete 2020 cfg file: ok");
				}
			catch (Exception x) {
				AceLogger.WriteException(x, "delete 2020 cfg file: fail");
				}
			}
		//----------------------------------------------------------------------
		public static void OpenChatControl() {
			// cant open if no chat url
			if (string.IsNullOrEmpty(CoreClient.CoreClient.Instance.GetChatUrl()))
				return;

			ChatControlWindow chw = null;
			foreach (ExtraWindow win in MziGui.Application.ExtraWindowCollection) {
				chw = win as ChatControlWindow;
				if (chw != null && chw.WindowStatus != ExtraWindow.Status.Closed)
					break; // use the first one that is initialised
				}
			if (chw == null) {
				chw = new ChatControlWindow();

				int nScreen = -1;
				Screen screen = Screen.AllScreens[MziGui.Application.AceBar.GetScreenId()];
				int centerX = screen.WorkingArea.X + screen.WorkingArea.Width / 2;
				int centerY = screen.WorkingArea.Y + screen.WorkingArea.Height / 2;
				int x = Math.Max(centerX - chw.Size.Width / 2, 0);
				int y = Math.Max(centerY - chw.Size.Height / 2, 0);
				chw.Location = new Point(x, y);

				MziGui.Application.ExtraWindowCollection.Add(chw);
				}
			// check if it is minimized
			if (chw.WindowState != FormWindowState.Normal)
				chw.WindowState = FormWindowState.Normal;

			chw.Show(MziGui.Application.AceBar);
			}
		#endregion
		}

	//==================================================== AceApplication =====
	}
