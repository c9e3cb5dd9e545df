/*
 * Shows the core's fields as a tree and lists search results in place of the tree while the search
 * box holds two or more characters. A chosen plain field goes to the originating control, or it
 * can be dragged out. The root is loaded when the chooser connects to the core, on activation
 * while the tree is empty, and on refresh. A chain's fields are read from the core only when the
 * chain is first expanded. Selecting a field by symbol looks only at nodes loaded so far.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The fields chooser: the core's fields tree (chains of fields, opened as they are expanded)
    /// and a search box that lists the fields whose name or symbol matches. A field is dragged onto
    /// a control, or handed with a double click (or Enter) to the control that opened the chooser.
    /// </summary>
    [TypeConverter(typeof(MziControlTypeConverter))]
    [MziControl("שדה", "בחירת שדה", "FieldChooser.png", MziControlUsage.Chooser)]
    [ObjectBrowserUsage(ObjectBrowserUsage.Chooser)]
    [AceBridge(AceBridgeType.None)]
    public class FieldChooser : ChooserBase
    {
        private const string RootChain = "";
        private readonly MyRichTextBox m_SearchBox = new MyRichTextBox();
        private readonly TreeView m_Tree = new TreeView();
        private DragSourceHelper m_DragSourceHelper;

        public FieldChooser()
        {
            m_SearchBox.Dock = DockStyle.Top;
            m_SearchBox.Multiline = false;
            m_SearchBox.Height = 25;
            m_Tree.Dock = DockStyle.Fill;
            m_Tree.HideSelection = false;
            m_Tree.RightToLeft = RightToLeft.Yes;
            m_Tree.RightToLeftLayout = true;
            // The Fill tree is added before the Top search box, so the box is docked first and the
            // tree takes only the space left below it.
            Controls.Add(m_Tree);
            Controls.Add(m_SearchBox);
            RightToLeft = RightToLeft.Yes;
            // In the designer no events are wired, so nothing reaches the core.
            if (InDesignMode)
                return;

            // Expanding a chain replaces its placeholder child with the chain's fields, read from
            // the core.
            m_Tree.BeforeExpand += (s, e) => LoadChildren(e.Node);
            m_Tree.NodeMouseDoubleClick += (s, e) => ChooseField(e.Node);
            m_Tree.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                    ChooseField(m_Tree.SelectedNode);
            };
            m_SearchBox.TextChanged += (s, e) => Search(m_SearchBox.Text);
            // Before each drag from the tree begins, the drag helper asks HandleBeforeStartDrag
            // for the data.
            m_DragSourceHelper = new DragSourceHelper(m_Tree);
            m_DragSourceHelper.BeforeStartDrag += HandleBeforeStartDrag;
        }

        /// <summary>Loads the tree again and selects the field when it is among the loaded nodes.</summary>
        public void RefreshTree(string field)
        {
            // Clearing the search box makes the tree hold root fields rather than search results
            // before the field is looked up.
            m_SearchBox.Text = string.Empty;
            LoadRoot();
            SelectField(field);
        }

        public override void OriginatingControl(IChoosableControl control, object data)
        {
            base.OriginatingControl(control, data);
            // Only a Field passed as data selects a node. Any other data, or a field not yet
            // loaded, leaves the selection as it is.
            SelectField((data as Field)?.FullSymbol);
        }

        protected override void OnControlActivate(bool firstTime)
        {
            base.OnControlActivate(firstTime);
            // The root is loaded on activation only while the tree is empty, so expanded chains
            // and search results survive later activations.
            if (m_Tree.Nodes.Count == 0)
                LoadRoot();
        }

        protected override bool OnConnectToCore()
        {
            if (!base.OnConnectToCore())
                return false;
            // Connecting may happen off the UI thread, so the tree is then filled through
            // BeginInvoke on the control's own thread.
            if (InvokeRequired)
                BeginInvoke(new Action(LoadRoot));
            else
                LoadRoot();
            return true;
        }

        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();
            DrawStyle ds = GetDrawStyle();
            AceSkinManager.SimpleApplyDrawStyle(this, ds);
            AceSkinManager.SimpleApplyDrawStyle(m_Tree, ds);
            AceSkinManager.SimpleApplyDrawStyle(m_SearchBox, ds);
        }

        private static TreeNode NewNode(FieldInfo field)
        {
            // A field with no name is shown by its full symbol. A chain gets one untagged child so
            // the tree draws an expand button, and LoadChildren recognises that child by its null
            // Tag.
            var node = new TreeNode(string.IsNullOrEmpty(field.Name) ? field.FullSymbol : field.Name) { Tag = field };
            if (field.IsChain)
                node.Nodes.Add(new TreeNode());
            return node;
        }

        private void FillNodes(TreeNodeCollection nodes, FieldInfo[] fields)
        {
            // Because the nodes are cleared first, a null array leaves the collection empty. Null
            // entries are skipped.
            nodes.Clear();
            if (fields == null)
                return;
            foreach (FieldInfo field in fields)
            {
                if (field != null)
                    nodes.Add(NewNode(field));
            }
        }

        private void LoadRoot()
        {
            // Painting is suspended during the refill and resumed in finally, even when the core
            // call throws.
            m_Tree.BeginUpdate();
            try
            {
                FieldChain root = CoreClient.GetFieldChain(RootChain);
                FillNodes(m_Tree.Nodes, root?.Content);
            }
            finally
            {
                m_Tree.EndUpdate();
            }
        }

        /// <summary>A chain's fields are read from the core when it is first opened.</summary>
        private void LoadChildren(TreeNode node)
        {
            var chain = node?.Tag as FieldInfo;
            // Loads only while the node still holds just the untagged placeholder. After the first
            // load its children are tagged, or gone for an empty chain, so expanding again reads
            // nothing from the core.
            if (chain == null || !chain.IsChain || node.Nodes.Count != 1 || node.Nodes[0].Tag != null)
                return;
            FillNodes(node.Nodes, CoreClient.GetFieldChain(chain.FullSymbol)?.Content);
        }

        /// <summary>Two letters or more list the matching fields; less shows the tree again.</summary>
        private void Search(string text)
        {
            // The trimmed text decides what is shown. "a" reloads the root tree, while "ab" lists
            // the core's fields whose name or symbol matches, as flat nodes in place of the tree.
            if (text.Trim().Length < 2)
            {
                LoadRoot();
                return;
            }
            FieldInfo[] found = CoreClient.SearchField(text.Trim(), FieldSearchOptions.SearchName | FieldSearchOptions.SearchSymbol);
            m_Tree.BeginUpdate();
            FillNodes(m_Tree.Nodes, found);
            m_Tree.EndUpdate();
        }

        private void SelectField(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return;
            TreeNode node = FindNode(m_Tree.Nodes, symbol);
            if (node != null)
                m_Tree.SelectedNode = node;
        }

        /// <summary>
        /// Walks the loaded nodes depth first, comparing full symbols without regard to case.
        /// Placeholders have no Tag and no children, so unexpanded chains are not searched.
        /// </summary>
        private static TreeNode FindNode(TreeNodeCollection nodes, string symbol)
        {
            foreach (TreeNode node in nodes)
            {
                var field = node.Tag as FieldInfo;
                if (field != null && string.Equals(field.FullSymbol, symbol, StringComparison.OrdinalIgnoreCase))
                    return node;
                TreeNode found = FindNode(node.Nodes, symbol);
                if (found != null)
                    return found;
            }
            return null;
        }

        private void ChooseField(TreeNode node)
        {
            var field = node?.Tag as FieldInfo;
            // Chains are only opened, never chosen. A plain field goes to the base chooser's
            // HandleChooserDoubleClick.
            if (field != null && !field.IsChain)
                HandleChooserDoubleClick(field);
        }

        private void HandleBeforeStartDrag(object sender, DragSourceHelperEventArgs e)
        {
            var field = m_Tree.SelectedNode?.Tag as FieldInfo;
            // A drag with no selected node or with a chain selected is cancelled.
            if (field == null || field.IsChain)
            {
                e.Cancel = true;
                return;
            }
            // The data carries the field and this chooser, each keyed by its type as the format,
            // for the drop target to read.
            var data = new DataObject();
            data.SetData(typeof(FieldInfo), field);
            data.SetData(typeof(IMziControl), this);
            e.Data = data;
        }
    }
}
