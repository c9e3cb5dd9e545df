/*
 * Shows messages from the user's chosen message sources in a grid, with an optional HTML preview
 * pane in a split container and optional desktop alerts for new unread messages. The filter
 * properties (sources, top N, last days, read state, text, and the symbols and issuer ids of the
 * cluster items) are combined by BeginGettingMessages into one request that is registered with the
 * AceMessagesManager singleton. The manager calls back OnMessagesRefresh and
 * OnMessageHtmlTextReceived, possibly off the UI thread, and both re-post themselves onto the
 * AceBar's thread. Arriving messages are merged into a dictionary keyed by message id. RefillGrid
 * then rebuilds the grid's binding list from that dictionary while keeping the current row, scroll
 * position and collapsed groups. Activation registers the request, deactivation unregisters it,
 * and changing a filter re-registers it unless a layout is loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Janus.Windows.GridEX;
using Solvelin.Ace;
using Solvelin.Ace.UI.Properties;
using Solvelin.Ace.Util;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.Message;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using Lanralin;
using Microsoft.Win32;
using FensaVio;
using System.ComponentModel.Design;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Ace messages control.
	/// </summary>
	[TypeConverter(typeof(MziControlTypeConverter))]
	[MziControl("טבלת הודעות", "טבלת הודעות", "__MessagesCenter.png", MziControlUsage.RTAll, "כלים", true)]
	[NeededTool("Solvelin.Ace.UI.MessagesSourceChooser")]
	[NeededTool("Solvelin.Ace.UI.ItemChooser")]
	[ToolBarLayout("פילטרים", true, Edge.Top)]
	[ToolBarLayout("כתובת אינטרנט", false, Edge.Bottom)]
	[AceBridge(AceBridgeType.Messages)]
	public class AceMessagesControl : AceRTControlBase, IAceMessagesListener, ILanralinMessageSourcesConfigurable
	{
		#region Private fields

		/// <summary>
		/// Item list seen at the last OnClusterItemsChanged, compared element by element with the
		/// next list so an unchanged item set does not trigger a new request.
		/// </summary>
		private ItemList m_CurrentItems = null;
		/// <summary>
		/// Assigning DocumentText on a WinForms WebBrowser loads about:blank, so a navigation to
		/// this URI marks a freshly written preview that needs the skin colours applied again.
		/// </summary>
		private static readonly Uri m_BlankUri = new Uri("about:blank");
		/// <summary>
		/// Guards the grid rebuild in RefillGrid, separately from the lock on m_Messages that only
		/// covers taking the snapshot.
		/// </summary>
		private object m_MessagesSynchObj = new object();
		private AceMessagesControlProperties m_Properties;
		/// <summary>
		/// Never edited in place: RefillGrid builds a new BindingList from a snapshot of m_Messages
		/// and rebinds the grid to it.
		/// </summary>
		private BindingList<LanralinMessage> m_MessagesBL = new BindingList<LanralinMessage>();
		/// <summary>
		/// Holds the messages keyed by message id. OnMessagesRefresh maintains it,
		/// HandleSourcesToShowChanged and BeginGettingMessages prune it, and RefillGrid reads it. A
		/// total refresh replaces the whole instance.
		/// </summary>
		private Dictionary<int, LanralinMessage> m_Messages = new Dictionary<int, LanralinMessage>();
		private TopMessages m_FilterTopN = TopMessages.AllMessages;
		private ReadFilter m_ReadFilter;
		private LastDays m_FilterLastDays = LastDays.Today;
		private string m_FilterByString = string.Empty;
		private int m_Panel2Percent = DefaultPanel2Percent;
		private Label m_NoMessagesLbl = new Label();
		/// <summary>
		/// True after each new request is registered, so the manager's next batch replaces the
		/// dictionary instead of being merged into it. An empty batch in that state clears it.
		/// </summary>
		private bool m_TotalRefresh = true;
		private const int DefaultPanel2Percent = 20;
		private bool m_HighlightNewMessages = true;
		/// <summary>
		/// Cached delegate that OnMessageHtmlTextReceived passes to BeginInvoke to re-run itself on
		/// the UI thread with the same arguments.
		/// </summary>
		private OnMessageHtmlTextReceivedDelegate m_OnMessageHtmlTextReceivedDelegate;
		private DesktopAlertManager m_DAManager; 
		private bool m_ShowDesktopAlerts;
		/// <summary>
		/// Desktop alert style index, kept in the range 1 to m_MaxDAStyleIndex by NextDAStyle and
		/// reset to 1 when alerts are switched off or the options dialog is cancelled.
		/// </summary>
		private int m_DAStyleIndex = 1;
		private int m_MaxDAStyleIndex = 5;
		/// <summary>
		/// Collapsed group keys restored from a saved layout while the grid is still empty.
		/// RefillGrid applies them at the first non-empty fill and then sets this to null.
		/// </summary>
		private HashSet<object> m_LoadedCollapsedGroups;
		private MessagePreviewLocation m_MPLayout = Solvelin.Ace.UI.MessagePreviewLocation.None;
		private bool m_GroupBySource;
		/// <summary>
		/// Shared by all instances and resolved once in AddFixedClusterFields. It is both the fixed
		/// column added to every cluster and the field read for each item's issuer id in
		/// BeginGettingMessages.
		/// </summary>
		private static FieldInfo m_IssuerIdField;
		#endregion

		#region Private methods

		/// <summary>
		/// Acts only when the manager turns Active, which is the state InternalLoadFromElement
		/// requires before it loads. The call is marshalled synchronously to the AceBar thread,
		/// then the layout load is run.
		/// </summary>
		private void ManagerStateChanged(object sender, EventArgs e)
		{
			if (AceMessagesManager.Instance.State != AceMessagesManagerState.Active)
				return;

			var mziBar = AceBase.Application.AceBar;
			if (mziBar != null && mziBar.InvokeRequired && !mziBar.IsDisposed && !mziBar.Disposing)
			{
				mziBar.Invoke(delegate()
				{
					this.ManagerStateChanged(sender, e);
				});
				return;
			}

			this.DoLoadFromElement();
		}

		private void HandleMessagesGridRelatedItemsClick(object sender, RelatedItemsDoubleClickEventArgs e)
		{
		}

		/// <summary>
		/// Creates the preview browser lazily and at most once. Until it exists,
		/// PreviewCurrentMessage and ReflectSkinChangeOnMessagesPreviewWB return early. It is
		/// called from the first activation or from MPLayout when a preview location is chosen
		/// while active.
		/// </summary>
		private void InitializeMessagePreviewWB()
		{
			if (m_MessagePreviewWB != null)
				return;

			this.m_MessagePreviewWB = new WebBrowser();
			this.m_MessagePreviewWB.Dock = DockStyle.Fill;
			this.m_MessagePreviewWB.Location = new System.Drawing.Point(0, 0);
			this.m_MessagePreviewWB.MinimumSize = new System.Drawing.Size(DefaultPanel2Percent, DefaultPanel2Percent);
			this.m_MessagePreviewWB.Name = "m_MessagePreviewWB";
			this.m_MessagePreviewWB.Size = new System.Drawing.Size(150, 46);
			this.m_MessagePreviewWB.TabIndex = 1;
			this.m_MessagePreviewWB.ScriptErrorsSuppressed = true;

			// New-window requests are cancelled so links stay out of separate windows. Navigated
			// re-applies the skin and reports a property change, which also covers WebAddress.
			this.m_MessagePreviewWB.NewWindow += new System.ComponentModel.CancelEventHandler(this.HandleMessagePreviewWBNewWindow);
			this.m_MessagePreviewWB.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.HandleMessagePreviewWBNavigated);

			this.m_SplitContainer.Panel2.Controls.Add(this.m_MessagePreviewWB);
		}

		/// <summary>
		/// The empty-state label opens the source chooser only when no source is selected. With
		/// sources but no messages, clicking it does nothing.
		/// </summary>
		private void HandleNoMessagesLblClick(object sender, EventArgs e)
		{
			if (Props.SourcesToShow.Count == 0)
				this.ShowMessagesSourceChooser();
		}

		private void HandleNoMessagesLblVisibleChanged(object sender, EventArgs e)
		{
			SetNoMessagesText();
		}

		/// <summary>
		/// Picks between the two label texts by whether any source is selected. It runs whenever
		/// the label's visibility changes and when sources change while the label is shown.
		/// </summary>
		private void SetNoMessagesText()
		{
			m_NoMessagesLbl.Text = Props.SourcesToShow.Count == 0 ? "בחר מקור הודעות" : "אין הודעות";
		}

		/// <summary>
		/// Re-assigning the stored percentage recomputes the splitter distance for the new size, so
		/// the preview pane keeps its share of the control when it is resized.
		/// </summary>
		private void HandleSizeChanged(object sender, EventArgs e)
		{
			this.Panel2Percent = m_Panel2Percent;
		}

		/// <summary>
		/// After the user drags the splitter, the stored percentage is recalculated from the real
		/// splitter position and a property change is raised so layouts save it.
		/// </summary>
		private void HandleSplitterMoved(object sender, SplitterEventArgs e)
		{
			this.CalcPanel2CurrentPercent();
			this.OnPropertyChanged();
		}

		// the manager raises message source removed events when a message source connection has terminated
		// e.g. we want to make sure that a terminated message source won't remain in the control's filters
		void HandleSourceRemoved(object sender, AceMessageSourceRemovedEventArgs e)
		{
			// The manager may report a removal without a source; that case is ignored.
			if (e.RemovedSource == null)
				return;

			Props.SourcesToShow.Remove(e.RemovedSource);
		}

		/// <summary>
		/// A new document drops earlier colours, so they are re-applied whenever the browser lands
		/// on about:blank, which is the URL DocumentText loads.
		/// </summary>
		private void HandleMessagePreviewWBNavigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			if (this.m_MessagePreviewWB.Url == m_BlankUri)
				ReflectSkinChangeOnMessagesPreviewWB();

			this.OnPropertyChanged();
		}

		/// <summary>
		/// Returns if the control is disposed or inactive, and re-posts itself asynchronously when
		/// called off the AceBar thread. It copies the dictionary values under their lock, then
		/// rebinds the grid under m_MessagesSynchObj. Before rebinding it captures the collapsed
		/// groups, first visible row and current message, and restores them after the new list is
		/// bound.
		/// </summary>
		private void RefillGrid()
		{
			if (Disposing || IsDisposed)
				return;

			if (!this.ActiveStatus)
				return;

			if (MziGui.Application.AceBar.InvokeRequired)
			{
				Action act = delegate()
				{
					this.RefillGrid();
				};
				MziGui.Application.AceBar.BeginInvoke(act);
				return;
			}

			try
			{
				this.SetBusyIndicator(true);
				List<LanralinMessage> toAdd = new List<LanralinMessage>();
				using (TimedLock.Lock(this.m_Messages))
					toAdd.AddRange(this.m_Messages.Values);

				using (TimedLock.Lock(this.m_MessagesSynchObj))
				{
					HashSet<object> groups = this.m_MessagesGrid.GetCollapsedGroups();
					int firstRow = this.m_MessagesGrid.FirstRow;
					LanralinMessage current = this.m_MessagesGrid.GetCurrentMessage();
					// Detached while the data source is swapped, so rebinding does not fire
					// preview requests for rows that are only passing through. It is re-attached
					// once the previous row is restored.
					this.m_MessagesGrid.CurrentCellChanged -= new EventHandler(HandleMessagesGridCurrentCellChanged);
					this.m_MessagesGrid.DataSource = null;
					this.m_MessagesBL = new BindingList<LanralinMessage>(toAdd);
					this.m_MessagesGrid.DataSource = this.m_MessagesBL;

					if (current == null)
						this.m_MessagesGrid.Row = -3;

					if (this.Handle != null && this.m_MessagesGrid.Handle != null && m_MessagesGrid.Created)
						this.m_MessagesGrid.ExpandGroups();

					// If the previously current message is still in the new list, its row becomes
					// current again. Otherwise the row set above stays.
					GridEXRow currentRow = this.m_MessagesGrid.GetMessageRow(current);
					if (current != null && currentRow != null)
						this.m_MessagesGrid.Row = currentRow.Position;

					this.m_MessagesGrid.CurrentCellChanged += new EventHandler(HandleMessagesGridCurrentCellChanged);

					// The full-size empty-state label is brought over the grid when there are no
					// messages and sent behind it otherwise.
					if (this.m_MessagesBL.Count == 0)
					{
						this.m_NoMessagesLbl.BringToFront();
						this.m_NoMessagesLbl.Visible = true;
					}
					else
					{
						this.m_NoMessagesLbl.SendToBack();
						this.m_NoMessagesLbl.Visible = false;
					}

					// Groups saved in a layout win only at the first non-empty fill when nothing
					// is collapsed yet. For example, a layout with group "X" collapsed loads while
					// the grid is empty; the first batch collapses "X" and the pending set is
					// cleared. Every later refill restores the groups captured before the rebind.
					if (this.m_MessagesBL.Count > 0 && m_LoadedCollapsedGroups != null && groups.Count == 0)
					{
						m_MessagesGrid.SetCollapsedGroups(m_LoadedCollapsedGroups);
						m_LoadedCollapsedGroups = null;
					}
					else
					{
						m_MessagesGrid.SetCollapsedGroups(groups);
					}

					// Brings the previously first visible row back into view so a refill does not
					// scroll the grid.
					this.m_MessagesGrid.EnsureVisible(firstRow);
				}
			}
			catch (ObjectDisposedException)
			{
				//MziGui.Application.AceBar may be disposed during close and accessing it will cause
				//ObjectDisposedException
				return;
			}
			finally
			{
				this.SetBusyIndicator(false);
			}
		}

		/// <summary>
		/// Does nothing when the control is not hosted in an article.
		/// </summary>
		private void SetBusyIndicator(bool busy)
		{
			var article = MziArticle.GetArticle(this);
			if (article == null)
				return;

			article.BusyIndicator = busy;
		}

		/// <summary>
		/// Ignored during layout loading, because InternalLoadFromElement sends one request at the
		/// end. Messages of removed sources are purged by SourceId and the grid is refilled at
		/// once, so their rows vanish before the new request answers. Then the request is
		/// re-registered and the caption rebuilt.
		/// </summary>
		private void HandleSourcesToShowChanged(object sender, SourcesCollectionChangedEventArgs e)
		{
			if (this.IsLoading)
				return;

			if (m_NoMessagesLbl.Visible)
				this.SetNoMessagesText();

			if (e.RemovedSources != null)
			{
				foreach (var s in e.RemovedSources)
				{
					using (TimedLock.Lock(this.m_Messages))
					{
						// The matching keys are copied with ToArray before removal, because
						// removing entries from a Dictionary while enumerating it throws.
						foreach (var k in m_Messages.Where(m => m.Value.SourceId == s.Id).Select(x => x.Key).ToArray())
							this.m_Messages.Remove(k);
					}
				}

				this.RefillGrid();
			}

			this.BeginGettingMessages();
			this.OnCaptionChanged();
		}

		/// <summary>
		/// Always unregisters first, so a control holds at most one registration, and marks the
		/// next batch as a total refresh. With no sources the dictionary is cleared and the grid
		/// emptied without registering anything.
		/// </summary>
		private void BeginGettingMessages()
		{
			AceMessagesManager.Instance.UnRegisterMessagesListener(this);
			m_TotalRefresh = true;

			if (Props.SourcesToShow.Count == 0)
			{
				using (TimedLock.Lock(this.m_Messages))
					this.m_Messages.Clear();
				
				this.RefillGrid();
				return;
			}

			// Builds a comma list of each non-header cluster item's symbol, followed by its issuer
			// id when known. For example, items A (issuer 12,3) and B (no issuer) give "A,123,B":
			// commas inside an issuer id are stripped and values containing "error" are left out.
			// If there are no items or only headers, the string stays null.
			string issIdsStr = null;
			ItemList items = this.Cluster.GetItems();
			if (items.Count > 0)
			{
				StringBuilder sb = new StringBuilder();
				foreach (var itm in items)
				{
					if (itm is ItemHeader)
						continue;

					sb.Append(itm.Symbol);
					sb.Append(',');
					string issId = Cluster.GetLastUpdatedValue(new Item(itm.Symbol), m_IssuerIdField);
					if (!String.IsNullOrEmpty(issId) && !issId.Contains("error"))
					{
						issId = issId.Replace(",", "");
						sb.Append(issId);
						sb.Append(',');
					}
				}
				if (sb.Length > 0)
				{
					// Each appended value ends with a comma, so only the final one is dropped.
					sb.Remove(sb.Length - 1, 1); //remove last comma
					issIdsStr = sb.ToString();
				}
			}

			String[] srcIds = Props.SourcesToShow.Select(x => x.Id.ToString()).ToArray(); 
			// The filter enums are passed as their integer values.
			int topN = (int)FilterTopN;
			int lastDays = (int)FilterLastDays;
			// ReadFilter is mapped to LanralinReadState by its numeric value, so both enums must keep
			// matching numbers.
			LanralinReadState ars = (LanralinReadState)Enum.ToObject(typeof(LanralinReadState), this.ReadFilter);
			LanralinMessageRequest req = new LanralinMessageRequest(0, srcIds, lastDays, topN, ars, issIdsStr, FilterByString, -1, -1, 0);
			AceMessagesManager.Instance.RegisterMessagesListener(this, req);
		}

		/// <summary>
		/// A right click moves the current cell for the context menu; it is kept from replacing the
		/// preview.
		/// </summary>
		private void HandleMessagesGridCurrentCellChanged(object sender, EventArgs e)
		{
			if (m_MessagesGrid.RightMouseButtonClicked)
				return;

			PreviewCurrentMessage();
		}

		private void PreviewCurrentMessage()
		{
			this.PreviewCurrentMessage(false);
		}

		/// <summary>
		/// Returns when there is no browser or the preview is hidden. With no row, or a row that is
		/// not a message (such as a group row), the preview is blanked. Otherwise the row's group
		/// is expanded, and the preview either navigates straight to the message link or asks the
		/// manager for the HTML, which comes back through OnMessageHtmlTextReceived.
		/// </summary>
		public void PreviewCurrentMessage(bool navigateToLink)
		{
			if (this.m_MessagePreviewWB == null)
				return;

			if (this.MPLayout == MessagePreviewLocation.None)
				return;

			GridEXRow row = this.m_MessagesGrid.GetRow();
			if (row == null)
			{
				if (!this.m_MessagePreviewWB.IsDisposed)
					this.m_MessagePreviewWB.DocumentText = string.Empty;

				return;
			}

			LanralinMessage message = row.DataRow as LanralinMessage;
			if (message == null)
			{
				if (!this.m_MessagePreviewWB.IsDisposed)
					this.m_MessagePreviewWB.DocumentText = string.Empty;

				return;
			}

			if (!row.Expanded)
			{
				if (row.Group != null)
					row.Group.Expand();
			}

			if (navigateToLink && message.Link != null)
			{
				if (!this.m_MessagePreviewWB.IsDisposed)
					this.m_MessagePreviewWB.Navigate(message.Link);
			}
			else
				AceMessagesManager.Instance.BeginGettingMessageHtml(this, message);
		}

		/// <summary>
		/// Toggles the preview pane along the current orientation. If it sits at its minimum size
		/// it returns to the default 20 percent; otherwise it is set to 0 percent, which the
		/// Panel2Percent setter clamps to the minimum size.
		/// </summary>
		private void HandleSplitContainerMouseDoubleClick(object sender, MouseEventArgs e)
		{
			if (this.IsHorizontalLayout)
			{
				if (this.m_SplitContainer.Panel2.Height == this.m_SplitContainer.Panel2MinSize)
					this.Panel2Percent = AceMessagesControl.DefaultPanel2Percent;
				else
					this.Panel2Percent = 0;
			}
			else
			{
				if (this.m_SplitContainer.Panel2.Width == m_SplitContainer.Panel2MinSize)
					this.Panel2Percent = AceMessagesControl.DefaultPanel2Percent;
				else
					this.Panel2Percent = 0;
			}
		}


		private delegate void OnMessageHtmlTextReceivedDelegate(LanralinMessage message, string text);

		/// <summary>
		/// Lets OpenFloating re-invoke itself synchronously on the AceBar thread and still return
		/// the control it created.
		/// </summary>
		private delegate AceMessagesControl OpenFloatingDelegate();

		private static OpenFloatingDelegate m_OpenFloatingDelegate = OpenFloating;

		/// <summary>
		/// Opens a new floating instance of this control on the UI thread and returns it, or null
		/// when the helper returns something else.
		/// </summary>
		public static AceMessagesControl OpenFloating()
		{
			if (AceBase.Application.AceBar.InvokeRequired)
				return AceBase.Application.AceBar.Invoke(m_OpenFloatingDelegate) as AceMessagesControl;

			return MziControlHelper.OpenFloating(typeof(AceMessagesControl), 0.5, 0.5) as AceMessagesControl;
		}

		/// <summary>
		/// Does nothing when the control is not on a page. It makes the splitter panel holding this
		/// control the active one, opens the chooser tool, and sets this control as the chooser's
		/// target for reading and changing the selected sources.
		/// </summary>
		private void ShowMessagesSourceChooser()
		{
			var p = MziPage.GetPage(this);
			if (p == null)
				return;

			if (p.MziMesh != null)
				p.MziMesh.ActivePanel = MziSplitterPanel.GetMziSplitterPanel(this);

			var c = MziControlHelper.OpenTool(this, AceBase.Application.AceControlsManager.GetMziControlDescription(typeof(MessagesSourceChooser))) as MessagesSourceChooser;
			if (c != null)
				c.SelectedSourcesConfigurable = this;
		}

		private void HandleMessagePreviewWBNewWindow(object sender, CancelEventArgs e)
		{
			e.Cancel = true;
		}

		/// <summary>
		/// Messages already marked read locally get no alert. The alert carries the message and the
		/// image of its source, looked up by source id.
		/// </summary>
		private void AddDesktopAlert(LanralinMessage message)
		{
			if (message == null)
				return; 

			if (message.Read)
				return; // the message is already in the local state which is read.

			LanralinMessageSource source = AceMessagesManager.Instance.GetMessageSource(message.SourceId.ToString());

			DesktopAlertInfo a = new DesktopAlertInfo(message, source.Image);
			m_DAManager.AddAlert(a);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// The empty-state label is added after the designer controls and brought to the front, so
		/// it covers the grid until the first non-empty refill. The constructor subscribes to the
		/// manager singleton's events, which Dispose removes again, and adds the fixed issuer
		/// column to the cluster.
		/// </summary>
		public AceMessagesControl()
		{
			InitializeComponent();
			this.IsSingleItem = false;
			Panel2Percent = DefaultPanel2Percent;

			this.m_SplitContainer.SplitterMoved += new SplitterEventHandler(HandleSplitterMoved);

			this.m_NoMessagesLbl.Dock = DockStyle.Fill;
			this.m_NoMessagesLbl.Text = "אין הודעות";
			this.m_NoMessagesLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.m_NoMessagesLbl.VisibleChanged += new EventHandler(HandleNoMessagesLblVisibleChanged);
			this.m_NoMessagesLbl.Click += new EventHandler(HandleNoMessagesLblClick);
			this.Controls.Add(this.m_NoMessagesLbl);
			this.m_NoMessagesLbl.BringToFront();
			this.m_NoMessagesLbl.Visible = true;
			this.m_OnMessageHtmlTextReceivedDelegate = OnMessageHtmlTextReceived;
			this.m_MessagesGrid.CurrentCellChanged += new EventHandler(this.HandleMessagesGridCurrentCellChanged);
			this.m_Properties = new AceMessagesControlProperties();
			this.m_Properties.SourcesToShowChanged += new SourcesCollectionChangedEventHandler(this.HandleSourcesToShowChanged);

			AceMessagesManager.Instance.StateChanged += new EventHandler(ManagerStateChanged);
			AceMessagesManager.Instance.SourceRemoved += new LanralinMessageSourceRemovedHandler(HandleSourceRemoved);

			this.SizeChanged += new EventHandler(HandleSizeChanged);

			// Replaces the NewTab value that InitializeComponent set on the grid.
			this.DoubleClickBehaviour = DoubleClickBehaviour.ExternBrowser;

			this.m_DAManager = new DesktopAlertManager(this);

			this.m_MessagesGrid.RelatedItemsDoubleClick += new AceMessagesGrid.RelatedItemsDoubleClickEventHandler(HandleMessagesGridRelatedItemsClick);
			AddFixedClusterFields();
		}

		/// <summary>
		/// Cycles the style index through 1..5 and wraps: 3 becomes 4, 5 becomes 1.
		/// </summary>
		public void NextDAStyle()
		{
			if (this.DAStyleIndex >= m_MaxDAStyleIndex)
			{
				this.DAStyleIndex = 1;
				return;
			}

			this.DAStyleIndex++;
		}

		[AceCommand("רענן", "Solvelin.Ace.UI.Resources.refreshweb.png;Mzi")]
		public void Filter()
		{
			this.BeginGettingMessages();
		}

		/// <summary>
		/// Get the title bar caption.
		/// </summary>
		public override string Caption
		{
			// Joins source captions with ", " and removes the last separator, or uses the prompt
			// text when no source is selected. The list becomes a link with id "Message", which
			// NotifyEvent recognises. The last-days part is left out when it is Today, so sources
			// A and B give "(A, B) - (top, read, text)".
			get
			{
				StringBuilder s = new StringBuilder();
				foreach (var source in Props.SourcesToShow)
				{
					s.AppendFormat("{0}, ", source.Caption); ;
				}

				if (s.Length > 0)
					s.Remove(s.Length - 2, 2);
				else
					s.Append("בחר מקור הודעות");

				DrawStyle ds = MziGui.Application.GetDrawStyle("ArticleTitleLink");
				string link = string.Format("<btn id=Message style=Underline color={1}>({0})</btn>", s, MziControlHelper.Color2LinkString(ds.ForeColor));

				string mainPart;
				if (this.FilterLastDays == LastDays.Today)
					mainPart = string.Format("{0} - ({1}, {2}, {3})", link, Solvelin.Ace.Util.Reflection.GetEnumValueDescription(this.FilterTopN), Solvelin.Ace.Util.Reflection.GetEnumValueDescription(this.ReadFilter), this.FilterByString);
				else
					mainPart = string.Format("{0} - ({1}, {2}, {3}, {4})", link, Solvelin.Ace.Util.Reflection.GetEnumValueDescription(this.FilterTopN), Solvelin.Ace.Util.Reflection.GetEnumValueDescription(this.FilterLastDays), Solvelin.Ace.Util.Reflection.GetEnumValueDescription(this.ReadFilter), this.FilterByString);

				return string.Format("{0} {1}", base.Caption, mainPart);
			}
		}

		/// <summary>
		/// Handles the title bar caption link click and drag events.
		/// </summary>
		public override void NotifyEvent(AceApplicationEventArgs args)
		{
			TitleBarCaptionEventArgs tbCaptionArgs = args.EventData as TitleBarCaptionEventArgs;
			switch (args.EventType)
			{
				case AceApplicationEventType.TitleBarCaptionLinkClicked:
					if (tbCaptionArgs != null)
					{
						if (tbCaptionArgs.Id == "Message")
						{
							this.ShowMessagesSourceChooser();
							return;
						}
					}
					break;
				case AceApplicationEventType.TitleBarCaptionStartDrag:
					if (tbCaptionArgs != null)
					{
						if (tbCaptionArgs.Id == "Message")
						{
							tbCaptionArgs.DragEventArgs.AllowedEffects = DragDropEffects.Copy;
							DataObject obj = new DataObject();
							obj.SetData(typeof(AceMessagesControlProperties), this.Props);
							tbCaptionArgs.DragEventArgs.Data = obj;
							return;
						}
					}
					break;
				default:
					break;
			}

			base.NotifyEvent(args);
		}

		/// <summary>
		/// Creates a copy of the control with its current properties.
		/// </summary>
		public override object Clone()
		{
			// After base cloning, every saved setting is copied over. Props is wrapped in a new
			// properties object built from SourcesToShow.Copy(). ShowDesktopAlerts is written to
			// its field directly, because the setter outside loading opens the alert options
			// dialog.
			AceMessagesControl clone = base.Clone() as AceMessagesControl;
			clone.Panel2Percent = this.Panel2Percent;
			clone.Props = new AceMessagesControlProperties(this.Props.SourcesToShow.Copy());
			clone.FilterTopN = this.FilterTopN;
			clone.ReadFilter = this.ReadFilter;
			clone.DAStyleIndex = this.DAStyleIndex;
			clone.GroupBySource = this.GroupBySource;
			clone.FilterLastDays = this.FilterLastDays;
			clone.FilterByString = this.FilterByString;
			clone.LastDALocation = this.LastDALocation;
			clone.CollapsedGroups = this.CollapsedGroups;
			clone.ImageColumnWidth = this.ImageColumnWidth;
			clone.SourceColumnWidth = this.SourceColumnWidth;
			clone.m_ShowDesktopAlerts = this.ShowDesktopAlerts;
			clone.SubjectColumnWidth = this.SubjectColumnWidth;
			clone.ReceivedColumnWidth = this.ReceivedColumnWidth;
			clone.PublishedColumnWidth = this.PublishedColumnWidth;
			clone.DoubleClickBehaviour = this.DoubleClickBehaviour;
			clone.HighlightNewMessages = this.HighlightNewMessages;
			return clone;
		}

		#endregion

		#region Public properties

		/// <summary>
		/// Values outside 0..100 are ignored. The splitter distance is (100 - percent) of the size
		/// along the split axis, clamped between Panel1MinSize and size minus Panel2MinSize. For
		/// example, height 562 and 20 percent give distance 449. When clamped to a distance the
		/// splitter already has, the stored percentage is re-derived from it. The distance is not
		/// set while the container has zero size, and exceptions from the assignment are swallowed.
		/// </summary>
		[Saveable(), DefaultValue(DefaultPanel2Percent), GlobalizedCategory("Properties"), GlobalizedDisplayName("גודל פאנל הודעה")]
		public int Panel2Percent
		{
			get
			{
				return this.m_Panel2Percent;
			}

			set
			{
				if (value < 0 || value > 100)
					return;

				this.m_Panel2Percent = value;
				int distance;
				bool ok = false;
				if (this.IsHorizontalLayout)
				{
					distance = (int)((100 - this.m_Panel2Percent) * this.m_SplitContainer.Height / 100d);
					if (distance < this.m_SplitContainer.Panel1MinSize)
						distance = this.m_SplitContainer.Panel1MinSize;

					else if (distance > this.m_SplitContainer.Height - this.m_SplitContainer.Panel2MinSize)
						distance = this.m_SplitContainer.Height - this.m_SplitContainer.Panel2MinSize;

					else
						ok = true;
				}
				else
				{
					distance = (int)((100 - this.m_Panel2Percent) * this.m_SplitContainer.Width / 100d);
					if (distance < this.m_SplitContainer.Panel1MinSize)
						distance = this.m_SplitContainer.Panel1MinSize;

					else if (distance > this.m_SplitContainer.Width - this.m_SplitContainer.Panel2MinSize)
						distance = this.m_SplitContainer.Width - this.m_SplitContainer.Panel2MinSize;

					else
						ok = true;
				}

				if (!ok && this.m_SplitContainer.SplitterDistance == distance)
					this.CalcPanel2CurrentPercent();

				try
				{
					if (this.m_SplitContainer.Height > 0 && this.m_SplitContainer.Width > 0)
						this.m_SplitContainer.SplitterDistance = distance;
				}
				catch
				{
				}

				this.OnPropertyChanged();
			}
		}

		/// <summary>
		/// Inverse of the Panel2Percent setter: distance 449 on height 562 is 79.89 percent,
		/// rounded to 80, which stores 20.
		/// </summary>
		private void CalcPanel2CurrentPercent()
		{
			if (this.IsHorizontalLayout)
				this.m_Panel2Percent = 100 - (int)Math.Round(100d * this.m_SplitContainer.SplitterDistance / this.m_SplitContainer.Height, 0);
			else
				this.m_Panel2Percent = 100 - (int)Math.Round(100d * this.m_SplitContainer.SplitterDistance / this.m_SplitContainer.Width, 0);
		}

		[GlobalizedDisplayName("מאפייני טבלת הודעות"), Saveable]
		public AceMessagesControlProperties Props
		{
			get
			{
				return m_Properties;
			}

			// Ignores a value equal to the current one, or null. The SourcesToShowChanged
			// subscription moves from the old object to the new one, then the request and caption
			// are rebuilt for the new sources.
			set
			{
				if (this.Props.Equals(value) || value == null)
					return;

				if (this.m_Properties != null)
					this.m_Properties.SourcesToShowChanged -= new SourcesCollectionChangedEventHandler(this.HandleSourcesToShowChanged);

				this.m_Properties = value;
				this.m_Properties.SourcesToShowChanged += new SourcesCollectionChangedEventHandler(this.HandleSourcesToShowChanged);

				this.BeginGettingMessages();
				this.OnCaptionChanged();
			}
		}

		/// <summary>
		/// Like the other filter setters, an unchanged value is ignored. While loading, the value
		/// is only stored, since InternalLoadFromElement sends a single request after all
		/// properties are read.
		/// </summary>
		[GlobalizedDisplayName("מספר הודעות אחרונות"), DefaultValue(TopMessages.AllMessages), Saveable, MziProperty(typeof(AceToolStripEnumDropDownButton)), GlobalizedCategory("Properties")]
		public TopMessages FilterTopN
		{
			get
			{
				return this.m_FilterTopN;
			}

			set
			{
				if (value == m_FilterTopN)
					return;

				m_FilterTopN = value;

				if (!this.IsLoading)
					BeginGettingMessages();

				OnPropertyChanged();
				OnCaptionChanged();
			}
		}

		/// <summary>
		/// Same pattern as FilterTopN. The caption shows this value only when it is not Today.
		/// </summary>
		[GlobalizedDisplayName("הצג ידיעות מהימים האחרונים"), DefaultValue(LastDays.Today), Saveable, MziProperty(typeof(AceToolStripEnumDropDownButton)), GlobalizedCategory("Properties")]
		public LastDays FilterLastDays
		{
			get
			{
				return this.m_FilterLastDays;
			}

			set
			{
				if (value == m_FilterLastDays)
					return;

				m_FilterLastDays = value;

				if (!this.IsLoading)
					BeginGettingMessages();

				OnPropertyChanged();
				OnCaptionChanged();
			}
		}

		/// <summary>
		/// Sent to the manager as LanralinReadState by numeric value, through BeginGettingMessages.
		/// </summary>
		[GlobalizedDisplayName("מראה הודעות לפי סטטוס קריאה"), DefaultValue(Solvelin.Ace.UI.ReadFilter.All), Saveable, MziProperty(typeof(AceToolStripEnumDropDownButton)), GlobalizedCategory("Properties")]
		public ReadFilter ReadFilter
		{
			get
			{
				return this.m_ReadFilter;
			}

			set
			{
				if (this.m_ReadFilter == value)
					return;

				this.m_ReadFilter = value;

				if (!this.IsLoading)
					BeginGettingMessages();

				OnPropertyChanged();
				OnCaptionChanged();
			}
		}

		/// <summary>
		/// The text is passed to the manager as given, including an empty string.
		/// </summary>
		[GlobalizedDisplayName("מסנן לפי מחרוזת"), MziProperty(typeof(AceToolStripSearchItem), "פילטרים"), DefaultValue(""), Saveable, GlobalizedCategory("Properties")]
		public string FilterByString
		{
			get
			{
				return m_FilterByString;
			}

			set
			{
				if (value == this.m_FilterByString)
					return;

				m_FilterByString = value;

				if (!this.IsLoading)
					BeginGettingMessages();

				OnPropertyChanged();
				OnCaptionChanged();
			}
		}

		[GlobalizedCategory("Properties"), GlobalizedDisplayName("כתובת אינטרנט")]
		public string WebAddress
		{
			get
			{
				if (this.m_MessagePreviewWB == null)
					return string.Empty;

				if (this.m_MessagePreviewWB.Url == null)
					return string.Empty;

				return this.m_MessagePreviewWB.Url.ToString();
			}

			set
			{

			}
		}

		[Saveable(), GlobalizedDisplayName("תצוגה אופקית"), GlobalizedCategory("Properties"), DefaultValue(true)]
		public bool IsHorizontalLayout
		{
			get
			{
				return this.m_SplitContainer.Orientation == System.Windows.Forms.Orientation.Horizontal;
			}

			set
			{
				if ((value && this.m_SplitContainer.Orientation == System.Windows.Forms.Orientation.Horizontal)
					||
					(!value && this.m_SplitContainer.Orientation == System.Windows.Forms.Orientation.Vertical))
					return;

				int p = this.Panel2Percent;
				this.m_SplitContainer.Orientation = value ? System.Windows.Forms.Orientation.Horizontal : System.Windows.Forms.Orientation.Vertical;
				this.Panel2Percent = p;
			}
		}

		[MziProperty(typeof(AceToolStripEnumDropDownButton)), Saveable, GlobalizedDisplayName("תצוגה מקדימה"), GlobalizedCategory("Properties"), DefaultValue(Solvelin.Ace.UI.MessagePreviewLocation.None)]
		public MessagePreviewLocation MPLayout
		{
			get
			{
				return this.m_MPLayout;
			}

			set
			{
				if (this.m_MPLayout == value)
					return;

				this.m_MPLayout = value;

				if (ActiveStatus)
				{
					if (value != MessagePreviewLocation.None)
						this.InitializeMessagePreviewWB();
				}
				switch (this.m_MPLayout)
				{
					case MessagePreviewLocation.Down:
						if (this.m_SplitContainer.Panel2Collapsed)
						{
							this.m_SplitContainer.Panel2Collapsed = false;
							this.PreviewCurrentMessage();
						}
						IsHorizontalLayout = true;
						break;

					case MessagePreviewLocation.Left:
						if (this.m_SplitContainer.Panel2Collapsed)
						{
							this.m_SplitContainer.Panel2Collapsed = false;
							this.PreviewCurrentMessage();
						}
						IsHorizontalLayout = false;
						break;

					case MessagePreviewLocation.None:
						this.m_SplitContainer.Panel2Collapsed = true;
						break;

					default:
						throw new NotImplementedException(string.Format("You must update {0} to work with {1}'s new value '{2}'.", typeof(AceMessagesControl).Name, typeof(MessagePreviewLocation).Name, m_MPLayout));
				}

				//for instance, if the user is in full tab mode and sets MPLayout to none and the DoubleClickBehaviour to PreviewPanel, then he won't be able to open a tab
				//by clicking on message - so we don't allow the user to do so.
				if (this.m_MPLayout == MessagePreviewLocation.None && this.DoubleClickBehaviour == DoubleClickBehaviour.PreviewPanel)
					this.DoubleClickBehaviour = DoubleClickBehaviour.ExternBrowser;

				OnPropertyChanged();
			}
		}

		[Saveable, DefaultValue(null)]
		[DependsOn("Props")]
		public CollapsedGroupsCollection CollapsedGroups
		{
			get
			{
				HashSet<object> groups;
				if (this.m_MessagesBL.Count == 0 && m_LoadedCollapsedGroups != null)
					groups = m_LoadedCollapsedGroups;
				else
					groups = this.m_MessagesGrid.GetCollapsedGroups();

				CollapsedGroupsCollection coll = new CollapsedGroupsCollection();
				foreach (var g in groups)
				{
					coll.Add(g.ToString());
				}

				if (coll.Count == 0)
					return null;

				return coll;
			}

			set
			{
				HashSet<object> groups = new HashSet<object>();
				if (value != null)
				{
					foreach (String o in value)
					{
						groups.Add(o);
					}
				}

				if (this.m_MessagesBL.Count == 0)
				{
					m_LoadedCollapsedGroups = groups;
					return;
				}

				this.m_MessagesGrid.SetCollapsedGroups(groups);

				this.OnPropertyChanged();
			}
		}

		[DependsOn("Props"), Saveable]
		public int ImageColumnWidth
		{
			get
			{
				return m_MessagesGrid.ImageColumnWidth;
			}

			set
			{
				m_MessagesGrid.ImageColumnWidth = value;
			}
		}

		[DependsOn("Props"), Saveable]
		public int SourceColumnWidth
		{
			get
			{
				return m_MessagesGrid.SourceColumnWidth;
			}

			set
			{
				m_MessagesGrid.SourceColumnWidth = value;
			}
		}

		[DependsOn("Props"), Saveable]
		public int SubjectColumnWidth
		{
			get
			{
				return m_MessagesGrid.SubjectColumnWidth;
			}

			set
			{
				m_MessagesGrid.SubjectColumnWidth = value;
			}
		}

		[Saveable, DependsOn("Props")]
		public int ReceivedColumnWidth
		{
			get
			{
				return m_MessagesGrid.ReceivedColumnWidth;
			}

			set
			{
				m_MessagesGrid.ReceivedColumnWidth = value;
			}
		}

		[Saveable, DependsOn("Props")]
		public int PublishedColumnWidth
		{
			get
			{
				return m_MessagesGrid.PublishedColumnWidth;
			}

			set
			{
				m_MessagesGrid.PublishedColumnWidth = value;
			}
		}

		[Saveable, DependsOn("Props"), DefaultValue(false), GlobalizedCategory("Properties"), GlobalizedDisplayName("מקבץ לפי מקור"), MziProperty(typeof(AceToolStripCheckBox), null, "branch.png", "FalseImage=BranchDisabled.png")]
		public bool GroupBySource
		{
			get
			{
				return this.m_GroupBySource;
			}

			set
			{
				if (this.m_GroupBySource == value)
					return;

				this.m_GroupBySource = value;

				if (m_GroupBySource)
					this.m_MessagesGrid.GroupBySource();
				else
					this.m_MessagesGrid.ClearGroupping();

				OnPropertyChanged();
			}
		}

		[MziProperty(typeof(AceToolStripEnumDropDownButton)), Saveable(), GlobalizedDisplayName("הצגת הודעה מלאה"), GlobalizedCategory("Properties"), DefaultValue(Solvelin.Ace.UI.DoubleClickBehaviour.ExternBrowser)]
		public DoubleClickBehaviour DoubleClickBehaviour
		{
			get
			{
				return this.m_MessagesGrid.DoubleClickBehaviour;
			}

			set
			{
				if (this.m_MessagesGrid.DoubleClickBehaviour == value)
					return;

				this.m_MessagesGrid.DoubleClickBehaviour = value;

				if (value == DoubleClickBehaviour.PreviewPanel && MPLayout == MessagePreviewLocation.None)
					MPLayout = MessagePreviewLocation.Down;

				OnPropertyChanged();
			}
		}

		[MziProperty(typeof(AceToolStripCheckBox), null, "highlight.png", "FalseImage=HighlightDisabled.png"), Saveable(), GlobalizedDisplayName("מסמן הודעות חדשות"), GlobalizedCategory("Properties"), DefaultValue(true)]
		public bool HighlightNewMessages
		{
			get
			{
				return this.m_HighlightNewMessages;
			}

			set
			{
				if (this.m_HighlightNewMessages == value)
					return;

				this.m_HighlightNewMessages = value;
				OnPropertyChanged();
			}
		}

		[MziProperty(typeof(AceToolStripCheckBox), null, "DesktopAlert.png", "FalseImage=DesktopAlertDisabled.png"), Saveable(), GlobalizedDisplayName("מציג הודעות חדשות בבלון"), GlobalizedCategory("Properties"), DefaultValue(false)]
		public bool ShowDesktopAlerts
		{
			get
			{
				return this.m_ShowDesktopAlerts;
			}

			set
			{
				if (this.m_ShowDesktopAlerts == value)
					return;

				if (this.IsLoading)
				{
					m_ShowDesktopAlerts = value; //bypass options setting when loading a layout
				}
				else
				{
					m_DAManager.OldLocation = Cursor.Position;

					switch (m_DAManager.Edit())
					{
						case DialogResult.Yes:
							m_ShowDesktopAlerts = true;
							break;

						case DialogResult.No:
							m_ShowDesktopAlerts = false;
							m_DAStyleIndex = 1;
							m_DAManager.Delete();
							break;

						case DialogResult.Cancel:
						default:
							m_DAStyleIndex = 1;
							break;
					}
				}

				AlwaysActive = this.m_ShowDesktopAlerts;
				this.OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the last DA location.
		/// Saveable property.
		/// </summary>
		[Saveable()]
		public System.Drawing.Point LastDALocation
		{
			// Stored on the desktop alert manager, which the ShowDesktopAlerts setter also updates
			// with the cursor position.
			get
			{
				return this.m_DAManager.OldLocation;
			}
			private set
			{
				if (this.m_DAManager.OldLocation == value)
					return;

				this.m_DAManager.OldLocation = value;
				this.OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the DA style index.
		/// Saveable property.
		/// </summary>
		[Saveable(), DefaultValue(1)]
		public int DAStyleIndex
		{
			get
			{
				return this.m_DAStyleIndex;
			}
			private set
			{
				this.m_DAStyleIndex = value;
			}
		}

		[Saveable()]
		public DesktopAlertBehaviour DABehaviour
		{
			get
			{
				return this.m_DAManager.Behaviour;
			}

			private set
			{
				this.m_DAManager.Behaviour = value;
			}
		}



		#endregion

		/// <summary>
		/// Keeps the issuer field among the cluster columns so BeginGettingMessages can read issuer
		/// ids, resolving the field once. It returns true only when the column had to be added. It
		/// runs after every operation that can replace the cluster's fields.
		/// </summary>
		public bool AddFixedClusterFields()
		{
			if (m_IssuerIdField == null)
			{
				m_IssuerIdField = CoreClient.GetFieldInfo("issuer_num", "");
			}

			bool isNew = true;
			for (int i = 0; i < this.Cluster.Columns.Count; i++)
			{
				if (Cluster.Columns[i].Symbol == m_IssuerIdField.Symbol)
				{
					isNew = false;
					break;
				}
			}

			if (isNew)
				this.Cluster.Columns.Add(m_IssuerIdField);

			return isNew;
		}

		/// <summary>
		/// Inserting fields may replace the column set, so the fixed issuer column is checked
		/// again.
		/// </summary>
		protected override void OnInsertFields(int index, FieldInfoList fieldInfoList)
		{
			base.OnInsertFields(index, fieldInfoList);

			AddFixedClusterFields();
		}


		/// <summary>
		/// Selects the search toolbar - looks for 'פילטרים'
		/// </summary>
		public bool SelectSearchToolbar()
		{
			// Works only when this control is the article's current view. It shows the tools,
			// looks for the toolbar named like the "פילטרים" ToolBarLayout, focuses its first
			// search item, and returns whether one was found.
			MziArticle article = MziArticle.GetArticle(this);
			if (article == null)
				return false;

			MziControlView view = article.CurrentControlView;
			if (view == null || view.MziControl != this)
				return false;

			view.ToolsVisible = true;

			foreach (AceToolBar tb in view.ToolBarCollection)
			{
				if (tb.Name != "פילטרים")
					continue;

				foreach (var item in tb.Items)
				{
					if (item is AceToolStripSearchItem)
					{
						(item as AceToolStripSearchItem).TextBox.Focus();
						return true;
					}
				}
			}

			return false;
		}

		protected override void SetFieldChooserData(Field previousField, Field newField)
		{
			base.SetFieldChooserData(previousField, newField);

			AddFixedClusterFields();
		}

		/// <summary>
		/// When the dropped cluster lacked the issuer column and it was added, a new cluster id is
		/// requested. Failures are logged, not thrown.
		/// </summary>
		protected override void DropCluster(string cluster)
		{
			try
			{
				base.DropCluster(cluster);
				if (this.AddFixedClusterFields())
					this.Cluster.GetNewClusterId(true);
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, "Bad cluster dropped: " + cluster);
			}
		}

		#region OnClusterItemsChanged

		/// <summary>
		/// Called when [cluster items changed].
		/// </summary>
		public override void OnClusterItemsChanged()
		{
			// Compares the new items with the previous list in order, so a reordering counts as a
			// change. On the first call, or on any difference, the next refresh is flagged total
			// and the request is rebuilt with the new symbols.
			base.OnClusterItemsChanged();

			ItemList newItems = Cluster.GetItems();
			if (m_CurrentItems != null && m_CurrentItems.Count == newItems.Count)
			{
				int i = 0;
				for (; i < newItems.Count; i++)
				{
					if (!m_CurrentItems[i].Equals(newItems[i]))
						break;
				}
				if (i == newItems.Count)
					return;
			}

			this.TotalRefreshRequest = true;
			this.BeginGettingMessages();

			m_CurrentItems = newItems;
		}

		#endregion

		#region OnSkinChanged

		protected override void OnSkinChanged()
		{
			// Skipped if the control, grid or an existing browser is disposed. Plain rows take the
			// "ReadMessage" style. If the browser has no document yet, writing empty text triggers
			// Navigated, which applies the preview style; otherwise the style is applied directly.
			if (this.IsDisposed || this.m_MessagesGrid.IsDisposed || (m_MessagePreviewWB != null && m_MessagePreviewWB.IsDisposed))
				return;

			base.OnSkinChanged();

			DrawStyle ds = this.GetDrawStyle();
			this.BackColor = ds.BackColor;
			this.ForeColor = ds.ForeColor;
			this.Font = ds.Font;

			DrawStyle splitDs = this.GetDrawStyle("Splitter");
			this.m_SplitContainer.BackColor = splitDs.BackColor;

			this.m_MessagesGrid.ThemedAreas = ThemedArea.None;
			this.m_MessagesGrid.BackColor = ds.BackColor;
			this.m_MessagesGrid.Font = ds.Font;

			DrawStyle headerDs = this.GetDrawStyle("Header");
			this.m_MessagesGrid.HeaderFormatStyle.BackColor = headerDs.BackColor;
			this.m_MessagesGrid.HeaderFormatStyle.ForeColor = headerDs.ForeColor;
			this.m_MessagesGrid.HeaderFormatStyle.Font = headerDs.Font;

			DrawStyle groupHeaderDs = this.GetDrawStyle("GroupHeader");
			this.m_MessagesGrid.GroupRowFormatStyle.BackColor = groupHeaderDs.BackColor;
			this.m_MessagesGrid.GroupRowFormatStyle.ForeColor = groupHeaderDs.ForeColor;
			this.m_MessagesGrid.GroupRowFormatStyle.Font = groupHeaderDs.Font;

			DrawStyle selRowDs = this.GetDrawStyle("SelectedRow");
			this.m_MessagesGrid.SelectedFormatStyle.BackColor = selRowDs.BackColor;
			this.m_MessagesGrid.SelectedFormatStyle.ForeColor = selRowDs.ForeColor;
			this.m_MessagesGrid.SelectedFormatStyle.Font = selRowDs.Font;

			DrawStyle rowDs = this.GetDrawStyle("ReadMessage");
			this.m_MessagesGrid.RowFormatStyle.BackColor = rowDs.BackColor;
			this.m_MessagesGrid.RowFormatStyle.ForeColor = rowDs.ForeColor;
			this.m_MessagesGrid.RowFormatStyle.Font = rowDs.Font;

			this.m_MessagesGrid.Refresh();

			if (this.m_MessagePreviewWB == null)
				return;

			if (this.m_MessagePreviewWB.Document == null)
				this.m_MessagePreviewWB.DocumentText = string.Empty;
			else
				this.ReflectSkinChangeOnMessagesPreviewWB();
		}

		/// <summary>
		/// Needs a loaded Document; callers use it only after navigation or when one exists. The
		/// font is applied through the body style only when both a font and a body exist.
		/// </summary>
		private void ReflectSkinChangeOnMessagesPreviewWB()
		{
			if (this.m_MessagePreviewWB == null)
				return;

			DrawStyle ds = this.GetDrawStyle("MessagePreview");
			this.m_MessagePreviewWB.Document.BackColor = ds.BackColor;
			this.m_MessagePreviewWB.Document.ForeColor = ds.ForeColor;

			if (ds.Font != null)
				if (this.m_MessagePreviewWB.Document.Body != null)
					this.m_MessagePreviewWB.Document.Body.Style = string.Format("font-family:{0};font-size:{1}pt;", ds.Font.Name, ds.Font.SizeInPoints);

			DrawStyle ds2 = this.GetDrawStyle("Link");
			this.m_MessagePreviewWB.Document.LinkColor = ds2.ForeColor;

			ds2 = this.GetDrawStyle("VisitedLink");
			this.m_MessagePreviewWB.Document.VisitedLinkColor = ds2.ForeColor;
		}

		#endregion

		#region OnControlActivate, OnControlDeactivated

		protected override void OnControlActivate(bool firstTime)
		{
			// On the first activation the browser is created if a preview location is set. The
			// SourceRemoved handler is removed before it is added, so the constructor's
			// subscription is not doubled. Then the cluster is enabled and the request registered.
			base.OnControlActivate(firstTime);

			if (firstTime)
				if (this.MPLayout != MessagePreviewLocation.None)
					this.InitializeMessagePreviewWB();

			AceMessagesManager.Instance.SourceRemoved -= new LanralinMessageSourceRemovedHandler(HandleSourceRemoved);
			AceMessagesManager.Instance.SourceRemoved += new LanralinMessageSourceRemovedHandler(HandleSourceRemoved);

			Cluster.Enabled = true;

			this.BeginGettingMessages();
		}

		protected override void OnControlDeactivated()
		{
			// Unregistering stops deliveries while inactive. OnMessagesRefresh and RefillGrid also
			// ignore calls when the control is not active.
			Cluster.Enabled = false;
			AceMessagesManager.Instance.UnRegisterMessagesListener(this);
			base.OnControlDeactivated();
		}

		#endregion

		#region Public Readonly Properties

		public bool IsAllExpanded
		{
			get
			{
				return m_MessagesGrid.IsAllExpanded();
			}
		}

		public bool IsAllCollapsed
		{
			get
			{
				return m_MessagesGrid.IsAllCollapsed();
			}
		}

		/// <summary>
		/// True when between 1 and 19 rows are selected; the upper bound is DefaultPanel2Percent,
		/// which is 20.
		/// </summary>
		public bool HasSelected
		{
			get
			{
				int selectedCount = this.m_MessagesGrid.GetSelectedCount();
				return selectedCount > 0 && selectedCount < DefaultPanel2Percent;
			}
		}

		#endregion

		#region IAceControl.GetMenuComponent, MenuClick

		/// <summary>
		/// Maps the grid hit-test area to a menu name: cells give "Cell", record and filter areas
		/// give "Main", and everything else gives "Group".
		/// </summary>
		protected override string GetMenuComponent(Point at)
		{
			GridArea area = m_MessagesGrid.HitTest(at.X, at.Y);
			switch (area)
			{
				case GridArea.Cell:
					return "Cell";

				case GridArea.Record:
				case GridArea.Filter:
					return "Main";

				default:
					return "Group";
			}
		}

		/// <summary>
		/// The grid handles the command first, then the base class.
		/// </summary>
		public override void MenuClick(string component, string cmd, string parm)
		{
			this.m_MessagesGrid.MenuClick(component, cmd, parm);

			base.MenuClick(component, cmd, parm);
		}

		#endregion


		/// <summary>
		/// Returns false until the manager is Active; ManagerStateChanged runs the load again once
		/// it is. After the base load it restores the fixed column, requests a new cluster id and
		/// sends one request.
		/// </summary>
		protected override bool InternalLoadFromElement()
		{
			if (AceMessagesManager.Instance.State != AceMessagesManagerState.Active)
				return false;

			if (!base.InternalLoadFromElement())
				return false;

			AddFixedClusterFields();
			Cluster.GetNewClusterId(true);
			this.BeginGettingMessages();
			return true;
		}

		#region Overriding

		/// <summary>
		/// Leaves base double-click handling out; the grid's DoubleClickBehaviour governs message
		/// opening.
		/// </summary>
		protected override void HandleDoubleClick(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Returns false without changes when the cluster already holds exactly this one item.
		/// Otherwise all elements are replaced by it, the issuer column is re-added, and a cluster
		/// change is raised.
		/// </summary>
		public override bool ReplaceActiveItem(Item item)
		{
			List<ClusterElement> elements = Cluster.Elements;

			if (elements != null && elements.Count == 1 && elements[0].Symbol == item.Symbol)
				return false;

			Cluster.Elements.Clear();
			this.Cluster.Add(item);
			this.AddFixedClusterFields();
			this.OnClusterChanged();
			return true;
		}

		#endregion

		#region IAceMessagesListener


		public string MessagesRequestId { get; set; }

		/// <summary>
		/// Set true by OnClusterItemsChanged and cleared when any batch is applied on the UI
		/// thread.
		/// </summary>
		public bool TotalRefreshRequest { get; set; }

		/// <summary>
		/// Three cases under the dictionary lock. An empty batch matters only when a total refresh
		/// is pending, and then clears the messages. A total refresh replaces the dictionary with
		/// the batch. Otherwise messages are merged: Terminate removes the id, unknown ids are
		/// added and collected for alerts, and known ids are replaced. For example, with {1,2}
		/// held, a batch of 2, 3 and Terminate 1 leaves {2,3} and alerts only for 3.
		/// </summary>
		public void OnMessagesRefresh(List<LanralinMessage> arrivedMesgs)
		{
			Trace.Assert(arrivedMesgs != null);

			if (!this.ActiveStatus)
				return;

			var mziBar = AceBase.Application.AceBar;
			if (mziBar == null || mziBar.IsDisposed)
				return;

			if (mziBar.InvokeRequired)
			{
				Action act = delegate()
					{
						this.OnMessagesRefresh(arrivedMesgs);
					};
				mziBar.BeginInvoke(act);
				return;
			}

			this.TotalRefreshRequest = false;
			List<LanralinMessage> toAdd = new List<LanralinMessage>();
			using (TimedLock.Lock(this.m_Messages))
			{
				if (arrivedMesgs.Count == 0)
				{
					if (!this.m_TotalRefresh)
						return;

					this.m_TotalRefresh = false;
					if (m_Messages.Count == 0)
						return;

					this.m_Messages.Clear();
				}
				else if (this.m_TotalRefresh)
				{
					// The batch is keyed by Id; ToDictionary throws if one batch holds the same id
					// twice.
					this.m_Messages = arrivedMesgs.ToDictionary(x => x.Id);
					this.m_TotalRefresh = false;
				}
				else
				{
					foreach (var m in arrivedMesgs)
					{
						if (m.MessageType == LanralinMessageType.Terminate)
						{
							m_Messages.Remove(m.Id);
							continue;
						}

						LanralinMessage old_m;
						if (!this.m_Messages.TryGetValue(m.Id, out old_m))
						{
							toAdd.Add(m);
							this.m_Messages.Add(m.Id, m);
						}
						else
						{
							// The new copy takes the read flag of the stored one, so a message
							// already read here stays read after the server resends it.
							m.Read = old_m.Read;
							this.m_Messages[m.Id] = m;
						}
					}
				}
			}

			this.RefillGrid();
			this.PreviewCurrentMessage();
			this.OnCaptionChanged();

			// Only messages added by an incremental batch can alert; a total refresh leaves the
			// list empty.
			if (toAdd != null)
			{
				if (this.ShowDesktopAlerts)
					foreach (var m in toAdd)
						this.AddDesktopAlert(m);
			}
		}

		/// <summary>
		/// Re-posts itself asynchronously to the AceBar thread. The HTML is used only if the
		/// current row still holds the same message instance it was requested for; otherwise the
		/// answer is dropped. The subject is added above the text.
		/// </summary>
		public void OnMessageHtmlTextReceived(LanralinMessage message, string text)
		{
			var mziBar = AceBase.Application.AceBar;
			if (mziBar == null)
				return;

			if (mziBar.InvokeRequired)
			{
				mziBar.BeginInvoke(this.m_OnMessageHtmlTextReceivedDelegate, new object[] { message, text });
				return;
			}

			GridEXRow row = m_MessagesGrid.GetRow();
			if (row == null)
				return;

			LanralinMessage m = row.DataRow as LanralinMessage;
			if (m == null || m != message)
				return;

			if (!row.Expanded)
				if (row.Group != null)
					row.Group.Expand();

			m_MessagePreviewWB.DocumentText = AddSubject(text, m.Subject);
		}

		/// <summary>
		/// The subject is HTML-encoded before being placed in front of the body. A subject with
		/// Hebrew is wrapped in a right-to-left, right-aligned div; otherwise "A&amp;B" becomes
		/// "A&amp;amp;B&lt;br&gt;" followed by the text.
		/// </summary>
		private static string AddSubject(string text, string subject)
		{
			string subjectHtml = System.Net.WebUtility.HtmlEncode(subject);
			if (Misc.ContainsHebrew(subject))
				return String.Format("<div dir=\"rtl\" align=\"right\">{0}</div><br>", subjectHtml) + text;

			return subjectHtml + "<br>" + text;
		}

		public void OnConnectToRssServer()
		{
		}


		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Removes this control from the manager singleton's listener and event lists, which
			// would otherwise keep it reachable, and detaches from Props. Exceptions from
			// disposing the grid are swallowed.
			if (disposing)
			{
				AceMessagesManager.Instance.UnRegisterMessagesListener(this);
				m_Properties.SourcesToShowChanged -= new SourcesCollectionChangedEventHandler(this.HandleSourcesToShowChanged);

				AceMessagesManager.Instance.SourceRemoved -= new LanralinMessageSourceRemovedHandler(HandleSourceRemoved);
				AceMessagesManager.Instance.StateChanged -= new EventHandler(ManagerStateChanged);

				if (components != null)
					components.Dispose();

				if (this.m_MessagesBL != null)
					this.m_MessagesBL.Clear();

				if (this.m_MessagesGrid != null)
				{
					try
					{
						this.m_MessagesGrid.Dispose();
					}
					catch
					{
					}
				}

				this.m_DAManager.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Designer

		/// <summary>
		/// Designer layout: the preview pane starts collapsed in a horizontal split, and the grid
		/// layout string is read from the resources. The grid's NewTab double-click value is
		/// replaced in the constructor.
		/// </summary>
		private void InitializeComponent()
		{
			Janus.Windows.GridEX.GridEXLayout messagesGridLayout = new Janus.Windows.GridEX.GridEXLayout();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AceMessagesControl));
			this.m_SplitContainer = new System.Windows.Forms.SplitContainer();
			this.m_MessagesGrid = new AceMessagesGrid(this);
			((System.ComponentModel.ISupportInitialize)(this.m_SplitContainer)).BeginInit();
			this.m_SplitContainer.Panel1.SuspendLayout();
			this.m_SplitContainer.Panel2.SuspendLayout();
			this.m_SplitContainer.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.m_MessagesGrid)).BeginInit();
			this.SuspendLayout();
			// 
			// m_SplitContainer
			// 
			this.m_SplitContainer.BackColor = System.Drawing.Color.LightSteelBlue;
			this.m_SplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_SplitContainer.Location = new System.Drawing.Point(0, 0);
			this.m_SplitContainer.Name = "m_SplitContainer";
			this.m_SplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// m_SplitContainer.Panel1
			// 
			this.m_SplitContainer.Panel1.Controls.Add(this.m_MessagesGrid);
			this.m_SplitContainer.Panel1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			// 
			// m_SplitContainer.Panel2
			// 
			this.m_SplitContainer.Panel2.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.m_SplitContainer.Panel2Collapsed = true;
			this.m_SplitContainer.Size = new System.Drawing.Size(857, 562);
			this.m_SplitContainer.SplitterDistance = 254;
			this.m_SplitContainer.SplitterWidth = 6;
			this.m_SplitContainer.TabIndex = 0;
			this.m_SplitContainer.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.HandleSplitContainerMouseDoubleClick);
			// 
			// m_MessagesGrid
			// 
			this.m_MessagesGrid.BuiltInTextsData = "<LocalizableData ID=\"LocalizableStrings\" Collection=\"true\">"
				+ "<GroupByBoxInfo>גרור לכאן כותרת של עמודה על מנת לקבץ לפיה.</GroupByBoxInfo></Lo" +
				"calizableData>";
			messagesGridLayout.LayoutString = resources.GetString("m_MessagesGrid_DesignTimeLayout.LayoutString");
			this.m_MessagesGrid.DesignTimeLayout = messagesGridLayout;
			this.m_MessagesGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_MessagesGrid.DoubleClickBehaviour = Solvelin.Ace.UI.DoubleClickBehaviour.NewTab;
			this.m_MessagesGrid.GroupByBoxVisible = false;
			this.m_MessagesGrid.GroupMode = Janus.Windows.GridEX.GroupMode.Expanded;
			this.m_MessagesGrid.HideSelection = Janus.Windows.GridEX.HideSelection.HighlightInactive;
			this.m_MessagesGrid.ImageColumnWidth = 18;
			this.m_MessagesGrid.Location = new System.Drawing.Point(0, 0);
			this.m_MessagesGrid.Name = "m_MessagesGrid";
			this.m_MessagesGrid.PublishedColumnWidth = 80;
			this.m_MessagesGrid.ReceivedColumnWidth = 80;
			this.m_MessagesGrid.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.m_MessagesGrid.RowHighlightInterval = 3000;
			this.m_MessagesGrid.Size = new System.Drawing.Size(857, 562);
			this.m_MessagesGrid.SourceColumnWidth = 200;
			this.m_MessagesGrid.SubjectColumnWidth = 350;
			this.m_MessagesGrid.TabIndex = 0;
			this.m_MessagesGrid.UseCompatibleTextRendering = true;
			// 
			// AceMessagesControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.m_SplitContainer);
			this.Name = "AceMessagesControl";
			this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.Size = new System.Drawing.Size(857, 562);
			this.m_SplitContainer.Panel1.ResumeLayout(false);
			this.m_SplitContainer.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.m_SplitContainer)).EndInit();
			this.m_SplitContainer.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.m_MessagesGrid)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion

		System.ComponentModel.IContainer components;
		System.Windows.Forms.SplitContainer m_SplitContainer;
		/// <summary>
		/// Stays null until InitializeMessagePreviewWB runs, which happens only once a preview
		/// location other than None applies.
		/// </summary>
		WebBrowser m_MessagePreviewWB;
		AceMessagesGrid m_MessagesGrid;
	}
}
