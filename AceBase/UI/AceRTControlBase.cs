/*
 * Shows a cluster of items and chains from the core client, with its columns and an optional
 * account context, in a base panel that other panels derive from. Users change the cluster by
 * drag-and-drop, right-click menus, choosers, title-bar links and cluster files. The constructor
 * creates and registers a cluster owned by the control, and most edits end with GetNewClusterId
 * and OnClusterChanged, which refresh the caption. Item, bridge and account changes travel between
 * panels through SyncManager under the article, bridge and account sync names, with GetSyncValue
 * and SetSyncValue as the exchange points. Layout XML is applied late: LoadFromElement only
 * records a pending item and flags, and InternalLoadFromElement rebuilds the cluster and bridges
 * once the core is connected and the control is active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Core = Lanralin.Core;
using Solvelin.Ace.Util;
using System.Xml.Linq;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Derived panels change how drops, choices and item changes land in their cluster by
    /// overriding the virtual hooks, such as OnAddToCluster, OnReplaceCluster, SetActiveItem,
    /// GetColumnIndexFromPoint and SetTemplateContext. The non-virtual code keeps cluster
    /// registration, sync groups and layout state consistent around those hooks.
    /// </summary>
    public class AceRTControlBase : AceControlBase, IClusterUser, ICoreInfoUser, ICoreClientBase, ILanralinSyncable, IChoosableControl
    {
        #region Class Data Members
        /// <summary>
        /// The shared core client singleton, taken in the constructor. It stays null in the
        /// designer, because the constructor returns before assigning it.
        /// </summary>
        private ICoreClient m_CoreClient;
        /// <summary>
        /// The cluster this control owns. The Cluster setter requires its Owner to be this control.
        /// Dispose unregisters it and sets it to null, so members that can run after disposal check
        /// Cluster for null.
        /// </summary>
        private ClientCluster m_Cluster;
        /// <summary>
        /// Starts at the same value as the DefaultValue attribute on ItemType. StartupInitialized
        /// passes it to AceBase.GetLastActiveItem to pick the item a single-item panel restores.
        /// </summary>
        private ItemType m_ItemType = (ItemType)0xFFFF;
        /// <summary>
        /// A chain symbol that PortfolioOnly inserts so the part of the query before it yields
        /// nothing. RemoveAccountFromCluster looks for it, together with the "&amp;" before it, to
        /// undo that.
        /// </summary>
        private const string NoChain = "internal_nochain";
		/// <summary>
		/// When false, GetTitleCaption returns an empty string, so the caption is made only of the
		/// filter and account links.
		/// </summary>
		protected bool m_SupportItems = true;
        /// <summary>
        /// False here. Derived panels set it to turn on account drops, the account title link, the
        /// account menu entries and account sync. While it is false, LinkAccount always reports
        /// NoLink and its setter does nothing.
        /// </summary>
        protected bool m_SupportAccount = false;

        /// <summary>
        /// A static cache shared by every instance. Each entry pairs a template's full path with
        /// its display caption, sorted by caption. LoadClusterTemplates replaces the whole list and
        /// never edits it in place.
        /// </summary>
        private static List<Tuple<string, string>> m_ClusterTemplates = new List<Tuple<string, string>>();

        /// <summary>
        /// Another panel to take drawing styles from. The ControlToStyle getter falls back to this
        /// control when the field is null.
        /// </summary>
        private AceRTControlBase m_ControlToStyle;
        /// <summary>
        /// Null means the application-wide HighlightTime applies. GetXmlElement then removes the
        /// attribute, so the saved layout keeps following the application option.
        /// </summary>
        private double? m_HighlightTime; // Seconds to HighLight
        /// <summary>
        /// The cache behind GetRelatedItemsFields, shared by all panels. OnConnected resets it to
        /// null.
        /// </summary>
        private static Core.FieldChainList m_RelItemsFields = null;
        /// <summary>
        /// The effect HandleDragOver gives a drag with none of the matched key combinations held,
        /// for example a plain left-button drag.
        /// </summary>
        private DragDropEffects m_DefaultDragDropEffect = DragDropEffects.Copy;
        /// <summary>
        /// Set by HandleDragOver when the right mouse button is held during the drag.
        /// HandleDragDrop then opens the choice menu instead of dropping at once.
        /// </summary>
        private bool m_RightMouseDrop;
        /// <summary>
        /// The path of the last cluster file loaded or saved. The argument-free SaveCluster writes
        /// back to it without asking.
        /// </summary>
        private string m_ClusterFileName;
        /// <summary>
        /// The folder under the user's application data where the cluster open and save dialogs
        /// start. The folder is created before each dialog opens.
        /// </summary>
        protected static string m_ClustersFolder = "Clusters";
        /// <summary>
        /// Maps symbols from old layouts to current field symbols. It is built lazily from
        /// FieldsConvert.xml on first use and shared by every instance.
        /// </summary>
        private static Dictionary<string, string> m_OldFieldSymbols = null;
        /// <summary>
        /// A delegate built once, on first need, and reused each time OnConnectToCore has to
        /// marshal DoLoadFromElement to the UI thread.
        /// </summary>
        private VoidDelegateVoid m_DoLoadFromElementDelegate;
        /// <summary>
        /// The next palette position, shared by all panels. GetSyncColor advances it and wraps it
        /// back to 0 after the last color.
        /// </summary>
        private static int m_CurrentColorIdx = 0;
        /// <summary>
        /// The color tag of this panel's bridge group, or Color.Empty when the panel is not linked.
        /// It is written to and read from the Color attribute of the layout's Sync element.
        /// </summary>
        private Color m_SyncButtonColor = Color.Empty;
        /// <summary>
        /// The four colors given out in turn to new bridge groups.
        /// </summary>
        private static List<Color> m_AvailableColors = new List<Color> { Color.FromArgb(0xB7,0,0), Color.FromArgb(35, 143, 0), Color.FromArgb(113, 5, 232), Color.FromArgb(246, 160, 2) };

        /// <summary>
        /// These five caches are filled while the alert submenus are built by GetItemAlerts,
        /// GetAlertTemplates, GetClusterAlerts and GetClusterAlertTemplates. They are read back
        /// when a numbered alert command runs, and MenuClick clears them all afterwards.
        /// </summary>
        private Core.Alert[] m_ItemAlerts;
        private AlertTemplateInfo[] m_AlertTemplates;
        private Core.Alert[] m_ClusterAlerts;
        /// <summary>
        /// The cluster string that cluster alerts are keyed on. Null means it is not computed yet,
        /// or the join gave no string. In that case the cluster alert commands do nothing.
        /// </summary>
        private string m_AlertsClusterString;
        private AlertTemplateInfo[] m_ClusterAlertTemplates;

        /// <summary>
        /// The backing field of SyncToArticle. LoadFromElement and OverrideFromElement write it
        /// directly, so the setter's joining of the article sync group does not run during a layout
        /// load.
        /// </summary>
        private bool m_SyncToArticle;
        /// <summary>
        /// A per-panel override of the account link mode. Null means the panel follows the
        /// application's LinkAccountsMode, and GetXmlElement then leaves the LinkAccount attribute
        /// out.
        /// </summary>
        private LinkAccountsOptions? m_LinkAccount;
        /// <summary>
        /// Ids of bridge destinations read from the layout but not yet connected.
        /// SetBridgesfromLayout removes each id it resolves and keeps the rest for later attempts.
        /// </summary>
        private HashSet<string> m_PendingBridges = new HashSet<string>();

        /// <summary>
        /// Parses a title-bar link event into the link's type, symbol and text. When the event data
        /// is not a TitleBarCaptionEventArgs, every property stays null, and NotifyEvent then
        /// ignores the event because Type is empty.
        /// </summary>
        private class TitleLinkArgs
        {
            public TitleLinkArgs(object data)
            {
                TitleBarCaptionEventArgs teA = data as TitleBarCaptionEventArgs;
                if (teA == null)
                    return;

                EventArgs = teA;
                Text = teA.Text;
                // Ids look like "Type-Symbol", for example "Chain-123" gives Type "Chain" and
                // Symbol "123". "Account-" gives Type "Account" and a null Symbol. An id with no
                // '-' gives only Type, and Symbol stays null.
                int idx = teA.Id.IndexOf('-');
                if (idx >= 0)
                {
                    Type = teA.Id.Substring(0, idx);
                    if (idx < (teA.Id.Length - 1))
                        Symbol = teA.Id.Substring(idx + 1);
                }
                else
                    Type = teA.Id;
            }

            public TitleBarCaptionEventArgs EventArgs { get; set; }
            public string Type { get; set; }
            public string Symbol { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Tells DropItems what to do with the bridge from the drag source before it applies the
        /// dropped items: leave it, create it, or remove it.
        /// </summary>
        protected enum BridgeAction
        {
            None,
            Add,
            Remove
        }
        #endregion

        #region Data members of clsInfoControl

        /// <summary>
        /// Builds one menu entry per cached template. Each entry has a name, the command
        /// "OpenClusterTemplate(&lt;full path&gt;)" and the caption as its text. For a file named
        /// A.template, the name is "OpenClusterTemplateA.template". ItemMenuClick receives that
        /// path back as parm.
        /// </summary>
        public LanralinAttribsList GetClusterTemplates()
        {
            // An empty cache is loaded again on each call. When there are no templates, the folder
            // is re-read every time.
            if (m_ClusterTemplates.Count == 0)
                LoadClusterTemplates();
            
            LanralinAttribsList l = new LanralinAttribsList();
            foreach (var t in m_ClusterTemplates)
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                string name = string.Format("OpenClusterTemplate{0}", Path.GetFileName(t.Item1));
                string cmd = string.Format("OpenClusterTemplate({0})", t.Item1);
                item.Add("name", name);
                item.Add("command", cmd);
                item.Add("text", t.Item2);
                l.Add(item);
            }
            return l;
        }

        /// <summary>
        /// Opens the template file as a floating article in this control's mesh. The current
        /// cluster's query text, from Cluster.ToString(), is passed along with it.
        /// </summary>
        public void OpenClusterTemplate(string file)
        {
            AceBase.OpenFloatingTemplate(MziMesh.GetMesh(this), file, Cluster.ToString());
        }

        /// <summary>
        /// Uses the same lazy load as GetClusterTemplates. With no template files, every read goes
        /// back to the folder.
        /// </summary>
        public bool HasClusterTemplates
        {
            get
            {
                if (m_ClusterTemplates.Count == 0)
                    LoadClusterTemplates();
                return (m_ClusterTemplates.Count > 0);
            }
        }

        private static bool LoadClusterTemplates()
        {
            // Templates come from the user's Templates\Clusters folder. A file that fails to load
            // is skipped with a warning, and its caption falls back to the file name.
            var files = AceFile.Instance.GetUserFiles(null, Path.Combine("Templates", "Clusters"), "*.template");
            // With no files found, the existing cache is left untouched and false is returned.
            if (files == null || files.Count == 0)
                return false;
            var templates = new List<Tuple<string, string>>();
            foreach (var f in files)
            {
                var atrt = new MziArticle();
                if (!atrt.LoadArticleFromFile(f.FullName))
                {
                    atrt.Close();
                    Logger.WriteWarning("LoadClusterTemplates: failed to load template file {0}", f.FullName);
                    continue;
                }
                // The caption is taken from the loaded view's Caption first, then from its
                // control's display name. Only when both are null is the file name used.
                var caption = atrt.CurrentControlView?.Caption;
                if (caption == null)
                    caption = (atrt.CurrentControlView?.MziControl as AceControlBase)?.ControlDisplayName;
                atrt.Close();
                templates.Add(Tuple.Create(f.FullName, caption ?? Path.GetFileNameWithoutExtension(f.Name)));
            }
            // string.CompareTo is culture-sensitive, so templates are listed in the user's
            // alphabetical order of captions.
            templates.Sort((x, y) => x.Item2.CompareTo(y.Item2));
            // The new list replaces the cache outright. Templates that no longer load drop out
            // instead of lingering.
            m_ClusterTemplates = templates;
            Logger.WriteInfo("LoadClusterTemplates - loaded {0} templates", templates.Count);
            return true;
        }
		
        #endregion

        #region Default constructor
        /// <summary>
        /// In the designer, no core client or cluster is made, so m_Cluster stays null there. The
        /// drag handlers are hooked recursively only on child controls that exist when the
        /// constructor runs.
        /// </summary>
        public AceRTControlBase()
        {
            if (InDesignMode)
                return;
            // Each instance registers itself as a core-client user and gets a cluster created with
            // an empty query and this control as owner. Owning it is what the Cluster setter later
            // insists on.
            m_CoreClient = Lanralin.CoreClient.CoreClient.Instance;
            m_Cluster = m_CoreClient.CreateCluster("", this);
            CoreClient.RegisterCoreClientUser(this);
            // The cluster is registered only if CreateCluster returned one. Dispose reverses both
            // registrations.
            if (m_Cluster != null)
                m_CoreClient.RegisterCluster(m_Cluster);
            // Set drag-drop events.
            SetDragOverEvent(this, true);
            SetDragDropEvent(this, true);
        }
        #endregion

        protected ICoreClient CoreClient => m_CoreClient;

        public virtual ClientCluster Cluster
        {
            get => m_Cluster;
            set
            {
                // Setting the same cluster again does nothing. The old cluster is unregistered
                // from the core client before the new one is registered, and both steps happen
                // under the core client's lock.
                if (m_Cluster == value)
                    return;
                lock (m_CoreClient.SyncObject)
                {
                    if (m_Cluster != null)
                        m_CoreClient.UnRegisterCluster(m_Cluster);
                    m_Cluster = value;
                    if (m_Cluster != null)
                    {
                        // A cluster must be created with this control as its owner. A foreign
                        // cluster throws, but only after m_Cluster has already been replaced and
                        // the old one unregistered.
                        if (m_Cluster.Owner != this)
                        {
                            AceLogger.WriteError("AceRTControlBase Cluster: invalid owner");
                            throw new AceException("AceRTControlBase Cluster: invalid owner");
                        }
                        m_CoreClient.RegisterCluster(m_Cluster);
                    }
                }
                // OnClusterChanged runs after the lock is released, so caption updates and
                // ClusterChanged handlers never run while holding the core client's SyncObject.
                OnClusterChanged();
            }
        }
        
        /// <summary>
        /// The getter returns null while there is no cluster, as in the designer or after Dispose.
        /// The setter then returns without doing anything.
        /// </summary>
        public virtual Core.Context Context
        {
            get =>  m_Cluster?.Context;
            set
            {
                if (Cluster == null)
                    return;
                var newCtx = value;
                // The context counts as unchanged when both are null or both have the same Symbol.
                // In that case the new context, cluster id, caption refresh and account sync are
                // all skipped.
                if ((newCtx == null && Cluster.Context == null) || (newCtx != null && Cluster.Context != null && Cluster.Context.Symbol == newCtx.Symbol))
                    return;

				m_Cluster.Context = newCtx;
				// Setting an account on an empty multi-item panel adds "#" so that the account's
				// holdings are shown. Single-item panels never get it.
				if (!IsEmptyContext(newCtx) && m_Cluster.Elements.Count == 0 && !IsSingleItem)
					m_Cluster.Add(new Item("#"));
                // OnContextChanged runs before a new id is requested, so the element contexts it
                // rewrites for the new account are already in place when GetNewClusterId runs.
                OnContextChanged(newCtx);
                Cluster.GetNewClusterId(true);
                OnClusterChanged();
                // This raises a property change so the new account is written to the saved layout.
                OnPropertyChanged(); // to save accounts
                // Only linked panels push their new account to the page or zone account group.
                // Unlinked panels keep the change to themselves.
                if (LinkAccount != LinkAccountsOptions.NoLink)
                    Sync(AceBase.AccountSyncName);
            }
        }

        /// <summary>
        /// A null context and one whose Symbol is empty both count as having no account.
        /// </summary>
        protected static bool IsEmptyContext(Core.Context ctx) => ctx == null || string.IsNullOrEmpty(ctx.Symbol);

        /// <summary>
        /// Rewrites the element list so the account's portfolio "#" appears as the context type
        /// asks. Each of the three handled cases first strips any earlier portfolio part, so
        /// calling it again does not stack elements. For example, HoldingsInCluster turns [A] into
        /// [A, &amp;, #], and running it again on that still gives [A, &amp;, #]. A new cluster id
        /// is requested whatever the type.
        /// </summary>
        protected void FixClusterFromContextType(ContextClusterType ctype)
        {
            switch (ctype)
            {
                case ContextClusterType.ClusterOnly:
                    RemoveAccountFromCluster();
                    break;
                case ContextClusterType.HoldingsInCluster:
                    RemoveAccountFromCluster();
                    // "&" is only joined to the end of a non-empty cluster. On an empty cluster,
                    // HoldingsInCluster leaves the portfolio out completely.
                    if (m_Cluster.Elements.Count > 0) 
                    {
                        m_Cluster.Elements.Add(new ClusterElement("&", ClusterElementKind.TopOperator, null));
                        m_Cluster.Elements.Add(new ClusterElement("#", ClusterElementKind.Chain, null)); // the portfolio itself
                    }
                    break;
                case ContextClusterType.PortfolioOnly:
                    RemoveAccountFromCluster();
                    // With existing elements this builds "... & internal_nochain + #". The first
                    // part is cut down to nothing, so the result is only the portfolio. On an
                    // empty cluster, "#" alone is added.
                    if (m_Cluster.Elements.Count > 0) 
                    {
                        m_Cluster.Elements.Add(new ClusterElement("&", ClusterElementKind.TopOperator, null));
                        m_Cluster.Elements.Add(new ClusterElement(NoChain, ClusterElementKind.Chain, null));
                        m_Cluster.Elements.Add(new ClusterElement("+", ClusterElementKind.TopOperator, null));
                    }
                    m_Cluster.Elements.Add(new ClusterElement("#", ClusterElementKind.Chain, null)); // the portfolio itself
                    break;
            }
            m_Cluster.GetNewClusterId(true);
        }

        /// <summary>
        /// Trace for [A, &amp;, internal_nochain, +, #]. At i=2, the chain and the "&amp;" before
        /// it are removed, giving [A, +, #] and i=0. At i=2, "#" is removed, i becomes 1, and the
        /// "+" at index 1 is removed too, leaving [A]. This undoes both PortfolioOnly and
        /// HoldingsInCluster.
        /// </summary>
        private void RemoveAccountFromCluster()
        {
            // Removing an element steps i back so the loop re-reads the same slot. When "#" is
            // removed, the "&" or other top operator just before it is removed too. This keeps the
            // query from ending on a dangling operator.
            for (int i = 0; i < m_Cluster.Elements.Count; i++)
            {
                ClusterElement e = m_Cluster.Elements[i];
                if (e.Symbol == "#")
                {
                    m_Cluster.Elements.RemoveAt(i--);
                    // After the first RemoveAt, i points at the element that came before "#". The
                    // i > 0 check means an operator at position 0 is never removed.
                    if (i > 0 && m_Cluster.Elements[i].Kind == ClusterElementKind.TopOperator) 
                        m_Cluster.Elements.RemoveAt(i--);
                }
                else if (e.Symbol == NoChain && i > 0 && m_Cluster.Elements[i - 1].Kind == ClusterElementKind.TopOperator && m_Cluster.Elements[i - 1].Symbol == "&")
                {
                    // An internal_nochain chain is only removed together with the "&" in front of
                    // it, because PortfolioOnly always adds the pair. After this, i steps back by
                    // 2 to stay on the next unvisited element.
                    m_Cluster.Elements.RemoveRange(i - 1, 2); // remove the "top and" and the chain itself
                    i -= 2;
                }
            }
        }

        protected virtual void RemoveAccountFields()
        {
        }

        protected virtual void AddAccountFields()
        {
        }

        public virtual void SetContext(FieldInfo fi, string context)
        {
            Context ctx = null;
            if (!string.IsNullOrEmpty(context))
            {
                // Outer braces are removed and then one "}" is put back, which is the ending the
                // lexer expects. An empty string sets a null context, and a parse failure leaves
                // the field unchanged.
                context -= (rx)"^\\s*\\{(.*)\\s*\\}$" / "$1";
                // For example "{abc}" becomes "abc" and then "abc}". Text without braces such as
                // "abc" is left alone by the pattern and also ends up as "abc}".
                context += "}";
                FCLexer lexer = new FCLexer(context);
                
                ctx = new Context("");
                if (!Core.Cluster.ParseContext(ctx, lexer))
                    return;
            }
            // The field's context is changed in place and the cluster id renewed, but
            // OnClusterChanged is not raised, so the caption is not refreshed here.
            fi.Context = ctx;
            Cluster.GetNewClusterId(true);
        }

        /// <summary>
        /// In single-item mode the panel shows one item that is swapped rather than added to. The
        /// flag switches DropItems, SetActiveItem, the chooser checks, the drop menus, the title
        /// links and the cluster alert templates into that mode.
        /// </summary>
        public bool IsSingleItem { get; set; } = false;

        #region Data Properties
        /// <summary>
        /// The setter is protected, so only derived panels choose their item type. The layout
        /// stores it because of Saveable.
        /// </summary>
        [Saveable]
        [DefaultValue((ItemType)0xFFFF)]
        public ItemType ItemType
        {
            get => m_ItemType;
            protected set => m_ItemType = value;
        }

        public bool SupportAccount => m_SupportAccount;


		/// <summary>
		/// Resolves Default into a concrete choice. Any trading mode other than None gives
		/// OpenOrderFeedSmallControl, and None gives OpenDetailsControl. Any other stored behavior
		/// passes through unchanged.
		/// </summary>
		protected static FastOrderOptions.DoubleClickBehavior DoubleClickBehavior
		{
			get
			{
				var behavior = AceBase.ApplicationOptions.FastOrderOptions.doubleClickBehavior;
                
				if (behavior == FastOrderOptions.DoubleClickBehavior.Default)
				{
					if (AceBase.ApplicationOptions.TradingMode != TradingModeOptions.None)
						behavior = FastOrderOptions.DoubleClickBehavior.OpenOrderFeedSmallControl;
					else
						behavior = FastOrderOptions.DoubleClickBehavior.OpenDetailsControl;
				}
				return behavior;
			}
		}

		/// <summary>
		/// True only while the trade helper is connected and the resolved double-click behavior is
		/// something other than opening the details window.
		/// </summary>
		protected static bool IsDoubleClickFastOrder
		{
			get
			{
				if (!AceBase.TradeHelper.Connected)
					return false;
				return !(DoubleClickBehavior == FastOrderOptions.DoubleClickBehavior.OpenDetailsControl);
			}
		}

        public virtual void OnClusterId(string clusterId)
        {
        }

        /// <summary>
        /// Pushes the active item to the article group, when the panel follows its article, and to
        /// bridge destinations.
        /// </summary>
        public virtual void OnClusterItemsChanged()
        {
            Sync();
        }

        /// <summary>
        /// The article sync is sent only when SyncToArticle is set. The bridge sync is sent every
        /// time.
        /// </summary>
        protected void Sync()
        {
            if (SyncToArticle)
                Sync(AceBase.ArticleSyncName);
            Sync(AceBase.BridgeSyncName);
        }

        public virtual void OnClusterError(string err)
        {

        }

        public virtual void OnHierarchyChanged()
        {
            OnCaptionChanged();
        }

        /// <summary>
        /// May be called off the UI thread. It then re-posts itself to the application bar with
        /// BeginInvoke and returns. On the UI thread, it refreshes the article title only for an
        /// active, undisposed panel that has a context. That context's account must equal the given
        /// one, or the given account must be null, which matches every panel that has a context.
        /// </summary>
        public virtual void OnAccountName(string account)
		{
			if (MziGui.Application.AceBar.InvokeRequired)
			{
				Action a = delegate { OnAccountName(account); };
				MziGui.Application.AceBar.BeginInvoke(a);
				return;
			}
			if (Context == null || (account != null && Context["account"] != account))
				return;
			if (!ActiveStatus || IsDisposed)
				return;
			var atrt = MziArticle.GetArticle(this);
			atrt?.RefreshText();
		}  

        [Category("AceRT")]
        public event EventHandler ClusterChanged;

        /// <summary>
        /// The caption updates before ClusterChanged subscribers run. While an item is pending,
        /// OnCaptionChanged does nothing, but the event still fires.
        /// </summary>
        protected virtual void OnClusterChanged()
        {
            OnCaptionChanged();
            ClusterChanged?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnClusterUpdate(ClusterUpdates updates)
        {

        }

        #region Drag-Drop

        #region HandleDoubleClick
	    /// <summary>
	    /// The active item is the pending item if there is one, otherwise the cluster's first item.
	    /// With neither, the double click is ignored.
	    /// </summary>
	    protected override void HandleDoubleClick(object sender, EventArgs e)
        {
        
            Item item = GetActiveItem();
            if (item == null)
                return;
			ShowItemDialog(item);
             
        }

		/// <summary>
		/// Headers never open a dialog. The time DetailsWindow.Show takes is logged at verbose
		/// level.
		/// </summary>
		public virtual void ShowItemDialog(Item item, bool alt = false)
		{
			if (item == null || item is ItemHeader)
				return;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            DetailsWindow.Instance.Show(this, item, alt);
            sw.Stop();
            Logger.WriteVerbose("ShowItemDialog took {0}", sw.ElapsedMilliseconds);
		}

        #endregion

        #region Drag-Drop Logic

        /// <summary>
        /// Returns this control when no other panel has been set.
        /// </summary>
        public AceRTControlBase ControlToStyle
        {
            get => m_ControlToStyle ?? this;
            set => m_ControlToStyle = value;
        }

        /// <summary>
        /// Looks the style up in the current skin under this control's StyleID. A null field passes
        /// a null symbol.
        /// </summary>
        public DrawStyle GetDrawStyle(string elementsPath, Core.Field field, string stance)
        {
            return AceSkinManager.Instance.CurrentSkin.GetDrawStyle(StyleID, this, elementsPath, field?.Symbol, stance);
        }

        /// <summary>
        /// Empty without an active item. When the core client has no name for the item, its symbol
        /// is used.
        /// </summary>
        public string CurrentItemName
        {
            get
            {

                Item item = GetActiveItem();
                if (item == null)
                    return string.Empty;

                string name = CoreClient.GetItemName(item.Symbol);
                if (string.IsNullOrEmpty(name))
                    return item.Symbol;
                else
                    return name;
            }
        }

        /// <summary>
        /// Empty without an active item. When the item info or its ViewType is missing, "s" is
        /// returned.
        /// </summary>
        public string CurrentItemViewType
        {
            get
            {
                Item item = GetActiveItem();
                if (item == null)
                    return String.Empty;

                ItemInfo cii = CoreClient.GetItemInfo(item.Symbol);
                if (cii == null || cii.ViewType == null)
                    return "s";

                return cii.ViewType.ToString();
            }
        }

        /// <summary>
        /// The symbol of the pending item or the cluster's first item, or an empty string when
        /// there is neither.
        /// </summary>
        public string CurrentItemSymbol
        {
            get
            {
                Item item = GetActiveItem();
                if (item == null)
                    return String.Empty;

                return item.Symbol;
            }
        }

        /// <summary>
        /// Design mode always reads NaN. Otherwise the panel's own value wins, falling back to the
        /// application option while unset. The setter takes a plain double, so once a value is set
        /// this property cannot return the panel to the fallback.
        /// </summary>
        [GlobalizedCategory("AceRT")]
        [GlobalizedDisplayName("Highlight Time (seconds)")]
        [DefaultValue(null)]
        [Saveable]
        public double HighlightTime
        {
            get => DesignMode ? double.NaN : (m_HighlightTime ?? AceBase.ApplicationOptions.HighlightTime);
            set => m_HighlightTime = value;
        }

        /// <summary>
        /// A static format test: true when the data carries any of the listed item, field or bridge
        /// types. Unlike CanAcceptDragDrop, it ignores Locked, the "Cluster" string format and
        /// account contexts.
        /// </summary>
        public static bool CanAcceptObjects(IDataObject data)
        {
            // Check for Item.
            if (data.GetDataPresent(typeof(Item)))
                return true;

            // Check for ItemInfo.
            if (data.GetDataPresent(typeof(ItemInfo)))
                return true;

            // Check for ItemList.
            if (data.GetDataPresent(typeof(ItemList)))
                return true;

            // Check for ItemInfoList.
            if (data.GetDataPresent(typeof(ItemInfoList)))
                return true;

            // Check for Field.
            if (data.GetDataPresent(typeof(Field)))
                return true;

            if (data.GetDataPresent(typeof(FieldList)))
                return true;

            if (data.GetDataPresent(typeof(DragBridgeData)))
                return true;

            return false;
        }

        /// <summary>
        /// Adds or removes HandleDragOver on the control and, recursively, on every child it holds
        /// now. Removal works even with a new delegate object, because .NET delegates to the same
        /// method and target compare equal.
        /// </summary>
        private void SetDragOverEvent(Control c, bool set)
        {
            if (set)
                c.DragOver += new DragEventHandler(HandleDragOver);
            else
                c.DragOver -= new DragEventHandler(HandleDragOver);

            foreach (Control child in c.Controls)
                SetDragOverEvent(child, set);
        }

        /// <summary>
        /// The same recursive hook-up as SetDragOverEvent, applied to the DragDrop event.
        /// </summary>
        private void SetDragDropEvent(Control c, bool set)
        {
            if (set)
                c.DragDrop += new DragEventHandler(HandleDragDrop);
            else
                c.DragDrop -= new DragEventHandler(HandleDragDrop);

            foreach (Control child in c.Controls)
                SetDragDropEvent(child, set);
        }

        public DragDropEffects DefaultDragDropEffect
        {
            get => m_DefaultDragDropEffect;
            set => m_DefaultDragDropEffect = value;
        }

        protected bool RightMouseDrop => m_RightMouseDrop;

        /// <summary>
        /// Called from HandleDragDrop and, through AceSimpleCommand, from the right-click menu
        /// entries. Each menu entry stores its own replace flag and bridge action.
        /// </summary>
        protected virtual void DropItems(IDataObject data, bool replace, BridgeAction bridgeAction)
        {
            // When both an item list and a single item are present, the list is used, except in
            // single-item panels, where the single item wins.
            ItemList newilist = data.GetData(typeof(ItemList)) as ItemList;
            Item newitem = data.GetData(typeof(Item)) as Item;
            // Check for cluster. Takes precedence over anything else.
            string sCluster = data.GetData("Cluster") as string;
            // A dropped cluster string comes before items and bridge actions, so no bridge is
            // made.
            if (!string.IsNullOrEmpty(sCluster))
            {
                DropCluster(sCluster);
                OnClusterChanged();
                return;
            }
            IMziControl sourceControl = data.GetData(typeof(IMziControl)) as IMziControl;

            // Bridge changes happen before the items are applied.
            if (bridgeAction == BridgeAction.Add)
                AddBridgeToMe(sourceControl);
            else if (bridgeAction == BridgeAction.Remove)
                RemoveBridgeFromMe(sourceControl);

            // In a single-item panel a dropped item goes through ReplaceActiveItem.
            // OnClusterChanged is not called here, because SetActiveItem raises it when the item
            // really changes.
            if (IsSingleItem && newitem != null)
            {
                ReplaceActiveItem(newitem);
                return;
            }

            // An empty cluster always takes a replace, so the first drop never joins items onto
            // nothing.
            if (Cluster == null || Cluster.Elements.Count == 0)
                replace = true;

            if (newilist != null)
            {
                if (replace)
                    OnReplaceCluster(newilist);
                else
                    OnAddToCluster(newilist);
            }
            else if (newitem != null)
            {
                if (replace)
                    OnReplaceCluster(newitem);
                else
                    OnAddToCluster(newitem);
            }
            OnClusterChanged();
        }

        /// <summary>
        /// Parses the query into the existing cluster. Any exception from Parse is caught and
        /// reported as false, and then no new id is requested and no change event fires.
        /// </summary>
        public bool SetCluster(string query)
        {
            try
            {
                Cluster.Parse(query);
                Cluster.GetNewClusterId(true);
                OnClusterChanged();
                return true;
            }
            catch
            {
                return false;
            }
        }

        protected virtual void DropCluster(string cluster)
        {
            try
            {
                // Columns and header options are kept across the parse, so only the element list
                // changes. The old context is merged into the parsed one.
                FieldInfoList prevFields = new FieldInfoList();
                prevFields.AddRange(Cluster.Columns);
                HashSet<string> prevHo = new HashSet<string>(Cluster.HeadersOption);
                Context octx = Cluster.Context;
                
                Cluster.Parse(cluster);
                Cluster.Columns.Clear();
                Cluster.Columns.AddRange(prevFields);
                Cluster.HeadersOption = new HashSet<string>(prevHo);
                Cluster.Context = Context.MergeContexts(octx, Cluster.Context);

                Cluster.GetNewClusterId(true);
            }
            catch (Exception e)
            {
                // A bad query is only logged. DropItems still raises OnClusterChanged after this
                // returns.
                AceLogger.WriteException(e, "Bad cluster dropped: " + cluster);
            }
        }

        /// <summary>
        /// True when any top-level operator is a context intersect "$&amp;" or a context union
        /// "$+". Other operators do not count.
        /// </summary>
        private bool ClusterHasContextOperator()
        {
            foreach (ClusterElement e in Cluster.Elements)
            {
                if (e.Kind == ClusterElementKind.TopOperator)
                {
                    if (e.Symbol == "$&" || e.Symbol == "$+")
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A list takes precedence over a single item. Data with neither does nothing.
        /// </summary>
        protected void DeleteItems(IDataObject data)
        {
            ItemList newilist = data.GetData(typeof(ItemList)) as ItemList;
            Item newitem = data.GetData(typeof(Item)) as Item;

            if (newilist != null)
                OnDeleteFromCluster(newilist);
            else if (newitem != null)
                OnDeleteFromCluster(newitem);
        }

        /// <summary>
        /// Hands the data to OnIntersectCluster, which is empty in this class. The menu entry that
        /// calls this is created disabled.
        /// </summary>
        protected void IntersectItems(IDataObject data)
        {
            ItemList newilist = data.GetData(typeof(ItemList)) as ItemList;
            Item newitem = data.GetData(typeof(Item)) as Item;

            if (newilist != null)
                OnIntersectCluster(newilist);
            else if (newitem != null)
                OnIntersectCluster(newitem);
        }

        protected virtual void OnAddToCluster(ItemList itemList)
        {
            Cluster.AddRange(itemList);
        }

        protected virtual void OnAddToCluster(Item item)
        {
            Cluster.Add(item);
        }

        /// <summary>
        /// This overload raises OnClusterChanged itself after clearing and refilling. The
        /// single-item overload below leaves that to its caller.
        /// </summary>
        protected virtual void OnReplaceCluster(ItemList itemList)
        {
            Cluster.Clear();
            Cluster.AddRange(itemList);
            OnClusterChanged();
        }

        protected virtual void OnReplaceCluster(Item item)
        {
            Cluster.Clear();
            Cluster.Add(item);
        }

        /// <summary>
        /// Removes each item in turn, then renews the id and raises OnClusterChanged once for the
        /// whole list.
        /// </summary>
        protected virtual void OnDeleteFromCluster(ItemList itemList)
        {
            foreach (Item item in itemList)
                Cluster.Remove(item);
            Cluster.GetNewClusterId(true);
            OnClusterChanged();
        }

        protected virtual void OnDeleteFromCluster(Item item)
        {
            Cluster.Remove(item);
            Cluster.GetNewClusterId(true);
            OnClusterChanged();
        }

        protected virtual void OnIntersectCluster(ItemList itemList)
        {
        }

        protected virtual void OnIntersectCluster(Item item)
        {
        }

        protected virtual void DropFields(IDataObject data, bool replace, int columnIndex)
        {
            FieldInfoList flist = data.GetData(typeof(Core.FieldInfoList)) as Core.FieldInfoList;
            FieldInfo newf = data.GetData(typeof(FieldInfo)) as FieldInfo;

            // With no columns yet, the drop always replaces. A single field is copied into a
            // one-item list so both cases share one path.
            if (Cluster == null || Cluster.Columns == null || Cluster.Columns.Count == 0)
                replace = true;
            if (flist == null && newf != null)
            {
                flist = new Core.FieldInfoList();
                flist.Add(new FieldInfo(newf));
            }

            if (flist != null)
            {
                if (replace)
                    OnReplaceFields(flist);
                else
                    OnInsertFields(columnIndex, flist);
            }
        }

        /// <summary>
        /// Clears the columns, then adds a new FieldInfo built from each dropped one.
        /// </summary>
        protected virtual void OnReplaceFields(Core.FieldInfoList fieldInfoList)
        {
            Cluster.Columns.Clear();
            Core.FieldInfoList newClst = new Core.FieldInfoList();
            foreach (Core.FieldInfo fi in fieldInfoList)
                newClst.Add(new FieldInfo(fi));
            Cluster.AddFields(newClst);
        }

        /// <summary>
        /// An index of -1, meaning no column under the drop point or the "add" menu entry, appends
        /// at the end. Any other index goes to InsertFields.
        /// </summary>
        protected virtual void OnInsertFields(int index, Core.FieldInfoList fieldInfoList)
        {
            Core.FieldInfoList newClst = new Core.FieldInfoList();
            foreach (Core.FieldInfo fi in fieldInfoList)
                newClst.Add(new FieldInfo(fi));
            if (index == -1)
                Cluster.AddFields(newClst);
            else
                Cluster.InsertFields(index, newClst);
        }

        /// <summary>
        /// Only the dropped context's Symbol is kept. Setting Context goes through the property, so
        /// captions, the cluster id and account sync follow as for any account change.
        /// </summary>
        protected void IntersectAccount(Core.Context account)
        {
            if (account == null)
                throw new AceNullParameterException("account");

            Core.Context newCtx = new Core.Context(account.Symbol);
            // "$&" is added only when the cluster already holds a context operator, so it joins
            // that operator chain.
            if (ClusterHasContextOperator())
                Cluster.Elements.Add(new ClusterElement("$&", ClusterElementKind.TopOperator, null));
            Context = newCtx;
        }

        /// <summary>
        /// Unlike IntersectAccount, the "$+" operator is added every time, before the account is
        /// set.
        /// </summary>
        protected void UnionAccount(Core.Context account)
        {
            if (account == null)
                throw new AceNullParameterException("account");

            Cluster.Elements.Add(new ClusterElement("$+", ClusterElementKind.TopOperator, null));
            Context = new Core.Context(account.Symbol);
        }
		
        /// <summary>
        /// Chosen from the account drop menu with link set to true or false. The link mode is set
        /// before the context, so the Context setter decides about account sync with the new mode.
        /// An account with an empty Symbol clears the context.
        /// </summary>
        protected void ChangeAccount(Core.Context account, bool link)
        {
            if (account == null)
                throw new AceNullParameterException("account");

            if (!link)
                LinkAccount = LinkAccountsOptions.NoLink;
            else
                LinkAccount = AceBase.ApplicationOptions.LinkAccountsMode;

            if (string.IsNullOrEmpty(account.Symbol))
                Context = null;
            else
                Context = new Core.Context(account.Symbol);
        }

        /// <summary>
        /// An empty ItemList or an empty Item does not count. An ItemFooter in the data always
        /// does, even though DropItems reads only ItemList and Item.
        /// </summary>
        public virtual bool IsDragDropClusterKind(IDataObject data)
        {
            //Check for cluster. Takes precedence over anything else.
            if (data.GetDataPresent("Cluster"))
                return true;
            
            if (data.GetDataPresent(typeof(ItemList)))
            {
                ItemList newilist = data.GetData(typeof(ItemList)) as ItemList;
                if (newilist != null && newilist.Count > 0)
                    return true;
            }
            if (data.GetDataPresent(typeof(Item)))
            {
                Item newitem = data.GetData(typeof(Item)) as Item;
                if (newitem != null && !newitem.IsEmpty)
                    return true;
            }

            if (data.GetDataPresent(typeof(ItemFooter)))
                return true;

            return false;
        }

        public virtual bool IsDragDropFieldKind(IDataObject data)
        {
            if (data.GetDataPresent(typeof(Core.FieldInfoList)))
                return true;

            if (data.GetDataPresent(typeof(FieldInfo)))
                return true;

            return false;
        }

        /// <summary>
        /// A locked panel refuses everything. Bridge drags are accepted only from another article,
        /// and only between a bridge source and a bridge destination. Account contexts are accepted
        /// only when SupportAccount is set.
        /// </summary>
        public override bool CanAcceptDragDrop(IDataObject data)
        {
            if (Locked)
                return false;

            if (data.GetDataPresent(typeof(DragBridgeData)))
            {
                DragBridgeData dbd = data.GetData(typeof(DragBridgeData)) as DragBridgeData;
                MziArticle atrt = MziArticle.GetArticle(this);
                if (atrt == null || atrt.Equals(dbd.Article))
                    return false;
                return IsBridgeable(dbd.BridgeControl, this);
            }
            return (IsDragDropClusterKind(data) || IsDragDropFieldKind(data) || SupportAccount && data.GetDataPresent(typeof(Core.Context)));
        }

        /// <summary>
        /// Derived grids return the column under the point. -1 here means no column, so field drops
        /// append.
        /// </summary>
        protected virtual int GetColumnIndexFromPoint(int x, int y)
        {
            return -1;
        }

        /// <summary>
        /// Routes to the same handler as a direct DragDrop event.
        /// </summary>
        public override void DropTheDrag(object sender, DragEventArgs drgevent)
        {
            HandleDragDrop(sender, drgevent);
        }

        /// <summary>
        /// Order of precedence: bridge data, then the right-button menu, then cluster data, then
        /// field data, then an account context. Only the first matching kind is applied.
        /// </summary>
        protected virtual void HandleDragDrop(object sender, DragEventArgs e)
        {
            // Check that the data being dragged is in an acceptable format.
            IDataObject data = e.Data;
            // Data this panel refuses is passed to the article's DragEventsDispatcher instead of
            // being dropped here.
            if (!CanAcceptDragDrop(data))
            {
                MziArticle atrt = MziArticle.GetArticle(this);
                if (atrt != null)
                    DragEventsDispatcher.DispatchDragDrop(this, atrt, e);
                return;

            }

            // A bridge drag only creates the bridge. The cluster and columns stay as they are.
            if (e.Data.GetDataPresent(typeof(DragBridgeData)))
            {
                SetBridge(e.Data.GetData(typeof(DragBridgeData)) as DragBridgeData);
                return;
            }

            // Get the effect to be applied.
            bool replace = (e.Effect | DragDropEffects.Scroll) == DragDropEffects.Scroll;
            // Link is true only for a pure Link effect or for no effect. Link combined with Scroll
            // (Ctrl+Shift+Alt) does not count as a link.
            bool link = (e.Effect | DragDropEffects.Link) == DragDropEffects.Link;
            IMziControl sourceControl = e.Data.GetData(typeof(IMziControl)) as IMziControl;
            AceBridgeAttribute sourceAttribute = AceBridgeAttribute.GetAttribute(sourceControl);
            AceBridgeAttribute destAttribute = AceBridgeAttribute.GetAttribute(this);
            // Both ends must declare bridge roles: the source needs the Source bit and this
            // control needs the Destination bit. Otherwise the drop is a plain item drop and no
            // bridge is made.
            if (sourceAttribute == null || (((sourceAttribute.Type & AceBridgeType.Source) == 0) || destAttribute == null || ((destAttribute.Type & AceBridgeType.Destination)) == 0))
                link = false;

            MziControlHelper.SetActive(this);

            // The right-button menu drops nothing by itself. The chosen entry later calls
            // DropItems, DropFields or an account method with the stored data.
            if (m_RightMouseDrop)
            {
                OpenDragDropMenu(e);
            }
            else if (IsDragDropClusterKind(data))
            {
                BridgeAction ba = BridgeAction.None;
                // A source that already feeds this control is not bridged a second time.
                if (link && !IsBridgeSource(sourceControl))
                    ba = BridgeAction.Add;
                DropItems(data, replace, ba);
                return;
            }
            else if (IsDragDropFieldKind(data))
            {
                // For field drops, the drop point picks the insert position. -1 appends.
                int columnIndex = GetColumnIndexFromPoint(e.X, e.Y);
                DropFields(data, replace, columnIndex);
                return;
            }
            else if (data.GetDataPresent(typeof(Core.Context)))
            {
                Core.Context octx = e.Data.GetData(typeof(Core.Context)) as Core.Context;
                if (octx != null)
                {
                    Context = new Core.Context(octx.Symbol);
                }
            }
        }

        /// <summary>
        /// Builds a right-to-left menu whose entries depend on the data: an item list first, then
        /// fields, then an account, which appears only in panels with SupportAccount. Each entry
        /// stores the IDataObject and its flags, and calls back DropItems, DropFields, DeleteItems,
        /// IntersectItems, IntersectAccount, UnionAccount or ChangeAccount by name. A separator and
        /// a cancel entry with no target are added last in every case.
        /// </summary>
        private void OpenDragDropMenu(DragEventArgs e)
        {
            IDataObject data = e.Data;

            MziControlHelper.SetActive(this);

            ItemList newilist = data.GetData(typeof(ItemList)) as ItemList;
            Item newitem = data.GetData(typeof(Item)) as Item;
            FieldInfoList newflist = data.GetData(typeof(FieldInfoList)) as FieldInfoList;
            Core.Field newfld = data.GetData(typeof(Core.Field)) as Core.Field;
            Core.Context octx = data.GetData(typeof(Core.Context)) as Core.Context;
            IMziControl sourceControl = data.GetData(typeof(IMziControl)) as IMziControl;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.RightToLeft = RightToLeft.Yes;
            menu.Renderer = LanralinMenuManager.Instance.CreateMenuRenderer();

            if (newilist != null && newilist.Count > 0)
                SetItemsMenu(data, newilist, sourceControl, menu);
            else if (newflist != null || newfld != null)
            {
                int columnIndex = GetColumnIndexFromPoint(e.X, e.Y);
                // A lone Field without a FieldInfoList still reaches SetFieldsMenu, with a null
                // list, which gives the singular wording.
                SetFieldsMenu(data, newflist, menu, columnIndex);
            }
            else if (octx != null && SupportAccount)
                SetAccountMenu(data, octx, sourceControl, menu);


            menu.Items.Add(new ToolStripSeparator());

            AceSimpleCommand asc = new AceSimpleCommand("בטל", null, null, null);
            menu.Items.Add(new CommandToolStripMenuItem(asc));

            // DragEventArgs X and Y are screen coordinates, so they are turned into client
            // coordinates before the menu is shown.
            Point pt = PointToClient(new Point(e.X, e.Y));
            menu.Show(this, pt);
        }

        /// <summary>
        /// Marks an entry as the suggested choice by making its font bold. Entries without a font
        /// are left as they are.
        /// </summary>
        private void SetAsDefault(CommandToolStripMenuItem item)
        {
            if (item == null)
                return;

            if (item.Font != null)
            {
                Font oldf = item.Font;
                item.Font = new Font(oldf.FontFamily, oldf.Size, oldf.Style | FontStyle.Bold);
            }
        }

        /// <summary>
        /// With no current account, the menu offers intersect, in bold, and union. With an account,
        /// it shows a disabled heading and two replace entries: one links the account to the page
        /// or zone (bold), and one unlinks it.
        /// </summary>
        private void SetAccountMenu(IDataObject data, Core.Context account, IMziControl sourceControl, ContextMenuStrip menu)
        {
            if (account == null)
                throw new AceNullParameterException("account");
            if (menu == null)
                throw new AceNullParameterException("menu");
    
            if (Context == null)
            {
                string accName = account.Symbol;

                CommandToolStripMenuItem mi = new CommandToolStripMenuItem(new AceSimpleCommand("בחיתוך עם החשבון " + accName, null, this, "IntersectAccount", new object[] { account }));
                SetAsDefault(mi);
                menu.Items.Add(mi);

                mi = new CommandToolStripMenuItem(new AceSimpleCommand("באיחוד עם החשבון " + accName, null, this, "UnionAccount", new object[] { account }));
                menu.Items.Add(mi);
            }
            else
            {
                CommandToolStripMenuItem mi = new CommandToolStripMenuItem(new AceSimpleCommand("החלף חשבון", null, null, string.Empty, null) { Enabled = false });
                string txt = "וגם לדף";
                // The wording depends on whether the account link is already in place ("and also",
                // shown when linked) or will be created ("and link").
                if (!LinkAccountToPage)
                    txt = "וחבר לדף";
                if(AceBase.ApplicationOptions.LinkAccountsMode == LinkAccountsOptions.LinkToZone)
                    txt = LinkAccountToZone ? "וגם לאזור" : "וחבר לאזור";
                CommandToolStripMenuItem miReplace1 = new CommandToolStripMenuItem(new AceSimpleCommand(txt, null, this, "ChangeAccount", new object[] { account, true }));
                SetAsDefault(miReplace1);
                txt = "ונתק מהדף";
                if (AceBase.ApplicationOptions.LinkAccountsMode == LinkAccountsOptions.LinkToZone)
                    txt = "ונתק מהאזור";
                CommandToolStripMenuItem miReplace2 = new CommandToolStripMenuItem(new AceSimpleCommand(txt, null, this, "ChangeAccount", new object[] { account, false }));

                menu.Items.Add(mi);
                menu.Items.Add(miReplace1);
                menu.Items.Add(miReplace2);
            }
        }

        /// <summary>
        /// Builds up to six entries. The two add entries appear only in multi-item panels. Replace,
        /// delete and the disabled intersect entry appear when the panel is single-item or its
        /// cluster is not empty. When a bridge is possible, every add or replace comes in a linked
        /// form and an unlinked form.
        /// </summary>
        private void SetItemsMenu(IDataObject data, ItemList newilist, IMziControl sourceControl, ContextMenuStrip menu)
        {
            bool bridge = false;
            AceBridgeAttribute sourceAttribute = AceBridgeAttribute.GetAttribute(sourceControl);
            AceBridgeAttribute destAttribute = AceBridgeAttribute.GetAttribute(this);
            if (sourceAttribute != null && ((sourceAttribute.Type & AceBridgeType.Source) != 0) && 
                destAttribute != null && ((destAttribute.Type & AceBridgeType.Destination) != 0))
                bridge = true;

            bool defaultDropItems = bridge;
            string rtGridType = "Solvelin.Ace.UI.FastGrid";
            // Adding items is bolded as the default only when a FastGrid is on one side of the
            // bridge and a source control is known.
            if (sourceControl == null || sourceControl.GetType().FullName != rtGridType && GetType().FullName != rtGridType)
                defaultDropItems = false;

            // Decides the wording and action of the linked and unlinked entries below.
            bool alreadyBridged = IsBridgeSource(sourceControl);

            // The noun is singular for one item and plural for a longer list.
            string secs = "נייר";
            if (newilist != null && newilist.Count > 1)
                secs = "ניירות";
            string txt;
            // For a bridgeable source not yet linked, the entries are "add and create link" with
            // Add and "add without link" with None. Once linked, they become "add and keep link"
            // with None and "add and cancel link" with Remove. Replace works the same way.
            BridgeAction action = BridgeAction.None;
            if (!IsSingleItem)
            {
                if (bridge)
                { 
                    // replace cluster and add bridge
                    txt = "הוסף " + secs;
                    if (alreadyBridged)
                        txt += " ושמור על קישוריות";
                    else
                        txt += " וצור קישוריות";
                    action = BridgeAction.Add;
                    if (alreadyBridged)
                        action = BridgeAction.None;
                    CommandToolStripMenuItem miBridgeAdd = new CommandToolStripMenuItem(new AceSimpleCommand(txt, null, this, "DropItems", new object[] { data, false, action }));
                    if (defaultDropItems)
                        SetAsDefault(miBridgeAdd);
                    menu.Items.Add(miBridgeAdd);
                }
                // replace cluster without a bridge
                txt = "הוסף " + secs;
                if (bridge)
                {
                    if (alreadyBridged)
                        txt += " ובטל קישוריות";
                    else
                        txt += " ללא קישוריות";
                    action = BridgeAction.None;
                    if (alreadyBridged)
                        action = BridgeAction.Remove;
                }
                CommandToolStripMenuItem miBridgeNoadd = new CommandToolStripMenuItem(new AceSimpleCommand(txt, null, this, "DropItems", new object[] { data, false, action }));
                if (!bridge)
                    SetAsDefault(miBridgeNoadd);
                menu.Items.Add(miBridgeNoadd);
            }

            // Replace, delete and intersect are offered only when there is something to act on, or
            // when the panel is single-item.
            if (IsSingleItem || (Cluster != null && Cluster.Elements.Count != 0))
            {
                if (bridge)
                {
                    // replace cluster and add bridge
                    txt = "החלף " + secs;
                    if (alreadyBridged)
                        txt += " ושמור על קישוריות";
                    else
                        txt += " וצור קישוריות";
                    
                    action = BridgeAction.Add;
                    if (alreadyBridged)
                        action = BridgeAction.None;
                    CommandToolStripMenuItem miBridgeReplace = new CommandToolStripMenuItem(new AceSimpleCommand(txt, null, this, "DropItems", new object[] { data, true, action }));
                    if (defaultDropItems && IsSingleItem)
                        SetAsDefault(miBridgeReplace);
                    menu.Items.Add(miBridgeReplace);
                }
                // replace cluster without a bridge
                txt = "החלף " + secs;
                if (bridge)
                {
                    if (alreadyBridged)
                        txt += " ובטל קישוריות";
                    else
                        txt += " ללא קישוריות";
                    action = BridgeAction.None;
                    if (alreadyBridged)
                        action = BridgeAction.Remove;
                }
                CommandToolStripMenuItem miBridgeNoReplace = new CommandToolStripMenuItem(new AceSimpleCommand(txt, null, this, "DropItems", new object[] { data, true, action }));
                if (!bridge && IsSingleItem)
                    SetAsDefault(miBridgeNoReplace);
                menu.Items.Add(miBridgeNoReplace);

                txt = "מחק " + secs;
                CommandToolStripMenuItem miDelete = new CommandToolStripMenuItem(new AceSimpleCommand(txt, null, this, "DeleteItems", new object[] { data }));
                menu.Items.Add(miDelete);

                txt = "בצע חיתוך עם " + secs;
                CommandToolStripMenuItem miIntersect = new CommandToolStripMenuItem(new AceSimpleCommand(txt, null, this, "IntersectItems", new object[] { data }) { Enabled = false });
                menu.Items.Add(miIntersect);

            }
        }

        /// <summary>
        /// Every entry calls DropFields with the data, a replace flag and an index. -1 means append
        /// at the end.
        /// </summary>
        private void SetFieldsMenu(IDataObject data, FieldInfoList newflist, ContextMenuStrip menu, int columnIndex)
        {
            string secs = "שדה";
            if (newflist != null && newflist.Count > 1)
                secs = "שדות";
            CommandToolStripMenuItem miAdd = new CommandToolStripMenuItem(new AceSimpleCommand("הוסף " + secs, null, this, "DropFields", new object[] { data, false, -1 }));
            menu.Items.Add(miAdd);
            // "Insert here" is offered and made the default only when the drop point is over an
            // existing column.
            if (columnIndex >= 0 && Cluster.Columns.Count != 0)
            {
                CommandToolStripMenuItem miIns = new CommandToolStripMenuItem(new AceSimpleCommand("הכנס " + secs + " כאן", null, this, "DropFields", new object[] { data, false, columnIndex }));
                SetAsDefault(miIns);
                menu.Items.Add(miIns);
            }
            else
                SetAsDefault(miAdd);
            // Replace is offered only when there are columns to replace.
            if (Cluster.Columns.Count != 0)
            {
                CommandToolStripMenuItem miReplace = new CommandToolStripMenuItem(new AceSimpleCommand("החלף ב" + secs, null, this, "DropFields", new object[] { data, true, -1 }));
                menu.Items.Add(miReplace);
            }
        }

        // Visual effect when dragging.
        protected virtual void HandleDragOver(object sender, DragEventArgs e)
        {
            // Sets the effect shown while dragging and records right-button drags for
            // HandleDragDrop. A locked panel always shows None.
            if (Locked)
            {
                e.Effect = DragDropEffects.None;
                return;
            }


            MziArticle atrt = MziArticle.GetArticle(this);
            if (atrt != null)
            {
                // The article's dispatcher gets the first chance. If it claims the drag with any
                // effect, this control does not touch the effect.
                DragEventsDispatcher.DispatchDragOver(this, atrt, e);
                if (e.Effect != DragDropEffects.None)
                    return;
            }
            // Starting from None means every early return below refuses the drop. The right-button
            // flag is cleared so a value from an earlier drag does not linger.
            e.Effect = DragDropEffects.None;
            m_RightMouseDrop = false;
            IDataObject data = e.Data;
            // This skips a drag that carries this very control, so a panel is never dropped onto
            // itself.
            if (data.GetDataPresent(GetType()) && (data.GetData(GetType()) as AceRTControlBase)  == this)
                return;

            if (!CanAcceptDragDrop(data))
                return;

            // KeyState holds the WinForms bits 1 left button, 2 right, 4 Shift, 8 Ctrl, 16 middle
            // and 32 Alt. Only exact left-button combinations are matched: 9 is Ctrl, 5 Shift, 13
            // Ctrl+Shift and 33 Alt, while 37, 41 and 45 add Alt to the first three. Any other
            // state, such as a right-button drag (KeyState 2), keeps the default effect.
            e.Effect = m_DefaultDragDropEffect;

            //ctrl = 8 = copy
            if (e.KeyState == 9)
                e.Effect = DragDropEffects.Copy;

            //shift = 4 = move
            if (e.KeyState == 5)
                e.Effect = DragDropEffects.Move;

            // 13 = 1 + 4 + 8: left button with Shift and Ctrl. HandleDragDrop reads the resulting
            // Link as a request to bridge.
            if (e.KeyState == 13)
                e.Effect = DragDropEffects.Link;
            
            //alt = 32 = scroll
            if (e.KeyState == 33)
                e.Effect = DragDropEffects.Scroll;

            // 37 = 1 + 4 + 32: Shift and Alt give Move with Scroll. HandleDragDrop treats that as
            // neither replace nor link, so the items are added.
            if (e.KeyState == 37)
                e.Effect = DragDropEffects.Move | DragDropEffects.Scroll;

            // 41 = 1 + 8 + 32: left button with Ctrl and Alt.
            if (e.KeyState == 41)
                e.Effect = DragDropEffects.Copy | DragDropEffects.Scroll;

            // 45 = 1 + 4 + 8 + 32: all three modifiers held.
            if (e.KeyState == 45)
                e.Effect = DragDropEffects.Link | DragDropEffects.Scroll;

            // Right Mouse for replace
            if ((e.KeyState & 2) == 2)
                m_RightMouseDrop = true;

        }

        #endregion

        #endregion

        #region LANRALIN Menu Interface

        /// <summary>
        /// A pending item counts as active.
        /// </summary>
        public bool IsActiveItem
        {
            get
            {
                Item item = GetActiveItem();
                return (item != null);
            }
        }

        /// <summary>
        /// Answers menu text queries. An empty name or any name without the "app:" prefix gives an
        /// empty string.
        /// </summary>
        public string GetStringProperty(string prop)
        {
            if (string.IsNullOrEmpty(prop))
                return string.Empty;
            
            // Only "app:<name>" properties are supported. The name comes from the regex group, so
            // "app:Caption" asks the application for "Caption".
            if (prop == (rx_i)"^app:(.+)$")
            {
                prop = rx.D1;
                object o = GetAppProperty(prop);

                // A missing application property gives an empty string, never null.
                if (o == null)
                    return String.Empty;
                return o.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// The text is either "symbol" or "symbol,dataField". Both parts go through
        /// GetPropertyValue or the core data, so the first part may name a property or be a literal
        /// symbol. The final text is the key looked up in the menu manager's symbol commands.
        /// </summary>
        private string GetSymbolCommand(string cmd0)
        {
            string[] vals = cmd0.Split(new char[] {','});
            if (vals.Length < 1)
                return string.Empty;
            string symbol = GetPropertyValue(vals[0]);

            if (vals.Length > 1)
            {
                // The optional second part names a data field. Its value, read for the symbol,
                // becomes the lookup key for the menu command.
                string mem = vals[1].Trim();
                object o = CoreClient.GetData(symbol,mem);
                if (o == null)
                    return string.Empty;
                symbol = o.ToString();
            }

            string cmd;
            if (LanralinMenuManager.Instance.TryGetSymbolCommand(symbol, out cmd))
                return cmd;
            return string.Empty;
        }

        /// <summary>
        /// Runs the symbol's menu command as if clicked at the current mouse position, with
        /// MenuClick as the callback.
        /// </summary>
        private void ExecuteSymbolCommand(string component, string symbol)
        {
            
            string cmd = GetSymbolCommand(symbol);
            if (string.IsNullOrEmpty(cmd))
            {
                AceLogger.WriteError("ExecuteSymbolCommand - cant find menu command for {0}", symbol);
                return;
            }

            Point pt = PointToClient(Cursor.Position);
            LanralinMenuManager.Instance.PerformMenuClick(component, pt, cmd, MenuClick);
        }

        private void OpenFloatingSymbolCommand(string component, string symbol)
        {
            string cmd = GetSymbolCommand(symbol);
            if (string.IsNullOrEmpty(cmd))
            {
                AceLogger.WriteError("OpenFloatingSymbolCommand - cant find menu command for {0}", symbol);
                return;
            }
            // Only template-opening commands can be forced to open floating. The rest of the
            // command after the match is carried over onto "OpenFloatingTemplate".
            if (cmd != (rx)"^Open(Floating)?Template")
            {
                AceLogger.WriteError("OpenFloatingSymbolCommand - bad command for {0} = {1}", symbol, cmd);
                return;
            }
            // For example, "OpenTemplate(x)" matches "OpenTemplate" with "(x)" after it, so the
            // command becomes "OpenFloatingTemplate(x)".
            cmd = "OpenFloatingTemplate" + rx.Post;

            Point pt = PointToClient(Cursor.Position);
            LanralinMenuManager.Instance.PerformMenuClick(component, pt, cmd, MenuClick);
        }

        /// <summary>
        /// parm is "file, context". The template opens floating, and the article's selected control
        /// receives the context through SetTemplateContext, which derived panels override. Every
        /// failure is logged and stops the call.
        /// </summary>
        private void OpenTemplateWithContext(string component, string parm)
        {
            string file, ctx;
            if (!ParseTemplateContext(parm, out file, out ctx))
            {
                AceLogger.WriteError("OpenTemplateWithContext - bad parm {0}", parm);
                return;
            }
            MziArticle atrt = OpenFloatingTemplate(file);
            if (atrt == null)
            {
                AceLogger.WriteError("OpenTemplateWithContext - failed to load template from {0}", file);
                return;
            }

            AceRTControlBase ctrlBase = atrt.GetSelectedControl() as AceRTControlBase;

            if (ctrlBase == null)
            {
                AceLogger.WriteError("OpenTemplateWithContext - no selected control in article from template {0}", file);
                return;
            }
            ctrlBase.SetTemplateContext(ctx);
        }

        private bool ParseTemplateContext(string parm, out string templateFile, out string context)
        {
            templateFile = null;
            context = null;
            if (parm == null)
                return false;
            // The pattern matches the comma and the spaces around it. Pre is the template file and
            // Post is the context. Text without a comma fails the parse.
            if (parm != (rx_i)"\\s*,\\s*")
                return false;
            templateFile = rx.Pre.Trim();
            context = rx.Post.Trim();
            // A context without a kind prefix is treated as an item. For example, "tmpl.template,
            // 123" gives the context "item:123".
            if (!context.Contains(':'))
                context = "item:" + context;
            return true;
        }

        /// <summary>
        /// Returns null when this control is in no mesh or the template fails to load. A failed
        /// article is closed first.
        /// </summary>
        protected MziArticle OpenFloatingTemplate(string templateFile)
        {
            MziMesh mesh = MziMesh.GetMesh(this);
            if (mesh == null)
                return null;
            MziArticle atrt = new MziArticle();
            if (!atrt.LoadArticleTemplate(templateFile))
            {
                atrt.Close();
                return null;
            }
            MziNotebook.OpenFloatingArticle(mesh, atrt);
            return atrt;
        }


        protected virtual void SetTemplateContext(string context)
        {

        }

        /// <summary>
        /// Needs exactly "symbol,field". Each part resolves as a property name or stays literal,
        /// and the core value is returned as text. Any other part count, or a missing value, gives
        /// an empty string.
        /// </summary>
        public string GetDataStringProperty(string prop)
        {
            string[] vals = prop.Split(new char[] { ',' });
            if (vals.Length != 2)
                return string.Empty;
            string symbol = GetPropertyValue(vals[0]);
            string fld = GetPropertyValue(vals[1]);

            object o = CoreClient.GetData(symbol, fld);
            if (o == null)
                return string.Empty;
            return o.ToString();
        }

        /// <summary>
        /// Answers menu conditions from the cached alert arrays. Those exist only after the alert
        /// submenus were built and until the next MenuClick clears them. Unknown names give false.
        /// </summary>
        public bool GetProperty(string prop)
        {
            bool bItemSignal = m_ItemAlerts != null && m_ItemAlerts.Length != 0;
            bool bClusterSignal = m_ClusterAlerts != null && m_ClusterAlerts.Length != 0;
            if (prop == "AnyItemAlert")
                return bItemSignal;
            if (prop == "AnyClusterAlert")
                return bClusterSignal;
            if (prop == "AnyAlert")
                return bClusterSignal || bItemSignal;
            return false;
        }

        /// <summary>
        /// Evaluates "property,op,value" menu conditions. Only the first part is resolved through
        /// GetPropertyValue. The value is always compared as literal text, and any part count other
        /// than three gives false.
        /// </summary>
        protected virtual bool EvalProperty(string prop)
        {
            string [] vals = prop.Split(new char[] {','});
            if (vals.Length != 3)
                return false;
            string prop0 = (vals[0] ?? "").Trim();
            string op = (vals[1] ?? "").ToLower().Trim();
            string val = (vals[2] ?? "").Trim();
            prop0 = GetPropertyValue(prop0);

            switch (op)
            {
                // "==" and "=" compare the resolved text and the value exactly, so case matters.
                case "==":
                case "=":
                    return (prop0 == val);
                case ">":
                    // These compare ordinally: ">" is true when the property sorts before the
                    // value, and "<" when it sorts after. A numeric string such as "10" sorts
                    // before "9".
                    return string.Compare(prop0, val) < 0;
                case "<":
                    return string.Compare(prop0, val) > 0;
                case "!=":
                case "<>":
                    return string.Compare(prop0, val) != 0;
                case "mi":
                case "match":
                    // "mi" and "match" match case-insensitively. "m" matches case-sensitively.
                    if (prop0 == (rx_i)val)
                        return true;
                    break;
                case "m":
                    if (prop0 == (rx)val)
                        return true;
                    break;
                default:
                    return false;
            }
            return false;
        }

        protected string GetPropertyValue(string prop)
        {
            object val = null;
            if (!string.IsNullOrEmpty(prop))
                val = LanralinMenuManager.GetPropertyValue(this, prop);
            // A property name that does not resolve is returned as literal text. This lets the
            // same code take both names and values.
            return (val != null) ? val.ToString() : prop;
        }
        

        public object GetAppProperty(string p)
        {
            return MziGui.Application.GetProperty(p);
        }

        public bool AllowPermission(string p)
        {
            return MziGui.Application.AllowPermission(p);
        }

        /// <summary>
        /// The item command is tried first. The alert caches are cleared either way, so a numbered
        /// alert command always refers to lists built for the menu just shown. Unrecognized
        /// commands go to the base class.
        /// </summary>
        public override void MenuClick(string component, string cmd, string parm)
        {

            var item = GetActiveItem();
            bool bfound = ItemMenuClick(item, component, cmd, parm);

            // clear alerts cache so that the menu will be reloaded if opened again
            m_ItemAlerts = null;
            m_AlertTemplates = null;
            m_ClusterAlertTemplates = null;
            m_ClusterAlerts = null;
            m_AlertsClusterString = null;


            if (bfound)
                return;
            base.MenuClick(component, cmd, parm);
        }

        /// <summary>
        /// Returns true for every command it recognizes, even when it does nothing, such as
        /// ExpandItem with no active item. That keeps the base class from also handling those
        /// commands.
        /// </summary>
        protected virtual bool ItemMenuClick(Item item, string component, string cmd, string parm)
        {
            switch (cmd)
            {
                case "ExpandItem":
                    if (item != null)
                        ExpandItem(false);
                    return true;
                case "ExpandItemAlt":
                    if (item != null)
                        ExpandItem(true);
                    return true;
                case "ShowItemRssMessages":
                    if (item != null)
                        ShowItemRssMessages(item);
                    return true;
                case "ShowRelatedItem":
                    if (item == null)
                        return true;
                    // The item shown comes from parm. The active item only has to exist.
                    ShowRelatedItem(new Item(parm.Trim()));
                    return true;
                case "ShowRelatedItemsRTGrid":
                case "ShowRelatedItemsRTGridInArticle":
                    if (item == null)
                        return true;
                    var relItems = CoreClient.GetRelatedItems(item.Symbol);
                    if (relItems == null)
                        return true;
                    MziSplitterPanel panel = null;
                    // The InArticle command puts the grid into this control's splitter panel. The
                    // other command opens a floating article.
                    if (cmd == "ShowRelatedItemsRTGridInArticle")
                        panel = MziSplitterPanel.GetMziSplitterPanel(this);
                    ShowRelatedItemsGrid(panel, relItems, item);
                    return true;
                case "OpenClusterTemplate":
                    OpenClusterTemplate(parm);
                    return true;
                case "GetItemAlerts":
                    if (item == null)
                        return true;
                    int ia = 0;
                    if (!int.TryParse(parm, out ia))
                        return true;
                    // The index comes from the "GetItemAlerts(i)" command text. i counts only
                    // non-cluster alerts, while m_ItemAlerts holds all alerts, so the index is
                    // applied to the non-cluster alerts only and range-checked.
                    var itemAlerts = m_ItemAlerts?.Where(a => !a.IsClusterAlert).ToArray();
                    if (itemAlerts != null && ia >= 0 && ia < itemAlerts.Length)
                        OpenAlertEditor(item.Symbol, itemAlerts[ia].Id, null);
                    return true;
                case "GetAlertTemplates":
                    if (item == null)
                        return true;
                    int ita = 0;
                    if (!int.TryParse(parm, out ita))
                        return true;
                    // The index counts only non-cluster templates, matching the list
                    // GetAlertTemplates stored.
                    var atemplates = m_AlertTemplates;
                    if (atemplates != null && ita >= 0 && ita < atemplates.Length)
                        OpenAlertEditor(item.Symbol, -1, atemplates[ita].Name);
                    return true;
                case "GetClusterAlerts":
                    if (m_AlertsClusterString == null)
                        return true;
                    int ca = 0;
                    if (!int.TryParse(parm, out ca))
                        return true;
                    // The index counts only cluster alerts, matching how GetClusterAlerts numbered
                    // its entries.
                    var clusterAlerts = m_ClusterAlerts?.Where(a => a.IsClusterAlert).ToArray();
                    if (clusterAlerts != null && ca >= 0 && ca < clusterAlerts.Length)
                        OpenAlertEditor(m_AlertsClusterString, clusterAlerts[ca].Id, null);
                    return true;
                case "GetClusterAlertTemplates":
                    if (m_AlertsClusterString == null)
                        return true;
                    int cta = 0;
                    if (!int.TryParse(parm, out cta))
                        return true;
                    var catemplates = m_ClusterAlertTemplates;
                    if (catemplates != null && cta >= 0 && cta < catemplates.Length)
                        OpenAlertEditor(m_AlertsClusterString, -1, catemplates[cta].Name);
                    return true;
                case "CopyItemToClipboard":
                    if (item != null)
                        Clipboard.SetText(item.Symbol, TextDataFormat.Text);
                    return true;
                case "NewOrder":
                    // Opens a fixed-size floating order feed and gives it this panel's account
                    // context and active item. It runs even when the active item is null.
                    var ctrl = MziControlHelper.OpenFloating("Solvelin.Ace.UI.HtmlOrderFeed", new Size(530, 450)) as HtmlDetailsBase;
                    ctrl.Context = Context;
                    ctrl.SetItem(item, null);
                    return true;
                case "AddSimulation":
                    if (item == null || Context == null)
                        return true;
                    MziDialogLoader.Open("Solvelin.Ace.UI.AddSimulationForm", item, Context);
                    return true;
                case "ExecuteSymbolCommand":
                    ExecuteSymbolCommand(component, parm);
                    return true;
                case "OpenFloatingSymbolCommand":
                    OpenFloatingSymbolCommand(component,parm);
                    return true;
                case "CopyClusterId":
                    // A single space is used when there is no cluster, because Clipboard.SetText
                    // throws on null or empty text.
                    string s = " ";
                    if (Cluster != null)
                        s = Cluster.ClusterId;
                    Clipboard.SetText(s);
                    return true;
                case "OpenTemplateWithContext":
                    OpenTemplateWithContext(component,parm);
                    return true;
                default:
                    return false;
            } // switch
        }
     
        /// <summary>
        /// Opens the details window of the given type for the active item. Without an active item,
        /// nothing opens.
        /// </summary>
        private void Expand(DetailsWindowType type, bool alt)
        {
            Item item = GetActiveItem();
            if (item != null)
            {
                DetailsWindow.Instance.Show(this, item, type, alt);
            }
        }

        protected void ExpandItem(bool alt)
        {
            Expand(DetailsWindowType.Details, alt);
        }

        /// <summary>
        /// Opens a floating messages control with every available source selected and shows the
        /// item in it. Any exception is caught and logged with the item's symbol.
        /// </summary>
        public void ShowItemRssMessages(Item item)
        {
            try
            {
                AceMessagesControl ctrl = MziControlHelper.OpenFloating(typeof(AceMessagesControl)) as AceMessagesControl;
                ctrl.Props.SourcesToShow.Clear();
                ctrl.Props.SourcesToShow.AddRange(AceMessagesManager.Instance.GetAvailableSources());
                ctrl.ReplaceActiveItem(item);
                ctrl.Refresh();
            }
            catch
            {
                AceLogger.WriteError("Cant open RSS control for item {0}", item.Symbol);
            }

        }

        
        /// <summary>
        /// Menu entries for the active item's related items. Each one calls ShowRelatedItem with
        /// the related item's full symbol.
        /// </summary>
        public LanralinAttribsList GetRelatedItems()
        {
            return GetRelatedItemsForItem(GetActiveItem());
        }

        protected LanralinAttribsList GetRelatedItemsForItem(Item item)
        {
            var attr = new LanralinAttribsList();
            if (item == null)
                return attr;

            var relItems = CoreClient.GetRelatedItems(item.Symbol);
            if (relItems == null || relItems.Length == 0)
                return attr;

            foreach (var ri in relItems)
            {
                Dictionary<string, object> arti = new Dictionary<string, object>();
                string name = string.Format("ShowRelatedItem{0}", ri.FullSymbol);
                string cmd = string.Format("ShowRelatedItem({0})", ri.FullSymbol);
                arti.Add("name", name);
                arti.Add("command", cmd);
                arti.Add("text", ri.Name);
                attr.Add(arti);
            }

            return attr;
        }

        /// <summary>
        /// Goes through ReplaceActiveItem. In this class an active multi-item panel refuses the
        /// change in SetActiveItem, so only single-item panels, or inactive panels through their
        /// pending item, follow it.
        /// </summary>
        protected virtual void ShowRelatedItem(Item item)
        {
            ReplaceActiveItem(item);
        }

        /// <summary>
        /// Always passes the enclosing splitter panel. When there is none, ShowRelatedItemsGrid
        /// falls back to a floating article.
        /// </summary>
        protected virtual void ShowRelatedItemsRTGrid(ItemInfo[] items, Item item)
        {
            var panel = MziSplitterPanel.GetMziSplitterPanel(this);
            ShowRelatedItemsGrid(panel, items, item);
        }

        /// <summary>
        /// Shows the related items in a grid, either in the given panel or in a floating article.
        /// </summary>
        /// <param name="panel">panel to add the grid to, or null for a floating article</param>
        /// <param name="items">array of related items</param>
        /// <param name="item">Item of the control which contextmenu was selected,will be added on top.</param>
        public virtual void ShowRelatedItemsGrid(MziSplitterPanel panel, ItemInfo[] items, Item item)
        {
            // The columns come from the cached related-items field chain.
            Core.FieldChainList flc = GetRelatedItemsFields();
            var list = new Lanralin.CoreClient.ItemList();

            var iInfo = item as ItemInfo;
            // The originating item is placed first in the grid, ahead of its related items.
            if (iInfo != null)
                list.Add(iInfo);
            else
                list.Add(CoreClient.GetItemInfo(item.Symbol));
            // The related items follow in the order the core client returned them.
            foreach (var ii in items)
                list.Add(ii);

            if (panel == null)
            {
                AceBase.OpenFloatingArticle(MziMesh.GetMesh(this), "Solvelin.Ace.UI.FastGrid", list, item, flc);
                return;
            }
                
            var controlDesc = AceControlsManager.Instance.GetMziControlDescription("Solvelin.Ace.UI.FastGrid");
            // The list reaches the new grid wrapped in a DataObject.
            MziControlHelper.AddNewControl(panel, controlDesc, new DataObject(list));
        }

        public static FieldChainList GetRelatedItemsFields()
        {
            // The default related-items fields are built once and cached for the process.
            // OnConnected clears the cache so new server defaults are used.
            if (m_RelItemsFields != null)
                return m_RelItemsFields;

            // Server defaults under "relitems" take precedence. The built-in list below is used
            // only when there are none.
            var fieldDef = AceBase.GetDefaultFields("relitems");
            if (fieldDef != null && fieldDef.Count > 0)
                return m_RelItemsFields = fieldDef;

            string[] symbols = new string [] { 
                "base",
                "trade_status_rezef",
                "last",
                "percentchange",
                "ask",
                "bid",
                "yield_bruto",
                "duration_bruto",
                "ConvertPremium",
                "value",
                "volume",
                "last_2high_365",
                "last_2low_365",
                "market_value",
                "pe_ratio",
                "dividend_yield",
                "symbol"
            };

            // One chain holds a FieldInfo for each symbol, in the order listed.
            var flc = new FieldChain("relitems", "כללי");
            flc.Content = new FieldInfo[symbols.Length];
            for (int i = 0; i < symbols.Length; i++)
                flc.Content[i] = Lanralin.CoreClient.CoreClient.Instance.GetFieldInfo(symbols[i]);

            m_RelItemsFields = new FieldChainList();
            m_RelItemsFields.Add(flc);
            return m_RelItemsFields;
        }

        public virtual bool AnyRelatedItem
        {
            get
            {
                Item item = GetActiveItem();
                return HasRelatedItems(item);
            }
        }

        protected virtual bool HasRelatedItems(Item item)
        {
            if (item == null)
                return false;
            var relItems = CoreClient.GetRelatedItems(item.Symbol);
            return (relItems != null && relItems.Length > 0);
        }
        
        public virtual bool CanDeleteItem
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// True when the active item's type has either of the two warrant flags.
        /// </summary>
        public bool IsBSCalculator
        {
            get
            {
                Item item = GetActiveItem();
                if (item == null)
                    return false;
                ItemInfo iinfo = CoreClient.GetItemInfo(item.Symbol);
                if (iinfo == null)
                    return false;
                return ((iinfo.ItemType & (ItemType.BullBearWarrent | ItemType.WarrentOption)) != 0);
            }
        }

        /// <summary>
        /// True when the active item's type has either bond flag.
        /// </summary>
        public bool IsBondCalculator
        {
            get
            {
                Item item = GetActiveItem();
                if (item == null)
                    return false;
                ItemInfo iinfo = CoreClient.GetItemInfo(item.Symbol);
                if (iinfo == null)
                    return false;
                return ((iinfo.ItemType & (ItemType.CorpBond | ItemType.StateBond)) != 0);
            }
        }

        /// <summary>
        /// True only when a context exists and it holds an "account" key.
        /// </summary>
        public bool HasAccount
        {
            get { return (Context != null && Context["account"] != null); }
        }

        /// <summary>
        /// Also requires an active item whose type has any of the security, portfolio or chain
        /// flags.
        /// </summary>
        public bool CanTrade
        {
            get
            {
                if (!AceBase.TradeHelper.Connected || !HasAccount)
                    return false; // No trading in simulator.
                Item item = GetActiveItem();
                if (item == null)
                    return false;
                ItemInfo iinfo = CoreClient.GetItemInfo(item.Symbol);
                if (iinfo == null)
                    return false;
                return ((iinfo.ItemType & (ItemType.Security | ItemType.Portfolio | ItemType.Chain)) != 0);
            }
        }

        /// <summary>
        /// Handles only "Cluster" and "ClientCluster". The value is parsed as a query, and the
        /// context from before the parse is merged into the parsed one. Parse errors return false,
        /// and so do other property names.
        /// </summary>
        public virtual bool SetStringProperty(string prop, string val)
        {
            if (string.IsNullOrEmpty(prop))
                return false;

            if (prop == "Cluster" || prop == "ClientCluster")
            {
                try
                {
                    Core.Context cOc = Cluster.Context;

                    Cluster.Parse(val);
                    Cluster.Context = Context.MergeContexts(cOc, Cluster.Context);

                    Cluster.GetNewClusterId(true);
                    OnClusterChanged();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }
        #endregion

        #region FieldChooser 
        /// <summary>
        /// With refresh set, the chooser's tree is rebuilt around the field before the chooser is
        /// pointed at this control. A null field gives the chooser no starting field.
        /// </summary>
        public FieldChooser OpenFieldChooser(string field, bool refresh = false)
        {
            FieldChooser fc = MziControlHelper.OpenTool(this, MziGui.Application.AceControlsManager.GetMziControlDescription(typeof(FieldChooser))) as FieldChooser;
            if (refresh)
                fc.RefreshTree(field); // drag drop while fc is open
            System.Diagnostics.Trace.Assert(fc != null);
            FieldInfo fi = null;
            if (field != null)
                fi = CoreClient.GetFieldInfo(field);
            fc.OriginatingControl(this, fi);
            return fc;
        }
        #endregion

        #region ItemChooser 


        /// <summary>
        /// Callers pass either an alert id with a null template name, or -1 with a template name.
        /// </summary>
        protected void OpenAlertEditor(string itemId, int alertId, string templateName)
        {
            AlertActionPerformer.Instance.OpenEditor(itemId, alertId, templateName);
        }

        /// <summary>
        /// Activation finishes a deferred layout load, applies the pending item, enables the
        /// cluster, refreshes the caption and connects bridges saved in the layout, in that order.
        /// </summary>
        protected override void OnControlActivate(bool firstTime)
        {
            // A layout element that is still set means the load was deferred. DoLoadFromElement
            // tries it again now that the panel is active.
            if (XmlElement != null)
                DoLoadFromElement();
            // The pending item is applied after the layout load, so a restored cluster does not
            // overwrite it. It is then cleared whether or not it was applied.
            if (m_PendingActiveItem != null)
                ReplaceActiveItem(m_PendingActiveItem);
            m_PendingActiveItem = null;
            base.OnControlActivate(firstTime);
            // The cluster is enabled while the panel is active and disabled again in
            // OnControlDeactivated.
            Cluster.Enabled = true;
            OnCaptionChanged();
            SetBridgesfromLayout();

        }

        protected override void OnControlDeactivated()
        {
            base.OnControlDeactivated();
            // a control disposed while active is deactivated after its cluster is gone
            if (Cluster != null)
                Cluster.Enabled = false;
        }

        /// <summary>
        /// An unlinked panel leaves the shared last-used account alone and skips this caption
        /// refresh. The Context setter still refreshes the caption through OnClusterChanged.
        /// </summary>
        protected virtual void OnContextChanged(Core.Context newContext)
        {
            if (LinkAccount == LinkAccountsOptions.NoLink)
                return;
            if (newContext != null)
            {
                var account = newContext["account"];
                if (account != null)
                    AceBase.LastAccountUsed = account;
                UpdateClusterElementsContext(newContext);
            }
            else
            {
                // Clearing the account while linked also clears the default account in the
                // application options.
                AceBase.LastAccountUsed = AceBase.ApplicationOptions.DefaultAccount = null;
            }
            OnCaptionChanged();
        }

        /// <summary>
        /// A context without an "account" key changes nothing.
        /// </summary>
        private void UpdateClusterElementsContext(Core.Context newContext)
        {
            if (Cluster == null)
                return;
            string account = newContext["account"];
            if (account == null)
                return;

            foreach (var ce in Cluster.Elements)
            {
                // Only "#" portfolio elements that carry their own context get the new account.
                // The other keys in their context are kept.
                if (ce.Symbol != "#" || string.IsNullOrEmpty(ce.Context))
                    continue;
                // Each matching element's context text is parsed, its account replaced, and the
                // result written back as text.
                Core.Context ctx = new Core.Context(ce.Context);
                ctx["account"] = account;
                ce.Context = ctx.ToString();
            }
        }

        #endregion


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The panel is removed from every sync group before its cluster is unregistered.
                // This stops any later sync from reaching a disposed panel.
                SyncManager.ClearSync(AceBase.ArticleSyncName, this, true, true);
                SyncManager.ClearSync(AceBase.BridgeSyncName, this, true, true);
                SyncManager.ClearSync(AceBase.AccountSyncName, this, true, false);
				// The bridge button's handlers and menu links are removed before the button is
				// disposed.
				if (m_BridgeButton != null)
				{
					m_BridgeButton.MouseEnter -= BridgeButtonToolTipPopup;
					m_BridgeContextMenu.Renderer = null;
					m_BridgeButton.ContextMenuStrip = null;
                    m_BridgeContextMenu.Opening -= BridgeContextStripOpening;
					m_BridgeButton.MouseClick -= m_BridgeButton_MouseClick;
                    m_BridgeButton.Dispose();
                    m_BridgeButton = null;
                }
                // After this m_Cluster is null, which is why OnControlDeactivated checks Cluster
                // for null.
                CoreClient.UnRegisterCoreClientUser(this);
                if (m_Cluster != null)
                    CoreClient.UnRegisterCluster(m_Cluster);
                m_Cluster = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the account part of the title as link markup. Without an account, the button text
        /// is the choose prompt and its id is just "Account". With one, the id is
        /// "Account-&lt;context symbol&gt;" and the text is the account name, a right-to-left mark
        /// and the account id. When no name is known, the text is the id alone. Caption looks for
        /// "&gt;בחר&lt;" to spot the prompt, so the two must stay in step.
        /// </summary>
        protected string TitleAccountLink()
        {
            if (!SupportAccount)
                return string.Empty;
            var ds = MziGui.Application.GetDrawStyle("ArticleTitleLink");
            string caption = null;
            if (Cluster.Context != null)
                caption = Cluster.Context["account"];
            if (string.IsNullOrEmpty(caption))
                return string.Format("חשבון <btn id=Account style=Underline color={0}>בחר</btn>", MziControlHelper.Color2LinkString(ds.ForeColor));
            else
            {
                string name = AceBase.GetAccountName(caption);
                if (string.IsNullOrEmpty(name))
                    name = caption;
                else
                    name = name + " \u200F" + caption;

                return string.Format("חשבון <btn id=Account-{0} style=Underline color={1}>{2}</btn>", Cluster.Context.Symbol, MziControlHelper.Color2LinkString(ds.ForeColor), name);
            }
        }

        /// <summary>
        /// Builds the item part of the title as links. For [A, +, B chain] with names, it gives a
        /// link "Item-A" with text "NameA" and A, then ", ", then a link "Chain-B" with only B's
        /// name. The "+" also advances the element count, while "&lt;" and its sort arguments do
        /// not. Header elements are skipped without being counted.
        /// </summary>
        protected string GetTitleCaption()
        {
            if (!m_SupportItems)
                return "";

            bool isOp = false;
            var ds = MziGui.Application.GetDrawStyle("ArticleTitleLink");

            if (Cluster == null || Cluster.Elements.Count == 0)
            {
                return string.Format("<btn id={0} color={1} style=Underline>{2}</btn> ", "Item",
                        MziControlHelper.Color2LinkString(ds.ForeColor), "ללא ניירות");
            }

            List<ClusterElement> elist = new List<ClusterElement>(Cluster.Elements);
            if (elist.Count == 0)
                return " ללא ניירות";

            StringBuilder sb = new StringBuilder(string.Empty);

            int idx = 0;
            foreach (ClusterElement ce in elist)
            {
                // The title lists at most about 11 non-operator elements and then adds "...and
                // more", so long clusters do not overflow the caption.
                if (idx > 10)
                {
                    sb.Append("...ועוד");
                    return sb.ToString();
                }
                if (ce.Kind == ClusterElementKind.TopOperator)
                {
                    switch (ce.Symbol)
                    {
                        case "+":
                            isOp = false;
                            sb.Append(", ");
                            break;
                        // "<" starts a reorder clause. The elements after it, up to the next "+"
                        // or other operator, are sort arguments and are not shown as links.
                        case "<":
                            isOp = true;
                            break;
                        default:
                            isOp = false;
                            sb.Append(' ');
                            sb.Append(ce.Symbol);
                            sb.Append(' ');
                            break;
                    }
                }
                else if (!isOp)
                {
                    string clink = "Item";
                    if (ce.Kind == ClusterElementKind.Chain)
                        clink = "Chain";
                    bool hasName = true;
                    string cname;
                    if (ce.Symbol == "#")
                    {
                        cname = "הכל";
                        clink = "Chain";
                    }
                    else
                    {
                        if (ce.Kind == ClusterElementKind.ItemHeader || ce.Kind == ClusterElementKind.ChainHeader)
                            continue;
                        cname = CoreClient.GetItemName(ce.Symbol);
                    }

                    if (string.IsNullOrEmpty(cname))
                    {
                        hasName = false;
                        cname = ce.Symbol;
                    }
                    MziArticle atrt = MziArticle.GetArticle(this);
                    if (atrt != null && atrt.ArticleTitle.SmallMode)
                        hasName = false;
                    string b = " ";
                    // A purely numeric name is separated from the symbol by " - " so that two
                    // numbers do not run together. U+200F is a right-to-left mark that keeps
                    // Hebrew order around the joined text.
                    if (hasName && cname == (rx)"\\d+")
                        b = " - ";
                    if (hasName)
                        b = "\u200F" + b;

                    // Only the first item shows both its name and its symbol. Later items show
                    // only the name to keep the title short.
                    if (clink == "Item" && sb.Length == 0)
                    {
                        if (hasName)
                            cname = cname +b+ ce.Symbol;
                    }

                    string item = ce.Symbol;
                    if (IsSingleItem)
                    {
                        var singleItem = GetActiveItem();
                        if (singleItem != null)
                            item = singleItem.FullSymbol;
                    }

                    // In a single-item panel every link id uses the active item's full symbol
                    // instead of the element's symbol.
                    sb.AppendFormat("<btn id={0}-{1} color={2} style=Underline,Bold>{3}</btn> ", clink, item,
                        MziControlHelper.Color2LinkString(ds.ForeColor), cname);
                }
                // Operators and reorder arguments do not count toward the element limit.
                if (!isOp)
                    idx++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shown only when the cluster has a filter or a top operator. The "Filter" link id leads
        /// NotifyEvent to OpenFilterDialog.
        /// </summary>
        protected string GetFilterTitle()
        {
            if (Cluster == null)
                return string.Empty;

            Core.Cluster.TopOperator top;
            int count;
            string filter;
            Cluster.GetTop(out top, out count, out filter);
            if (Cluster.Filter == null && top == Core.Cluster.TopOperator.None)
                return string.Empty;
            var ds = MziGui.Application.GetDrawStyle("ArticleTitleLink");
            return string.Format("<btn id=Filter style=Underline color={0}>חתך</btn>", MziControlHelper.Color2LinkString(ds.ForeColor));
        }

        [Saveable]
        public virtual string ClusterFileName
        {
            get => m_ClusterFileName;
            set => m_ClusterFileName = value;
        }

        /// <summary>
        /// Asks the user for a cluster file in the user's Clusters folder, creating the folder
        /// first, and loads it into the given cluster. Returns the chosen path, or null on a null
        /// cluster, a cancel, or a load error, which is shown to the user.
        /// </summary>
        public string LoadCluster(Core.Cluster cluster)
        {
            if (cluster == null)
                return null;

            AceFile.Instance.CreateUserFolder(null, m_ClustersFolder);
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Filter = "ACE files (*.ace)|*.ace|All files (*.*)|*.*";
            openFileDialog1.InitialDirectory = Path.Combine(AceFile.Instance.UserAppData, m_ClustersFolder);
            openFileDialog1.Title = "בחר קובץ אוכלוסיה";
            openFileDialog1.FilterIndex = 0;
            openFileDialog1.RestoreDirectory = true;
            if (openFileDialog1.ShowDialog() != DialogResult.OK)
                return null;

            string fname = openFileDialog1.FileName;
            string err = string.Empty;
            if (!cluster.LoadFromFile(fname, out err))
            {
                AceMessageBox.Show("שגיאה", err);
                return null;
            }
            return fname;
        }
        /// <summary>
        /// Asks where to save, with an overwrite prompt, and writes through SaveCluster, which also
        /// records the path.
        /// </summary>
        protected void SaveAsCluster(Core.Cluster cluster)
        {
            AceFile.Instance.CreateUserFolder(null, m_ClustersFolder);
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "ACE files (*.ace)|*.ace|All files (*.*)|*.*";
            saveFileDialog1.InitialDirectory = Path.Combine(AceFile.Instance.UserAppData, m_ClustersFolder);
            saveFileDialog1.Title = "בחר קובץ בו תשמר האוכלוסיה";
            saveFileDialog1.OverwritePrompt = true;
            saveFileDialog1.FilterIndex = 0;
            saveFileDialog1.RestoreDirectory = true;
            if (saveFileDialog1.ShowDialog() != DialogResult.OK)
                return;

            string fname = saveFileDialog1.FileName;
            if (string.IsNullOrEmpty(fname))
                return;

            SaveCluster(fname, cluster);
        }

        protected void SaveCluster(string fileName, Core.Cluster cluster)
        {
            // Saving into the program folder is refused with a message.
            if (AceFile.Instance.IsSysPath(fileName))
            {
                string s = $"לא ניתן לשמור קבצים למחיצת {AceFile.Instance.RunDir}";
                AceMessageBox.Show(MziGui.Application.Caption, s);
                return;
            }
            
            // The file is a small XML document: a DOCTYPE named after the Cluster type, and one
            // Cluster element whose text is the query.
            string query = cluster.Query;
            XmlDocument doc = new XmlDocument();
            XmlDocumentType docType = doc.CreateDocumentType(typeof(Core.Cluster).Name, "cluster.example",
                null, null);
            doc.AppendChild(docType);

            XmlElement el = doc.CreateElement("Cluster");
            // The query is wrapped in newlines inside the Cluster element.
            el.InnerText = $"\n{query}\n";
            doc.AppendChild(el);
            // ClusterFileName changes only after a successful write. A failure is logged and the
            // old name is kept.
            if (AceFile.Instance.TryWriteUserXmlFile(null, doc, fileName))
                ClusterFileName = fileName;
            else 
                AceLogger.WriteError("Unable to save cluster to file {0}", fileName);
        }

        /// <summary>
        /// A cancelled or failed load keeps the old file name, but OnClusterChanged runs either
        /// way.
        /// </summary>
        protected virtual void LoadCluster()
        {
            string fname = LoadCluster(Cluster);
            if (!string.IsNullOrEmpty(fname))
                ClusterFileName = fname;
            OnClusterChanged();
        }

        /// <summary>
        /// Saves to ClusterFileName without asking.
        /// </summary>
        protected virtual void SaveCluster()
        {
            SaveCluster(ClusterFileName, Cluster);
        }

        protected virtual void SaveAsCluster()
        {
            SaveAsCluster(Cluster);
        }

        #region IMziObject.
        /// <summary>
        /// The caption is made of the item part, the filter link and the account link, joined by
        /// spaces when present. In design mode it is empty.
        /// </summary>
        public override string Caption
        {
            get
            {
                if (InDesignMode)
                    return "";

                string sWin = GetTitleCaption();
                string accStr = TitleAccountLink();

                string filter = GetFilterTitle();
                if (!string.IsNullOrEmpty(filter))
                    sWin = sWin + " " + filter;
                if (!string.IsNullOrEmpty(accStr))
                {
                    // When an account is chosen, the empty-cluster text changes from "no
                    // securities" to "all securities", because the account scope fills the panel.
                    if (!accStr.Contains(">בחר<"))
                    {
                        sWin = sWin.Replace("ללא ניירות", "כל הניירות");
                    }
                    sWin = sWin + " " + accStr;
                }
                return sWin;
            }
        }
        #endregion

        #region IAceApplicationNotifiable interface

        /// <summary>
        /// Handles application events. Title-bar clicks open the chooser for the link type, and
        /// title-bar drags turn a link into drag data. Window activation copies another panel's
        /// active item, and startup restores the last item and account. Page and zone events join
        /// or leave the account and article sync groups. Only the title-bar events and unhandled
        /// events reach the base class.
        /// </summary>
        public override void NotifyEvent(AceApplicationEventArgs args)
        {
            switch (args.EventType)
            {
                case AceApplicationEventType.TitleBarLeftClick:
                    base.NotifyEvent(args);
                    MziControlHelper.SetActive(this);
                    TitleLinkArgs tlA = new TitleLinkArgs(args.EventData);
                    if (string.IsNullOrEmpty(tlA.Type))
                        return;
                    switch (tlA.Type)
                    {
                        // A "Field-x" link opens the field chooser on x. Item and chain links
                        // share the item chooser, and the account link opens the account chooser
                        // on its context symbol.
                        case "Field":
                            OpenFieldChooser(tlA.Symbol);
                            return;
                        case "Item":
                        case "Chain":
                            OpenItemChooser(tlA.Symbol);
                            return;
                        case "Account":
                            OpenAccountChooser(tlA.Symbol);
                            return;
                        case "Filter":
                            OpenFilterDialog();
                            return;
                        default:
                            // Symbol is never the empty string after TitleLinkArgs parsing. It is
                            // either null or non-empty, so this branch cannot open the default
                            // chooser.
                            if(tlA.Symbol == string.Empty)
                            {
                                OpenItemChooser(null);// Default item chooser
                                return;
                            }
                            break;
                    }
                    break;
                // Builds drag data for the dragged link: a field, an item info, or an account
                // context with the link's text. Any other type cancels. The drag event's data is
                // replaced with the result.
                case AceApplicationEventType.TitleBarLeftDragDrop:
                    base.NotifyEvent(args);
                    tlA = new TitleLinkArgs(args.EventData);
                    if (string.IsNullOrEmpty(tlA.Type))
                        return;
                    DataObject data = new DataObject();
                    switch (tlA.Type)
                    {
                        case "Field":
                            data.SetData(new Core.Field(tlA.Symbol));
                            break;
                        case "Item":
                        case "Chain":
                            ItemInfo itemInfo = CoreClient.GetItemInfo(tlA.Symbol);
                            // The item info is also set under its own type, next to what MakeData
                            // stored.
                            data = CommonDragArgs.MakeData(itemInfo, null);
                            data.SetData(itemInfo);
                            break;
                        case "Account":
                            Core.Context octx = new Core.Context(tlA.Symbol);
                            data = CommonDragArgs.MakeData(new ItemList(), octx);
                            data.SetText(tlA.Text);
                            break;
                        default:
                            return;
                    }
                    // The control itself is stored in the data, so HandleDragOver can spot the
                    // drag coming back onto this same panel.
                    data.SetData(this);
                    tlA.EventArgs.DragEventArgs.Data = data;
                    break;

                case AceApplicationEventType.WindowActivated:
                    // Only another AceRTControlBase counts. Activating this panel itself changes
                    // nothing.
                    AceRTControlBase acb = args.EventData as AceRTControlBase;
                    if (acb != null && acb != this)
                    {
                        Item item = acb.GetActiveItem();
                        if (item != null)
                            ReplaceActiveItem(item);
                    }
                    break;
                case AceApplicationEventType.StartupInitialized:
                    // At startup, an unlocked single-item panel takes the last active item of its
                    // ItemType, and an unlocked account panel takes the last used account. The
                    // account goes into a copy of the current context, so other keys survive.
                    if (!Locked && IsSingleItem)
                    {
                        Item li = AceBase.GetLastActiveItem(ItemType);
                        if (li != null)
                            ReplaceActiveItem(li);
                    }

                    if (!Locked && SupportAccount)
                    {
                        string account = AceBase.LastAccountUsed;
                        if (account != null)
                        {
                            Core.Context ctx = null;
                            if (Context != null)
                                ctx = new Core.Context(Context);
                            else
                                ctx = new Core.Context("");
                            ctx["account"] = account;
                            Context = ctx;
                        }
                    }
                    SetInitialSyncToArticle();
                    break;
                case AceApplicationEventType.ZoneViewSelected:
                    // Joins the account group of GetAccSyncObj and pulls its account. When
                    // following the article, it also rejoins the article group and pulls the
                    // article's item.
                    MziArticle atrt = args.EventData1 as MziArticle;
                    if (atrt != null)
                    {
                        AddAccSyncToObj(GetAccSyncObj(), true);
                        if (SyncToArticle)
                        {
                            SyncManager.AddSync(AceBase.ArticleSyncName, this, atrt, true);
                            SyncManager.ReSyncMe(AceBase.ArticleSyncName, this);
                            
                        }
                    }
                    break;
                case AceApplicationEventType.ZoneViewRemoved:
                    // Leaves the account group first, then the article group of the removed
                    // article.
                    RemoveAccSyncFromObj(GetAccSyncObj());
                    atrt = args.EventData1 as MziArticle;
                    if (atrt != null)
                    {
                        SyncManager.RemoveSync(AceBase.ArticleSyncName, this, atrt, true);
                    }
                    break;
                case AceApplicationEventType.PageViewSelected:
                    var page = (args.EventData1 as MziPage);
                    if (page != null)
                    {
                        // Page or zone selection joins this panel to the account group that the
                        // application-wide mode chooses.
                        if (AceBase.ApplicationOptions.LinkAccountsMode == LinkAccountsOptions.LinkToPage)
                            AddAccSyncToObj(page, true);
                        else if (AceBase.ApplicationOptions.LinkAccountsMode == LinkAccountsOptions.LinkToZone)
                            AddAccSyncToObj(MziGui.Application.ZoneCollection.SelectedZone, true);
                    }
                    break;
                case AceApplicationEventType.PageViewRemoved:
                    // In zone mode the group left is the selected zone, not the removed page.
                    if (AceBase.ApplicationOptions.LinkAccountsMode == LinkAccountsOptions.LinkToPage)
                        RemoveAccSyncFromObj(args.EventData1 as MziPage);
                    else if (AceBase.ApplicationOptions.LinkAccountsMode == LinkAccountsOptions.LinkToZone)
                        RemoveAccSyncFromObj(MziGui.Application.ZoneCollection.SelectedZone);
                    break;
                case AceApplicationEventType.OptionPropertyChanged:
                    HandleOptionPropertyChanged(args.EventData as string, args.EventData1);
                    break;
                case AceApplicationEventType.ControlDockChanged:
                    OnControlDockChanged (args.EventData);
                    break;
                default:
                    base.NotifyEvent(args);
                    break;
            }
        }

        protected virtual void OnControlDockChanged(object data)
        {

        }

        /// <summary>
        /// The base answer is whether the panel is active.
        /// </summary>
        protected virtual bool HandleOptionPropertyChanged(string name, object value)
        {
            return ActiveStatus;
        }
        #endregion

        public override object Clone()
        {
            AceRTControlBase control = base.Clone() as AceRTControlBase;

			if (Cluster != null)
			{
				var cluster = Cluster.ToString();
				// The clone gets its own cluster, built from the query text and owned by the
				// clone, because the Cluster setter rejects a cluster owned by another control.
				control.Cluster = (Cluster.Core as Lanralin.CoreClient.CoreClient).CreateCluster(cluster, control);
			}

            // Link mode is copied before Context, so the context setter decides about account sync
            // with the correct mode.
            control.m_LinkAccount = m_LinkAccount;
            // Context is assigned through its setter, so the clone renews its cluster id and may
            // sync its account like any other account change.
            control.Context = Context;
            control.Locked = Locked;
            return control;
        }

        public override XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            XmlElement node = base.GetXmlElement(doc, saveableOption);
            if (m_HighlightTime == null)
                node.RemoveAttribute("HighlightTime");
            // Skip non-Default attributes.
            if (m_LinkAccount == null)
                node.RemoveAttribute("LinkAccount");

            // While the layout has not been loaded yet, the original XML is written back
            // unchanged. This stops an unloaded panel from saving an empty cluster over its stored
            // one.
            if (XmlElement != null)
                return node;

            // The cluster is saved as its query text in a Data attribute, which
            // LoadClusterFromElement reads back.
            XmlElement el = doc.CreateElement("Cluster");
            el.SetAttribute("Data", Cluster.ToString());
            node.AppendChild(el);

            el = doc.CreateElement("Sync");
            var color = FensaVio.Misc.SafeConvert<string>(m_SyncButtonColor);
            if (color != null)
               el.SetAttribute("Color", color);

            // Only destinations are written, as comma-separated control ids. Each bridge is
            // therefore stored once, on its source side, as in Ids="a,b".
            HashSet<object> destinations = SyncManager.GetSyncDestinations(this, AceBase.BridgeSyncName);
            XmlElement destEl = doc.CreateElement("Destinations");
            StringBuilder sb = new StringBuilder();
            foreach (var d in destinations)
            {
                IMziObject imo = d as IMziObject;
                if (imo != null)
                {
                    if (sb.Length != 0)
                        sb.Append(',');
                    sb.Append(imo.Id);
                }
            }
            destEl.SetAttribute("Ids", sb.ToString());
            el.AppendChild(destEl);
            // The Sync element is written only when this panel feeds at least one destination. The
            // Color attribute is kept with it so linked panels keep a shared color.
            if (destinations.Count != 0)
               node.AppendChild(el);

            // An item still pending at save time is stored so it is restored on the next load.
            if (m_PendingActiveItem != null)
                node.SetAttribute("ActiveItem", m_PendingActiveItem.FullSymbol);
            return node;
        }

        /// <summary>
        /// Reads only light state. A saved ActiveItem becomes pending unless an item is already
        /// pending, and SyncToArticle is set without its setter. The cluster and bridges are read
        /// in InternalLoadFromElement.
        /// </summary>
        public override void LoadFromElement(XmlElement xmlElement)
        {
            base.LoadFromElement(xmlElement);
            string item = xmlElement.GetAttribute("ActiveItem");
            if (!string.IsNullOrEmpty(item) && m_PendingActiveItem == null)
                m_PendingActiveItem = CoreClient.GetItem(item);
            string sSyncToArticle = xmlElement.GetAttribute("SyncToArticle");
            bool b;
            if (!string.IsNullOrEmpty(sSyncToArticle) && bool.TryParse(sSyncToArticle, out b))
                m_SyncToArticle = b;
        }

        private string GetClusterFromOldLayout(XmlElement el)
        {
            XmlElement il = el.SelectSingleNode("Cluster/Solvelin.Ace.Finance.ItemCluster/ItemBaseList/Solvelin.Ace.Finance.ItemBaseList") as XmlElement;
            if (il == null)
                return null;

            string clust = "";
            XmlNodeList list = il.ChildNodes;
            foreach (var child in list)
            {
                XmlElement iel = child as XmlElement;
                if (iel != null)
                {
                    string id = iel.GetAttribute("Id");
                    id -= (rx)"^solvelin:" / ""; // remove prefix from old item predefined symbols
                    // Old operator ids are turned into the new query operators, and the elements
                    // are joined into a "from ..." query.
                    if (id == "opitemadd")
                        id = "+";
                    else if (id == "opitemsubtract")
                        id = "-";
                    else if (id == "opitemreorder")
                        id = "<";
                    else if (id == "opitemcontextintersect")
                        id = "$&";
                    else if (id == "opitemcontextunion")
                        id = "$+";

                    // For example, child ids "solvelin:A", "opitemadd" and "B" give "from A + B".
                    if (clust == "")
                        clust = "from " + id;
                    else
                        clust = clust + ' ' + id;
                }
            }
            return clust;
        }

        /// <summary>
        /// Applies only SyncToArticle and the saved bridge list. The cluster is left as it is.
        /// </summary>
        public override void OverrideFromElement(XmlElement xmlElement)
        {
            string sSyncToArticle = xmlElement.GetAttribute("SyncToArticle");
            bool b;
            if (!string.IsNullOrEmpty(sSyncToArticle) && bool.TryParse(sSyncToArticle, out b))
                m_SyncToArticle = b;

            LoadBridgesFromElement(xmlElement);
        }

        #region FieldChooser old

        /// <summary>
        /// The map is created empty before the file is read, so a missing or unreadable file still
        /// counts as loaded and is not retried. A Field with OldSymbol "a", Symbol "b" and
        /// InternalSymbol "7" adds a→b and solvelin:7→b.
        /// </summary>
        private static void LoadOldFieldSymbols(string fileName)
        {
            m_OldFieldSymbols = new Dictionary<string, string>();
            XmlDocument doc = new XmlDocument();
            if (!AceFile.Instance.TryReadUserXmlFile(null, doc, fileName))
                return;
            foreach (XmlElement el in doc.SelectNodes("Fields/Field"))
            {
                if (el == null)
                    continue;
                string os = el.GetAttribute("OldSymbol");
                string s = el.GetAttribute("Symbol");
                string i = el.GetAttribute("InternalSymbol");

                if (!string.IsNullOrEmpty(s)) 
                {
                    if (!string.IsNullOrEmpty(os)) 
                    {
                        m_OldFieldSymbols[os] = s;
                    }
                    if (!string.IsNullOrEmpty(i)) 
                    {
                        // Internal symbols are stored with the same prefix that old layouts used.
                        // The entry is skipped when it would only repeat the OldSymbol key.
                        i = "solvelin:" + i;
                        if (i != os) 
                        {
                            m_OldFieldSymbols[i] = s;
                        }
                    }
                }
            }
        }

        protected Core.FieldInfo GetFieldFromOldXml(XmlElement el)
        {
            if (el == null)
                return null;

            string symbol = el.GetAttribute("Field");
            Core.FieldInfo fi = GetFieldFromOldSymbol(symbol);
            if (fi == null)
                return null;

            int i;
            // Old layouts stored widths in pixels. Dividing by 8 gives characters, for example 96
            // becomes 12.
            if (int.TryParse(el.GetAttribute("Width"), out i))
                fi.Width = i / 8;
            // Integer division drops the remainder, so a width of 100 also becomes 12. A non-empty
            // Caption attribute replaces the field's name.
            string caption = el.GetAttribute("Caption");
            if (caption != "")
                fi.Name = caption;
            return fi;
        }

        protected Core.FieldInfo GetFieldFromOldSymbol(string symbol)
        {
            if (symbol == "")
                return null;
            if (m_OldFieldSymbols == null)
                LoadOldFieldSymbols("FieldsConvert.xml");
            string s;
            if (m_OldFieldSymbols.TryGetValue(symbol, out s))
                symbol = s;

            // A bare "solvelin:<digits>" symbol becomes "solvelin_<digits>". Any text up to the
            // last comma is then dropped.
            symbol -= (rx_i)"^(solvelin):(\\d+)$" / "$1_$2";
            // For example, "solvelin:42" becomes "solvelin_42", and "x,y" becomes "y".
            symbol -= (rx)"^.*," / "";
            Lanralin.Core.FieldInfo fi = CoreClient.GetFieldInfo(symbol);

            // An unknown field becomes a placeholder FieldInfo, so old columns still load.
            if (fi.FullSymbol == "")
                fi = new FieldInfo(symbol, symbol);
            return fi;
        }

        /// <summary>
        /// Returns a list even when no column converts. Null comes back only for a null element or
        /// no node list. Columns with an empty Field attribute are dropped.
        /// </summary>
        protected FieldInfoList GetColumnsFromOldLayout(XmlElement xmlElement)
        {
            if (xmlElement == null)
                return null;

            XmlNodeList nl = xmlElement.SelectNodes("Solvelin.Ace.Finance.AceColumnCollection/Solvelin.Ace.Finance.AceColumn");
            if (nl == null)
                return null;

            FieldInfoList fList = new FieldInfoList();
            foreach (var child in nl)
            {
                XmlElement el = child as XmlElement;
                if (el == null)
                    continue;
                FieldInfo fi = GetFieldFromOldXml(el);
                if (fi != null)
                    fList.Add(fi);
            }
            return fList;
        }


        #endregion

        protected override bool InternalLoadFromElement()
        {

            if (CoreClient.GetConnectionStatus() != ConnectionStatus.Ok)
                return false;

            // The layout loads only once the core is connected and the control is active.
            // Otherwise it is retried from OnConnectToCore or OnControlActivate.
            if (!ActiveStatus || (XmlElement == null))
                return false;

            XmlElement xmlElement = XmlElement;

            if (!base.InternalLoadFromElement())
                return false;

            BuildTabs();


            var notebook = MziNotebook.GetWindow(this);
            MziFrameWin frame = MziFrameWin.GetAceFrameWin(this);
            // Detail windows keep their own cluster, so the saved cluster and bridges are not
            // applied to them.
            if ((notebook == null || !notebook.IsDetailsWindow) && (frame == null || !frame.IsDetails))
            {
                LoadClusterFromElement(xmlElement);
                LoadBridgesFromElement(xmlElement);

                // Bridges are connected here only while the panel is still active. Otherwise
                // OnControlActivate does it.
                if (ActiveStatus)
                    SetBridgesfromLayout();
            }
            SetSyncButtonImage();

            // We need to save init attributes such as Account if needed.
            OnPropertyChanged();
            OnCaptionChanged();

            return true;
        }

        private void LoadBridgesFromElement(XmlElement xmlElement)
        {
            XmlElement el = xmlElement.SelectSingleNode("Sync") as XmlElement;
            if (el == null)
                return;

            // The color is read before the destinations are checked, so a Sync element with no Ids
            // still restores the group color. The id set is replaced, not merged.
            var color = FensaVio.Misc.SafeConvert<Color>(el.GetAttribute("Color"));
            m_SyncButtonColor = color;

            el = el.SelectSingleNode("Destinations") as XmlElement;
            if (el == null)
                return;
            string ids = el.GetAttribute("Ids");
            if (ids == "")
                return;
            string[] arr = ids.Split(',');
            // Bridge ids are kept until the target controls exist. SetBridgesfromLayout connects
            // them and removes each resolved id. Unresolved ids stay for later attempts.
            m_PendingBridges = new HashSet<string>(arr);
        }

        /// <summary>
        /// Takes the query from the Cluster element's Data attribute, or from an old-layout
        /// FilteredCluster node. When Data is empty, it converts an old item list instead.
        /// </summary>
        private void LoadClusterFromElement(XmlElement xmlElement)
        {
            XmlNode nd = xmlElement.SelectSingleNode("Cluster");
            if (nd == null)
                nd = xmlElement.SelectSingleNode("ItemCluster/Solvelin.Ace.Finance.FilteredCluster");
            XmlElement el = nd as XmlElement;

            if (el != null)
            {
                string query = el.GetAttribute("Data");
                if (string.IsNullOrEmpty(query))
                    query = GetClusterFromOldLayout(el);
                if (!string.IsNullOrEmpty(query))
                    query += (rx)"solvelin:" / "";
                if (!string.IsNullOrEmpty(query))
                {
                    bool ce = Cluster.Enabled;
                    // The cluster is rebuilt from the saved query. The old Enabled state is copied
                    // over because a new cluster may start in a different state.
                    Cluster = CoreClient.CreateCluster(query, this);
                    Cluster.Enabled = ce;
                    // Without article sync, the saved cluster wins over a saved ActiveItem. With
                    // article sync, the pending item is kept so the article's item is shown.
                    if (!SyncToArticle)
                        m_PendingActiveItem = null;
                }
            }
        }

        protected override void OnCaptionChanged()
		{
			// Caption updates wait while an item is pending, because the cluster does not show it
			// yet and the title would be wrong.
			if (m_PendingActiveItem != null)
				return;
			base.OnCaptionChanged();
		}

        /// <summary>
        /// The related-items field cache is static, so the first panel that connects clears it for
        /// all panels.
        /// </summary>
        public void OnConnected()
        {
            m_RelItemsFields = null;
            OnConnectToCore();
        }

        protected virtual bool OnConnectToCore()
        {
            if (!ActiveStatus)
                return false;

            if (CoreClient.GetConnectionStatus() != ConnectionStatus.Ok)
                return false;

            XMziBar bar = AceBase.Application.AceBar;
            // Loading must run on the UI thread. Invoke blocks until it finishes, so ReloadCluster
            // below sees the loaded cluster.
            if (bar != null && bar.InvokeRequired && !bar.IsDisposed)
            {
				if (m_DoLoadFromElementDelegate == null)
					m_DoLoadFromElementDelegate = new VoidDelegateVoid(DoLoadFromElement);
                bar.Invoke(m_DoLoadFromElementDelegate);
            }
            else
                DoLoadFromElement();

            ReloadCluster();

            // A fresh id is requested after the reload.
            if (Cluster != null)
                Cluster.GetNewClusterId(true);

            return true;
        }

        /// <summary>
        /// Reparses the cluster the same way as after connecting, then renews the cluster id.
        /// </summary>
        public virtual void OnPermissions()
        {
            ReloadCluster();
            if (Cluster != null)
                Cluster.GetNewClusterId(true);
        }

        private void ReloadCluster()
        {
            // Reload our cluster, because the context might have changed in-between the initial
            // dll load and login.
            try
            {
                // Setting Query to null appears to make the cluster rebuild the query text from
                // its elements, which is then parsed again. This picks up a context that changed
                // after login.
                Cluster.Query = null;
                if(!string.IsNullOrEmpty(Cluster.Query))
                    Cluster.Parse(Cluster.Query);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "error reloading cluster after connect to core: cluster = " + ((Cluster == null) ? "null" : Cluster.Query));
            }
        }

        /// <summary>
        /// A null item opens the chooser with nothing selected. It always starts in select mode.
        /// </summary>
        public virtual void OpenItemChooser(string item)
        {
            ItemChooser ic = MziControlHelper.OpenTool(this, MziGui.Application.AceControlsManager.GetMziControlDescription(typeof(ItemChooser))) as ItemChooser;
            System.Diagnostics.Trace.Assert(ic != null);
            Item i = null;
            if (item != null)
                i = CoreClient.GetItem(item);
            ic.OriginatingControl(this, i);
            ic.CurrentMode = ItemChooserMode.SelectMode;
        }



        /// <summary>
        /// The context text from the title link becomes the account id. It is null when the link
        /// had no symbol.
        /// </summary>
        public virtual AccountChooser OpenAccountChooser(string context)
        {
            AccountChooser ic = MziControlHelper.OpenTool(this, MziGui.Application.AceControlsManager.GetMziControlDescription(typeof(AccountChooser))) as AccountChooser;
            System.Diagnostics.Trace.Assert(ic != null);

            var a = new Account();
            a.Id = context;

            ic.Account = a;
            ic.OriginatingControl(this, a);
            return ic;
        }

        public virtual void OpenFilterDialog()
        {
        }

        public virtual bool SetChooserData(ChooserBase chooser, object previousData, object newData)
        {
            // Picking the same data again is rejected as no change. A locked panel beeps and
            // ignores the choice.
            if (previousData != null && previousData.Equals(newData))
                return false;

            ItemChooser ic = chooser as ItemChooser;
            FieldChooser fc = chooser as FieldChooser;
            AccountChooser ac = chooser as AccountChooser;

            if (Locked)
            {
                System.Media.SystemSounds.Beep.Play();
                return false;
            }

            // Item choices return the real result of the change. Field and account choices always
            // report true.
            if (ic != null)
            {
                Core.Item prevItem = previousData as Core.Item;
                // The previous item may arrive as a symbol string, which is looked up.
                if (previousData is string)
                    prevItem = m_CoreClient.GetItem(previousData as string);
                return SetItemChooserData(prevItem, newData as Core.Item);
            }

            if (fc != null)
                SetFieldChooserData(previousData as Core.Field, newData as Core.Field);
            else if (ac != null)
                SetAccountChooserData(ac, previousData as Account, newData as Account);

            return true;
        }

        /// <summary>
        /// Checks a choice without applying it. Unlike SetChooserData, a locked panel is refused
        /// without a beep. An item choice fails when either item or its info is unknown.
        /// </summary>
        public virtual bool ExamineSetChooserData(ChooserBase chooser, object previousData, object newData)
        {
            if (previousData != null && previousData.Equals(newData))
                return false;

            if (Locked)
                return false;

            if (chooser is ItemChooser)
            {
                Core.Item prevItem = previousData as Core.Item;
                if (previousData is string)
                    prevItem = m_CoreClient.GetItem(previousData as string);
                Core.Item newItem = newData as Core.Item;
                if (prevItem == null || newItem == null)
                    return false;

                ItemInfo ciiPrev = CoreClient.GetItemInfo(prevItem.FullSymbol);
                ItemInfo ciiNew = CoreClient.GetItemInfo(newItem.FullSymbol);
                if (ciiPrev == null || ciiNew == null)
                    return false;

                // A single item can never be swapped for a chain. In single-item panels the kind
                // must also stay the same.
                if (!ciiPrev.IsChain && ciiNew.IsChain)
                    return false;

                if (IsSingleItem && ciiPrev.IsChain != ciiNew.IsChain)
                    return false;

                return true;

            }
            return true;
        }
        
        /// <summary>
        /// OnClusterChanged runs even when the change failed. The item sync runs only when the new
        /// item differs from the previous one.
        /// </summary>
        protected virtual bool SetItemChooserData(Core.Item previousItem, Core.Item newItem)
        {
            if (newItem == null)
                return false;

            bool ok = SetItemFromChooser(previousItem, newItem);
            OnClusterChanged();
            if (!newItem.Equals(previousItem))
                OnClusterItemsChanged();
            return ok;
        }

        protected virtual bool SetItemFromChooser(Core.Item previousItem, Core.Item newItem)
        {
            if (newItem == null)
                return false;

            ItemInfo prev = null;
            if (previousItem != null)
                prev = CoreClient.GetItemInfo(previousItem.FullSymbol);
            ItemInfo line = CoreClient.GetItemInfo(newItem.FullSymbol);

            if (line == null)
                return false;

            bool isChain = false;
            if (prev != null)
                isChain = prev.IsChain;
            if (!isChain && line.IsChain)
                return false;

            if (IsSingleItem)
            {
                if (isChain != line.IsChain)
                    return false;
                ReplaceActiveItem(newItem);
                return true;
            }

            // Adding happens when the kind changes or there was no previous item. Otherwise the
            // first element with a matching symbol is replaced in place and keeps its context.
            if ((isChain != line.IsChain) || (previousItem == null))
            {
                Cluster.Add(newItem);
            }
            else
            {
                // For example, with a previous item A and a new non-chain item B, the first A
                // element becomes B with A's context kept. When no element matches A, B is added
                // instead.
                for (int i = 0; i < Cluster.Elements.Count; i++)
                {
                    ClusterElement ce = Cluster.Elements[i];
                    if (ce.Kind == ClusterElementKind.Chain || ce.Kind == ClusterElementKind.Item)
                    {
                        if (ce.Symbol == previousItem.Symbol)
                        {
                            Cluster.Elements[i] = new ClusterElement(newItem.Symbol,
                                (line.IsChain ? ClusterElementKind.Chain : ClusterElementKind.Item),
                                ce.Context);
                            Cluster.GetNewClusterId(true);
                            return true;
                        }
                    }
                }
                Cluster.Add(newItem);
            }
            return true;
        }

        private void AddItemFromChooser(Core.Item item, bool isChain)
        {
            if (isChain)
            {
                Cluster.Add(item);
                return;
            }

            // Single items chosen from the chooser go under a shared "other items" header. They
            // are put after the last item that follows the header, or the header is created first.
            string headerName = "ניירות נוספים";
            int idx = -1;
            for (int i = 0; i < Cluster.Elements.Count; i++)
            {
                ClusterElement ce = Cluster.Elements[i];
                if (ce.Kind == ClusterElementKind.ItemHeader && ((new ItemHeader(ce.Symbol)).Caption == headerName))
                {
                    idx = i;
                    break;
                }
            }
            if (idx >= 0)
            {
                for (int i = idx + 1; i < Cluster.Elements.Count; i++)
                {
                    ClusterElement ce = Cluster.Elements[i];
                    if (ce.Kind != ClusterElementKind.Item)
                        break;
                    idx++;
                }
            }

            // For [header, X, Y, chain Z], idx stops at 2, the last plain item after the header.
            // With no header, the header is added and the item is appended after it.
            if (idx == -1)
                Cluster.Add(new ItemHeader(headerName, "header_other_items", 1));

            if (idx >= 0 && idx < Cluster.Elements.Count)
                Cluster.InsertItem(item, idx);
            else
                Cluster.Add(item);
        }

        protected virtual void SetFieldChooserData(Core.Field previousField, Core.Field newField)
        {
            if (newField == null)
                return;

            // With columns [a, b, c] and previous field b, index 1 is below 2, so the new field
            // goes in at 2, between b and c. With previous field c, index 2 is not below 2, so it
            // is added at the end.
            int index = -1;
            if (previousField != null)
            {
                for (int i = 0; i < Cluster.Columns.Count; i++)
                {
                    if (Cluster.Columns[i].Symbol == previousField.Symbol)
                    {
                        index = i;
                        break;
                    }
                }
            }

            Core.FieldInfo nfi = newField as Core.FieldInfo;
            if (nfi == null)
                nfi = CoreClient.GetFieldInfo(newField.FullSymbol);

            // A new field goes right after the field it replaces the selection of. When that field
            // is the last column or is not found, it goes at the end.
            if (index >= 0 && (index < (Cluster.Columns.Count - 1)))
                Cluster.InsertField(index + 1, nfi);
            else
                Cluster.AddField(nfi);
        }

        /// <summary>
        /// Only the "account" key changes. Other keys of the current context are kept.
        /// </summary>
        protected virtual void SetAccountChooserData(AccountChooser chooser, Account previousAccount, Account newAccount)
        {
            if (newAccount == null)
                return;
            Core.Context ctx;
            if (Context == null)
                ctx = new Core.Context("");
            else
                ctx = new Core.Context(Context);

            ctx["account"] = newAccount.Id ?? "";
            // An account id of null is stored as an empty string. The context is dropped when its
            // symbol ends up empty.
            if (string.IsNullOrEmpty(ctx.Symbol))
                ctx = null;

            Context = ctx;
        }

        /// <summary>
        /// Caches all of the active item's alerts. Menu entries are numbered only over non-cluster
        /// alerts, which is how ItemMenuClick indexes them.
        /// </summary>
        protected LanralinAttribsList GetItemAlerts()
        {
            var attr = new LanralinAttribsList();
            Item item = GetActiveItem();
            if (item == null)
                return attr;

            m_ItemAlerts = CoreClient.GetAlerts(item.Symbol, false);
            if (m_ItemAlerts == null || m_ItemAlerts.Length == 0)
                return attr;

            int i = 0;
            foreach (var a in m_ItemAlerts)
            {
                // The index i grows only for alerts that are shown.
                if (a.IsClusterAlert)
                    continue;
                Dictionary<string, object> arti = new Dictionary<string, object>();
                string name = string.Format("GetItemAlerts{0}", i);
                string cmd = string.Format("GetItemAlerts({0})", i);
                arti.Add("name", name);
                arti.Add("command", cmd);
                arti.Add("text", a.Message );
                attr.Add(arti);
                i++;
            }
            return attr;
        }

        /// <summary>
        /// Only non-cluster templates are stored, so the numbered command i maps straight to
        /// m_AlertTemplates[i].
        /// </summary>
        protected LanralinAttribsList GetAlertTemplates()
        {
            LanralinAttribsList attr = new LanralinAttribsList();
            Item item = GetActiveItem();
            if (item == null)
                return attr;

            var templates = CoreClient.GetAlertsTemplates(item.Symbol);
            if (templates == null || templates.Length == 0)
                return attr;

            List<AlertTemplateInfo> list = new List<AlertTemplateInfo>();
            int i = 0;
            foreach (var t in templates)
            {
                if (t.IsCluster)
                    continue;
                list.Add(t);
                Dictionary<string, object> arti = new Dictionary<string, object>();
                string name = string.Format("GetAlertTemplates{0}", i);
                string cmd = string.Format("GetAlertTemplates({0})", i);
                arti.Add("name", name);
                arti.Add("command", cmd);
                arti.Add("text", t.Caption);
                attr.Add(arti);
                i++;
            }
            m_AlertTemplates = list.ToArray();

            return attr;
        }

        /// <summary>
        /// The join string is computed once and reused until MenuClick clears it.
        /// </summary>
        protected LanralinAttribsList GetClusterAlerts()
        {
            LanralinAttribsList attr = new LanralinAttribsList();

            if (m_AlertsClusterString == null)
                m_AlertsClusterString = GetClusterAlertString();
            if (m_AlertsClusterString == null)
                return attr;

            m_ClusterAlerts = CoreClient.GetAlerts(m_AlertsClusterString, false);
            if (m_ClusterAlerts == null || m_ClusterAlerts.Length == 0)
                return attr;
            int i = 0;
            foreach (var a in m_ClusterAlerts)
            {
                if (!a.IsClusterAlert)
                    continue;
                Dictionary<string, object> arti = new Dictionary<string, object>();
                string name = string.Format("GetClusterAlerts{0}", i);
                string cmd = string.Format("GetClusterAlerts({0})", i);
                arti.Add("name", name);
                arti.Add("command", cmd);
                string msg = a.Message;
                // Only the first line of a cluster alert's message is kept. Tabs are turned into
                // spaces so the menu text stays on one line.
                msg -= (rx)"\\r\\n.*$" / " ";
                // For example, "A\r\nB" becomes "A ", and "A\tB" becomes "A B".
                msg = msg.Replace("\t", " ");
                arti.Add("text", msg);
                attr.Add(arti);
                i++;
            }
            return attr;
        }
        protected LanralinAttribsList GetClusterAlertTemplates()
        {
            LanralinAttribsList attr = new LanralinAttribsList();
            // Single-item panels offer no cluster alert templates.
            if (IsSingleItem)
                return attr;

            if (m_AlertsClusterString == null)
                m_AlertsClusterString = GetClusterAlertString();
            if (m_AlertsClusterString == null)
                return attr;

            var templates = CoreClient.GetAlertsTemplates(m_AlertsClusterString);
            if (templates == null || templates.Length == 0)
                return attr;

            List<AlertTemplateInfo> list = new List<AlertTemplateInfo>();
            int i = 0;
            foreach (var t in templates)
            {
                if (!t.IsCluster)
                    continue;
                list.Add(t);
                Dictionary<string, object> arti = new Dictionary<string, object>();
                string name = string.Format("GetClusterAlertTemplates{0}", i);
                string cmd = string.Format("GetClusterAlertTemplates({0})", i);
                arti.Add("name", name);
                arti.Add("command", cmd);
                arti.Add("text", t.Caption);
                attr.Add(arti);
                i++;
            }
            m_ClusterAlertTemplates = list.ToArray();

            return attr;
        }

        protected string GetClusterAlertString()
        {
            Core.Cluster.JoinAction align = Core.Cluster.JoinAction.Align;
            Core.Cluster.JoinAction foreachX = Core.Cluster.JoinAction.ForEach;

            // The cluster is joined with itself using fixed Align and ForEach actions to build the
            // string that cluster alerts are keyed on. A null join means no cluster alerts.
            Core.Cluster c = Core.Cluster.JoinClusters(CoreClient, Cluster, Cluster,
                    align, foreachX, foreachX, foreachX,
                    align, align, align, align);
            if (c != null)
                return c.ToString();
            return null;
        }

        #region LastValue
        public virtual string LastValue { get; set; }
        #endregion

        #region ProcessResult
        /// <summary>
        /// Allows a derived class to receive data from a transaction result.
        /// </summary>
        public virtual void ProcessResult(XElement elm)
        {
        }
        #endregion

        #region Set/Replace Active Item


        /// <summary>
        /// The item to show once the panel becomes active. It overrides GetActiveItem, holds back
        /// caption updates and is saved as ActiveItem. OnControlActivate applies and clears it, and
        /// LoadClusterFromElement may discard it.
        /// </summary>
        protected Item m_PendingActiveItem = null;

        /// <summary>
        /// Sets the pending item directly, with none of the syncing that ReplaceActiveItem does.
        /// </summary>
        internal void SetPendingItem(Item item)
        {
            m_PendingActiveItem = item;
        }

        protected Item GetPendingItem()
        {
            return m_PendingActiveItem;
        }

        public virtual Item GetActiveItem()
        {
            // A pending item takes priority over the cluster, so an inactive panel still reports
            // the item it will show.
            if (m_PendingActiveItem != null)
                return m_PendingActiveItem;

            if (Cluster == null)
                return null;
            ItemList ilist = Cluster.GetItems();
            if (ilist == null || ilist.Count == 0)
                return null;

            // Otherwise the first entry of Cluster.GetItems() is the active item.
            return ilist[0];
        }

        public virtual bool ReplaceActiveItem(Item item)
        {
            // An inactive panel only remembers the item. GetActiveItem returns it, and
            // OnControlActivate applies it later. Syncs still go out now, so linked panels follow
            // without waiting.
            if (!ActiveStatus)
            {
                m_PendingActiveItem = item;
                if (SyncToArticle)
                    Sync(AceBase.ArticleSyncName);
                Sync(AceBase.BridgeSyncName);
                return false;
            }
            // An active panel returns whether SetActiveItem changed anything. An inactive panel
            // always returns false, even though it remembers the item.
            return SetActiveItem(item);
        }

        protected virtual bool SetActiveItem(Item item)
        {
            if (!IsSingleItem)
                return false;

            List<ClusterElement> list = Cluster.Elements;
            if (list != null)
            {
                // SetActiveItem only replaces a cluster of zero or one element. If the same symbol
                // is already shown, it returns false so no change events fire.
                if (list.Count > 1)
                    return false;
                if (list.Count == 1 && list[0].Symbol == item.Symbol)
                    return false;
            }

            // Recorded as the application's last active item. StartupInitialized reads it back by
            // ItemType.
            AceBase.SetLastActiveItem(item);
            Cluster.Elements.Clear();
            Cluster.Add(item);
            OnClusterChanged();
            return true;
        }
        #endregion

        protected virtual void Sync(string kind)
        {
            // The delegate is bound to the virtual Sync(string), so an override in a derived class
            // is also the method that runs on the UI thread.
            VoidDelegateString del = Sync;
            XMziBar bar = MziGui.Application.AceBar;
            // Without an application bar, nothing is synced.
            if (bar == null)
                return;
            if (bar.InvokeRequired)
            {
                // Calls from other threads are sent to the UI thread by BeginInvoke, which does
                // not wait. The sync then runs later on the UI thread.
                bar.BeginInvoke(del, kind);
                return;
            }
            SyncManager.DoSync(this, kind);

        }

        /// <summary>
        /// Turning the flag on joins the article's sync group and pulls the article's current item.
        /// Turning it off leaves the group. Outside an article only the flag changes. In every case
        /// the property change is raised so the layout records it.
        /// </summary>
        [Saveable]
        [GlobalizedDisplayName("סנכרן נייר למאמר")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(false)]

        public bool SyncToArticle
        {
            get => m_SyncToArticle;
            set
            {
                if (m_SyncToArticle == value)
                    return;
                m_SyncToArticle = value;
                if (m_SyncToArticle)
                {
                    MziArticle atrt = MziArticle.GetArticle(this);
                    if (atrt != null)
                    {
                        SyncManager.AddSync(AceBase.ArticleSyncName, this, atrt, true);
                        SyncManager.ReSyncMe(AceBase.ArticleSyncName, this);
                    }
                }
                else
                {
                    MziArticle atrt = MziArticle.GetArticle(this);
                    if (atrt != null)
                    {
                        SyncManager.RemoveSync(AceBase.ArticleSyncName, this, atrt, true);
                    }
                }
                OnPropertyChanged();
            }
        }
        public virtual bool IsSyncable => IsSingleItem;

        [Saveable]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("חשבון מקושר")]
        public LinkAccountsOptions LinkAccount
        {
            get
            {
                if (!m_SupportAccount)
                    return LinkAccountsOptions.NoLink;
                return m_LinkAccount ?? AceBase.ApplicationOptions.LinkAccountsMode;
            }
            set
            {
                if (!SupportAccount)
                    return;
                if (m_LinkAccount == value)
                    return;
                // prevLink is the effective value, which falls back to the application option. The
                // change handler runs only when the effective link mode really changes, not only
                // when the stored override changes.
                LinkAccountsOptions prevLink = LinkAccount;
                m_LinkAccount = value;
                // For example, with the application mode LinkToPage and no override, setting
                // LinkToPage stores the override but calls no handler. Setting NoLink calls
                // OnLinkAccountChanged(LinkToPage).
                if (LinkAccount != prevLink)
                    OnLinkAccountChanged(prevLink);
            }
        }
        public bool LinkAccountToPage => LinkAccount == LinkAccountsOptions.LinkToPage;
        public bool LinkAccountToZone => LinkAccount == LinkAccountsOptions.LinkToZone;



        #endregion
		/// <summary>
		/// The title-bar button showing bridge and sync state. GetControlButtons creates it lazily,
		/// and Dispose tears it down.
		/// </summary>
		private BridgeTitleButton m_BridgeButton;
		private ContextMenuStripExt m_BridgeContextMenu;
		private ContextMenuStripExt m_SyncContextMenu;

        /// <summary>
        /// The button and its menu are built once and reused. Each call returns a new list holding
        /// the same button.
        /// </summary>
        public override List<ILTControl> GetControlButtons()
        {
            if (m_BridgeButton == null)
            {
                m_BridgeButton = new BridgeTitleButton(this);
				m_BridgeButton.ToolTipText = "לא מקושר";
				m_BridgeButton.MouseEnter += new System.EventHandler(BridgeButtonToolTipPopup);
                m_BridgeButton.Alignment = ContentAlignment.MiddleLeft;
                m_BridgeButton.AutoInActiveColor = false;
                m_BridgeButton.TextAlignV = StringAlignment.Far;

                SetSyncButtonImage();
                BridgeButtonToolTipPopup(m_BridgeButton, EventArgs.Empty);

				m_BridgeContextMenu = new ContextMenuStripExt();
				m_BridgeContextMenu.RightToLeft = RightToLeft.Yes;
				m_BridgeContextMenu.Renderer = new MenuToolStripRenderer(LanralinMenuManager.Instance.CheckedDrawStyle, LanralinMenuManager.Instance.SelectedDrawStyle, LanralinMenuManager.Instance.DrawStyle, LanralinMenuManager.Instance.BorderStyle);

				// The empty entry keeps the strip non-empty, because WinForms cancels opening a
				// strip that has no items. BridgeContextStripOpening replaces it with the real
				// entries.
				m_BridgeContextMenu.Items.Add(new ToolStripMenuItem());
				m_BridgeButton.ContextMenuStrip = m_BridgeContextMenu;
				m_BridgeContextMenu.Opening += BridgeContextStripOpening;
				m_BridgeButton.MouseClick += m_BridgeButton_MouseClick;
            }
            return new List<ILTControl>() { m_BridgeButton };
        }

        private void SetSyncButtonImage()
        {
			if (m_BridgeButton == null)
				return;
            // Before any bridge is checked, the icon only shows whether the panel follows its
            // article.
            string fileName = m_SyncToArticle ? "__synced.png" : "__sync.png";

            var sources = SyncManager.GetSyncSources(this, AceBase.BridgeSyncName);
            var dests = SyncManager.GetSyncDestinations(this, AceBase.BridgeSyncName);
            bool isSynced = (dests.Count > 0 || sources.Count > 0);

            // The panel's own color is cleared first, so GetSyncColor takes the group color from
            // linked panels, or a new palette color when none has one.
            m_SyncButtonColor = Color.Empty;
            if (isSynced)
            {
                // A panel that only feeds others shows the link icon. Any panel that receives from
                // another shows the add-link icon.
                if (dests.Count > 0 && sources.Count == 0)
                    fileName = "__Link.png";
                else if (dests.Count > 0 || sources.Count > 0)
                    fileName = "__AddLink.png";
                m_SyncButtonColor = GetSyncColor();
            }

            // The loaded image is copied into a new Bitmap so that recoloring does not change the
            // shared image from ImageLoader.
            Bitmap bitmap = new Bitmap(ImageLoader.Load(fileName, true));
            ReplaceBackgroundColor(bitmap, m_SyncButtonColor);

            m_BridgeButton.Image = bitmap;
        }

        private Color GetSyncColor()
        {
            var sources = SyncManager.GetSyncSources(this, AceBase.BridgeSyncName);
            var dests = SyncManager.GetSyncDestinations(this, AceBase.BridgeSyncName);
            foreach (var src in sources)
            {
                // Sources are checked before destinations, so a new link takes on the color of the
                // existing group.
                AceRTControlBase ctrl = src as AceRTControlBase;
                if (ctrl != null && ctrl.m_SyncButtonColor != Color.Empty)
                    return ctrl.m_SyncButtonColor;
            }
            foreach (var dest in dests)
            {
                AceRTControlBase ctrl = dest as AceRTControlBase;
                if (ctrl != null && ctrl.m_SyncButtonColor != Color.Empty)
                    return ctrl.m_SyncButtonColor;
            }
            // When no linked panel has a color yet, colors from the shared palette are handed out
            // in a round-robin. For example, with 4 colors the fifth new link group reuses the
            // first one.
            Color color = m_AvailableColors[m_CurrentColorIdx++];
            if (m_CurrentColorIdx >= m_AvailableColors.Count)
                m_CurrentColorIdx = 0;
            return color;
        }

        private void ReplaceBackgroundColor(Bitmap bitmap, Color color)
        {
            // Pixel (0,0) sets the background color. Only the top-left 6×6 corner is recolored,
            // which marks the link group with a colored tag.
            Color c = bitmap.GetPixel(0, 0);
            for (int x = 0; x < bitmap.Width && x < 6; x++)
            {
                for (int y = 0; y < bitmap.Height && y < 6; y++)
                {
                    if (bitmap.GetPixel(x, y) == c)
                        bitmap.SetPixel(x, y, color);
                }
            }
        }

		/// <summary>
		/// A left click opens the bridge menu as well. The right click uses the button's
		/// ContextMenuStrip.
		/// </summary>
		private void m_BridgeButton_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				m_BridgeContextMenu.Show(e.X, e.Y);
			}
		}
		private void m_SyncButton_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				m_SyncContextMenu.Show(e.X, e.Y);
			}
		}


		private void SyncButtonToolTipPopup(object sender, EventArgs e)
		{
            SyncTitleButton button = sender as SyncTitleButton;
			if (button == null)
				return;

			StringBuilder sb = new StringBuilder();
			if (SyncToArticle)
				sb.AppendLine("מתואם");
			else
				sb.AppendLine("לא מתואם");

			button.ToolTipText = sb.ToString();
		}

		/// <summary>
		/// Rebuilt on each mouse enter: article sync state, then the source and destination counts
		/// or "not linked", then the account link state for account panels. For example, 1 source
		/// and 2 destinations give two count lines.
		/// </summary>
		private void BridgeButtonToolTipPopup(object sender, EventArgs e)
		{
            BridgeTitleButton button = sender as BridgeTitleButton;
			if (button == null)
				return;

            var sources = SyncManager.GetSyncSources(this, AceBase.BridgeSyncName);
            var dests = SyncManager.GetSyncDestinations(this, AceBase.BridgeSyncName);

            StringBuilder sb = new StringBuilder();
			if (SyncToArticle)
				sb.AppendLine("מתואם");
			else
				sb.AppendLine("לא מתואם");

            if (sources.Count == 0 && dests.Count == 0)
				sb.AppendLine("לא מקושר");
			else
			{
                if (sources.Count > 0)
                    sb.AppendLine(string.Format("מקבל נתונים מ {0} חלונות", sources.Count));
                if (dests.Count > 0)
                    sb.AppendLine(string.Format("מספק נתונים ל {0} חלונות", dests.Count));
			}
            if (SupportAccount)
            {
                bool isZone = (AceBase.ApplicationOptions.LinkAccountsMode == LinkAccountsOptions.LinkToZone);
                if (LinkAccountToPage)
                    sb.AppendLine("חשבון מקושר לדף");
                else if (LinkAccountToZone)
                    sb.Append("חשבון מקושר לאזור");
                else if (isZone)
                    sb.Append("חשבון מנותק מהאזור");
                else
                    sb.AppendLine("חשבון מנותק מהדף");
            }
            button.ToolTipText = sb.ToString();
		}

		/// <summary>
		/// The entries come in this order: the article sync pair, the account link entry for
		/// account panels, one entry per source, then one per destination. The menu skin is applied
		/// to all of them.
		/// </summary>
		private void BridgeContextStripOpening(object sender, EventArgs e)
		{
			ContextMenuStrip strip = sender as ContextMenuStrip;
			if (strip == null)
				return;
			strip.Items.Clear();

			// The strip is rebuilt every time it opens, so its entries match the current sync and
			// link state.
			SyncContextStripOpening(sender, e);

            if (SupportAccount)
                strip.Items.Add(GetAccountSyncToolStripItem());

            var sources = SyncManager.GetSyncSources(this, AceBase.BridgeSyncName);
            AddMenuToStrip(strip, sources, false);

            var destinations = SyncManager.GetSyncDestinations(this, AceBase.BridgeSyncName);
            AddMenuToStrip(strip, destinations, true);

            var ds = LanralinMenuManager.Instance.DrawStyle;
			if (ds == null)
				return;

			foreach (ToolStripItem item in m_BridgeContextMenu.Items)
				MenuApplySkin(item, ds);
		}


		/// <summary>
		/// Sets colors and font on the item and, recursively, on every submenu item.
		/// </summary>
		private void MenuApplySkin(ToolStripItem menuItem, DrawStyle menuDs)
		{
			menuItem.ImageScaling = ToolStripItemImageScaling.None;
			menuItem.BackColor = menuDs.BackColor;
			menuItem.ForeColor = menuDs.ForeColor;
			menuItem.Font = menuDs.Font;
			ToolStripMenuItem tsm = menuItem as ToolStripMenuItem;
			if (tsm == null)
				return;
			for (int i = 0; i < tsm.DropDownItems.Count; i++)
				MenuApplySkin(tsm.DropDownItems[i], menuDs);
		}

		/// <summary>
		/// Adds two entries: sync-all-tabs and a toggle for this panel. In the synced state the
		/// sync-all entry is hidden and the toggle is shown. Otherwise the toggle is hidden.
		/// Sync-all is enabled only when the article has more than one view.
		/// </summary>
		private void SyncContextStripOpening(object sender, EventArgs e)
		{
			ContextMenuStrip strip = sender as ContextMenuStrip;
			if (strip == null)
				return;
			ToolStripMenuItem item = new ToolStripMenuItem();
            ToolStripMenuItem oppositeItem = new ToolStripMenuItem();
            oppositeItem.Click += (a, b) => 
            {
                SyncToArticle = !SyncToArticle;
                SetSyncButtonImage();
            };
            MziArticle atrt = MziArticle.GetArticle(this);
            oppositeItem.Enabled = true;
			if (m_SyncToArticle)
			{
				item.Image = ImageLoader.Load("unsync.png", true);
				item.Text = "הפסק תיאום כל החלונות";
                if (atrt != null && atrt.ControlViewCollection.Count > 1)
                    item.Click += (a, b) => SyncAllSiblingsToArticle(false);
				else
					item.Enabled = false;
                item.Visible = false;
                oppositeItem.Text = "בטל תיאום לטאבים אחרים";
			}
			else
			{
				item.Image = ImageLoader.Load("sync.png", true);
				item.Text = "תאם כל הטאבים";
				if (atrt != null && atrt.ControlViewCollection.Count > 1)
                    item.Click += (a, b) => SyncAllSiblingsToArticle(true);
				else
					item.Enabled = false;
                oppositeItem.Text = "תאם טאב ";
                oppositeItem.Visible = false;
			}
            oppositeItem.Image = item.Image;
            strip.Items.Add(item);
            strip.Items.Add(oppositeItem);
		}

        /// <summary>
        /// Offers unlink when linked and link otherwise. The link target is the page unless the
        /// application mode is LinkToZone. Clicks go through the LinkAccount setter, which joins or
        /// leaves the account group.
        /// </summary>
        private ToolStripItem GetAccountSyncToolStripItem()
        {
            ToolStripMenuItem item = new ToolStripMenuItem(); 
            if (LinkAccount != LinkAccountsOptions.NoLink)
            {
                item.Image = ImageLoader.Load("__DeleteLink.png", true);
                item.Text = "נתק חשבון מדף";
                if (LinkAccountToZone)
                    item.Text = "נתק חשבון מאזור";
                item.Click += (a, b) => LinkAccount = LinkAccountsOptions.NoLink;
			}
			else
			{
				item.Image = ImageLoader.Load("__AddLink.png", true);
				item.Text = "קשר חשבון לדף";
				bool isZone = AceBase.ApplicationOptions.LinkAccountsMode == LinkAccountsOptions.LinkToZone;
				if (isZone)
                    item.Text = "קשר חשבון לאזור";
				item.Click += (a, b) => LinkAccount = isZone ? LinkAccountsOptions.LinkToZone : LinkAccountsOptions.LinkToPage;
			}
            return item;
		}

		/// <summary>
		/// Sets the flag on every AceRTControlBase view of this article, this one included. Turning
		/// it off also clears each panel's bridge sync. Every icon is refreshed.
		/// </summary>
		public void SyncAllSiblingsToArticle(bool doSync)
		{
			MziArticle atrt = MziArticle.GetArticle(this);
			if (atrt == null)
				return;
			foreach (MziControlView cv in atrt.ControlViewCollection)
			{
				AceRTControlBase ctrl = cv.MziControl as AceRTControlBase;
				if (ctrl != null)
				{
					ctrl.SyncToArticle = doSync;
					if (!doSync)
					{
                        SyncManager.ClearSync(AceBase.BridgeSyncName, ctrl, true, true);
                    }
					ctrl.SetSyncButtonImage();
				}
			}

		}

		/// <summary>
		/// Does the same as SyncAllSiblingsToArticle for this panel only. Outside an article it
		/// does nothing.
		/// </summary>
		public void SyncMeToArticle(bool doSync)
		{
			MziArticle atrt = MziArticle.GetArticle(this);
			if (atrt == null)
				return;
			SyncToArticle = doSync;
			if (!doSync)
			{
                SyncManager.ClearSync(AceBase.BridgeSyncName, this, true, true);
			}
			SetSyncButtonImage();

		}

		private void SetInitialSyncToArticle()
		{
		}

		/// <summary>
		/// Panels inside an article use the article's title caption. Panels outside one use their
		/// own Caption, and other objects use ToString.
		/// </summary>
		private string GetControlCaption(object o)
		{
			AceControlBase ctrl = o as AceControlBase;
			if(ctrl == null)
				return o.ToString();
			MziArticle atrt = MziArticle.GetArticle(ctrl);
			if (atrt == null)
				return ctrl.Caption;
			else
				return atrt.ArticleTitle.Caption;
		}

		/// <summary>
		/// Each linked panel gets an entry with its caption shortened to 30 by
		/// MLRenderer.GetShortInnerText. Its submenu lets the user remove the link or flash the
		/// other panel. src is true for the destination list, where this panel is the source, and
		/// the submenu items' Tag holds the linked object.
		/// </summary>
		private void AddMenuToStrip(ContextMenuStrip strip, HashSet<object> bridges, bool src)
		{
			foreach (var bridge in bridges)
			{
                var item = new ToolStripMenuItem();
				string cap = GetControlCaption(bridge);

				item.Text = MLRenderer.GetShortInnerText(cap, 30);
				item.Image = ImageLoader.Load("link.png", true);

				var ddItem = new ToolStripMenuItem();
				ddItem.Tag = bridge;
				ddItem.Text = "נתק קישור " + (src ? "יעד" : "מקור");
				ddItem.Image = ImageLoader.Load("DeleteLink.png", true);
				if (src)
					ddItem.Click += HandleBridgeSourceDeleteButtonClicked;
				else
					ddItem.Click += HandleBridgeDestinationDeleteButtonClicked;
				item.DropDownItems.Add(ddItem);


				ddItem = new ToolStripMenuItem();
				ddItem.Tag = bridge;
				ddItem.Text = "אתר חלון " + (src ? "יעד" : "מקור");
				ddItem.Image = ImageLoader.Load("ViewWin.png;", true);
				ddItem.Click += HandleBridgeFindButtonClicked;
				item.DropDownItems.Add(ddItem);

				strip.Items.Add(item);

			}
		}

		/// <summary>
		/// Only objects that are Controls can be flashed.
		/// </summary>
		private void HandleBridgeFindButtonClicked(object sender, EventArgs e)
		{
			ToolStripMenuItem item = sender as ToolStripMenuItem;
			if (item == null)
				return;
			Control c = item.Tag as Control;
			if (c != null)
				Flash(c);
		}

		private void Flash(Control c)
		{
            ControlFlasher.Flash(this, c);
		}

		private void HandleBridgeSourceDeleteButtonClicked(object sender, EventArgs e)
		{
			HandleBridgeDeleteButtonClicked(sender, true);
		}

		private void HandleBridgeDestinationDeleteButtonClicked(object sender, EventArgs e)
		{
			HandleBridgeDeleteButtonClicked(sender, false);
		}

        /// <summary>
        /// Removes the bridge sync link from src to dest.
        /// </summary>
        protected virtual void DoRemoveSync(object src, object dest, bool bidir = true)
        {
            SyncManager.RemoveSync(AceBase.BridgeSyncName, src, dest);

        }

        /// <summary>
        /// With src true, this panel feeds the other, so the link removed is from this panel to
        /// Tag. Otherwise it is from Tag to this panel. This panel's icon is refreshed afterwards.
        /// </summary>
        private void HandleBridgeDeleteButtonClicked(object sender, bool src)
		{
			ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (item == null)
                return;

            if(src)
                DoRemoveSync(this, item.Tag, false);
            else
                DoRemoveSync(item.Tag, this, false);
            SetSyncButtonImage();
		}


		private void HandleBridgeDeleteButtonClicked(BridgeUIToolItem item, bool src)
		{
			if (item == null)
				return;
			ContextMenuStrip menu = item.Owner as ContextMenuStrip;
			if (menu == null)
				return;
			menu.Items.Remove(item);
				
			// The menu closes when one item or none remains, since only the header entry would be
			// left.
			if (menu.Items.Count <= 1)
				menu.Close();
            if (src)
                SyncManager.RemoveSync(AceBase.BridgeSyncName, this, item.Bridge);
            else
                SyncManager.RemoveSync(AceBase.BridgeSyncName, item.Bridge, this);
            SetSyncButtonImage();
		}

		/// <summary>
		/// A bridge needs a source whose bridge attribute has the Source flag and a destination
		/// whose attribute has the Destination flag. A missing control or attribute fails.
		/// </summary>
		private static bool IsBridgeable(IMziControl source, IMziControl dest)
		{
			if (source == null || dest == null)
				return false;
			AceBridgeAttribute sourceAttrib = AceBridgeAttribute.GetAttribute(source);
			AceBridgeAttribute destAttrib = AceBridgeAttribute.GetAttribute(dest);

			if (sourceAttrib != null && ((sourceAttrib.Type & AceBridgeType.Source) != 0) &&
				destAttrib != null && ((destAttrib.Type & AceBridgeType.Destination) != 0))
				return true;
			return false;
		}

		public void SetBridge(DragBridgeData dbd)
		{
			MziArticle atrt = MziArticle.GetArticle(this);
			// A bridge to a panel in the same article is refused, since the article sync already
			// links those panels.
			if (atrt == null || atrt.Equals(dbd.Article))
				return;
			IMziControl sourceControl = dbd.BridgeControl;
			AddBridgeToMe(sourceControl);
		}

        /// <summary>
        /// Links the source to this panel, then pulls the source's current value into this panel.
        /// </summary>
        protected virtual void OnAddBridgeToMe(IMziControl sourceControl)
        {
            SyncManager.AddSync(AceBase.BridgeSyncName, sourceControl, this);
            SyncManager.ReSyncMe(AceBase.BridgeSyncName, this);
        }


        /// <summary>
        /// Both icons are refreshed so the two ends show the same group color.
        /// </summary>
        private void AddBridgeToMe(IMziControl sourceControl)
		{
			if (!IsBridgeable(sourceControl, this))
				return;
			OnAddBridgeToMe(sourceControl);
			SetSyncButtonImage();
			AceRTControlBase ctrl = sourceControl as AceRTControlBase;
			if (ctrl != null)
				ctrl.SetSyncButtonImage();

            // The layout is marked dirty so the new bridge is saved.
            MziGui.Dirty = true;
        }
		
		/// <summary>
		/// Called from DropItems for the menu entry that adds items and cancels the link.
		/// </summary>
		private void RemoveBridgeFromMe(IMziControl sourceControl)
		{
            SyncManager.RemoveSync(AceBase.BridgeSyncName, sourceControl, this);
		}

		private bool IsBridgeSource(IMziControl source)
		{
			var bridges = SyncManager.GetSyncSources(this, AceBase.BridgeSyncName);
            if (bridges == null)
				return false;
			return bridges.Contains(source);
		}

        /// <summary>
        /// A panel that receives from a bridge is not auto-closed. With no bridge sources, or a
        /// null set, it may be.
        /// </summary>
        public override bool AllowAutoClose
        {
            get
            {
                var bridges = SyncManager.GetSyncSources(this, AceBase.BridgeSyncName);
                return (bridges == null || bridges.Count == 0);
            }
        }

		protected void OnLinkAccountChanged(LinkAccountsOptions prevLink)
		{
            // Going from no link to a link syncs with the current page or zone. A switch between
            // page and zone only drops the old one, because prevLink is not NoLink. The new target
            // is joined on the next page or zone selection.
            if (prevLink == LinkAccountsOptions.NoLink)
			{
				if (LinkAccountToPage)
                    AddAccSyncToObj(MziPage.GetPage(this));
				else if (LinkAccountToZone)
                    AddAccSyncToObj(MziGui.Application.ZoneCollection.SelectedZone);
				else 
					throw new Exception("Bad Link Account Mode: " + LinkAccount.ToString());
				return;
			}
			if (prevLink == LinkAccountsOptions.LinkToPage)
                RemoveAccSyncFromObj(MziPage.GetPage(this));
			else if (prevLink == LinkAccountsOptions.LinkToZone)
				RemoveAccSyncFromObj(MziGui.Application.ZoneCollection.SelectedZone);
		}



		/// <summary>
		/// The account sync group is the selected zone in zone mode. Otherwise it is this panel's
		/// page.
		/// </summary>
		private object GetAccSyncObj()
		{
			object o = null;
            if (AceBase.ApplicationOptions.LinkAccountsMode == LinkAccountsOptions.LinkToZone)
                o = MziGui.Application.ZoneCollection.SelectedZone;
			else
				o = MziPage.GetPage(this);
			return o;
		}

        private void AddAccSyncToObj(object o, bool resyncMe = false)
        {
            // Panels without account support and null groups are ignored.
            if (o == null)
                return;
            if (!SupportAccount)
                return;
            // When the panel has no account yet, it takes the group's account. When it already has
            // one and resync was not asked for, it pushes its own account to the group.
            bool accountSet = Context != null && !string.IsNullOrEmpty(Context.Symbol);
            SyncManager.AddSync(AceBase.AccountSyncName, this, o, true);
            if(resyncMe || !accountSet)
                SyncManager.ReSyncMe(AceBase.AccountSyncName, this);
            else
                Sync (AceBase.AccountSyncName);

        }

        private void RemoveAccSyncFromObj(object o)
        {
            if (o != null)
                SyncManager.RemoveSync(AceBase.AccountSyncName, this, o, true);
		}

        /// <summary>
        /// Restores a saved bridge with this panel as the source, the side whose layout wrote the
        /// id.
        /// </summary>
        protected virtual void OnSetBridgesfromLayout(IMziControl control)
        {
            SyncManager.AddSync(AceBase.BridgeSyncName, this, control);
        }

		private void SetBridgesfromLayout()
		{
			if (!ActiveStatus)
				return;
			// Resolved ids are collected first and removed after the loop, because changing a
			// HashSet while enumerating it throws.
			var hash = new HashSet<string>();
			foreach (var ps in m_PendingBridges)
			{
				IMziControl control = MziControlView.GetControl(ps);
				if (control != null)
				{
                    OnSetBridgesfromLayout(control);
					SetSyncButtonImage();
					AceRTControlBase ctrl = control as AceRTControlBase;
					if (ctrl != null)
						ctrl.SetSyncButtonImage();
					hash.Add(ps);
				}
			}
			foreach (var ps in hash)
				m_PendingBridges.Remove(ps);

		}

		public virtual void SetSyncValue(string kind, object val)
		{
			// The kind is matched by prefix, so any name starting with "Account" or "Item" is
			// handled here.
			if (kind == (rx)"^Account")
			{
				string act = val as string;
				// A null account clears the "account" key. The context becomes null when nothing
				// else remains in it, so an empty context is never stored.
				if (Context == null && act == null)
					return;
                Core.Context ctx;
				if (Context == null)
                    ctx = new Core.Context("");
				else
                    ctx = new Core.Context(Context);
				ctx["account"] = act;
				if (string.IsNullOrEmpty(ctx.Symbol))
					ctx = null;
				Context = ctx;
			}
			else if (kind == (rx)"^Item")
			{
				// "ItemArticle" syncs are ignored unless the panel follows its article. Bridge
				// item syncs are always applied.
				if (!SyncToArticle && kind == "ItemArticle")
					return;
				Item item = val as Item;
				if (item != null)
					ReplaceActiveItem(item);
			}
		}

		public virtual object GetSyncValue(string kind)
		{
			if (kind == (rx)"^Account")
			{
				
				// With no context, an empty string is returned. With a context that has no account
				// key, the indexer result is passed through.
				if (Context == null)
					return "";
				return Context["account"];
			}
			else if (kind == (rx)"^Item")
				return GetActiveItem();
			// Any other kind gives null.
			return null;
		}

        /// <summary>
        /// Every sync notification only refreshes the bridge icon.
        /// </summary>
        public void NotifyUpdate(string notification)
		{
			SetSyncButtonImage();
		}
	}
}
