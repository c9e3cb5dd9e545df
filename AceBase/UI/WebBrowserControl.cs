using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using Solvelin.AIEBrowser;
using Lanralin.Core;
using ItemList = Lanralin.CoreClient.ItemList;
using CoreStringObject = Lanralin.Core.CoreStringObject;
using Lanralin.Message;
using Microsoft.Win32;
using Lanralin;
using System.Windows.Input;
using Lanralin.CoreClient;
using System.IO;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The control holds at most one item and owns one aiebrowser child, docked to fill it. It also
    /// listens for message updates so that a shown message can be replaced when it changes.
    /// </summary>
    [MziControl("דפדפן", "דפדפן אינטרנט פשוט", "__browser.png", MziControlUsage.All, "כלים"), TypeConverter(typeof(MziControlTypeConverter))]
    [InnerLinks, GlassPanel, AceBridge(AceBridgeType.Browser), NeededTool("Solvelin.Ace.UI.ItemChooser")]
    public class WebBrowserControl : AceRTControlBase, IAceMessagesListener
    { 
		/// <summary>
		/// Null until the first OnControlActivate. Members that need a browser either test for null
		/// and do nothing, or store their input (m_holdURL, m_PendingMessage) for later replay.
		/// </summary>
		protected aiebrowser browser_ = null;
        private const string aceprefix = "ace://url/";
        /// <summary>
        /// Form that was active when InternalNavigate last ran. browser__AddressChanged returns
        /// focus into it when the address change was not caused by the user switching forms.
        /// </summary>
        private Form m_PrevActiveForm = null;

        /// <summary>
        /// Message currently shown or waiting to be shown. While it is set, MessageSubject and
        /// MessageSourceId report its values instead of the saved ones.
        /// </summary>
        protected LanralinMessage m_PendingMessage = null;

        /// <summary>
        /// Saved subject, used for matching in OnMessagesRefresh when no message is pending.
        /// </summary>
        private string m_LayMessageSubject = null;
        /// <summary>
        /// int.MinValue means no source id, and RegisterMessagesListener then stops without
        /// registering.
        /// </summary>
        private int m_LayMessageSourceId = int.MinValue;
        /// <summary>
        /// Gate for RegisterMessagesListener. It is saved with the control and also set by the
        /// first SaveHtmlToFile call.
        /// </summary>
        private bool m_NeedRegister = false;
        /// <summary>
        /// When true, DoItemNavigate skips URLs that differ from the current one only in their
        /// seccode value, and OnContextChanged navigates only when an active item exists.
        /// </summary>
        protected bool SupportSetCodeJS = false;
		/// <summary>
		/// One-shot timer that moves DoRedirect out of the browser's message handler. The tick
		/// stops it, so each Start gives one redirect.
		/// </summary>
		private System.Windows.Forms.Timer m_RedirectTimer = new System.Windows.Forms.Timer();
		private string m_RedirectUrl = string.Empty;
		private string m_SelectedFormatSymbol = string.Empty;
		/// <summary>
		/// Address read from the saved BackupUrl attribute. When set, it takes priority over
		/// m_WebAddress as the fallback for DoItemNavigate.
		/// </summary>
		private string m_BackupUrl = null;
		/// <summary>
		/// Raw address given to WebAddress before the browser existed. OnControlActivate navigates
		/// to it once and then clears it.
		/// </summary>
		private string m_holdURL = string.Empty;
        /// <summary>
        /// Last URL produced from an item. An address equal to it (ignoring case) counts as
        /// item-derived: it is not saved as WebAddress, and it is refreshed on reconnection.
        /// </summary>
        private string m_lastItemUrl = string.Empty;
        const string m_HtmlPrefix = "untitled";
        const string m_HtmlExtension = ".html";
        /// <summary>
        /// Path of the last HTML file written. Null until the first write, which is the only write
        /// that turns on m_NeedRegister.
        /// </summary>
        string m_HtlmPath = null;
        bool m_ReflectSkinOnHtml = false;
        /// <summary>
        /// True only while OnMessagesRefresh calls NavigateTo, so that SaveHtmlToFile does not
        /// register the listener again during a refresh.
        /// </summary>
        bool m_OnNeedRefresh = false;
        /// <summary>
        /// Shared by all instances. Only the HomeAddress setter writes it, together with the
        /// application option that the getter reads.
        /// </summary>
        static string m_HomeAddress = @"http://www.tase.co.il";

		/// <summary>
		/// Point.Empty means not yet sampled, so the first GUI timer tick records a position
		/// without reporting a move.
		/// </summary>
		private System.Drawing.Point m_LastScreenLocation = System.Drawing.Point.Empty;

        /// <summary>
        /// Normalized absolute address last requested. DoItemNavigate compares it with new URLs to
        /// avoid navigating twice to the same page.
        /// </summary>
        private string m_WebAddress = String.Empty;
                
        /// <summary>
        /// The browser is not created here. Drop support is turned on now and applied again to the
        /// browser in InitControl, because browser_ is still null at this point.
        /// </summary>
        public WebBrowserControl()
            : base()
        {
            Dock = DockStyle.None;
			Size = new System.Drawing.Size(300,300);
			SetAllowDrop(true);
            m_RedirectTimer.Tick+=new EventHandler(RedirectTimer_Tick);
			m_RedirectTimer.Interval = 30;
			// Without this flag SetActiveItem refuses every item, so this control never takes on
			// an active item.
			this.IsSingleItem = true;
		}
		
		/// <summary>
		/// Stopping first keeps the redirect from repeating every 30 ms.
		/// </summary>
		private void RedirectTimer_Tick(object sender, EventArgs e)
		{
			this.m_RedirectTimer.Stop();
			this.DoRedirect(this.m_RedirectUrl);
		}

		protected virtual void ReplaceContext(Context ctx)
		{
			this.Context = ctx;
		}

		/// <summary>
		/// Returns false for non-ace URLs so that InternalNavigate loads them normally. An ace URL
		/// is consumed and returns true even when it replaces nothing.
		/// </summary>
		private bool DoRedirect(string url)
		{
			if(!url.StartsWith(aceprefix)){
				return false;
			}
			Logger.WriteVerbose("Redirecting from URL {0}", url);
			string param = url.Remove(0,aceprefix.Length);
			// Starts empty so that ReplaceItems always receives a non-null array, including when
			// the remainder has no item list.
			string[] itemsToReplace = new string[0];
			if(param == (rx)@"itemlist="){
				itemsToReplace = rx.Post.Split(';');
			}
			// Runs even without an item list. With an empty array ReplaceItems returns false and
			// changes nothing.
			ReplaceItems(itemsToReplace);

			// Independently of the item list, a brace-delimited context in the remainder becomes a
			// new Context applied through the overridable ReplaceContext.
			if(param == (rx)@"context=(\{[^\}]+\})"){
				var ctx = new Context(rx.D1);
				ReplaceContext(ctx);
			}
			return true;
		}

		/// <summary>
		/// Acts only on exactly one non-empty entry. For example, ["A"] replaces the active item
		/// with Item "A", while ["A","B"] or [""] return false with no change.
		/// </summary>
		protected virtual bool ReplaceItems(string[] items)
		{
			if(items==null){
				return false;
			}
			if(items.Length==1 && !string.IsNullOrEmpty(items[0])){
				var it = new Lanralin.Core.Item(items[0]);
				return ReplaceActiveItem(it);
			}
			return false;
		}

        /// <summary>
        /// Refuses when the control is not single-item or its cluster already holds more than one
        /// element. Otherwise it records the item as last active, replaces the cluster content with
        /// it and raises OnClusterChanged.
        /// </summary>
        protected override bool SetActiveItem(Item item)
        {
            if (!IsSingleItem)
            {
                return false;
            }
			if(Cluster.Elements!=null && Cluster.Elements.Count >1){
				return false;
			}
            AceBase.SetLastActiveItem(item);
            Cluster.Elements.Clear();
            Cluster.Add(item);
            OnClusterChanged();
            return true;
        }
		
		/// <summary>
		/// Does nothing once a browser is attached and throws AceException when none was obtained.
		/// The four event subscriptions here must stay matched by the unsubscriptions in Dispose.
		/// </summary>
		private void InitControl(aiebrowser br)
		{
			if(browser_!=null){//an instance aleady exists
				return;
			}
			browser_ = br;
			if(browser_ == null)
			{
				throw new AceException("Failed to create aiebrowser");
			}
            this.SetAllowDrop(true);
            browser_.AddressChanged+=new aiebrowser.aieBrowserMessageHandler(browser__AddressChanged);
			browser_.aieMessageReceived+=new aiebrowser.aieBrowserMessageHandler(browser__aieMessageReceived);
			browser_.FKeyDown+=new aiebrowser.aieBrowserMessageHandler(browser__FKeyDown);
			browser_.HTMLNotify+=new aiebrowser.aieBrowserMessageHandler(browser__HTMLNotify);
			browser_.Dock = DockStyle.Fill;
			// Gives the browser the skin's background color, so the area shows that color before a
			// page paints.
			browser_.BackColor = this.GetDrawStyle().BackColor;
			Controls.Add(browser_);
			Logger.WriteVerbose("WebBrowser for {0} will be: {1}",this.Id,browser_.BrowserType.ToString());
		}


		/// <summary>
		/// Handles notifications carried in e.Url. "contextmenu" closes any open Lanralin menu and
		/// opens this control's menu a moment later. "mouseclick" only closes open menus.
		/// </summary>
		protected virtual void browser__HTMLNotify(aieBrowserEventArgs e)
		{
			if(e.Url == "contextmenu")
			{
                LanralinMenuManager.Instance.CloseOpenedMenu();
				// A 50 ms one-shot timer lets the closed menu go away first. The mouse position is
				// read at tick time and converted to client coordinates.
				Timer t = new Timer();
				t.Interval = 50;
				t.Enabled = true;
				t.Tick += (sender, ev) => 
				{
					t.Stop();
					ShowMenu(PointToClient(Control.MousePosition));
				};
				t.Start();
			}
            else if (e.Url == "mouseclick")
            {
                LanralinMenuManager.Instance.CloseOpenedMenu();
            }
		}

		/// <summary>
		/// IntParam carries the key code and LongParam, parsed as a Keys value, adds modifiers. For
		/// example, F5 with a LongParam that parses to Control gives Control|F5. If parsing fails,
		/// extra stays None.
		/// </summary>
		private void browser__FKeyDown(aieBrowserEventArgs e)
		{
			Keys extra = Keys.None;
			Enum.TryParse<Keys>(e.Message.LongParam.ToString(), out extra);
			var keys = (Keys)e.Message.IntParam | extra;
			Action call = new Action(() =>
			{
				ProcessKeyDown(keys);
            });
			// Key handling is marshaled onto the AceBar's thread, because this callback comes from
			// the browser.
			MziGui.Application.AceBar.BeginInvoke(call);
		}

		/// <summary>
		/// The notebook window that contains this control receives the key with an empty Message.
		/// When no window is found, the key is dropped.
		/// </summary>
		private void ProcessKeyDown(Keys keys)
		{
			Message msg = new Message();
			var wnd = MziNotebook.GetWindow(this);
			if (wnd!=null)
			{
                wnd.ProcessKey(ref msg, keys);
			}
		}
		/// <summary>
		/// A navigation to an ace: URL is unescaped and deferred to the redirect timer. Holding
		/// Ctrl first merges the current cluster items into the URL's item list. Menu-option
		/// notifications are only logged.
		/// </summary>
		private void browser__aieMessageReceived(aieBrowserEventArgs e)
		{
			if(e.Message.NotifyCode ==iemessage.Notification.Navigation)
			{
				string url = e.Url;
				// somwhow, we cannot get the state that it was pressed from aiebrowser 
				// so we only capture it here.
				if ((Control.ModifierKeys & Keys.Control) != 0)
				{
					url = GetReplaceItemsUrl(url);
				}
                Logger.WriteVerbose("WebBrowserControl: SpecialAce message {0}", url);
				if(url.StartsWith("ace:"))
				{
					// we bype not doing anything in the aieBrowserEventArgs handler, 
					// but running later as an outside process.
                    m_RedirectUrl = System.Uri.UnescapeDataString(url);
					this.m_RedirectTimer.Start();
				
				}
			} 
			else if(e.Message.NotifyCode == iemessage.Notification.MenuOption)
			{
				string msg = e.Message.StrParam;
				AceLogger.WriteError("WebBrowserControl: browser context menu clicked? {0}", msg);
			}
		}
		
		/// <summary>
		/// Joins the cluster's items with ';' and appends each requested item not already contained
		/// in that text, then replaces the itemlist value. For example, with cluster A;B,
		/// "itemlist=C" becomes "itemlist=A;B;C", while "itemlist=B" becomes "itemlist=A;B". The
		/// check is a substring test, and an empty cluster leaves the URL unchanged.
		/// </summary>
		private string GetReplaceItemsUrl(string url)
		{
			// we already have items 
			string[] itemsToReplace = new string[0];
			string param="";
			if(url == (rx)@"itemlist="){
				 param = rx.Post;
				itemsToReplace = param.Split(';');
			}

			var itemList = this.Cluster.GetItems();
			string items = "";
			if(itemList != null && itemList.Count > 0)
			{
				for (int i = 0; i < itemList.Count; i++)
				{
					if (i != 0)
					{
						items += ";";
					}
					// A null item adds an empty entry between the separators.
					items += itemList[i]?.ToString();
				}
				if(!string.IsNullOrEmpty(items))
				{
					for(int i=0;i<itemsToReplace.Length;i++)
					{
						if(!items.Contains(itemsToReplace[i]))
						{
						   items = items + ";" + itemsToReplace[i];
						}
					}
					url = url.Replace("itemlist="+ param, "itemlist=" + items);
				}
			}
			return url;
		}

		/// <summary>
		/// Refreshes properties, caption and the article's navigation buttons. Focus is restored
		/// only if no other form became active since InternalNavigate recorded m_PrevActiveForm.
		/// </summary>
		protected virtual void browser__AddressChanged(aieBrowserEventArgs e)
		{
			OnPropertyChanged();
			OnCaptionChanged();
			MziArticle mz = MziArticle.GetArticle(this);
			if (mz != null)
			{
				mz.RefreshNavigationButtons();
			}
			if (Form.ActiveForm == null || Form.ActiveForm == m_PrevActiveForm)
			{//i.e. when ctrl is called not by user action
				// Descends to the innermost active control, so the control the user was typing in
				// gets focus back rather than the form.
				Control control = FindFocusedControl(m_PrevActiveForm);
				if (control != null)
				{
					control.Focus();
				}
			}
		}
		

		[GlobalizedCategory("Properties"), GlobalizedDisplayName("דף הבית")]
		public string HomeAddress
		{
            get 
			{
				return AceBase.ApplicationOptions.HomePage;
			}
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    return;
                }
                try
                {
                    new Uri(value);
                }
                catch (Exception e)
                {
                    Logger.WriteWarning("{0} is not a valid WebAddress. {1}", value, e.Message);
                    return;
                }
                m_HomeAddress = value;
				AceBase.ApplicationOptions.HomePage = value;
			}
		}

		public aiebrowser Browser
		{
			get { return browser_; }
		}

		public int BrowserProcess
		{
			// -1 when no browser has been created yet.
			get { return browser_?.ProcessId ?? -1; }
		}

		/// <summary>
		/// Requests a CEF browser when the option is Chrome and an IE browser otherwise, from the
		/// farm keyed by a form. It falls back to this control's own form when no form is active.
		/// </summary>
		protected virtual aiebrowser GetBrowser()
		{
			aiefarm.BROWSER_TYPE type = aiefarm.BROWSER_TYPE.BROWSER_IE;
			if (AceBase.ApplicationOptions.BrowserOptions == BrowserOptions.Chrome)     //Not IE
			{
				type = aiefarm.BROWSER_TYPE.BROWSER_CEF;
			}

			Form form = Form.ActiveForm;

			//This fix the issue in which during start-up phase there's a browser which no longer has any active form
			//and GetBrowser fails to return a browser, which will result in a non working WebBrowserControl.
			if (form == null) 
				form = this.FindForm();
            
			Logger.WriteVerbose("{0}.GetBrowser({1})",this.GetType(), type);
            return aiefarm.GetBrowser(form, type);
        }

        protected override void OnControlActivate(bool firstTime)
        {
            //until yet there is no aiebrowser instance, we need to create it.
            //there cannot be 2 simultaneous instances, so this is the safest place to create it
            //we create a new instance everytime a new browser is created to make sure that
            //the instance is always running on the thread that owns it. We don't want to create
            //a new instance at every browser Click. It defeats all the benefits we can get from farming.
            if (firstTime)
            {
                // Clears any address restored from saved state so that the first item navigation
                // is not skipped by the equality check in DoItemNavigate. A held address survives
                // in m_holdURL.
                m_WebAddress = String.Empty;
                aiebrowser newbrowser = GetBrowser();
                InitControl(newbrowser);
            }
            base.OnControlActivate(firstTime);
            // A pending message takes priority over a held address. Only one of the two is
            // replayed on activation.
            if (m_PendingMessage != null)
            {
                NavigateTo(m_PendingMessage);
            }
            else if(!string.IsNullOrEmpty(m_holdURL))
            {
                WebAddress = m_holdURL;
				m_holdURL = string.Empty;
            }
            // With a pending message, registration is left to SaveHtmlToFile when the body is
            // written. Otherwise a saved subject re-registers for updates.
            if (m_PendingMessage == null && !string.IsNullOrEmpty(m_LayMessageSubject))
            {
                RegisterMessagesListener();
            }
        }

        protected override void OnControlDeactivated()
        {
            UnRegisterMessagesListener();
            base.OnControlDeactivated();
        }

		/// <summary>
		/// Event: occurs when the context menu is about to open.
		/// </summary>
		private void cm_Opening(object sender, CancelEventArgs e)
		{
			HandleContextMenuOpening(sender, e, this);
		}

        /// <summary>
        /// Rebuilds the menu from scratch on every opening: control commands, article commands
        /// (each group followed by a separator when not empty), then style editor and properties.
        /// Without an article it stops after the control commands. The sender must be a
        /// ContextMenuStrip.
        /// </summary>
        public static void HandleContextMenuOpening(object sender, CancelEventArgs e, AceControlBase ctrl)
        {
            e.Cancel = false;

            ContextMenuStrip s = sender as ContextMenuStrip;
            s.RightToLeft = RightToLeft.Yes;

            // Clear the context menu
            s.Items.Clear();

            // Populate the context menu
            //add element commands
			List<ICommand> comms = ctrl.GetCurrentCommands(ctrl);
            foreach (ICommand com in comms)
			{
				s.Items.Add(ObjectBrowser.ToolStripItemFromCommand(com));
            }
            if(comms.Count>0){
				s.Items.Add(new ToolStripSeparator());
			}

            //Add Article commands
            MziArticle mz = MziArticle.GetArticle(ctrl);
            if (mz == null)
            {
                return;
            }

            comms = mz.GetCurrentCommands(ctrl);
            foreach (ICommand com in comms)
            {
                s.Items.Add(ObjectBrowser.ToolStripItemFromCommand(com));
            }
            if (comms.Count > 0)
            {
                s.Items.Add(new ToolStripSeparator());
            }

            //add general commands
			s.Items.Add(ObjectBrowser.ToolStripItemFromCommand(new ShowStyleEditorCommand(ctrl)));
			s.Items.Add(ObjectBrowser.ToolStripItemFromCommand(new ShowPropertiesCommand(ctrl)));
        }

        [AceCommand("מאפיינים", "Solvelin.Ace.UI.Resources.properties.png;Mzi", "כללי")]
		public void ShowProperties()
		{
            MziGui.Application.ShowPropertiesForObject(this);
		}

		/// <summary>
		/// Changing the format re-navigates to the active item, or else the last active item of
		/// this item type, using the new format. An explicit address with an empty cluster blocks
		/// this, and an empty value only clears the symbol.
		/// </summary>
		[Saveable, GlobalizedCategory("Properties"), GlobalizedDisplayName("סוג ניווט מבוסס נייר"), DependsOn("WebAddress")]
		public string SelectedFormatSymbol
		{
			get { return m_SelectedFormatSymbol; }
			private set
			{
				if(m_SelectedFormatSymbol == value) return;
				m_SelectedFormatSymbol = value;
				if(string.IsNullOrEmpty(m_SelectedFormatSymbol)){
					return;
				}
				if (!String.IsNullOrEmpty(m_WebAddress) && Cluster.Elements.Count == 0) 
					return;
				
				Item it = GetActiveItem();
				if(it == null || it == Item.Empty)//in case there's no current active item in this control,
					//we look for a previous active item.
				{
					it = AceBase.GetLastActiveItem(this.ItemType);
				}
				if(it != null && it != Item.Empty){
					DoItemNavigate(it);
				}
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Stores the address even while inactive and navigates only when active with a browser.
		/// Unlike WebAddress, it neither holds the address for later nor normalizes it, and
		/// exceptions are logged.
		/// </summary>
		public Uri Url
		{
			set
			{
				try
				{
					if (value == null) 
						return;
					m_WebAddress = value.ToString();

					if (!ActiveStatus)
						return;
					if(browser_!= null)
					{
						InternalNavigate(value.AbsoluteUri);
					}
				}
				catch (Exception e)
				{
					AceLogger.WriteException(e);
				}
			}
		}

        /// <summary>
        /// Follows ActiveControl through nested ContainerControls. Returns the last control
        /// reached, which is null when the input is null or a container has no active control.
        /// </summary>
        public Control FindFocusedControl(Control control)
        {
            if (control == null) return control;
            var container = control as ContainerControl;
            while (container != null)
            {
                control = container.ActiveControl;
                container = control as ContainerControl;
            }
            return control;
        }

        /// <summary>
        /// Consumed ace URLs return false without loading. For other URLs, the active form (or this
        /// control's form) is recorded before navigating, so AddressChanged can restore focus
        /// afterwards.
        /// </summary>
        protected virtual bool InternalNavigate(string url)
        {	
			if(browser_ == null){
				return false;//happens sometimes
			}
            if (DoRedirect(url))
            {
                return false;
            }
			Logger.WriteVerbose("InternalNavigate to {0}",url);
            //save old active form
            m_PrevActiveForm = Form.ActiveForm;
            if (m_PrevActiveForm == null)
            {
                m_PrevActiveForm = this.FindForm();
            }

			browser_.Navigate(url);

			return true;
		}

		public static WebBrowserControl OpenFloating()
		{
			return MziControlHelper.OpenFloating(typeof(WebBrowserControl)) as WebBrowserControl;
		}

        /// <summary>
        /// Open or replace the current control with WebBrowserControl and lay the message html in it
        /// </summary>
        public static WebBrowserControl Show(LanralinMessage message)
        {
            if (message.SourceId < 0) 
                return null;
            var wc = OpenFloating();
            if (wc == null)
                return null;
            wc.NavigateTo(message);
            SetMessageCaption(wc, message);
            return wc;
        }

        delegate void Show2Delegate(List<LanralinMessage> messages);
        /// <summary>
        /// Delegate bound to the list overload, used to re-enter it on the AceBar thread.
        /// </summary>
        static Show2Delegate m_Show2Delegate = new Show2Delegate(Show);

        /// <summary>
        /// Shows the first message in a new floating control and each further message in a new
        /// control added to the same article. Each tab is then captioned. It re-enters itself on
        /// the UI thread when called from another thread.
        /// </summary>
        public static void Show(List<LanralinMessage> messages)
        {
            if (messages == null || messages.Count == 0)
                return;
            if (MziGui.Application.AceBar.InvokeRequired)
            {//called from outside the main thread
                MziGui.Application.AceBar.BeginInvoke(m_Show2Delegate, messages);
                return;
            }
            var wc = OpenFloating();
            if (wc == null)
                return;
			var frame = MziFrameWin.GetAceFrameWin(wc);
			if (frame != null)
			{
				frame.PlsCloseAll = true;
			}
            wc.NavigateTo(messages[0]);
            var mz = MziArticle.GetArticle(wc);
            if (mz == null)
                return;
            for (int i = 1; i < messages.Count; i++)
            {
                WebBrowserControl ctrl = new WebBrowserControl();
                mz.InternalAddMziControl(ctrl, -1, false);
                ctrl.NavigateTo(messages[i]);
            }
            for (int i = 0; i < messages.Count; i++)
            {
                // Stops when the article has fewer tabs than messages, for example when adding a
                // control failed.
                if (mz.ControlViewCollection.Count <= i)
                    break;
                SetMessageCaption(mz, messages[i], i);
		   } 
        }

        static void SetMessageCaption(WebBrowserControl browser, LanralinMessage message)
        {
            SetMessageCaption(MziArticle.GetArticle(browser), message, 0);
        }

        /// <summary>
        /// Returns without change unless the article exists and tabIndex is below
        /// ControlViewCollection.Count - 1. Subjects longer than 16 characters keep their first 13
        /// characters followed by an ellipsis, so a 20-character subject shows 13 of them.
        /// </summary>
        static void SetMessageCaption(MziArticle article, LanralinMessage message, int tabIndex)
        {
            if (article == null || tabIndex >= article.ControlViewCollection.Count - 1)
                return;
            string caption = message.Subject;
            int maxSubjectLengthForCaption = 16;
            if (caption != null && caption.Length > maxSubjectLengthForCaption)
                caption = caption.Substring(0, maxSubjectLengthForCaption - 3) + "...‏";
            string captionPrefix = "הודעה" + " - ";
            string strTemplateCaption = captionPrefix + caption;
            article.ControlViewCollection[tabIndex].Caption = strTemplateCaption;
        }
		/// <summary>
		/// The pending message's subject wins. The setter only changes the saved value used when
		/// nothing is pending.
		/// </summary>
		[Saveable()]
		public string MessageSubject
		{
			get
			{
				if (m_PendingMessage != null)
				{
					return m_PendingMessage.Subject;
				}
				return m_LayMessageSubject;
			}
			set { m_LayMessageSubject = value; }
		}

		[Saveable()]
		public int MessageSourceId
		{
			get
			{
				if (m_PendingMessage != null)
				{
					return m_PendingMessage.SourceId;
				}
				return m_LayMessageSourceId;
			}
			set { m_LayMessageSourceId = value; }
		}

		/// <summary>
		/// Always stores the message, so OnControlActivate can replay it if the control is inactive
		/// now, but does nothing more until active. An absolute link is loaded directly. A relative
		/// link resolves under CoreRoot\down only when that folder exists. Without a link, the body
		/// is written as HTML or fetched asynchronously.
		/// </summary>
		public void NavigateTo(LanralinMessage message)
		{
			m_PendingMessage = message;
            if (!ActiveStatus || m_PendingMessage == null) 
                return;
			if (message.Link != null)
			{
				Uri uri = message.Link;
				if(uri.IsAbsoluteUri){
					Url = uri;
				}else{
					// For example, CoreRoot "C:\core" and link "a.html" give
					// "C:\core\down\a.html".
					string root = Lanralin.CoreClient.CoreClient.Instance.GetCoreProperty("CoreRoot");
					string downFolder = System.IO.Path.Combine(root, "down");
					if (System.IO.Directory.Exists(downFolder))
					{
						Url = new Uri(System.IO.Path.Combine(downFolder, uri.ToString()));
					}
				}
			}
			else
			{
				if (!string.IsNullOrEmpty(message.MessageBody))
				{
					SetFromMessageBody(message);
				}
				else
				{
					// load document in a new thread
					AceMessagesManager.Instance.BeginGettingMessageHtml(this, message);
				}

				ReflectSkinOnHtml = true;
			}
			AceMessagesManager.Instance.MarkMessage(message, true);
		}

		/// <summary>
		/// Builds HTML from the body with the control's current colors in HTML form (Color.White
		/// gives "White"). The result goes through DocumentText, which writes a new file and
		/// navigates to it.
		/// </summary>
		private void SetFromMessageBody(LanralinMessage message)
		{
			if (message == null || string.IsNullOrEmpty(message.MessageBody))
			{
				return;
			}
			string body = message.GetBodyAsHtml();
			body += (rx)@"(<body[^>]*)>" / string.Format("$1 style=\"background-color: {0};color: {1}\">", ColorTranslator.ToHtml(this.BackColor), ColorTranslator.ToHtml(this.ForeColor));
			this.DocumentText = body;
		}


		[Saveable()]
		public bool NeedRegister
		{
			get { return m_NeedRegister; }
			set { m_NeedRegister = value; }
		}

		/// <summary>
		/// Registers only when the flag is set, the control is active and a source id exists. The
		/// request covers that single source id, dates 1 to int.MaxValue and ReadFilter.All.
		/// </summary>
		private void RegisterMessagesListener()
		{
			if (!m_NeedRegister || !ActiveStatus) 
				return;
			int id = this.MessageSourceId;
			if (id == int.MinValue)
				return;
			string[] sourceIds = new string[]{this.MessageSourceId.ToString()};
			int toDate = int.MaxValue;
			int fromDate = 1;
			LanralinReadState state = (LanralinReadState)Enum.ToObject(typeof(LanralinReadState), ReadFilter.All);
			LanralinMessageRequest request = new LanralinMessageRequest(0/*not needed*/, sourceIds, fromDate, toDate, state, null, String.Empty, -1, -1,0);
            AceMessagesManager.Instance.RegisterMessagesListener(this, request);
		}

		private void UnRegisterMessagesListener()
		{
            AceMessagesManager.Instance.UnRegisterMessagesListener(this);
		}

        /// <summary>
        /// For example, "q?seccode=1&amp;x=2" and "q?seccode=9&amp;x=2" both split into ["q?",
        /// "&amp;x=2"] and so compare equal.
        /// </summary>
        protected bool IsEqualOrDifferOnlyBySeccode(string url1, string url2)
        {
            string pattern = "seccode=[^&]+";
            return IsEqualOrDifferOnlyByPattern(url1, url2, pattern);
        }

        /// <summary>
        /// Identical strings, including two nulls, are equal. Otherwise one empty or null side is
        /// unequal, and the pieces left after removing every pattern match must agree in count and
        /// order.
        /// </summary>
        protected bool IsEqualOrDifferOnlyByPattern(string url1, string url2, string pattern)
        {
            if (url1 == url2)
            {
                return true;
            }
            if (string.IsNullOrEmpty(url1) || string.IsNullOrEmpty(url2))
            {
                return false;
            }
            string[] parts1 = System.Text.RegularExpressions.Regex.Split(url1, pattern);
            string[] parts2 = System.Text.RegularExpressions.Regex.Split(url2, pattern);
            if (parts1.Length != parts2.Length)
            {
                return false;
            }
            for (int i = 0; i < parts1.Length; i++)
            {
                if (parts1[i] != parts2[i])
                {
                    return false;
                }
            }
            return true;
        }

        protected virtual bool IsEqualUrls(string url1, string url2)
        {
            return IsEqualOrDifferOnlyBySeccode(url1, url2);
        }

        /// <summary>
        /// Re-posts itself to the UI thread when needed. It uses the item's URL, falling back to
        /// BackupUrl, and skips same or seccode-only changes. m_lastItemUrl is set before
        /// WebAddress so that saving recognizes the address as item-derived.
        /// </summary>
        protected virtual void DoItemNavigate(Item it)
		{
			if(MziGui.Application.AceBar.InvokeRequired)//If we are not in the main GUI thread.
			{
				Action call = new Action(() =>
				{
					DoItemNavigate(it);
				});
				MziGui.Application.AceBar.BeginInvoke(call);
				return;
			}
			var uri = this.GetUri(it);
			if (uri == null)
			{
				var backupUrl = this.BackupUrl;
				if (String.IsNullOrEmpty(backupUrl))
					return;
				uri = new Uri(backupUrl);
			}
			if (m_WebAddress == uri.AbsoluteUri) // make sure new address is different
				return;
			if (it != null && browser_ != null && SupportSetCodeJS && m_WebAddress != null)
			{                
                if (IsEqualUrls(m_WebAddress, uri.AbsoluteUri))
                {
                    return;
                }
			}
            m_lastItemUrl = uri.AbsoluteUri;
			WebAddress = uri.AbsoluteUri;//even if the url is default or empty we make sure to write it through
		}

		/// <summary>
		/// An empty format symbol is replaced by "GeneralUrlFormat" directly in the field, which
		/// avoids the setter's navigation. Returns null when no item is given or no URL exists for
		/// the item's symbol.
		/// </summary>
		protected virtual Uri GetUri(Item it)
		{
			if (it == null)
			{
				return null;
			}
			if(string.IsNullOrEmpty(this.m_SelectedFormatSymbol))
			{
				this.m_SelectedFormatSymbol = "GeneralUrlFormat";
			}
			string url = CoreClient.GetItemUrl(it.Symbol, this.SelectedFormatSymbol);
			if(string.IsNullOrEmpty(url))
			{
				return null;
			}
			return new Uri(url);
		}

		[AceCommand("שמור תבנית", "Solvelin.Ace.UI.Resources.save.png;Mzi", "כללי")]
		public void MakeTemplate()
		{
			AceControlsManager.Instance.SaveAsTemplate(this, false);
		}
        /// <summary>
        /// Only data offering the "UniformResourceLocator" format is accepted.
        /// </summary>
        public static bool CanAcceptObjects(IDataObject data)
        {
            if (data.GetDataPresent("UniformResourceLocator"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// URL drops go through WebAddress, so they are normalized and held or navigated. Other
        /// drop formats fall through to the base handling.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            if (drgevent.Data.GetDataPresent("UniformResourceLocator"))
            {
                MemoryStream ms = drgevent.Data.GetData("UniformResourceLocator") as MemoryStream;
                // An empty stream has no URL to read.
                if (ms == null || ms.Length == 0)
                {//a single 0 returned
                    return;
                }

                byte[] data = ms.ToArray();
                // The whole stream is decoded as ASCII and trailing null characters are removed.
                string url = System.Text.Encoding.ASCII.GetString(data, 0, data.Length).TrimEnd('\0');

                WebAddress = url;
                return;
            }
            base.OnDragDrop(drgevent);
        }

        protected override void HandleDragOver(object sender, DragEventArgs e)
        {
            // A locked control refuses all drops, overriding the base decision.
            if (this.Locked)
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            base.HandleDragOver(sender, e);
        }

        /// <summary>
        /// Applies to the browser too once it exists. Before that, InitControl repeats the call.
        /// </summary>
        protected override void SetAllowDrop(bool allow)
        {
            AllowDrop = allow;
            if (browser_ != null)
            {
                browser_.AllowDrop = allow;
            }
        }

		/// <summary>
		/// Calls browser_.Moved only when the computed screen point changes after a first sample.
		/// The sample is updated on every tick.
		/// </summary>
		protected override void HandleGuiTimer(object sender, EventArgs e)
		{
			base.HandleGuiTimer(sender, e);
			// keep track of changes in the control location at screen level.
			Point ptScreen = PointToScreen(this.Location);
			if(ptScreen != m_LastScreenLocation && m_LastScreenLocation != System.Drawing.Point.Empty)
			{
				// the control has probably been moved.
				if(browser_ != null){
					browser_.Moved();
				}
			}
			m_LastScreenLocation = ptScreen;
		}

		/// <summary>
		/// Stops the timer, leaves the message listener and removes the same four handlers
		/// InitControl added before disposing the browser. browser_ is nulled so later null checks
		/// treat the control as having no browser.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_RedirectTimer != null)
				{
					m_RedirectTimer.Stop();
				}
				this.m_RedirectTimer = null;
				UnRegisterMessagesListener();
				if (browser_ != null)
				{
					browser_.AddressChanged-=new aiebrowser.aieBrowserMessageHandler(browser__AddressChanged);
					browser_.aieMessageReceived-=new aiebrowser.aieBrowserMessageHandler(browser__aieMessageReceived);
					browser_.FKeyDown-=new aiebrowser.aieBrowserMessageHandler(browser__FKeyDown);
					browser_.HTMLNotify-=new aiebrowser.aieBrowserMessageHandler(browser__HTMLNotify);
					this.Controls.Clear();
					browser_.Dispose();
					browser_ =null;
				}
			}
			base.Dispose(disposing);
		}

		private void WebBrowserControl_Navigating(object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs e)
		{
		}

		[Saveable(), GlobalizedCategory("Properties"), GlobalizedDisplayName("כתובת אינטרנט"), DependsOn("SelectedFormatSymbol"), MziProperty(typeof(AceToolStripWebAddress))]
		public string WebAddress
		{
			get { return m_WebAddress; }
			set
			{
				if (String.IsNullOrEmpty(value))
				{
					return;
				}
				try
				{					
					Uri uri = new Uri(value, UriKind.RelativeOrAbsolute);
					if (uri.IsAbsoluteUri)
					{
						m_WebAddress = uri.AbsoluteUri;
					}
					else
					{
						// make it an absolute uri
                        //The following line can get exception if the uri contains bad syntax such as "`" or "<" for that reason we need try catch
						UriBuilder builder = new UriBuilder("http", uri.OriginalString);
						m_WebAddress = builder.Uri.AbsoluteUri;
					}
					// remember address, if we try to write this value before we have an aiebrowser instance
					if(browser_ == null)
					{	
						m_holdURL = value;
					}
					else
					{
						m_holdURL = "";
						InternalNavigate(m_WebAddress);
					}
				}
				catch(Exception ec)
				{
					AceLogger.WriteException(ec,value);
				}
			}
		}

		/// <summary>
		/// Saved attribute first, then the current address.
		/// </summary>
		private string BackupUrl
		{
			get
			{
				if (!String.IsNullOrEmpty(m_BackupUrl)) 
					return m_BackupUrl;
				return m_WebAddress;
			}
		}

		/// <summary>
		/// While the base saves, an item-derived address is blanked so that a loaded control
		/// rebuilds it from the item; an explicit address instead clears Cluster.Query. The real
		/// address is restored afterwards and also written as BackupUrl.
		/// </summary>
		public override System.Xml.XmlElement GetXmlElement(System.Xml.XmlDocument doc, SaveableOption saveableOption)
		{
			// if the URL is identical to the defaultUrl, we store it empty. That way it will not
			// override the defaultUrl.
			string url = m_WebAddress;
			if(string.Compare(m_WebAddress,m_lastItemUrl, true) == 0)
			{
				m_WebAddress=string.Empty;
			}
			else if(!string.IsNullOrEmpty(m_WebAddress))
			{//if there's a current explicit address use it
				Cluster.Query = string.Empty;
			}
			var el = base.GetXmlElement(doc, saveableOption);
			if(!string.IsNullOrEmpty(url))
			{
				el.SetAttribute("BackupUrl", url);
			}
			m_WebAddress = url;
			return el;
		}

		/// <summary>
		/// Any change of cluster items re-navigates to the active item's URL when there is one.
		/// </summary>
		public override void OnClusterItemsChanged()
		{
			base.OnClusterItemsChanged();
			Item it = GetActiveItem();
			if (it != null && it != Item.Empty)
			{
				DoItemNavigate(it);
			}
		}

		/// <summary>
		/// With SupportSetCodeJS or without m_SupportAccount, a missing active item means no
		/// navigation. Otherwise a null item is replaced by the last active item of this type, and
		/// DoItemNavigate may then fall back to BackupUrl.
		/// </summary>
		protected override void OnContextChanged(Context newContext)
		{
			base.OnContextChanged(newContext);

			Item it = this.GetActiveItem();
			if (this.SupportSetCodeJS || !this.m_SupportAccount)
			{
				if (it == null || it == Item.Empty)
				{
					return;
				}
			}
			if(it == null)
			{
				it = AceBase.GetLastActiveItem(this.ItemType); 
			}
			DoItemNavigate(it);
		}

		/// <summary>
		/// After a successful connection, only an item-derived address is rebuilt. An explicit
		/// address is left alone.
		/// </summary>
		protected override bool OnConnectToCore()
		{
			if(!base.OnConnectToCore())
			{
				return false;
			}
			if(string.Compare(m_WebAddress,m_lastItemUrl, true) == 0)
			{
				Item it = GetActiveItem();
				if (it != null && it != Item.Empty)
				{
					DoItemNavigate(it);
				}
			}
			return true;
		}
		

        public override string ToString()
        {
            return Util.Locale.GetString("דפדפן");
        }

		/// <summary>
		/// Image of the MziControl attribute on the runtime type.
		/// </summary>
		public System.Drawing.Image Image
		{
			get { 
				var att = Util.Reflection.GetAttribute(typeof(MziControlAttribute), this.GetType()) as MziControlAttribute;
				return att.Image;
			}
		}

	

		/// <summary>
		/// Exceptions from the browser are swallowed, so a failed reload is silent.
		/// </summary>
		[AceCommand("טען מחדש", "Solvelin.Ace.UI.Resources.refreshweb.png;Mzi", "כללי")]
		public void Refresh()
		{
			try{
                if(browser_!=null)
				    this.Browser.Refresh();
			}
            catch { }
        }

		/// <summary>
		/// Goes through WebAddress, so an empty home page changes nothing and a relative one gets
		/// an http scheme.
		/// </summary>
		[AceCommand("דף הבית", "Solvelin.Ace.UI.Resources.homeweb.png;Mzi", "כללי")]
		public void Home()
		{
			WebAddress = HomeAddress;
		}

		public bool CanGoBack
		{
			get 
			{
				return false;
			}
		}

		/// <summary>
		/// Returns after a successful launch. An empty address or a launch exception ends in the
		/// message box.
		/// </summary>
		[AceCommand("פתח בדפדפן חיצוני", "Solvelin.Ace.UI.Resources.browsert.png;Mzi", "כללי")]
		public void OpenInExternalBrowser()
		{
			try
			{
				if (!string.IsNullOrEmpty(this.WebAddress))
				{
					FensaVio.Misc.RunProcess(this.WebAddress, false);
					return;
				}
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, string.Format("Could not open URL {0} in external browser", this.WebAddress));
			}
			AceMessageBox.Show(AceMessageBoxButtons.OK, AceMessageBoxResult.Cancel, "פתיחת כתובת אינטרנט", "לא ניתן לפתוח כתובת");
		}

		public bool CanGoForward
		{
			get 
			{
				return false;
			}
		}

		public void GoBack()
		{
			try
			{
			}
            catch { }
        }

		public void GoForward()
		{
			try
			{
			}
            catch { }
        }

		/// <summary>
		/// Write-only. Each assignment writes a new HTML file and navigates to its file URI; a null
		/// URI leaves the page unchanged.
		/// </summary>
		public string DocumentText
		{
			set 
			{ 
				var uri = SaveHtmlToFile(value);
				if (uri != null)
					this.Url = uri;
			}
		}

		/// <summary>
		/// Each call creates a new unique "untitled*.html" file in the user's WebPages folder.
		/// Registration is skipped while a refresh is in progress, and the file URI is returned
		/// even if the write fails.
		/// </summary>
		private Uri SaveHtmlToFile(string htmlText)
		{
			string dir = "WebPages";
			dir = AceFile.Instance.CreateUserFolder(null, dir);
			if (m_HtlmPath == null)
				m_NeedRegister = true;//we don't want to find ourselves by ourselves
			m_HtlmPath = FensaVio.Misc.GetUniqueFile(dir, m_HtmlPrefix, m_HtmlExtension);
			if (!m_OnNeedRefresh)
				RegisterMessagesListener();
			AceFile.Instance.TryWriteUserFile(null, m_HtlmPath, htmlText);

			return new Uri(m_HtlmPath);
		}

		public override string Caption
		{
			get
			{
				return base.Caption;
			}
		}

        /// <summary>
        /// Set by NavigateTo for messages shown from their body. When true, OnSkinChanged rewrites
        /// the HTML with the new colors.
        /// </summary>
        public bool ReflectSkinOnHtml
        {
            get { return m_ReflectSkinOnHtml; }
            set
            {
                m_ReflectSkinOnHtml = value;
            }
        }

        /// <summary>
        /// Applies the new draw style and redraws when active. A pending body-only message is then
        /// rendered again to a new file so that its colors follow the skin.
        /// </summary>
        protected override void OnSkinChanged()
        {
            if (ActiveStatus)
            {
                OnCaptionChanged();
            }
            var drawStyle = GetDrawStyle();
            AceSkinManager.SimpleApplyDrawStyle(this, drawStyle);
            if (ActiveStatus)
            {
                Invalidate();
            }
			if (!ReflectSkinOnHtml)
			{
				return;
			}
			var msg = m_PendingMessage;
			if (msg == null || msg.Link != null || string.IsNullOrEmpty(msg.MessageBody))
			{
				return;
			}
			SetFromMessageBody(msg);
        }

		/// <summary>
		/// An empty or missing BackupUrl attribute keeps the current value. The attribute is read
		/// before the base restores the other saved properties.
		/// </summary>
		public override void LoadFromElement(System.Xml.XmlElement xmlElement)
		{
			if (xmlElement != null)
			{
				var backupUrl = xmlElement.GetAttribute("BackupUrl");
				if (!string.IsNullOrEmpty(backupUrl))
				{
					this.m_BackupUrl = backupUrl;
				}
			}
			base.LoadFromElement(xmlElement);
		}

		#region IAceMessagesListener Members

		public string MessagesRequestId { get; set; }

		public bool TotalRefreshRequest { get; set; }

		/// <summary>
		/// Re-posts itself to the AceBar thread, and drops the call if the bar is gone. The first
		/// message matching this control's source id and subject replaces the shown one unless it
		/// equals it. m_OnNeedRefresh stops that navigation from registering again.
		/// </summary>
		public void OnMessagesRefresh(List<LanralinMessage> messages)
		{
			var ace = Solvelin.Ace.UI.AceBase.Application;
			var bar = ace.AceBar;
			if (bar == null || bar.IsDisposed)
				return;
			if (bar.InvokeRequired)
			{
				Action call = new Action(() => 
				{
					OnMessagesRefresh(messages);
				});
				bar.BeginInvoke(call);
				return;
			}
			if (!ActiveStatus || (m_PendingMessage == null && string.IsNullOrEmpty(MessageSubject)))
				return;
			string subject = this.MessageSubject;
			var array = (from m in messages where ( m.SourceId == this.MessageSourceId && m.Subject == subject) select m).ToArray<LanralinMessage>();
			if (array.Length != 0)
			{
				if (m_PendingMessage != null && m_PendingMessage.Equals(array[0]))
				{
					return;
				}
				m_OnNeedRefresh = true;
				this.NavigateTo(array[0]);
				m_OnNeedRefresh = false;
			}
		}

		public void OnMessageHtmlTextReceived(LanralinMessage message, string text)
		{
		}

		#endregion

		/// <summary>
		/// Copies the navigation state. Because SelectedFormatSymbol and WebAddress are assigned
		/// through their setters, the clone may navigate, or hold the address, exactly as if the
		/// values were set by hand.
		/// </summary>
		public override object Clone()
		{
			WebBrowserControl clone = base.Clone() as WebBrowserControl;
			clone.SelectedFormatSymbol = this.SelectedFormatSymbol;
            clone.WebAddress = this.WebAddress;
            clone.m_BackupUrl = m_BackupUrl;
            clone.m_lastItemUrl = m_lastItemUrl;
			clone.MessagesRequestId = this.MessagesRequestId;
			clone.ReflectSkinOnHtml = this.ReflectSkinOnHtml;
			return clone;
		}
	}
}
