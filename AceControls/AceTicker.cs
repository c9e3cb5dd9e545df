/*
 * Shows rows of a data cluster as entries moving along a strip, scrolling horizontally or
 * vertically. Cluster updates are handled on the UI thread and turned into TickerItem objects,
 * which are queued in a TickerList. That list is shared with a Scroller, which draws into a
 * buffered surface that OnPaint copies to the screen. A rendering timer advances the scroller
 * while the core connection is Online, and a status timer publishes the queue length. Hover or
 * mouse-down suspends motion until the mouse leaves, the button is released or a one-shot timer
 * fires. Any change to the column list forces a new cluster id and clears the scroller's lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	[MziControl("פסנוע", "נתונים זורמים לאורך רצועה", "__ticker.png", MziControlUsage.All, "כלים")]
	[AceBridge(AceBridgeType.Simple)]
	[NeededTool("Solvelin.Ace.UI.ItemChooser")]
	[NeededTool("Solvelin.Ace.UI.FieldChooser")]
	[TypeConverter(typeof(MziControlTypeConverter))]
	public class AceTicker : AceRTControlBase, IFieldObjPropertiesControl
	{
		/// <summary>
		/// Created in the constructor and shared with m_TickerList. Most members dereference it
		/// without a null check, so it must exist before any of them run.
		/// </summary>
		Scroller m_Scroller;
		TickerList m_TickerList = new TickerList();
		/// <summary>
		/// Each tick advances the strip by calling Scroller.OnRenderingTimer; its interval comes
		/// from m_RenderingInterval, 20 ms by default.
		/// </summary>
		System.Windows.Forms.Timer m_RenderingTimer = new System.Windows.Forms.Timer();
		/// <summary>
		/// One-shot timer started by SuspendRendering; when it fires it resumes rendering, so a
		/// suspension lasts at most m_SuspendingInterval ms (30000 by default).
		/// </summary>
		System.Windows.Forms.Timer m_SuspeningTimer = new System.Windows.Forms.Timer();
		int m_RenderingInterval = 20;
		int m_SuspendingInterval = 30000;
		/// <summary>
		/// Every 500 ms it copies the scroller's queue length into WaitingInLine; it runs only
		/// while the control is active.
		/// </summary>
		System.Windows.Forms.Timer m_StatusTimer = new System.Windows.Forms.Timer();

		int m_WaitingInLine;
		[GlobalizedDisplayName("מחכים בתור")]
		[MziProperty(typeof(AceProgressBarToolStrip), "כללי")]
		public int WaitingInLine
		{
			get { return m_WaitingInLine; }
			set
			{
				// Raises OnPropertyChanged only on a real change, so the 500 ms status poll does
				// not fire a notification when the queue length stays the same.
				if (m_WaitingInLine != value)
				{
					m_WaitingInLine = value;
					OnPropertyChanged();
				}
			}
		}

		TickerDirection m_TickerDirection = TickerDirection.Auto;

        int m_SlowBufSize = 8;
        [GlobalizedDisplayName("גודל תור בניירות למהירות איטית")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(8)]
        [Saveable]
		public int	SlowBufSize
		{
			get { return m_SlowBufSize; }
			set { m_SlowBufSize = value; }
		}

		int m_FastBufSize = 16;
        [GlobalizedDisplayName("גודל תור בניירות למהירות גבוהה")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(16)]
        [Saveable]
		public int	FastBufSize
		{
			get { return m_FastBufSize; }
			set { m_FastBufSize = value; }
		}

		int m_SlowBufDelay = 3;
        [GlobalizedDisplayName("פיגור תור בשניות למהירות איטית")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(3)]
        [Saveable]
		public int	SlowBufDelay
		{
			get { return m_SlowBufDelay; }
			set { m_SlowBufDelay = value; }
		}

		int m_FastBufDelay = 5;
        [GlobalizedDisplayName("פיגור תור בשניות למהירות גבוהה")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(5)]
        [Saveable]
		public int	FastBufDelay
		{
			get { return m_FastBufDelay; }
			set { m_FastBufDelay = value; }
		}

		int m_OverflowBufDelay = 10;
        [GlobalizedDisplayName("מחיקת עדכונים ממתינים בשניות")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(10)]
        [Saveable]
		public int	OverflowBufDelay
		{
			get { return m_OverflowBufDelay; }
			set { m_OverflowBufDelay = value; }
		}

        int m_MaxSpeed = 8;
        [MziProperty]
        [GlobalizedDisplayName("כיוון תנועה")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(TickerDirection.Auto)]
        [Saveable]
        public TickerDirection TickerDirection
        {
            get { return m_TickerDirection; }
            set
            {
                // Setting the same value again does nothing, so the scroller keeps its current
                // orientation and direction.
                if (m_TickerDirection == value) return;
                m_TickerDirection = value;

                // Defaults are horizontal and left. Up and Down switch to vertical, and Right and
                // Down switch to Right. For example, Down gives Vertical with
                // ScrollerDirection.Right, and Left gives Horizontal with Left.
                ScrollerOrientation mOrientation = ScrollerOrientation.Horizontal;
                ScrollerDirection mDirection = ScrollerDirection.Left;

                // Auto keeps the scroller's current direction and picks vertical only when the
                // control is taller than it is wide.
                if (m_TickerDirection == TickerDirection.Auto)
                {
                    if (Width < Height)
                    {
                        mOrientation = ScrollerOrientation.Vertical;
                    }
                    mDirection = m_Scroller.ScrollerDirection;
                }
                if (m_TickerDirection == TickerDirection.Up || m_TickerDirection == TickerDirection.Down)
                {
                    mOrientation = ScrollerOrientation.Vertical;
                }
                if (m_TickerDirection == TickerDirection.Right || m_TickerDirection == TickerDirection.Down)
                {
                    mDirection = ScrollerDirection.Right;
                }


                m_Scroller.ScrollerOrientation = mOrientation;
                m_Scroller.ScrollerDirection = mDirection;
                // A vertical strip always uses Normal alignment, the same rule that OnResize
                // applies.
                if (mOrientation == ScrollerOrientation.Vertical)
                {
                    m_Scroller.ScrollerAlignment = ScrollerAlignment.Normal;
                }
                OnPropertyChanged();
            }
        }

        [Saveable]
        [GlobalizedDisplayName("תזוזה במהירות מקסימלית בפיקסלים")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(8)]
        public int MaxSpeed
		{
            get { return m_MaxSpeed; }
			set
			{
                if (m_MaxSpeed == value) return;
                m_MaxSpeed = value;
                // Values below 1 are clamped: setting 0 or -5 stores 1, so the scroller always
                // moves at least one pixel per step.
                if (m_MaxSpeed < 1)
                    m_MaxSpeed = 1;
                m_Scroller.MaxScrollSpeed = m_MaxSpeed;
			}
		}

        bool m_ReplaceExistingItems;
        [Saveable]
        [GlobalizedDisplayName("החלף ניירות קיימים בתור")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(false)]
        public bool ReplaceExistingItems
        {
            get { return m_ReplaceExistingItems; }
            set
            {
                // The flag is stored here and also pushed into the ticker list, which is where it
                // takes effect when items are queued.
                m_ReplaceExistingItems = value;
                m_TickerList.ReplaceExistingItems = value;
            }
        }

        public int ExtraBufferWidth
        {
            get
            {
                if (null != m_Scroller)
                    return m_Scroller.MaxStringWidth; 
                return 0;
            }
            set
            {
                if (null != m_Scroller && m_Scroller.MaxStringWidth == value)
                    return;
                // Values outside 40..2000 are ignored silently. After a change, the control's
                // size-changed handling runs with empty event args.
                if (value < 40 || value > 2000)
                    return;
                m_Scroller.MaxStringWidth = value;
                OnSizeChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Last known column count. It starts at 0, so the first cluster update that has columns
        /// clears and rebuilds the ticker state.
        /// </summary>
        int m_NumFields = 0;

        bool m_Debug;
		public bool Debug
		{
			get { return m_Debug; }
			// Switching debug mode clears both scroller lists and redraws, because FieldInfoList
			// gains or loses its two debug columns.
			set
			{
				m_Debug = value;
				m_Scroller.ClearRenderList();
				m_Scroller.ClearDisplayList();
				m_Scroller.Redraw();
				OnPropertyChanged();
			}
		}

		protected override bool InternalLoadFromElement()
		{
			// An inactive control loads nothing and returns false. InitCluster then resets the
			// columns to the four defaults before the base load runs.
			if (!ActiveStatus) return false;
			InitCluster();

			// The element is captured before the base load, so the column layout can still be read
			// from it afterward.
			XmlElement xmlElement = XmlElement;
			if (!base.InternalLoadFromElement())
				return false;

			//--fill cluster if empty
			if (Cluster.Columns.Count == 0 && xmlElement != null)
			{
				// Columns are rebuilt from the ColumnCollection child only when the base load left
				// the cluster with no columns.
				xmlElement = xmlElement.SelectSingleNode("ColumnCollection") as XmlElement;

				//--check the old layout
				var list = GetColumnsFromOldLayout(xmlElement);
				if (list != null)
					Cluster.Columns.AddRange(list);

				// Without the "name" field the load fails. Otherwise "name" is inserted at index 0
				// when absent, because updates drop any row whose name is empty.
				var fiName = CoreClient.GetFieldInfo("name");
				if (fiName == null)
					return false;

				if (!Cluster.Columns.Contains(fiName))
					Cluster.Columns.Insert(0, fiName);			//always must be first

				// A forced new cluster id follows any rebuild of the column set.
				Cluster.GetNewClusterId(forceNewID: true);
			}

			return true;
        }

        /// <summary>
        /// Replaces all cluster columns with name, last_known, last_known_pcg and updatetime, in
        /// that order, and gives updatetime an HH:mm:ss formatter. It also appends the "none" and
        /// "nototal" header options.
        /// </summary>
        void InitCluster()
        {
            List<string> fieldNames = new List<string>();
            fieldNames.Add("name");
            fieldNames.Add("last_known");
            fieldNames.Add("last_known_pcg");
            fieldNames.Add("updatetime");



            Cluster.Columns.Clear();
            FieldInfo fi;

            foreach (string fsymb in fieldNames)
            {
                fi = CoreClient.GetFieldInfo(fsymb);
                if (fsymb == "updatetime")
                {
                    fi.Formatter = new Lanralin.Core.Formatter("HH:mm:ss");
                }
                Cluster.Columns.Add(fi);
            }

            Cluster.HeadersOption.Add("none");
            Cluster.HeadersOption.Add("nototal");

        }

        public AceTicker()
        {
			// Opaque and AllPaintingInWmPaint are set because OnPaint copies the scroller's whole
			// buffer and draws no background.
			SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);

            m_SupportAccount = true;

			// The columns exist before the Scroller is built. The scroller and this control share
			// m_TickerList, so items added here are what the scroller shows.
			InitCluster();
			m_Scroller = new Scroller(this, m_TickerList);
			m_TickerList.ClearTickerItems();
			m_TickerList.ReplaceExistingItems = ReplaceExistingItems;
			m_Scroller.ClearRenderList();
			m_Scroller.ClearDisplayList();
			m_Scroller.Redraw();
			m_Scroller.MaxScrollSpeed = m_MaxSpeed;
            TilePosition = FrameWinTilePos.Tile;
        }

        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();
            m_Scroller.Redraw();
        }

        protected override void OnResize(System.EventArgs e)
		{
            // Auto mode picks the orientation from the aspect ratio: 300x40 becomes horizontal,
            // and 40x300 or a square becomes vertical.
            if (TickerDirection == TickerDirection.Auto)
            {

                if (Width > Height)
                {
                    m_Scroller.ScrollerOrientation = ScrollerOrientation.Horizontal;
                    m_Scroller.ScrollerAlignment = ScrollerAlignment.Stairs;
                }
                else
                {
                    m_Scroller.ScrollerOrientation = ScrollerOrientation.Vertical;
                    m_Scroller.ScrollerAlignment = ScrollerAlignment.Normal;
                }
            }
			// Alignment is set again for every mode: horizontal always ends as Stairs and vertical
			// as Normal, whatever the branch above chose.
			m_Scroller.ScrollerAlignment = ScrollerAlignment.Stairs;
			if(m_Scroller.ScrollerOrientation == ScrollerOrientation.Vertical)
			{
				m_Scroller.ScrollerAlignment = ScrollerAlignment.Normal;
			}
			base.OnResize (e);
		}

		public override string ToString()
		{
            return Caption;
        }

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			// Painting only copies the scroller's off-screen buffer; the scroller draws items on
			// its own schedule.
			m_Scroller.BufferedGraphics.Render(e.Graphics);
		}

		public override void NotifyEvent(AceApplicationEventArgs args)
		{
			// Theme-change events are dropped unless they carry title-bar caption data. Those that
			// pass go to the base handler.
			if (args.EventType == AceApplicationEventType.ThemeChange && !(args.EventData is TitleBarCaptionEventArgs))
			{
				return;
			}

            base.NotifyEvent(args);

			// After a view change, outside application loading, an article that holds only this
			// control has its title hidden.
			if (args.EventType != AceApplicationEventType.ViewChange) return;
			if (MziGui.Application.IsLoading) return;

			MziArticle vw = args.EventData1 as MziArticle;
			if (vw == null) return;
			if (vw.ControlViewCollection.Count > 1) return;

			vw.ShowTitle = false;
		}
		public override void OnClusterError(string err)
		{
			base.OnClusterError (err);
        }

        public override bool CanAcceptDragDrop(IDataObject data)
		{
			if (!base.CanAcceptDragDrop(data)) return false;

            // The symbol is taken from a dragged Item or ItemInfo. When neither is present, or the
            // object is null, symbol stays null and the drop is accepted.
            string symbol = null;
            if (data.GetDataPresent(typeof(Item)))
            {
                Item item = data.GetData(typeof(Item)) as Item;
                if (item != null) 
                    symbol = item.Symbol;
            }
            else if (data.GetDataPresent(typeof(ItemInfo)))
            {
                ItemInfo itemInfo = data.GetData(typeof(ItemInfo)) as ItemInfo;
                if (itemInfo != null) 
                    symbol = itemInfo.Symbol;
            }
            // With a symbol, the result depends on comparing it with this pattern through the rx_i
            // conversion.
            return symbol == null || symbol != (rx_i)"^(all|root|tasetade)$"; 
        }

        #region Order

        static FastOrder FastOrder
        {
            get { return FastOrder.Instance; }
        }

        protected override void HandleDoubleClick(object sender, EventArgs e)
        {
            // When fast-order double-click is off, the event goes to the base handling and no
            // order is sent.
            if (!IsDoubleClickFastOrder)
            {
                base.HandleDoubleClick(sender, e);
                return;
            }

            // The active item is the entry last hit by a left click. Without it, a Context, or a
            // non-empty "account" value, nothing is sent.
            Item item = GetActiveItem();
            if (null == item || null == Context || string.IsNullOrEmpty(Context["account"])) return;

            bool shiftKey = (ModifierKeys & Keys.Shift) != 0;

            Logger.WriteVerbose("AceTicker Doubleclick - Transmit Order");
            // The shared FastOrder instance gets a new Context for the current account before each
            // order, so it never keeps the account of another control.
            FastOrder.Context = new Context(Context["account"]);

            // Holding Shift during the double-click passes true as the last argument. A failed
            // order is only logged.
            if (false == FastOrder.ApplyOrder(this, item, 0, 0, "", "", shiftKey))
            {
                Logger.WriteVerbose("AceTicker - Transmit Order for {0} {1} fail", item.FullSymbol, Context.Symbol);
            }
        }

        #endregion


        protected override void OnControlActivate(bool firstTime)
		{
			base.OnControlActivate (firstTime);

			// Handlers are attached only on the first activation. Later activations reuse them, so
			// ticks never run twice.
			if(firstTime)
			{
				m_RenderingTimer.Interval = m_RenderingInterval;
				m_RenderingTimer.Tick += new EventHandler(RenderingTimer_Tick);
				m_SuspeningTimer.Interval = m_SuspendingInterval;
                m_SuspeningTimer.Tick += new EventHandler(m_SuspeningTimer_Tick);
                OnCaptionChanged(); 
                m_StatusTimer.Interval = 500;
				m_StatusTimer.Tick += new EventHandler(StatusTimer_Tick);
			}

			// Every activation clears and redraws the strip and starts the rendering and status
			// timers. It also enables the cluster, so updates arrive only while the control is
			// active.
			Cluster.GetNewClusterId(forceNewID: true);		// in case of LogOn As
			m_Scroller.ClearRenderList();
			m_Scroller.ClearDisplayList();
			m_Scroller.Redraw();
			m_RenderingTimer.Start();
			m_StatusTimer.Start();

			m_StartRenderingOnConnect = false;
			Cluster.Enabled = true;
		}

		protected override void OnControlDeactivated()
		{
			// Deactivation clears the reconnect flag, so a later connect does not restart
			// rendering. The suspend timer is left as it is.
			m_StartRenderingOnConnect = false;

			base.OnControlDeactivated();
			m_RenderingTimer.Stop();
			m_StatusTimer.Stop();		
			Cluster.Enabled=false;
		}

		private void StatusTimer_Tick(object sender, EventArgs e)
		{
			WaitingInLine = m_Scroller.WaitingInLine;
        }

        void m_SuspeningTimer_Tick(object sender, EventArgs e)
		{
			// The timer stops itself on its first tick. Rendering resumes only if it is still
			// stopped, so a resume that already happened is not repeated.
			m_SuspeningTimer.Stop();
			if(m_RenderingTimer.Enabled)
				return;
			ResumeRendering();
		}

		/// <summary>
		/// Moves the "updatetime" column to the end of the list. For example, [name, updatetime,
		/// last_known] becomes [name, last_known, updatetime]. When it is already last, the method
		/// returns unchanged.
		/// </summary>
		void OnFieldListChanged()
		{
			if (!ActiveStatus) return;

            FieldInfo fiPrev = null;
            FieldInfoList lstFields = Cluster.Columns;
            for (int i = 0; i < lstFields.Count; i++)
            {
                fiPrev = Cluster.Columns[i];
                if (fiPrev.Symbol == "updatetime")
                {
                    if (i != lstFields.Count - 1)
                    {
                        break;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            // When no column is named updatetime, fiPrev ends as the last column, and removing and
            // re-adding it keeps the order. An empty list leaves fiPrev null.
            if (null == fiPrev)
                return;

            Cluster.Columns.Remove(fiPrev);
            Cluster.Columns.Add(fiPrev);
        }

        FieldInfoList m_EmptyFieldInfoList = new FieldInfoList();

        #region Fields Debugging

        static string DebugInSymbol = "ticker_debug_in";
        static internal string DebugOutSymbol = "ticker_debug_out";

        public FieldInfoList FieldInfoList
        {
            get
            {
                if (Cluster.Columns == null)
                    return m_EmptyFieldInfoList;
                // In debug mode each call returns a new list: the cluster columns followed by the
                // two debug columns that hold the time each item came in and went out.
                if (m_Debug)
                {
                    FieldInfoList mFieldInfoList = new FieldInfoList();
                    mFieldInfoList.AddRange(Cluster.Columns);
                    mFieldInfoList.Add(new FieldInfo(DebugInSymbol, "Debug"));
                    mFieldInfoList.Add(new FieldInfo(DebugOutSymbol, "Debug Out"));
                    return mFieldInfoList;
                }
                else
				{
                    return Cluster.Columns;
                }
            }
        }

        #endregion

        #region Context-Menu

        /// <summary>
        /// Set by OnMouseDown. It is Point.Empty when the last click hit no item.
        /// </summary>
        Point m_HitPoint = Point.Empty;

        public override List<ICommand> GetCurrentCommands(object caller)
        {
            // The hit item is resolved again from the last mouse-down point every time a menu is
            // built, so the delete command targets the entry under that click.
            m_HitItem = m_Scroller.GetHitItem(m_HitPoint) as TickerItem;
            List<ICommand> list = base.GetCurrentCommands(caller);

            if (FieldInfoList == null || FieldInfoList.Count == 0)
                return list;

            // Item and field commands are added only for an active control and a null caller.
            if (this.ActiveStatus && null == caller)
            {
                if (null != m_HitItem)
                {
                    ICommand deleteHitItem = new AceSimpleCommand(Util.Locale.GetString("מחק נייר " + m_HitItem.Item.Symbol), "Solvelin.Ace.UI.Resources.delete.png;Mzi", this, "DeleteItem");
                    list.Add(deleteHitItem);
                }
                // One submenu entry per column except "name", because the name column must stay.
                // The command strings match the DeleteItem and RemoveField methods.
                AceSimpleCommand cmn = new AceSimpleCommand("מחק שדה", null, this, string.Empty);
                foreach (FieldInfo fi in FieldInfoList)
                {
                    if (fi.Symbol == "name")
                        continue;

                    ICommand command = new AceSimpleCommand(fi.FullSymbol, "Solvelin.Ace.UI.Resources.delete.png;Mzi", this, "RemoveField", fi);
                    cmn.AddSubCommand(command);
                }
                list.Add(cmn);

                list.Add(AceSeparatorCommand.Instance);
            }

            return list;
        }

        void DeleteItem(Item item)
        {
            if (item == null)
                return;

            // The item leaves the cluster, then gets a new id, then leaves the ticker list. Both
            // scroller lists are then cleared, so the item is not drawn from either list again.
            Cluster.Remove(item);
            OnClusterChanged();
            

            Cluster.GetNewClusterId(forceNewID: true);
			m_TickerList.DeleteItem(item);
            m_Scroller.ClearRenderList();
            m_Scroller.ClearDisplayList();
            m_Scroller.Redraw();
        }

        public void RemoveField(FieldInfo f)
        {
            // A missing field is not an error; the cluster still gets a new id and the columns are
            // reordered.
            if (Cluster.Columns.Contains(f))
            {
                Cluster.Columns.Remove(f);
            }

            Cluster.GetNewClusterId(forceNewID: true);
            
			OnFieldListChanged();
			m_Scroller.Redraw();
		}

        public void RemoveField(string symbol)
        {
            if (Cluster == null)
                return;

            var fis = Cluster.Columns;
            if (fis == null)
                return;

            // Matching here is exact and case-sensitive, unlike GetFieldById. An unknown symbol
            // does nothing.
            var fi = fis.Find(item => { return (item.Symbol == symbol); });
            if (fi == null)
                return;

            RemoveField(fi);
        }

        public void ColumnProperties(string symbol)
        {
            if (Cluster == null)
                return;

            FieldInfoList fis = Cluster.Columns;
            if (null == fis)
                return;

            FieldInfo fi = fis.Find((item) => { return item.Symbol == symbol; });
            if (null == fi)
                return;

            // Opens the property editor for the column that has this exact symbol.
            FieldObjProperties column = new FieldObjProperties(this, fi);
            MziGui.Application.ShowPropertiesForObject(column);
        }



        #endregion

        #region Datafeed

        public override void OnClusterUpdate(ClusterUpdates updates)
        {
            // Ticker items and scroller lists are touched only on the UI thread; an update from
            // another thread is re-sent there with a blocking Invoke and handled, base included,
            // by the re-entered call.
            if (MziGui.Application.AceBar.InvokeRequired)
            {
                Action mAction = () => { OnClusterUpdate(updates); };
                MziGui.Application.AceBar.Invoke(mAction);
                return;
            }

            base.OnClusterUpdate(updates);

            // A change in column count discards every queued item and both scroller lists, because
            // existing items hold values for the old columns. It also puts updatetime last again.
            if (Cluster.Columns.Count != m_NumFields)
            {
                m_NumFields = Cluster.Columns.Count;
                m_TickerList.ClearTickerItems();
                m_Scroller.ClearRenderList();
                m_Scroller.ClearDisplayList();
                OnFieldListChanged();
            }

            // While the cluster is collecting, whole rows arrive together. Otherwise only changed
            // cells arrive, and each changed item is rebuilt.
            if (Cluster.IsCollecting)
                AddCollectingUpdates(updates);
            else
                AddUpdates(updates);
        }

        /// <summary>
        /// Expects the cells in ascending row order. Each rise in RowIndex flushes the item being
        /// built and starts a new one. For example, cells in rows 1, 1, 2 give two items.
        /// </summary>
        void AddCollectingUpdates(ClusterUpdates updates)
        {
            int currentRowIndex = 0;
            TickerItem tickerItem = null;
            foreach (ClusterCellUpdate cu in updates.Cells)
            {
                // Cells in row 0 or column 0 are skipped.
                if (cu.ColumnIndex == 0 || cu.RowIndex == 0) continue;

                if (cu.RowIndex > currentRowIndex)
                {
                    AddPrevCollectedUpdate(tickerItem);
                    tickerItem = new TickerItem(cu.Item);
                    currentRowIndex = cu.RowIndex;
                }
                if (tickerItem == null) continue;

                Field f = cu.Field;
                string newValue = cu.Value;
                // An empty or "!error!" value blanks that field. In the name column it instead
                // discards the whole row until the next row starts.
                if (string.IsNullOrEmpty(newValue) || newValue.StartsWith("!error!", StringComparison.Ordinal))
                {
                    if (f.Symbol == "name")
                    {
                        tickerItem = null;		// don't add items that are not sold!
                        continue;
                    }

                    newValue = "";
                }
                tickerItem.SetValue(f.FullSymbol, newValue);
                tickerItem.SetStance(f.FullSymbol, cu.Stance.StyleString());
            }
            // The last row has no following row to flush it, so it is added here. The cluster
            // bounds are then set to the update's row count.
            AddPrevCollectedUpdate(tickerItem);
            Cluster.SetBounds(updates.RowsCount, -1, -1, -1);
        }

        /// <summary>
        /// Null items, such as rows dropped for an empty name, are skipped. In debug mode each item
        /// is stamped with its arrival time before being queued.
        /// </summary>
        void AddPrevCollectedUpdate(TickerItem ti)
        {
            if (ti != null)
            {
                if (m_Debug)
                {
                    ti.SetValue(DebugInSymbol, "I@" + DateTime.Now.ToString("HH:mm:ss"));
                    ti.SetValue(DebugOutSymbol, "N/A");
                }

                m_TickerList.AddTickerItem(ti);
            }
        }

        void AddUpdates(ClusterUpdates updates)
        {
            // Only cells with a previous value count, so the first values of a cell are not queued
            // here. The HashSet makes an item that changed in several cells queue once.
            HashSet<Item> items = new HashSet<Item>();
            foreach (ClusterCellUpdate cu in updates.Cells)
            {
                if ((cu.ColumnIndex == 0) || (cu.RowIndex == 0) || (cu.PrevValue == null))
                    continue;

                items.Add(cu.Item);
            }

            foreach (Item i in items)
            {
                TickerItem ti = new TickerItem(i);
                bool allConstructed = true;
                // Each item is rebuilt from the latest value of every column, not only the changed
                // cells. For example, a change in last_known still queues name, last_known_pcg and
                // updatetime too.
                foreach (Field f in Cluster.Columns)
                {
                    ClusterCellUpdate lastcu = Cluster.GetLastUpdatedCell(i, f);
                    // If a column has no value yet, or the name is empty or an error, the item is
                    // not queued.
                    if (null == lastcu)
                    {
                        allConstructed = false;
                        break;
                    }

                    string newValue = lastcu.Value;
                    if (string.IsNullOrEmpty(newValue) || newValue.StartsWith("!error!", StringComparison.Ordinal))
                    {
                        if (f.Symbol == "name")
                        {
                            allConstructed = false;
                            break;
                        }
                        else
                        {
                            newValue = "";
                        }
                    }
                    ti.SetValue(f.FullSymbol, newValue);
                    ti.SetStance(f.FullSymbol, lastcu.Stance.StyleString());
                }
                if (m_Debug)
                {
                    ti.SetValue(DebugInSymbol, "I@" + DateTime.Now.ToString("HH:mm:ss"));
                    ti.SetValue(DebugOutSymbol, "N/A");
                }
                if (allConstructed)
                    m_TickerList.AddTickerItem(ti);
            }
        }

        #endregion

        #region Timers

        /// <summary>
        /// Stops the strip and starts the one-shot timer, so motion comes back after
        /// SuspendingInterval even without a mouse event.
        /// </summary>
        public void SuspendRendering()
        {
            m_RenderingTimer.Stop();
            m_SuspeningTimer.Start();
        }

        public void ResumeRendering()
        {
            // Also clears the reconnect flag, so a later connect does not start rendering again.
            m_StartRenderingOnConnect = false;
            m_SuspeningTimer.Stop();
            m_RenderingTimer.Start();
        }

        #endregion

        #region TickerItemBase Properties & Methods

		public Item HitItem
		{
			get
			{
				if (m_HitItem == null) return null;
				return m_HitItem.Item;
			}
		}

        /// <summary>
        /// Updated by a left click on an entry or when a menu is built. The hit item drives
        /// GetActiveItem, double-click orders and DeleteHitItem.
        /// </summary>
        TickerItem m_HitItem;

        public override Item GetActiveItem()
        {
            return HitItem;
        }

        #endregion

        /// <summary>
        /// Hover is the default: the strip stops while the pointer rests on it and restarts when
        /// the pointer leaves.
        /// </summary>
        TickerSuspendMode m_SuspendMode = TickerSuspendMode.Hover;

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown (e);
			if(m_SuspendMode == TickerSuspendMode.MouseDown)
				SuspendRendering();

			TickerItemBase tib = m_Scroller.GetHitItem(e.Location);
			if(tib == null)
			{
				// A click on empty strip space clears the hit point, while the last hit item is
				// kept.
				m_HitPoint = Point.Empty;
				return;
			}
			// The point is kept for any mouse button, so a right click feeds the menu hit test.
			// Only a left click changes m_HitItem.
			m_HitPoint = new Point(e.X, e.Y);
			if(e.Button != MouseButtons.Left) return;
			if(tib is TickerItem)
			{
				if(m_HitItem != tib)
				{
					m_HitItem = tib as TickerItem;		// don't take messages!
					if(m_HitItem != null)
					{
                        Logger.WriteInfo("click on " + m_HitItem.Item.Symbol);
					}
				}
			}
			else if(tib is TextTickerItem)
			{
				AceMessage msg = (tib as TextTickerItem).AceMessage;
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove (e);
		}

		protected override void OnMouseHover(EventArgs e)
		{
			base.OnMouseHover (e);
			if(m_SuspendMode == TickerSuspendMode.Hover)
			{
				SuspendRendering();
				this.Cursor = Cursors.Hand;
			}
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave (e);
			if(m_SuspendMode == TickerSuspendMode.Hover)
			{
				ResumeRendering();
				this.Cursor = Cursors.Default;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp (e);
			// Every mouse-up resumes rendering, whatever the suspend mode, including a hover
			// suspension.
			ResumeRendering();
		}

        /// <summary>
        /// Case-insensitive search over FieldInfoList, including the debug columns when they are
        /// on; returns null when there is no match.
        /// </summary>
        Field GetFieldById(string id)
        {
            foreach (FieldInfo fi in FieldInfoList)
            {
                if (fi.Symbol.Equals(id, StringComparison.OrdinalIgnoreCase))
                    return fi;
           }
            return null;
        }

		public bool AllowSuspend
		{
            get
            {
                // Hover reads as false here. Setting false selects None, not Hover, so this setter
                // can turn hover suspension off.
                return m_SuspendMode == TickerSuspendMode.MouseDown;
            }
            set
            {
                m_SuspendMode = value ? TickerSuspendMode.MouseDown : TickerSuspendMode.None;
            }
		}

        [MziProperty]
        [Saveable]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("השהית תנועה")]
        [DefaultValue(TickerSuspendMode.Hover)]
        public TickerSuspendMode SuspendMode
        {
            get
            {
                return m_SuspendMode;
            }
            set
            {
                m_SuspendMode = value;
            }
        }

		[Saveable]
		[GlobalizedDisplayName("Rendering Interval")]
		[GlobalizedCategory("Properties")]
        [DefaultValue(20)]
		public int RenderingInterval
		{
			get { return m_RenderingTimer.Interval; }
			set
			{
				// A running timer is stopped and restarted so that the new interval applies.
				// m_RenderingInterval is kept in step, because the first activation copies it into
				// the timer.
				if(m_RenderingTimer.Interval != value)
				{
					bool bEnabled = m_RenderingTimer.Enabled;
					m_RenderingTimer.Stop();
					m_RenderingTimer.Interval = value;
					m_RenderingInterval = value;
					if(bEnabled)
						m_RenderingTimer.Start();
				}
			}
		}

		[Saveable]
		[GlobalizedDisplayName("Suspending Interval")]
		[GlobalizedCategory("Properties")]
        [DefaultValue(30000)]
		public int SuspendingInterval
		{
			get { return m_SuspeningTimer.Interval; }
			set
			{
                // Values outside 1000..600000 ms, that is 1 second to 10 minutes, are ignored.
                if (value < 1000 || value > 600000)
                    return;
				m_SuspendingInterval = value;
				m_SuspeningTimer.Interval = value;
			}
		}

        #region Connection management

		private void RenderingTimer_Tick(object sender, EventArgs e)
		{
			// This check runs first, so a control with no parent form never stops its timer or
			// sets the reconnect flag.
			if (ParentForm == null)
                return;	// the control is in the catalog!
			// Any connection status other than Online stops the strip and sets
			// m_StartRenderingOnConnect, so OnConnectToCore restarts it later.
			if (CoreClient.GetConnectionStatus() != ConnectionStatus.Online)
			{
				m_RenderingTimer.Stop();
				m_StartRenderingOnConnect = true;
				return;
			}
			// When Online, the scroller moves the strip one step.
			m_Scroller.OnRenderingTimer();
		}

        bool m_StartRenderingOnConnect;

        protected override bool OnConnectToCore()
		{
			if(base.OnConnectToCore())
			{
				// Only a stop caused by a lost connection restarts rendering here. Off the UI
				// thread, the restart is posted without waiting and the method returns true at
				// once.
				if(m_StartRenderingOnConnect)
				{
					if (MziGui.Application.AceBar.InvokeRequired)
					{
						Action mAction = () => { ResumeRendering(); };
						MziGui.Application.AceBar.BeginInvoke(mAction);
						return true;
					}
					ResumeRendering();
				}
				return true;
			}
			return false;
		}

        #endregion

        public override void MenuClick(string component, string cmd, string parm)
        {
            // Each command is routed by its name, with parm as the field symbol. Anything not
            // matched here goes to the base handler.
            if (string.IsNullOrEmpty(cmd))
                return;
            if (cmd == "DeleteField")
            {
                RemoveField(parm);
            }

            else if (cmd == "ColumnProperties")
            {
                ColumnProperties(parm);
            }
            else if (cmd == "DeleteHitItem" && null != m_HitItem)
            {
                DeleteItem(m_HitItem.Item);
                m_HitItem = null;
            }
            else
            {
                base.MenuClick(component, cmd, parm);
            }

        }

        /// <summary>
        /// Builds one menu entry per column except "name" (matched case-insensitively), each
        /// issuing DeleteField(symbol). Indexes count only included columns: [name, last_known,
        /// updatetime] gives GetFieldsToDelete0 and GetFieldsToDelete1.
        /// </summary>
        protected LanralinAttribsList GetFieldsToDelete()
        {
            int index = 0;
            LanralinAttribsList attribsList = new LanralinAttribsList();
            foreach (FieldInfo fi in FieldInfoList)
            {
                if (fi.Symbol.Equals("name", StringComparison.OrdinalIgnoreCase))
                    continue;

                Dictionary<string, object> aoe = new Dictionary<string, object>();
                string name = String.Format("GetFieldsToDelete{0}", index);
                string command = String.Format("DeleteField({0})", fi.Symbol);
                aoe.Add("name", name);
                aoe.Add("command", command);
                aoe.Add("text", fi.Name);
                attribsList.Add(aoe);
                index++;
            }
            return attribsList;
        }

        /// <summary>
        /// Same shape as GetFieldsToDelete, but it includes every column, name among them, and each
        /// entry issues ColumnProperties(symbol).
        /// </summary>
        protected LanralinAttribsList GetAllFields()
        {
            int index = 0;
            LanralinAttribsList attribsList = new LanralinAttribsList();
            foreach (FieldInfo fi in FieldInfoList)
            {
                Dictionary<string, object> aoe = new Dictionary<string, object>();
                string name = String.Format("GetAllFields{0}", index);
                string command = String.Format("ColumnProperties({0})", fi.Symbol);
                aoe.Add("name", name);
                aoe.Add("command", command);
                aoe.Add("text", fi.Name);
                attribsList.Add(aoe);
                index++;
            }
            return attribsList;
        }

        protected LanralinAttribsList GetHitItemToDelete()
        {
            LanralinAttribsList attribsList = new LanralinAttribsList();
            // With no selected entry the list is empty, so no delete entry appears.
            if (m_HitItem == null)
                return attribsList;

            Dictionary<string, object> aoe = new Dictionary<string, object>();
            string name = "GetHitItemToDelete";
            string command = String.Format("DeleteHitItem({0})", m_HitItem.Item.Symbol);
            aoe.Add("name", name);
            aoe.Add("command", command);
            aoe.Add("text", string.Format("מחק נייר {0}", m_HitItem.Name));
            attribsList.Add(aoe);

            return attribsList;
        }

        protected override void Dispose(bool disposing)
        {
            // Each timer is stopped before it is disposed and then set to null. The scroller is
            // disposed last.
            if (disposing)
            {
                if (null != m_RenderingTimer)
                {
                    m_RenderingTimer.Stop();
                    m_RenderingTimer.Dispose();
                    m_RenderingTimer = null;
                }
                if (null != m_SuspeningTimer)
                {
                    m_SuspeningTimer.Stop();
                    m_SuspeningTimer.Dispose();
                    m_SuspeningTimer = null;
                }
                if (null != m_StatusTimer)
                {
                    m_StatusTimer.Stop();
                    m_StatusTimer.Dispose();
                    m_StatusTimer = null;
                }
                if (null != m_Scroller)
                    m_Scroller.Dispose();
                m_Scroller = null;
            }
            base.Dispose(disposing);

        }
		#region LANRALIN v5.0


        public void SetFormat(FieldInfo fi, string format)
		{
			if (fi == null)
				return;
			// When the format string is unchanged, no new formatter, cluster id or redraw is made.
			if(fi.Formatter != null)
				if(fi.Formatter.FormatString == format)
					return;

			// A new formatter changes how existing values look, so the cluster gets a new id and
			// both scroller lists are cleared before redrawing.
			fi.Formatter = new Formatter(format);
			Cluster.GetNewClusterId(forceNewID: true);
			m_Scroller.ClearRenderList();
			m_Scroller.ClearDisplayList();
            m_Scroller.Redraw();
        }

		public override void SetContext(FieldInfo fi, string context)
		{
			base.SetContext (fi, context);
			// After the base updates the field's context, the strip is cleared and redrawn.
			m_Scroller.ClearRenderList();
			m_Scroller.ClearDisplayList();
			m_Scroller.Redraw();
		}

		#endregion
		
	}
}
