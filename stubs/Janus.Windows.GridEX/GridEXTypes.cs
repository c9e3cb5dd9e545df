// Stand-in for Janus GridEX (Janus.Windows.GridEX, a commercial grid not served by any package
// registry), written from its callers: the enums, event arguments, format styles and layouts that
// the client's grids (AceMessagesGrid, AlertsGrid) name. The grid itself is in GridEX.cs.
// Settings that no code of this stand-in acts on are kept for the callers to read back and say so.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Janus.Windows.GridEX
{
    /// <summary>A setting that may be left to the grid (Default), or be set True or False.</summary>
    public enum InheritableBoolean { Default, True, False }

    /// <summary>A record holds one item of the data source; a group header gathers the records of a group.</summary>
    public enum RowType { Record, GroupHeader }

    public enum ColumnType { Text, Image, CheckBox }

    /// <summary>How a cell is edited: not at all, or by clicking its check box.</summary>
    public enum EditType { NoEdit, CheckBox }

    public enum CheckBoxAlignment { Center, Right }

    public enum TextAlignment { Default, Near, Far }

    /// <summary>Cell: the grid raises DrawGridArea for each record cell of the column before showing its text.</summary>
    public enum ColumnOwnerDrawnMode { None, Cell }

    /// <summary>Whether new group headers start expanded or collapsed.</summary>
    public enum GroupMode { Expanded, Collapsed }

    /// <summary>Kept only: the selected row stays highlighted when the grid loses the focus.</summary>
    public enum HideSelection { HighlightInactive }

    /// <summary>SingleCell: the current cell is drawn with FocusCellFormatStyle over its row's style.</summary>
    public enum CellSelectionMode { EntireRow, SingleCell }

    /// <summary>Kept only: the current row is the one selected row.</summary>
    public enum SelectionMode { None }

    /// <summary>Kept only: the grid draws with its format styles, never with the system theme.</summary>
    public enum ThemedArea { None }

    /// <summary>RowObject: a cell without a tool tip of its own shows its row's item as text.</summary>
    public enum CellToolTip { Default, RowObject }

    /// <summary>Kept only.</summary>
    public enum ColumnAutoSizeMode { DataWidth }

    /// <summary>Kept only: headers are drawn flat.</summary>
    public enum Appearance { Default, Flat }

    /// <summary>Texts of the grid's own parts (the group-by box, which this stand-in does not show).</summary>
    public enum GridEXBuiltInText { DragAHeaderHere }

    /// <summary>The part of the grid a point is over (GridEX.HitTest).</summary>
    public enum GridArea { Nowhere, Cell, Record, Filter, GroupRow, ColumnHeader }

    public delegate void RowActionEventHandler(object sender, RowActionEventArgs e);

    public class RowActionEventArgs : EventArgs
    {
        public RowActionEventArgs(GridEXRow row)
        {
            Row = row;
        }

        public GridEXRow Row { get; private set; }
    }

    /// <summary>LoadingRow: once, when a row is made from the data; FormattingRow: each time a row is drawn.</summary>
    public delegate void RowLoadEventHandler(object sender, RowLoadEventArgs e);

    public class RowLoadEventArgs : EventArgs
    {
        public RowLoadEventArgs(GridEXRow row)
        {
            Row = row;
        }

        public GridEXRow Row { get; private set; }
    }

    /// <summary>Raised before a cell is edited; Value is the cell's value before the edit, Cancel keeps it.</summary>
    public delegate void EditingCellEventHandler(object sender, EditingCellEventArgs e);

    public class EditingCellEventArgs : CancelEventArgs
    {
        public EditingCellEventArgs(GridEXColumn column, object value)
        {
            Column = column;
            Value = value;
        }

        public GridEXColumn Column { get; private set; }
        public object Value { get; private set; }
    }

    /// <summary>Raised for a record cell of an owner-drawn column before its text is shown.</summary>
    public delegate void DrawGridAreaEventHandler(object sender, DrawGridAreaEventArgs e);

    public class DrawGridAreaEventArgs : EventArgs
    {
        public DrawGridAreaEventArgs(GridEXRow row, GridEXColumn column)
        {
            Row = row;
            Column = column;
        }

        public GridEXRow Row { get; private set; }
        public GridEXColumn Column { get; private set; }
    }

    public class GroupsChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Colours, font and alignment laid over the cells they apply to; an empty colour, a null font
    /// and TextAlignment.Default leave the value beneath as it is.
    /// </summary>
    public class GridEXFormatStyle
    {
        private Color m_BackColor;
        private Color m_ForeColor;
        private Font m_Font;
        private TextAlignment m_TextAlignment;

        internal event EventHandler Changed;

        public Color BackColor
        {
            get { return m_BackColor; }
            set { m_BackColor = value; OnChanged(); }
        }

        public Color ForeColor
        {
            get { return m_ForeColor; }
            set { m_ForeColor = value; OnChanged(); }
        }

        public Font Font
        {
            get { return m_Font; }
            set { m_Font = value; OnChanged(); }
        }

        public TextAlignment TextAlignment
        {
            get { return m_TextAlignment; }
            set { m_TextAlignment = value; OnChanged(); }
        }

        public Appearance Appearance { get; set; }

        private void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }

        /// <summary>Lays the style over a cell's; nearOnRight: Near is the right side (a right-to-left grid the view does not mirror).</summary>
        internal void ApplyTo(DataGridViewCellStyle style, bool nearOnRight)
        {
            if (!m_BackColor.IsEmpty)
                style.BackColor = m_BackColor;
            if (!m_ForeColor.IsEmpty)
                style.ForeColor = m_ForeColor;
            if (m_Font != null)
                style.Font = m_Font;
            if (m_TextAlignment != TextAlignment.Default)
                style.Alignment = ToAlignment(m_TextAlignment, nearOnRight);
        }

        /// <summary>Near is the reading side: left, or right in a right-to-left grid (which a view on Windows mirrors itself).</summary>
        internal static DataGridViewContentAlignment ToAlignment(TextAlignment alignment, bool nearOnRight)
        {
            return (alignment == TextAlignment.Far) != nearOnRight ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
        }
    }

    /// <summary>
    /// A grid's columns, sort keys and groups as text (the stand-in's own form, applied by
    /// GridEX.DesignTimeLayout):
    /// <code>
    /// &lt;GridEXLayout&gt;
    ///   &lt;Column Key="Name" DataMember="Name" Caption="..." Width="120" Visible="False" FormatString="N2"
    ///           TextAlignment="Far" ColumnType="CheckBox" /&gt;
    ///   &lt;SortKey Column="Created" SortOrder="Descending" /&gt;
    ///   &lt;Group Column="Source" /&gt;
    /// &lt;/GridEXLayout&gt;
    /// </code>
    /// A Column's attributes are GridEXColumn's properties by name; a column whose Key the grid
    /// already has is changed, any other is added.
    /// </summary>
    public class GridEXLayout
    {
        public string LayoutString { get; set; }
    }
}
