// Stand-in for VisualHint's SmartPropertyGrid (commercial assembly, not served): a property grid
// whose rows are added one by one under root categories, each row a property of some object or a
// hyperlink. It hands the showing and editing on to Windows Forms' own PropertyGrid: the rows become
// the properties of one view object, grouped by their category; a hyperlink row shows a button that
// raises HyperLinkPropertyClicked. Only the members the code calls are here; the drawing options
// (colours of selected or read-only rows, the draw managers) are kept but the Windows Forms grid
// draws in its own way.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;

namespace VisualHint.SmartPropertyGrid
{
    public class PropertyFeel
    {
        internal PropertyFeel(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class PropertyLook
    {
    }

    /// <summary>
    /// A bool shown as a check box.
    /// </summary>
    public class PropertyCheckboxLook : PropertyLook
    {
    }

    /// <summary>
    /// The texts an enum's values are shown by, in the order of their values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyValueDisplayedAsAttribute : Attribute
    {
        public PropertyValueDisplayedAsAttribute(string[] displayedValues)
        {
            DisplayedValues = displayedValues;
        }

        public string[] DisplayedValues { get; private set; }
    }

    /// <summary>
    /// The value of a row: one property of one object.
    /// </summary>
    public class PropertyValue
    {
        private readonly List<Attribute> m_Attributes = new List<Attribute>();

        internal PropertyValue(object target, PropertyDescriptor descriptor)
        {
            Target = target;
            Descriptor = descriptor;
        }

        internal object Target { get; private set; }
        internal PropertyDescriptor Descriptor { get; private set; }
        internal Property Owner { get; set; }

        public ImageList ImageList { get; set; }

        public void SetAttribute(Attribute attribute)
        {
            m_Attributes.RemoveAll(a => a.GetType() == attribute.GetType());
            m_Attributes.Add(attribute);
        }

        internal T GetAttribute<T>() where T : Attribute
        {
            foreach (Attribute a in m_Attributes)
            {
                if (a is T)
                    return (T)a;
            }
            return null;
        }

        public void ResetToDefaultValue()
        {
            if (Descriptor.CanResetValue(Target))
            {
                Descriptor.ResetValue(Target);
                if (Owner != null && Owner.ParentGridInternal != null)
                    Owner.ParentGridInternal.Refresh();
            }
        }
    }

    /// <summary>
    /// A row: a category, a property of an object or a hyperlink.
    /// </summary>
    public class Property
    {
        private PropertyValue m_Value;

        public Property(int id)
        {
            Id = id;
            Enabled = true;
            ImageIndex = -1;
        }

        public int Id { get; private set; }
        public string DisplayName { get; set; }
        public string Comment { get; set; }
        public PropertyGrid ParentGridInternal { get; set; }
        public int ImageIndex { get; set; }
        public PropertyFeel Feel { get; set; }
        public PropertyLook Look { get; set; }
        internal bool Enabled { get; set; }

        public PropertyValue Value
        {
            get { return m_Value; }
            internal set
            {
                m_Value = value;
                if (m_Value != null)
                    m_Value.Owner = this;
            }
        }

        public Font Font
        {
            get { return ParentGridInternal != null ? ParentGridInternal.Font : Control.DefaultFont; }
        }

        /// <summary>
        /// Enables or disables the row (a disabled row is read-only).
        /// </summary>
        public void Enable(PropertyEnumerator enumSelf, bool enable, bool enableParents, bool refresh)
        {
            Enabled = enable;
            if (enable && enableParents && enumSelf != null && enumSelf.Parent != null)
                enumSelf.Parent.Property.Enabled = true;
            if (refresh && ParentGridInternal != null)
                ParentGridInternal.RebuildView();
        }

        /// <summary>
        /// Hands back the whole row rectangle as it is given, where the library gives only the part
        /// of the row taken by the label's text.
        /// </summary>
        public virtual Rectangle GetLabelTextRect(Rectangle itemRect, PropertyEnumerator enumSelf)
        {
            return itemRect;
        }

        /// <summary>
        /// Also hands back the whole row rectangle unchanged, where the library gives the rectangle
        /// of the label column within the row.
        /// </summary>
        public virtual Rectangle GetLabelColumnRect(Rectangle itemRect, PropertyEnumerator enumerator)
        {
            return itemRect;
        }
    }

    /// <summary>
    /// A row that is clicked rather than edited.
    /// </summary>
    public class PropertyHyperLink : Property
    {
        public PropertyHyperLink(int propertyId) : base(propertyId)
        {
        }
    }

    /// <summary>
    /// A place in the grid's tree of rows.
    /// </summary>
    public class PropertyEnumerator
    {
        internal PropertyEnumerator(Property property, PropertyEnumerator parent)
        {
            Property = property;
            Parent = parent;
        }

        public Property Property { get; private set; }
        internal PropertyEnumerator Parent { get; private set; }
    }

    public class PropertyVisibleDeepEnumerator : PropertyEnumerator
    {
        internal PropertyVisibleDeepEnumerator(Property property, PropertyEnumerator parent) : base(property, parent)
        {
        }
    }

    public class PropertyCreatedEventArgs : EventArgs
    {
        public PropertyCreatedEventArgs(PropertyEnumerator propEnum)
        {
            PropertyEnum = propEnum;
        }

        public PropertyEnumerator PropertyEnum { get; private set; }
    }

    public class PropertyHyperLinkClickedEventArgs : EventArgs
    {
        public PropertyHyperLinkClickedEventArgs(PropertyEnumerator propEnum)
        {
            PropertyEnum = propEnum;
        }

        public PropertyEnumerator PropertyEnum { get; private set; }
    }

    public delegate void HyperLinkPropertyClickedEventHandler(object sender, PropertyHyperLinkClickedEventArgs e);

    /// <summary>
    /// The rows of a grid.
    /// </summary>
    public class InternalGrid
    {
        private readonly PropertyGrid m_Grid;

        internal InternalGrid(PropertyGrid grid)
        {
            m_Grid = grid;
        }

        internal List<PropertyEnumerator> Rows { get; } = new List<PropertyEnumerator>();

        public PropertyEnumerator AddPropertyUnder(PropertyEnumerator underCategory, Property property)
        {
            PropertyEnumerator e = new PropertyVisibleDeepEnumerator(property, underCategory);
            property.ParentGridInternal = m_Grid;
            Rows.Add(e);
            m_Grid.RebuildView();
            return e;
        }

        public bool IsAncestorDisabled(PropertyEnumerator propEnum)
        {
            for (PropertyEnumerator p = propEnum.Parent; p != null; p = p.Parent)
            {
                if (!p.Property.Enabled)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The Windows Forms grid shows its scroll bar by itself.
        /// </summary>
        public void CheckScrollbar()
        {
        }
    }

    /// <summary>
    /// Text drawing with the flags of the Windows API.
    /// </summary>
    public static class Win32Calls
    {
        public const int DT_RIGHT = 0x2;
        public const int DT_VCENTER = 0x4;
        public const int DT_SINGLELINE = 0x20;
        public const int DT_NOPREFIX = 0x800;
        public const int DT_END_ELLIPSIS = 0x8000;

        public static Size GetTextExtent(Graphics graphics, string text, Font font)
        {
            return TextRenderer.MeasureText(graphics, text, font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        public static void DrawText(Graphics graphics, string text, ref Rectangle rect, Font font, Color color, int flags)
        {
            TextFormatFlags f = TextFormatFlags.Default;
            if ((flags & DT_RIGHT) != 0) f |= TextFormatFlags.Right;
            if ((flags & DT_VCENTER) != 0) f |= TextFormatFlags.VerticalCenter;
            if ((flags & DT_SINGLELINE) != 0) f |= TextFormatFlags.SingleLine;
            if ((flags & DT_NOPREFIX) != 0) f |= TextFormatFlags.NoPrefix;
            if ((flags & DT_END_ELLIPSIS) != 0) f |= TextFormatFlags.EndEllipsis;
            TextRenderer.DrawText(graphics, text, font, rect, color, f);
        }
    }

    /// <summary>
    /// Options of how the grid is drawn.
    /// </summary>
    public class CustomDrawManager
    {
        public PropertyGrid Grid { get; internal set; }
        public bool UseBoldFontForCategories { get; set; }
        public Color CategoryBackColor { get; private set; }
        public Color CategoryForeColor { get; private set; }
        public Color SubCategoryBackColor { get; private set; }
        public Color SubCategoryForeColor { get; private set; }

        public void SetCategoryBackgroundColors(Color backColor, Color foreColor)
        {
            CategoryBackColor = backColor;
            CategoryForeColor = foreColor;
            if (Grid != null)
                Grid.ApplyCategoryColors(this);
        }

        public void SetSubCategoryBackgroundColors(Color backColor, Color foreColor)
        {
            SubCategoryBackColor = backColor;
            SubCategoryForeColor = foreColor;
        }

        /// <summary>
        /// Draws the text of a hyperlink row's label, underlined.
        /// </summary>
        public virtual void DrawPropertyHyperlinkLabelText(Graphics graphics, Rectangle labelColumnRect, Color textColor, PropertyVisibleDeepEnumerator enumSelf)
        {
            using (Font font = new Font(enumSelf.Property.Font, FontStyle.Underline))
            {
                Win32Calls.DrawText(graphics, enumSelf.Property.DisplayName, ref labelColumnRect, font, textColor,
                    Win32Calls.DT_VCENTER | Win32Calls.DT_SINGLELINE | Win32Calls.DT_NOPREFIX | Win32Calls.DT_END_ELLIPSIS);
            }
        }
    }

    public class LightColorDrawManager : CustomDrawManager
    {
    }

    /// <summary>
    /// A toolbar (categorized and alphabetical buttons first), the rows, and the comments of the
    /// selected row below them.
    /// </summary>
    public class PropertyGrid : UserControl, ISupportInitialize
    {
        public enum DisplayModes
        {
            Categorized,
            Flat,
        }

        public enum ReadOnlyVisuals
        {
            Disabled,
            Grayed,
        }

        public enum DrawManagers
        {
            Default,
            Office2003,
        }

        private readonly System.Windows.Forms.PropertyGrid m_Grid = new System.Windows.Forms.PropertyGrid();
        private readonly ToolStrip m_Toolbar = new ToolStrip();
        private readonly InternalGrid m_InternalGrid;
        private readonly RowsView m_View;
        private object m_SelectedObject;
        private DisplayModes m_DisplayMode;
        private CustomDrawManager m_DrawManager;
        private DrawManagers m_DrawingManager;
        private bool m_Initializing;

        /// <summary>
        /// Kept for the in-place editor option; the Windows Forms grid uses its own editor.
        /// </summary>
        public Type propInPlaceTextBoxType;

        public PropertyGrid()
        {
            m_InternalGrid = new InternalGrid(this);
            m_View = new RowsView(this);

            m_Grid.Dock = DockStyle.Fill;
            m_Grid.ToolbarVisible = false;
            m_Grid.PropertySort = PropertySort.Categorized;
            m_Toolbar.Dock = DockStyle.Top;
            m_Toolbar.GripStyle = ToolStripGripStyle.Hidden;
            ToolStripButton categorized = new ToolStripButton("Categorized");
            categorized.DisplayStyle = ToolStripItemDisplayStyle.Image;
            categorized.Click += delegate { DisplayMode = DisplayModes.Categorized; };
            ToolStripButton alphabetical = new ToolStripButton("Alphabetical");
            alphabetical.DisplayStyle = ToolStripItemDisplayStyle.Image;
            alphabetical.Click += delegate { DisplayMode = DisplayModes.Flat; };
            m_Toolbar.Items.Add(categorized);
            m_Toolbar.Items.Add(alphabetical);

            Controls.Add(m_Grid);
            Controls.Add(m_Toolbar);
            DrawManager = new LightColorDrawManager();
        }

        public event HyperLinkPropertyClickedEventHandler HyperLinkPropertyClicked;
        public event EventHandler<PropertyCreatedEventArgs> PropertyCreated;

        public ToolStrip Toolbar
        {
            get { return m_Toolbar; }
        }

        public object InternalGrid
        {
            get { return m_InternalGrid; }
        }

        /// <summary>
        /// Shows all the properties of the object.
        /// </summary>
        public virtual object SelectedObject
        {
            get { return m_SelectedObject; }
            set
            {
                m_SelectedObject = value;
                m_InternalGrid.Rows.Clear();
                m_Grid.SelectedObject = value;
            }
        }

        public DisplayModes DisplayMode
        {
            get { return m_DisplayMode; }
            set
            {
                m_DisplayMode = value;
                m_Grid.PropertySort = value == DisplayModes.Categorized ? PropertySort.Categorized : PropertySort.Alphabetical;
            }
        }

        public bool CommentsVisibility
        {
            get { return m_Grid.HelpVisible; }
            set { m_Grid.HelpVisible = value; }
        }

        public bool ToolbarVisibility
        {
            get { return m_Toolbar.Visible; }
            set { m_Toolbar.Visible = value; }
        }

        /// <summary>
        /// Mono's grid draws the property names in SystemColors.ControlText whatever ViewForeColor
        /// says, so on a dark back (the skins' default is orange on black) the names would vanish:
        /// there the rows keep a light back and dark text.
        /// </summary>
        private static readonly bool s_NamesInControlText = Type.GetType("Mono.Runtime") != null;
        private Color m_GridBackColor = SystemColors.Window;
        private Color m_GridForeColor = SystemColors.ControlText;

        private static bool Readable(Color back)
        {
            return !s_NamesInControlText || back.GetBrightness() >= 0.5f;
        }

        public Color GridBackColor
        {
            get { return m_GridBackColor; }
            set
            {
                m_GridBackColor = value;
                m_Grid.ViewBackColor = Readable(value) ? value : SystemColors.Window;
                m_Grid.ViewForeColor = Readable(value) ? m_GridForeColor : SystemColors.ControlText;
            }
        }

        public Color GridForeColor
        {
            get { return m_GridForeColor; }
            set
            {
                m_GridForeColor = value;
                if (Readable(m_GridBackColor))
                    m_Grid.ViewForeColor = value;
            }
        }

        public Color GridColor
        {
            get { return m_Grid.LineColor; }
            set { m_Grid.LineColor = value; }
        }

        public Color CommentsBackColor
        {
            get { return m_Grid.HelpBackColor; }
            set { m_Grid.HelpBackColor = value; }
        }

        public Color CommentsForeColor
        {
            get { return m_Grid.HelpForeColor; }
            set { m_Grid.HelpForeColor = value; }
        }

        public ImageList ImageList { get; set; }
        public bool LazyLoading { get; set; }
        public bool ShowDefaultValues { get; set; }
        /// <summary>
        /// Only stored here: the comments pane keeps the height the Windows Forms grid gives it,
        /// where the library sizes the comments area by this value.
        /// </summary>
        public int CommentsHeight { get; set; }
        public bool NeedsControlKeyForHyperlinks { get; set; }
        public Color ReadOnlyForeColor { get; set; }
        public ReadOnlyVisuals ReadOnlyVisual { get; set; }
        public Color SelectedBackColor { get; set; }
        public Color SelectedNotFocusedBackColor { get; set; }
        public Color HighlightedTextColor { get; set; }
        public Color DisabledForeColor { get; set; }

        public CustomDrawManager DrawManager
        {
            get { return m_DrawManager; }
            set
            {
                m_DrawManager = value;
                if (m_DrawManager != null)
                    m_DrawManager.Grid = this;
            }
        }

        public DrawManagers DrawingManager
        {
            get { return m_DrawingManager; }
            set
            {
                m_DrawingManager = value;
                DrawManager = new LightColorDrawManager();
            }
        }

        /// <summary>
        /// Always 0 in this stub, whatever width the label column is drawn at; in the library it
        /// gives that column's width in pixels.
        /// </summary>
        public int LeftColumnWidth
        {
            get { return 0; }
        }

        public int GlobalTextMargin
        {
            get { return 2; }
        }

        public Rectangle TransformRectIfRTL(Rectangle rect)
        {
            if (RightToLeft != RightToLeft.Yes)
                return rect;
            return new Rectangle(ClientSize.Width - rect.Right, rect.Y, rect.Width, rect.Height);
        }

        internal void ApplyCategoryColors(CustomDrawManager manager)
        {
            m_Grid.CategoryForeColor = manager.CategoryForeColor;
        }

        /// <summary>
        /// The row the user has selected, or null.
        /// </summary>
        public PropertyEnumerator SelectedPropertyEnumerator
        {
            // Only rows added by AppendProperty carry a RowDescriptor. While an object set through
            // SelectedObject is shown directly, its items carry the object's own descriptors, so
            // this gives null, where the library gives the enumerator of the selected property.
            get
            {
                GridItem item = m_Grid.SelectedGridItem;
                RowDescriptor rd = item == null ? null : item.PropertyDescriptor as RowDescriptor;
                return rd == null ? null : rd.Row;
            }
        }

        public void Clear()
        {
            m_InternalGrid.Rows.Clear();
            RebuildView();
        }

        public PropertyEnumerator AppendRootCategory(int id, string name)
        {
            Property category = new Property(id);
            category.DisplayName = name;
            return m_InternalGrid.AddPropertyUnder(null, category);
        }

        /// <summary>
        /// A row for the named property of the target object.
        /// </summary>
        public PropertyEnumerator AppendProperty(PropertyEnumerator underCategory, int id, string propName, object target, string propertyName, string comment)
        {
            PropertyDescriptor pd = TypeDescriptor.GetProperties(target)[propertyName];
            if (pd == null)
                throw new ArgumentException(string.Format("{0} has no property {1}", target.GetType().FullName, propertyName));
            Property p = new Property(id);
            p.DisplayName = propName;
            p.Comment = comment;
            p.Value = new PropertyValue(target, pd);
            PropertyEnumerator e = m_InternalGrid.AddPropertyUnder(underCategory, p);
            OnPropertyCreated(new PropertyCreatedEventArgs(e));
            return e;
        }

        /// <summary>
        /// Makes a new feel holding only the name, for any name, registered or not, so two calls
        /// never share one feel. The library hands back the feel registered under that name.
        /// RowDescriptor never reads Property.Feel, so setting a feel does not change how the row
        /// is edited here.
        /// </summary>
        public PropertyFeel GetRegisteredFeel(string name)
        {
            return new PropertyFeel(name);
        }

        /// <summary>
        /// The Windows Forms grid keeps its own scroll position.
        /// </summary>
        public void EnsureVisible(PropertyEnumerator propEnum)
        {
        }

        /// <summary>
        /// The Windows Forms grid sizes its label column by itself.
        /// </summary>
        public void AdjustLabelColumn()
        {
        }

        public void SelectAndFocusProperty(PropertyEnumerator propEnum, bool focus)
        {
            // The search starts from the root of the item now selected in the Windows Forms grid.
            // If nothing is selected there, or the row is not among the built rows, nothing
            // happens, where the library selects the given row.
            GridItem root = m_Grid.SelectedGridItem;
            while (root != null && root.Parent != null)
                root = root.Parent;
            GridItem item = root == null ? null : FindItem(root, propEnum);
            if (item == null)
                return;
            item.Select();
            if (focus)
                m_Grid.Focus();
        }

        private static GridItem FindItem(GridItem parent, PropertyEnumerator propEnum)
        {
            foreach (GridItem item in parent.GridItems)
            {
                RowDescriptor rd = item.PropertyDescriptor as RowDescriptor;
                if (rd != null && rd.Row == propEnum)
                    return item;
                GridItem found = FindItem(item, propEnum);
                if (found != null)
                    return found;
            }
            return null;
        }

        protected virtual void OnPropertyCreated(PropertyCreatedEventArgs e)
        {
            if (PropertyCreated != null)
                PropertyCreated(this, e);
        }

        internal void OnHyperLinkClicked(PropertyEnumerator row)
        {
            if (HyperLinkPropertyClicked != null)
                HyperLinkPropertyClicked(this, new PropertyHyperLinkClickedEventArgs(row));
        }

        /// <summary>
        /// While the designer's code sets the grid up, the rows are not shown.
        /// </summary>
        public void BeginInit()
        {
            m_Initializing = true;
        }

        public void EndInit()
        {
            m_Initializing = false;
            RebuildView();
        }

        internal void RebuildView()
        {
            if (m_Initializing)
                return;
            if (m_InternalGrid.Rows.Count == 0 && m_SelectedObject != null && m_Grid.SelectedObject == m_SelectedObject)
                return;
            m_Grid.SelectedObject = null;
            if (m_InternalGrid.Rows.Count > 0)
                m_Grid.SelectedObject = m_View;
        }

        public override void Refresh()
        {
            m_Grid.Refresh();
            base.Refresh();
        }

        protected override void OnContextMenuStripChanged(EventArgs e)
        {
            m_Grid.ContextMenuStrip = ContextMenuStrip;
            base.OnContextMenuStripChanged(e);
        }

        /// <summary>
        /// The object the Windows Forms grid shows: its properties are the rows.
        /// </summary>
        private class RowsView : ICustomTypeDescriptor
        {
            private readonly PropertyGrid m_Owner;

            public RowsView(PropertyGrid owner)
            {
                m_Owner = owner;
            }

            public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                return GetProperties();
            }

            public PropertyDescriptorCollection GetProperties()
            {
                List<PropertyDescriptor> list = new List<PropertyDescriptor>();
                foreach (PropertyEnumerator row in m_Owner.m_InternalGrid.Rows)
                {
                    // Root categories are not rows of the view here. They only give the category
                    // name of the rows directly under them, so a category with no row under it is
                    // not shown. A row under a non-root row is grouped under that row's name as
                    // one more top-level category, where the library nests it.
                    if (row.Parent == null)
                        continue;
                    list.Add(new RowDescriptor(m_Owner, row));
                }
                return new PropertyDescriptorCollection(list.ToArray());
            }

            public AttributeCollection GetAttributes() { return AttributeCollection.Empty; }
            public string GetClassName() { return null; }
            public string GetComponentName() { return null; }
            public TypeConverter GetConverter() { return new TypeConverter(); }
            public EventDescriptor GetDefaultEvent() { return null; }
            public PropertyDescriptor GetDefaultProperty() { return null; }
            public object GetEditor(Type editorBaseType) { return null; }
            public EventDescriptorCollection GetEvents(Attribute[] attributes) { return EventDescriptorCollection.Empty; }
            public EventDescriptorCollection GetEvents() { return EventDescriptorCollection.Empty; }
            public object GetPropertyOwner(PropertyDescriptor pd) { return this; }
        }

        /// <summary>
        /// One row as a property of the view: a property of its target object, or a hyperlink.
        /// </summary>
        private class RowDescriptor : PropertyDescriptor
        {
            private readonly PropertyGrid m_Owner;

            public RowDescriptor(PropertyGrid owner, PropertyEnumerator row)
                : base("row" + row.Property.Id, new Attribute[]
                {
                    new CategoryAttribute(row.Parent.Property.DisplayName ?? string.Empty),
                    new DisplayNameAttribute(row.Property.DisplayName ?? string.Empty),
                    new DescriptionAttribute(row.Property.Comment ?? string.Empty),
                })
            {
                m_Owner = owner;
                Row = row;
            }

            public PropertyEnumerator Row { get; private set; }

            private PropertyValue Value
            {
                get { return Row.Property.Value; }
            }

            public override Type ComponentType
            {
                get { return typeof(RowsView); }
            }

            public override bool IsReadOnly
            {
                get
                {
                    if (Row.Property is PropertyHyperLink)
                        return false;
                    return Value == null || Value.Descriptor.IsReadOnly || !Row.Property.Enabled;
                }
            }

            public override Type PropertyType
            {
                get { return Value == null ? typeof(string) : Value.Descriptor.PropertyType; }
            }

            public override object GetValue(object component)
            {
                return Value == null ? string.Empty : Value.Descriptor.GetValue(Value.Target);
            }

            public override void SetValue(object component, object value)
            {
                if (Value == null)
                    return;
                Value.Descriptor.SetValue(Value.Target, value);
                OnValueChanged(component, EventArgs.Empty);
            }

            public override bool CanResetValue(object component)
            {
                return Value != null && Value.Descriptor.CanResetValue(Value.Target);
            }

            public override void ResetValue(object component)
            {
                if (Value != null)
                    Value.Descriptor.ResetValue(Value.Target);
            }

            public override bool ShouldSerializeValue(object component)
            {
                return Value != null && Value.Descriptor.ShouldSerializeValue(Value.Target);
            }

            public override TypeConverter Converter
            {
                get
                {
                    if (Value == null)
                        return new StringConverter();
                    PropertyValueDisplayedAsAttribute shown = Value.GetAttribute<PropertyValueDisplayedAsAttribute>();
                    if (shown != null && Value.Descriptor.PropertyType.IsEnum && shown.DisplayedValues != null)
                        return new DisplayedAsConverter(Value.Descriptor.PropertyType, shown.DisplayedValues);
                    return Value.Descriptor.Converter;
                }
            }

            public override object GetEditor(Type editorBaseType)
            {
                if (Row.Property is PropertyHyperLink)
                    return new HyperLinkEditor(m_Owner, Row);
                return Value == null ? null : Value.Descriptor.GetEditor(editorBaseType);
            }
        }

        /// <summary>
        /// Shows an enum's values by the given texts, in value order.
        /// </summary>
        private class DisplayedAsConverter : EnumConverter
        {
            private readonly object[] m_Values;
            private readonly string[] m_Texts;

            public DisplayedAsConverter(Type enumType, string[] texts) : base(enumType)
            {
                List<object> values = new List<object>();
                foreach (object v in Enum.GetValues(enumType))
                    values.Add(v);
                values.Sort();
                m_Values = values.ToArray();
                m_Texts = texts;
            }

            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                if (destinationType == typeof(string) && value != null)
                {
                    int i = Array.IndexOf(m_Values, value);
                    if (i >= 0 && i < m_Texts.Length)
                        return m_Texts[i];
                }
                return base.ConvertTo(context, culture, value, destinationType);
            }

            public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
            {
                int i = Array.IndexOf(m_Texts, value as string);
                if (i >= 0 && i < m_Values.Length)
                    return m_Values[i];
                return base.ConvertFrom(context, culture, value);
            }
        }

        /// <summary>
        /// The button of a hyperlink row: clicking it follows the link.
        /// </summary>
        private class HyperLinkEditor : UITypeEditor
        {
            private readonly PropertyGrid m_Owner;
            private readonly PropertyEnumerator m_Row;

            public HyperLinkEditor(PropertyGrid owner, PropertyEnumerator row)
            {
                m_Owner = owner;
                m_Row = row;
            }

            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                m_Owner.OnHyperLinkClicked(m_Row);
                return value;
            }
        }
    }
}
