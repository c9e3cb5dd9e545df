/*
 * A WinForms user control that shows message sources as a checkbox tree. The tree has a top node
 * for a local root group, with the manager's RSS root group beneath it, and two dictionaries map
 * each group and source object to its TreeNode. Checking nodes keeps m_ActiveSources in step.
 * Adding, deleting, renaming or dragging changes the group model first and then passes the RSS
 * root group to AceMessagesManager.UpdateFeedsTree. ReBuildTree rebuilds everything from the
 * manager on the AceBar's UI thread and runs again when the manager becomes Active.
 * ReflectProperties, Check and UncheckAll replace the active set and then resync the checkmarks.
 */
namespace Solvelin.Ace.UI
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;
	using Lanralin;
	using Lanralin.Message;
	/// <summary>
	/// Control which represents hirarchical view of rss feeds
	/// </summary>
	public class MessagesSourcesTree : UserControl, IAceMessageSourceListener
	{
		/// <summary>
		/// Raised when user selects new sources group
		/// </summary>
		public event EventHandler SourcesGroupSelected;
		/// <summary>
		/// Raised when user selects new source
		/// </summary>
		public event EventHandler SourceSelected;

		/// <summary>
		/// Designer container; Dispose releases it, and its non-null value is also the condition
		/// for removing the manager handler there.
		/// </summary>
		private IContainer components;
		private TreeView m_Tree;
		private ImageList m_ImageList;
		/// <summary>
		/// Raised when user clicks the Tree
		/// </summary>
		public event MouseEventHandler TreeMouseClick;

		/// <summary>
		/// Starts drags from the tree; its BeforeStartDrag handler decides which nodes may be
		/// dragged.
		/// </summary>
		private DragSourceHelper m_DragSourceHelper;
		/// <summary>
		/// Cached so repeated cross-thread rebuilds post the same delegate instead of allocating a
		/// new one each time.
		/// </summary>
		private ReBuildTreeDelegate m_ReBuildTreeDelegate;

		/// <summary>
		/// Guards ReBuildTree's clear-and-rebuild section through TimedLock.
		/// </summary>
		private object m_RebuildSynchObj = new object();

		/// <summary>
		/// All sources that need to appear in the control
		/// </summary>
		private AceMessagesSourcesCollection m_ActiveSources = new AceMessagesSourcesCollection();
		/// <summary>
		/// Maps each group to its node and is filled by GroupToNode and
		/// HandleAddGroupMenuItemClick. It is cleared on every rebuild, so node references from
		/// before a rebuild are stale.
		/// </summary>
		private Dictionary<AceMessagesSourcesGroup, TreeNode> m_GroupNodes = new Dictionary<AceMessagesSourcesGroup, TreeNode>();
		/// <summary>
		/// Maps each source to its node. AddFeed uses it to detect a source that is already shown,
		/// and OnSourceInfoChanged uses it to find the node whose caption must change.
		/// </summary>
		private Dictionary<AceMessageSource, TreeNode> m_SourcesNodes = new Dictionary<AceMessageSource, TreeNode>();

		/// <summary>
		/// Stands for a group which is hidden and the parent of all sources groups and remains invisible
		/// </summary>
		private AceMessagesSourcesGroup m_RootGroup = new AceMessagesSourcesGroup("הודעות", LanralinMessageType.Undefined);

		/// <summary>
		/// Some kind of a cash, to not calculate Rss source list each time that the control shows
		/// </summary>
		private AceMessagesSourcesGroup m_RssRootGroup;

		public MessagesSourcesTree()
		{
			// Must run first, since every line below uses m_Tree, which the designer code creates.
			this.InitializeComponent();

			// Double buffering with all painting in WM_PAINT reduces flicker when the control
			// repaints on resize.
			this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

			this.m_Tree.LabelEdit = true;
			this.m_Tree.AfterLabelEdit += new NodeLabelEditEventHandler(this.HandleFeedsTreeAfterLabelEdit);
			this.m_Tree.BeforeLabelEdit += new NodeLabelEditEventHandler(this.HandleFeedsTreeBeforeLabelEdit);
			this.m_Tree.AfterCollapse += new TreeViewEventHandler(this.HandleFeedsTreeAfterCollapse);
			this.m_Tree.AfterExpand += new TreeViewEventHandler(this.HandleFeedsTreeAfterExpand);
			// AfterCheck is the one handler that SetActiveFeeds and HandleFeedsTreeAfterCheck
			// detach and reattach around programmatic checking.
			m_Tree.AfterCheck += new TreeViewEventHandler(this.HandleFeedsTreeAfterCheck);
			this.m_Tree.NodeMouseClick += new TreeNodeMouseClickEventHandler(this.HandleFeedsTreeNodeMouseClick);
			this.m_Tree.MouseClick += new MouseEventHandler(this.HandleFeedsTreeMouseClick);
			this.m_Tree.KeyDown += new KeyEventHandler(this.HandleFeedsTreeKeyDown);

			this.m_Tree.AfterSelect += new TreeViewEventHandler(this.HandleFeedsTreeAfterSelect);

			this.m_Tree.AllowDrop = true;
			this.m_Tree.DragEnter += new DragEventHandler(this.HandleFeedsTreeDragEnter);
			this.m_Tree.DragDrop += new DragEventHandler(this.HandleFeedsTreeDragDrop);
			this.m_DragSourceHelper = new DragSourceHelper(this.m_Tree);
			this.m_DragSourceHelper.BeforeStartDrag += new DragSourceHelperEventHandler(this.HandleDragSourceHelperBeforeStartDrag);

			// Registers this control as an IAceMessageSourceListener, so the manager can call
			// ReflectProperties, UncheckAll and OnSourceInfoChanged.
			AceMessagesManager.Instance.RegisterSourceUser(this);

			// In the designer no manager data is loaded, so the tree is left empty there.
			if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
			{
				this.ReBuildTree();
			}
		}

		/// <summary>
		/// Raised when user right-clicks sources control and selects chage to server feeds
		/// </summary>
		public void HandleServerFeedsMIClick()
		{
			// Nothing changes unless the user answers Yes; No is the default button.
			if (AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.No, "שחזור הגדרות ", "פעולה זו תמחק את כל הקישורים הידניים שהתווספו,להמשיך?") != AceMessageBoxResult.Yes)
				return;
			AceMessagesManager.Instance.ReloadDefaults();
		}

		private void DeleteSelectedNode()
		{
			// Protects the top node and the RSS root group directly under it, so only user-made
			// groups and sources can be deleted.
			if (this.m_Tree.SelectedNode == null)
				return;
			// אין מחיקת הגדרות המשתמש
			if (this.m_Tree.SelectedNode == this.RootNode || m_Tree.SelectedNode.Parent == this.RootNode)
				return;

			// The model is changed first and only then saved through the manager with the updated
			// RSS root group.
			DeleteNode(this.m_Tree.SelectedNode);
			AceMessagesManager.Instance.UpdateFeedsTree(this.m_RssRootGroup);
		}

		private void DeleteNode(TreeNode nodeToDelete)
		{
			// A node without a parent is the top node, which is never deleted.
			if (nodeToDelete == null || nodeToDelete.Parent == null)
				return;
			var sourceToDelete = nodeToDelete.Tag as AceMessageSource;
			var groupToDelete = nodeToDelete.Tag as AceMessagesSourcesGroup;
			var parentGroup = nodeToDelete.Parent.Tag as AceMessagesSourcesGroup;
			// A source is removed from the active set, from the manager, from the node map, from
			// the tree and from its parent group's Sources, so no structure still points to it.
			if (sourceToDelete != null)
			{
				this.m_ActiveSources.Remove(sourceToDelete);
				AceMessagesManager.Instance.DeleteSource(sourceToDelete);
				m_SourcesNodes.Remove(sourceToDelete);
				nodeToDelete.Remove();
				if (parentGroup != null)
					parentGroup.Sources.Remove(sourceToDelete);
			}
			else
				if (groupToDelete != null)
				{
					// Children are deleted from last to first, because each DeleteNode call
					// removes a child and shifts the indexes of those after it.
					for (int i = nodeToDelete.Nodes.Count - 1; i >= 0; i--)
						this.DeleteNode(nodeToDelete.Nodes[i]);
					nodeToDelete.Nodes.Clear();
					this.m_GroupNodes.Remove(groupToDelete);
					nodeToDelete.Remove();
					if (parentGroup != null)
						parentGroup.SubGroups.Remove(groupToDelete);
				}
		}

		/// <summary>
		/// Sets all fields which represent feeds that should appear/dissapear in the hirarchy 
		/// appropriately to their state in the <see cref="m_ActiveSources"/>
		/// </summary>
		private void SetActiveFeeds()
		{
			// An empty tree means ReBuildTree stopped early because the manager was NonFuctional;
			// RootNode would fail here.
			if (m_Tree.Nodes.Count == 0)
				return;
			bool enabled = this.Enabled;
			this.Enabled = false;
			// Detached so that setting Checked here only shows the state and does not write back
			// into m_ActiveSources or cascade to children.
			m_Tree.AfterCheck -= new TreeViewEventHandler(this.HandleFeedsTreeAfterCheck);
			bool areRssFeedsInTree = false;
			foreach (TreeNode node in this.RootNode.Nodes)
				areRssFeedsInTree = SetActiveFeeds(node) || areRssFeedsInTree;

			RootNode.Checked = areRssFeedsInTree;

			m_Tree.AfterCheck += new TreeViewEventHandler(this.HandleFeedsTreeAfterCheck);
			this.Enabled = enabled;
		}

		/// <summary>
		/// recursive function that sets all current sources state
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		private bool SetActiveFeeds(TreeNode node)
		{
			// A source node is checked exactly when it is in m_ActiveSources. A group node is
			// checked when any source below it is active: with source A active and B not, A is
			// checked, B unchecked and their group checked.
			var feed = node.Tag as AceMessageSource;
			if (feed != null)
			{
				bool isChecked = this.m_ActiveSources.Contains(feed);
				node.Checked = isChecked;
				return isChecked;
			}
			else
			{
				bool areRssFeedsInTree = false;
				foreach (TreeNode child in node.Nodes)
					areRssFeedsInTree = SetActiveFeeds(child) || areRssFeedsInTree;
				node.Checked = areRssFeedsInTree;
				return areRssFeedsInTree;
			}
		}

		private void AppendNode(TreeNode parentNode, TreeNode nodeToAppend)
		{
			// Only group nodes can take children; any other parent makes the call do nothing.
			if (!(parentNode.Tag is AceMessagesSourcesGroup))
				return;

			if (nodeToAppend.Tag is AceMessageSource)
				parentNode.Nodes.Add(nodeToAppend);
			else
				if (nodeToAppend.Tag is AceMessagesSourcesGroup)
				{
					// Groups are placed before the first source, so subgroups always come ahead of
					// sources. With children [G1, S1, S2], a new G2 gets index 1, giving [G1, G2,
					// S1, S2]. With no source children it goes at the end.
					int insertIdx = parentNode.Nodes.Count; ;
					foreach (TreeNode node in parentNode.Nodes)
					{
						if (node.Tag is AceMessageSource)
						{
							insertIdx = node.Index;
							break;
						}
					}
					parentNode.Nodes.Insert(insertIdx, nodeToAppend);
				}
			parentNode.Expand();
		}

		/// <summary>
		/// Collects every source at or below the node, depth first. A node tagged with neither type
		/// gives an empty list.
		/// </summary>
		private List<AceMessageSource> GetSources(TreeNode node)
		{
			var sources = new List<AceMessageSource>();
			var source = node.Tag as AceMessageSource;
			if (source != null)
			{
				sources.Add(source);
				return sources;
			}
			if (!(node.Tag is AceMessagesSourcesGroup))
				return sources;
			foreach (TreeNode child in node.Nodes)
				sources.AddRange(GetSources(child));

			return sources;
		}

		private static void RecursiveCheck(TreeNode node, bool check)
		{
			node.Checked = check;
			foreach (TreeNode child in node.Nodes)
				RecursiveCheck(child, check);
		}

		private void OnSourcesGroupSelected()
		{
			if (this.SourcesGroupSelected != null)
				this.SourcesGroupSelected(this, EventArgs.Empty);
		}

		private void OnSourceSelected()
		{
			if (this.SourceSelected != null)
				this.SourceSelected(this, EventArgs.Empty);
		}

		/// <summary>
		/// Adds a new source to selected group, appendes it in the UI and saves user default settings to source manager.
		/// </summary>
		/// <param name="newFeed">the feed to be added</param>
		public void AddFeed(AceMessageSource newFeed)
		{
			// A feed can only be added while a group node is selected; otherwise the call does
			// nothing.
			var currentGroup = this.SelectedSourcesGroup;
			if (currentGroup == null)
				return;

			// A source that already has a node is only selected again, so it is never added twice.
			if (m_SourcesNodes.ContainsKey(newFeed))
			{
				this.m_Tree.SelectedNode = m_SourcesNodes[newFeed];
				return;
			}
			TreeNode treeNode = new TreeNode(newFeed.Caption);
			treeNode.Checked = true;
			treeNode.Tag = newFeed;
			m_SourcesNodes[newFeed] = treeNode;
			currentGroup.Sources.Add(newFeed);
			m_ActiveSources.Add(newFeed);
			// The selected node is known to be a group here, because currentGroup was read from
			// its Tag.
			AppendNode(this.m_Tree.SelectedNode, treeNode);
			// The image key is the source's Id text, the same key that AddImage stores the image
			// under.
			this.AddImage(newFeed);
			treeNode.ImageKey = newFeed.Id.ToString();
			treeNode.SelectedImageKey = newFeed.Id.ToString();
			// Selecting the new node raises AfterSelect and so SourceSelected.
			this.m_Tree.SelectedNode = treeNode;

			AceMessagesManager.Instance.UpdateFeedsTree(this.m_RssRootGroup);
		}

		/// <summary>
		/// Build sources tree after updating source manager
		/// </summary>
		public void ReBuildTree()
		{
			var bar = AceBase.Application.AceBar;
			if (bar == null)
				return;
			// The rebuild is posted to the AceBar's thread without waiting; the posted call then
			// takes the branch below on that thread.
			if (bar.InvokeRequired)
			{
				if (this.m_ReBuildTreeDelegate == null)
					this.m_ReBuildTreeDelegate = this.ReBuildTree;
				bar.BeginInvoke(this.m_ReBuildTreeDelegate);
				return;
			}
			using (TimedLock.Lock(this.m_RebuildSynchObj))
			{
				if (this.m_Tree.IsDisposed)
				{
					Logger.WriteWarning("MessagesSourcesTree m_Tree is disposed, should not happen");
					return;
				}
				// Both maps are cleared along with the nodes, because GroupToNode and SourceToNode
				// fill them again.
				m_Tree.Nodes.Clear();
				m_SourcesNodes.Clear();
				m_GroupNodes.Clear();
				TreeNode root = GroupToNode(this.m_RootGroup);
				// Removes every source image but the two folder icons before GroupToNode adds
				// images again for the RSS sources.
				ClearImagesList();
				AceMessagesManager feedsManager = AceMessagesManager.Instance;
				// Removing before adding keeps exactly one subscription, however many times the
				// tree is rebuilt.
				feedsManager.StateChanged -= this.HandleManagerStateChanged;
				feedsManager.StateChanged += this.HandleManagerStateChanged;
				// With a NonFuctional manager the tree stays empty, and every RootNode use must
				// check Nodes.Count first.
				if (feedsManager.State == AceMessagesManagerState.NonFuctional)
					return;
				this.m_RssRootGroup = feedsManager.SourcesRootGroup;
				TreeNode RssRootNode = GroupToNode(this.m_RssRootGroup);
				root.Nodes.Add(RssRootNode);
				m_Tree.Nodes.Add(root);
				// Selecting the top node raises AfterSelect, which reports a group selection.
				m_Tree.SelectedNode = root;
				m_Tree.ExpandAll();
				this.VisibleChanged -= this.HandleMessagesSourcesTreeVisibleChanged;
				this.VisibleChanged += this.HandleMessagesSourcesTreeVisibleChanged;
			}
		}

		private void ClearImagesList()
		{
			// The first two images are the folder icons set in InitializeComponent, at the indexes
			// FolderImage uses, so they are kept and everything after them is removed.
			if (m_ImageList == null || m_ImageList.Images.Count == 0)
				return;
			var openFolder = m_ImageList.Images[0];
			var closeFolder = m_ImageList.Images[1];
			m_ImageList.Images.Clear();
			m_ImageList.Images.Add(openFolder);
			m_ImageList.Images.Add(closeFolder);
		}

		private void AddImage(AceMessageSource source)
		{
			if (source.Image == null)
				return;
			// A new Bitmap copy is flipped horizontally, so the source's own image is left
			// unchanged.
			Image image = new Bitmap(source.Image);
			image.RotateFlip(RotateFlipType.RotateNoneFlipX);
			m_ImageList.Images.Add(source.Id.ToString(), image);
		}

		private void HandleManagerStateChanged(object sender, EventArgs e)
		{
			var feedsManager = sender as AceMessagesManager;
			var parentControl = this.Parent as AceRTControlBase;
			// A rebuild runs only when the sender is the manager, it is Active, and the parent, if
			// it is an AceRTControlBase, is active.
			if ((parentControl != null && !parentControl.ActiveStatus) || (feedsManager == null || feedsManager.State != AceMessagesManagerState.Active))
				return;
			this.ReBuildTree();
		}

		private void HandleMessagesSourcesTreeVisibleChanged(object sender, EventArgs e)
		{
			if (Visible && m_Tree != null)
				m_Tree.ExpandAll();
		}

		/// <summary>
		/// Builds the subtree for a group recursively, subgroups before sources, in the same order
		/// AppendNode keeps. Every group node starts unchecked, and SetActiveFeeds later sets the
		/// real state.
		/// </summary>
		private TreeNode GroupToNode(AceMessagesSourcesGroup group)
		{
			TreeNode node = new TreeNode(group.Name);
			node.Checked = false;
			node.Tag = group;
			this.m_GroupNodes[group] = node;
			if (group.SubGroups != null)
			{
				foreach (AceMessagesSourcesGroup subgroup in group.SubGroups)
					node.Nodes.Add(this.GroupToNode(subgroup));
			}
			if (group.Sources != null)
			{
				foreach (var feed in group.Sources)
				{
					TreeNode sourceNode = this.SourceToNode(feed);
					node.Nodes.Add(sourceNode);

					this.AddImage(feed);
					sourceNode.ImageKey = feed.Id.ToString();
					sourceNode.SelectedImageKey = feed.Id.ToString();
				}
			}
			return node;
		}

		private TreeNode SourceToNode(AceMessageSource source)
		{
			TreeNode node = new TreeNode(source.Caption);
			// Source nodes take their check state straight from the current active set.
			node.Checked = this.m_ActiveSources.Contains(source);
			node.Tag = source;
			this.m_SourcesNodes[source] = node;
			return node;
		}

		/// <summary>
		/// Called when user reflects UI changes to its feed
		/// </summary>
		/// <param name="source"></param>
		public void OnSourceInfoChanged(AceMessageSource source)
		{
			if (source == null)
				return;
			var bar = AceBase.Application.AceBar;
			// May be called from any thread; the closure carries the source to the UI thread and
			// the call starts again there.
			if (bar.InvokeRequired)
			{
				var dlgt = new Action(() => { this.OnSourceInfoChanged(source); });
				bar.BeginInvoke(dlgt);
				return;
			}
			// Sources with no node in the tree are ignored.
			if (!m_SourcesNodes.ContainsKey(source))
				return;
			var node = m_SourcesNodes[source];
			if (String.Compare(node.Text, source.Caption) != 0)
				node.Text = source.Caption;
		}

		private void HandleFeedsTreeDragDrop(object sender, DragEventArgs e)
		{
			var draggedNode = e.Data.GetData(typeof(TreeNode)) as TreeNode;
			// Only nodes dragged from this same tree are accepted.
			if (draggedNode == null || draggedNode.TreeView != this.m_Tree)
				return;
			var point = this.m_Tree.PointToClient(new Point(e.X, e.Y));
			var destinationNode = this.m_Tree.GetNodeAt(point);
			if (destinationNode == null)
				return;

			if (draggedNode == destinationNode)
				return;
			// Only RSS group nodes and source nodes can be moved or receive a drop.
			if (!this.IsRssNode(draggedNode) || !this.IsRssNode(destinationNode))
				return;
			var destGroup = destinationNode.Tag as AceMessagesSourcesGroup;
			var destSource = destinationNode.Tag as AceMessageSource;
			TreeNode destNode;
			AceMessagesSourcesGroup destGr;
			// Dropping on a group moves the dragged node into that group. This is refused when the
			// node is already a direct child there, or when the group lies inside the dragged
			// node, which would create a cycle. Dropping on a source targets that source's parent
			// group, with the same checks.
			if (destGroup != null && !IsSubNodeOf(draggedNode, destinationNode) && !IsAncestorOf(draggedNode, destinationNode))
			{
				destNode = destinationNode;
				destGr = destGroup;
			}
			else if (destSource != null && !IsSubNodeOf(draggedNode, destinationNode.Parent) && !IsAncestorOf(draggedNode, destinationNode.Parent))
			{
				destNode = destinationNode.Parent;
				destGr = destinationNode.Parent.Tag as AceMessagesSourcesGroup;
			}
			else
				return;
			if (destGr == null || destNode == null)
				return;

			var draggedGroup = draggedNode.Tag as AceMessagesSourcesGroup;
			var draggedSource = draggedNode.Tag as AceMessageSource;
			if (draggedNode.Parent == null)
				return;
			var draggedParentGroup = draggedNode.Parent.Tag as AceMessagesSourcesGroup;
			if (draggedParentGroup == null)
				return;

			if (draggedGroup == null && draggedSource == null)
				return;
			// A group cannot be dropped into itself.
			if (draggedGroup != null && draggedGroup == destGr)
				return;
			// The node is moved in the tree first, then the model is moved from the old parent
			// group to the new one and saved. AppendNode keeps a moved group ahead of the
			// destination's sources.
			draggedNode.Remove();
			this.AppendNode(destNode, draggedNode);
			if (draggedGroup != null)
			{
				draggedParentGroup.SubGroups.Remove(draggedGroup);
				destGr.SubGroups.Add(draggedGroup);
				AceMessagesManager.Instance.UpdateFeedsTree(this.m_RssRootGroup);
			}
			else if (draggedSource != null)
			{
				draggedParentGroup.Sources.Remove(draggedSource);
				destGr.Sources.Add(draggedSource);
				AceMessagesManager.Instance.UpdateFeedsTree(this.m_RssRootGroup);
			}
			m_Tree.Refresh();
		}

		/// <summary>
		/// Checks only the direct children of node, not deeper descendants.
		/// </summary>
		private bool IsSubNodeOf(TreeNode subNode, TreeNode node)
		{
			foreach (TreeNode child in node.Nodes)
			{
				if (child == subNode)
					return true;
			}
			return false;
		}

		/// <summary>
		/// True when node is anywhere below ancestor, found by a depth-first search through its
		/// children.
		/// </summary>
		private bool IsAncestorOf(TreeNode ancestor, TreeNode node)
		{
			if (IsSubNodeOf(node, ancestor))
				return true;
			foreach (TreeNode child in ancestor.Nodes)
			{
				if (IsAncestorOf(child, node))
					return true;
			}
			return false;
		}

		private void HandleFeedsTreeDragEnter(object sender, DragEventArgs e)
		{
			var node = e.Data.GetData(typeof(TreeNode)) as TreeNode;
			if (node == null || node.TreeView != this.m_Tree)
			{
				e.Effect = DragDropEffects.None;
				return;
			}
			if (!this.IsRssNode(node))
			{
				e.Effect = DragDropEffects.None;
				return;
			}
			e.Effect = DragDropEffects.Move;
		}

		/// <summary>
		/// Any source node counts, whatever its message type; group nodes count only when their
		/// type is RSS.
		/// </summary>
		private bool IsRssNode(TreeNode node)
		{
			if (node == null)
				return false;
			var group = node.Tag as AceMessagesSourcesGroup;
			if (group != null && group.MessageType == LanralinMessageType.RSS)
				return true;
			if (node.Tag is AceMessageSource)
				return true;
			return false;
		}

		private void HandleDragSourceHelperBeforeStartDrag(object sender, DragSourceHelperEventArgs e)
		{
			var node = this.m_Tree.GetNodeAt(e.Location);
			// Drags are refused for non-RSS nodes and for direct children of the top node, which
			// keeps the RSS root group in place.
			if (!IsRssNode(node) || (node != null && node.Parent == this.m_Tree.Nodes[0]))
			{
				e.Cancel = true;
				return;
			}
			// The node is stored under the TreeNode type, which DragEnter and DragDrop read back.
			DataObject data = new DataObject();
			data.SetData(typeof(TreeNode), node);
			e.Data = data;
			e.AllowedEffects = DragDropEffects.Move;
		}

		private void HandleFeedsTreeAfterSelect(object sender, TreeViewEventArgs e)
		{
			if (e.Node.Tag is AceMessageSource)
				this.OnSourceSelected();
			else
				if (e.Node.Tag is AceMessagesSourcesGroup)
					this.OnSourcesGroupSelected();
		}

		private void HandleFeedsTreeKeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Delete)
				this.DeleteSelectedNode();
		}

		private void HandleFeedsTreeAfterLabelEdit(object sender, NodeLabelEditEventArgs e)
		{
			// Label is null when the user ends the edit with no change and empty when the text was
			// cleared; either way the edit is cancelled and the old text stays.
			if (string.IsNullOrEmpty(e.Label))
			{
				e.CancelEdit = true;
				return;
			}

			var group = e.Node.Tag as AceMessagesSourcesGroup;
			var source = e.Node.Tag as AceMessageSource;

			if (group != null && group.Name != e.Label)
			{
				// A group rename is written to the group and saved. A source rename goes through
				// EditSource, and default sources are never renamed.
				group.Name = e.Label;
				AceMessagesManager.Instance.UpdateFeedsTree(m_RssRootGroup);
			}
			else
				if (source != null && !source.IsDefault && source.Caption != e.Label)
					AceMessagesManager.Instance.EditSource(source, e.Label, null);
		}

		private void HandleFeedsTreeBeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
		{
			// Nodes outside the RSS part cannot be renamed. Default sources cannot be renamed, and
			// neither can any group that has a default source at any depth below it.
			if (!IsRssNode(e.Node))
			{
				e.CancelEdit = true;
				return;
			}
			AceMessageSource source = e.Node.Tag as AceMessageSource;
			if (source != null)
			{
				e.CancelEdit = source.IsDefault;
				return;
			}
			AceMessagesSourcesGroup group = e.Node.Tag as AceMessagesSourcesGroup;
			if (ContainsDefaultAceMessageSource(group))
				e.CancelEdit = true;
		}

		private bool ContainsDefaultAceMessageSource(AceMessagesSourcesGroup group)
		{
			if (group == null)
				return false;
			// Non-RSS groups always count as having no default source.
			if (group.MessageType != LanralinMessageType.RSS)
				return false;
			if (group.Sources != null)
			{
				foreach (AceMessageSource source in group.Sources)
				{
					if (source != null && source.IsDefault)
						return true;
				}
			}
			foreach (AceMessagesSourcesGroup subgroup in group.SubGroups)
			{
				if (ContainsDefaultAceMessageSource(subgroup))
					return true;
			}
			return false;
		}

		private void HandleFeedsTreeNodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			// A right click also selects the node, so the menu handlers below, which act on
			// SelectedNode, apply to the node under the cursor.
			if (e.Button == MouseButtons.Right)
				this.m_Tree.SelectedNode = e.Node;
		}

		private void HandleFeedsTreeAfterCheck(object sender, TreeViewEventArgs e)
		{
			// Runs when the user checks a node. A source is added to or removed from the active
			// set, and an existing entry is not added twice.
			if (e.Node.Tag is AceMessageSource)
			{
				var source = e.Node.Tag as AceMessageSource;
				if (e.Node.Checked)
				{
					if (!m_ActiveSources.Contains(source))
						m_ActiveSources.Add(source);
				}
				else
					m_ActiveSources.Remove(source);
			}
			else
				if (e.Node.Tag is AceMessagesSourcesGroup)
				{
					// Detached while the check cascades to all descendants, so each child does not
					// fire this handler again; all their sources are then added or removed in one
					// step.
					m_Tree.AfterCheck -= new TreeViewEventHandler(this.HandleFeedsTreeAfterCheck);
					RecursiveCheck(e.Node, e.Node.Checked);
					m_Tree.AfterCheck += new TreeViewEventHandler(this.HandleFeedsTreeAfterCheck);
					var sources = new List<AceMessageSource>(this.GetSources(e.Node).ToArray());
					if (e.Node.Checked)
						m_ActiveSources.AddRange(sources);
					else
						m_ActiveSources.RemoveRange(sources);
				}
		}

		private void HandleFeedsTreeAfterExpand(object sender, TreeViewEventArgs e)
		{
			// Expanding and collapsing switch the folder icon and also select the node, which
			// raises SourcesGroupSelected.
			e.Node.ImageIndex = (int)FolderImage.Open;
			e.Node.SelectedImageIndex = e.Node.ImageIndex;
			this.m_Tree.SelectedNode = e.Node;
		}

		private void HandleFeedsTreeAfterCollapse(object sender, TreeViewEventArgs e)
		{
			e.Node.ImageIndex = (int)FolderImage.Closed;
			e.Node.SelectedImageIndex = e.Node.ImageIndex;
			this.m_Tree.SelectedNode = e.Node;
		}

		private void HandleFeedsTreeMouseClick(object sender, MouseEventArgs e)
		{
			if (this.TreeMouseClick != null)
				this.TreeMouseClick(this, e);
		}

		/// <summary>
		/// Clean resources used by the control
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			// Removes this control's manager state handler before releasing the designer
			// components.
			if (disposing && components != null)
			{
				foreach (LanralinMessageType type in Enum.GetValues(typeof(LanralinMessageType)))
					AceMessagesManager.Instance.StateChanged -= this.HandleManagerStateChanged;
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Gets whether the tree has a selected node
		/// </summary>
		public bool AnySelected
		{
			get { return this.m_Tree.SelectedNode != null; }
		}

		/// <summary>
		/// Generates a "unique" name for a new feeds group
		/// </summary>
		/// <returns></returns>
		public static string GetNewGroupName()
		{
			// The suffix is a space followed by the day, hour, minute and second, two digits each.
			return "קבוצה חדשה" + (DateTime.Now).ToString(" ddHHmmss");
		}

		/// <summary>
		/// Adds a new group under the selected group
		/// </summary>
		public void HandleAddGroupMenuItemClick()
		{
			TreeNode selectedNode = this.m_Tree.SelectedNode;
			if (selectedNode == null)
				return;
			var group = selectedNode.Tag as AceMessagesSourcesGroup;
			if (group == null)
				return;
			// The new group is an RSS group. It is added to the selected group's model and to the
			// tree, saved, and then opened for renaming; AfterLabelEdit saves the new name.
			TreeNode newNode = new TreeNode(GetNewGroupName());
			newNode.Checked = true;
			AceMessagesSourcesGroup newGroup = new AceMessagesSourcesGroup(newNode.Text, LanralinMessageType.RSS);
			newNode.Tag = newGroup;
			this.m_GroupNodes[newGroup] = newNode;
			group.SubGroups.Add(newGroup);
			AppendNode(selectedNode, newNode);

			AceMessagesManager.Instance.UpdateFeedsTree(m_RssRootGroup);
			this.m_Tree.SelectedNode = newNode;
			newNode.BeginEdit();
		}

		/// <summary>
		/// Raised when user deletes a sources groups (through menu item)
		/// </summary>
		public void HanldeDeleteMenuItemClick()
		{
			this.DeleteSelectedNode();
		}

		/// <summary>
		/// Raised when user chooses to rename sources (through menu item)
		/// </summary>
		public void HandleRenameMenuItemClick()
		{
			if (this.m_Tree.SelectedNode == null)
				return;

			this.m_Tree.SelectedNode.BeginEdit();
		}

		/// <summary>
		/// Gets the selected source if there's any
		/// </summary>
		public AceMessageSource SelectedSource
		{
			get
			{
				if (this.m_Tree.SelectedNode == null)
					return null;
				return this.m_Tree.SelectedNode.Tag as AceMessageSource;
			}
		}

		/// <summary>
		/// gets current source group under is currently selected
		/// </summary>
		/// <returns>returns null if there's no current group</returns>
		public AceMessagesSourcesGroup SelectedSourcesGroup
		{
			get
			{
				if (this.m_Tree.SelectedNode == null)
					return null;
				return this.m_Tree.SelectedNode.Tag as AceMessagesSourcesGroup;
			}
		}

		private TreeNode RootNode
		{
			// Throws when the tree is empty, so callers must first make sure ReBuildTree did not
			// stop on a NonFuctional manager.
			get { return this.m_Tree.Nodes[0]; }
		}

		/// <summary>
		/// The values match the image list indexes: 0 is the closed folder and 1 the open one.
		/// </summary>
		private enum FolderImage
		{
			Open = 1,
			Closed = 0
		}

		private delegate void HandleGroupSubGroupsChangedDelegate(object sender, GroupsCollectionChangedEventArgs e);

		/// <summary>
		/// The type of the cached delegate that ReBuildTree posts to the UI thread.
		/// </summary>
		private delegate void ReBuildTreeDelegate();

		/// <summary>
		/// <see cref="IAceMessageSourceListener.ReflectProperties"/>
		/// </summary>
		/// <param name="properties"></param>
		public void ReflectProperties(AceMessagesControlProperties properties)
		{
			// The active set is replaced with the set from the properties, and the checkmarks are
			// redrawn from it.
			this.m_ActiveSources = properties.SourcesToShow;
			this.SetActiveFeeds();
		}

		/// <summary>
		/// <see cref="IAceMessageSourceListener.UncheckAll"/>
		/// </summary>
		public void UncheckAll()
		{
			this.m_ActiveSources = new AceMessagesSourcesCollection();
			// The AfterCheck handler is still attached here, so unchecking the top node cascades
			// down, unchecks every node and removes their sources from the new empty set.
			if (this.m_Tree.Nodes.Count > 0)
				this.RootNode.Checked = false;
		}

		/// <summary>
		/// Sets visual properties that are sterilized by Skin Manager
		/// </summary>
		public void OnSkinChanged()
		{
			// Colors and font come from the skin's draw style for MessagesSourceChooser and are
			// applied to both the control and the tree.
			var skin = AceSkinManager.Instance.CurrentSkin.TypeGetDrawStyle(typeof(MessagesSourceChooser), String.Empty);
			this.BackColor = skin.BackColor;
			this.Font = skin.Font;
			this.ForeColor = skin.ForeColor;
			this.m_Tree.BackColor = skin.BackColor;
			this.m_Tree.Font = skin.Font;
			this.m_Tree.ForeColor = skin.ForeColor;
			this.Invalidate();
		}

		/// <summary>
		/// Check a source in sources tree progammatically, and reflect it to user
		/// </summary>
		public void Check(AceMessageSource aceMessagesSource)
		{
			// Only RSS sources are added. SetActiveFeeds then checks the source's node and every
			// group above it.
			if (aceMessagesSource == null || aceMessagesSource.MessageType != LanralinMessageType.RSS)
				return;
			if (this.m_ActiveSources == null)
				this.m_ActiveSources = new AceMessagesSourcesCollection();
			this.m_ActiveSources.Add(aceMessagesSource);
			this.SetActiveFeeds();
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MessagesSourcesTree));
            this.m_Tree = new TreeView();
            this.m_ImageList = new ImageList(this.components);
            this.SuspendLayout();
            //
            // m_Tree
            //
            this.m_Tree.CheckBoxes = true;
            this.m_Tree.Dock = DockStyle.Fill;
            this.m_Tree.HideSelection = false;
            this.m_Tree.ImageIndex = 0;
            this.m_Tree.ImageList = this.m_ImageList;
            this.m_Tree.Location = new Point(0, 0);
            this.m_Tree.Name = "m_Tree";
            this.m_Tree.RightToLeftLayout = true;
            this.m_Tree.SelectedImageIndex = 0;
            this.m_Tree.Size = new Size(260, 364);
            this.m_Tree.TabIndex = 0;
            //
            // m_ImageList
            //
            this.m_ImageList.ImageStream = ((ImageListStreamer)(resources.GetObject("m_ImageList.ImageStream")));
            this.m_ImageList.TransparentColor = Color.Transparent;
            this.m_ImageList.Images.SetKeyName(0, "folder close.png");
            this.m_ImageList.Images.SetKeyName(1, "folder open.png");
            //
            // MessagesSourcesTree
            //
            this.AllowDrop = true;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.m_Tree);
            this.Name = "MessagesSourcesTree";
            this.RightToLeft = RightToLeft.Yes;
            this.Size = new Size(260, 364);
            this.ResumeLayout(false);

        }
		#endregion
	}
}
