/*
 * Tiles a container with child panels of one configurable type, separated by gaps of BarWidth
 * pixels that act as splitter bars, and lets the user reshape that tiling with the mouse. Bars are
 * never stored: they are inferred from child Bounds, so CursorPullMode, the RoundToGrid overloads
 * and CalcPullSize all work from the edges of the current children. A drag on an inner bar moves
 * every edge along that bar's continuous line through AdjustSize. A drag from the outer border
 * adds a panel through ApplyPullEdges. SetSplitMode and SetRemoveMode arm a mode that the next
 * mouse release resolves. Resizes rescale all lines in proportion to oldSize, which is also saved
 * and reloaded with the layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Reflection;
using System.Xml;
using System.Drawing.Drawing2D;

namespace Solvelin.Ace.UI
{
   [AceObjectImage("Solvelin.Ace.UI.Resources.acesplitterv.png;Mzi")]
   [ToolboxItem(false)]
   [SaveAsElement]
   public class MultiSplitter : MziSplitterPanel, IMziObject
   {
      /// <summary>
      /// Children only yields controls whose exact runtime type equals this type, so subclasses and
      /// the hint line are excluded. CreateChild builds new panels of this type by reflection.
      /// </summary>
      private Type childType = typeof(MziSplitterPanel);
      /// <summary>
      /// Half the bar width. BarWidth and barw are both 2 * barw2 + 1, so the effective bar is
      /// always odd, for example 2 gives 5 pixels.
      /// </summary>
      private int barw2 = 2;
      private SplitLine m_SplitLine;
      /// <summary>
      /// Pixels subtracted from Width and Height to get the interior. It is set only in
      /// InitializeComponent: 2 for FixedSingle, 4 for Fixed3D, otherwise 0.
      /// </summary>
      private int borderw;
      /// <summary>
      /// While true, OnSizeChanged skips rescaling. LoadFromElement and Clone set it so that loaded
      /// bounds stay exact. A LayoutLoaded application event clears it.
      /// </summary>
      private bool m_IgnoreResize;
      /// <summary>
      /// The size last handled by OnSizeChanged, or restored by LoadFromElement. Rescaling uses it
      /// as the "from" size, so it must match the size the children were laid out for.
      /// </summary>
      private Size oldSize;
      /// <summary>
      /// Smallest width or height a split, pull or edge drag may leave a panel with. Defaults to
      /// 50.
      /// </summary>
      private int minWidthHeight = 50;

      public MultiSplitter()
      {
         SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                  ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
         // Creates the first child, inset by barw on every side. This uses the default barw2 of 2,
         // because BarWidth is only assigned below.
         InitializeComponent();
         AllowDrop = false;
         SplitterBarWidth SplitterBarWidth = MziGui.Application.Options.SplitterBarWidth;
         // BarWidth 5 stores barw2 = 2. Thin then sets 3, which stores barw2 = 1.
         BarWidth = 5;
         if (SplitterBarWidth == SplitterBarWidth.Thin) BarWidth = 3;

         // A floating control that previews where a dragged bar will land. It stays hidden until a
         // pull starts, and ClearControls keeps it undisposed so DrawHintLine can re-add it.
         m_SplitLine = new SplitLine();
         m_SplitLine.Visible = false;
         new MouseEventsDispatcher(m_SplitLine, this, MouseEventsDispatcher.Events.All);
         // These subscriptions are removed again in Dispose.
         MziGui.Application.CurrentSkinChanged += HandleCurrentSkinChanged;
         MziGui.Application.AceApplicationEvent += HandleApplicationEvent;
         ApplySkin();
         ControlRemoved += MultiSplitter_ControlRemoved;
      }


      /// <summary>
      /// When removal leaves exactly one panel and that panel is Empty, it is told to hide its
      /// new-controls panel.
      /// </summary>
      void MultiSplitter_ControlRemoved(object sender, ControlEventArgs e)
      {
         if (MziPanelCollection != null && MziPanelCollection.Count == 1)
         {
            MziSplitterPanel child = MziPanelCollection[0];
            if (child.Status == PanelStatus.Empty)
               child.HideNewControlsPanel();
         }
      }

      /// <summary>
      /// Checks this splitter's own Id first, then the direct children only. It does not search
      /// nested splitters and returns null when nothing matches.
      /// </summary>
      public MziSplitterPanel GetPanelById(string id)
      {
         if (Id == id)
            return this;
         foreach (object obj in Children)
         {
            MziSplitterPanel panel = obj as MziSplitterPanel;
            if (panel != null && panel.Id == id)
            {
               return panel;
            }
         }
         return null;

      }

      /// <summary>
      /// Yields this splitter if it is Empty, then each Empty child in Controls order. Children are
      /// cast to MziSplitterPanel.
      /// </summary>
      public IEnumerator<MziSplitterPanel> GetEmptyPanelsEnumerator()
      {
         if (Status == PanelStatus.Empty)
            yield return this;

         foreach (MziSplitterPanel panel in this.Children)
         {
            if (panel.Status == PanelStatus.Empty)
               yield return panel;
         }
         yield break;
      }

      private void HandleApplicationEvent(object sender, AceApplicationEventArgs e)
      {
         switch (e.EventType)
         {
            case AceApplicationEventType.LayoutLoaded:
               // Re-reads the bar width from options, because the layout may have been built with
               // the other width. AdjustChilds then shifts the edges by the difference before
               // docking is restored.
               int barWidth = MziGui.Application.Options.SplitterBarWidth == SplitterBarWidth.Thin ? 3 : 5;
               int delta = barWidth - BarWidth;
               BarWidth = barWidth;
               AdjustChilds(delta);
               m_IgnoreResize = false;
               Dock = DockStyle.Fill;
               break;
         }
      }

      private void HandleCurrentSkinChanged(object sender, EventArgs e)
      {
         ApplySkin();
      }
      /// <summary>
      /// Same recalculation as on LayoutLoaded, but it leaves the resize and dock state untouched.
      /// For example, going from 5 to 3 gives a delta of -2.
      /// </summary>
      public void SetBarWidth(SplitterBarWidth sbw)
      {
         int barWidth = sbw == SplitterBarWidth.Thin ? 3 : 5;
         int delta = barWidth - BarWidth;
         BarWidth = barWidth;
         AdjustChilds(delta);
      }

      /// <summary>
      /// Moves each child edge so the bars match a new width. An edge at least minWidthHeight
      /// inside the container borders a shared bar and moves by delta / 2. Edges nearer the border
      /// move by the full delta, since the border gap belongs to one child only. Example with delta
      /// -2: Left 105 becomes 104, Left 5 becomes 3, Right 200 becomes 201. The bar 201..203 stays
      /// 3 wide against a neighbour moved from 205 to 204.
      /// </summary>
      private void AdjustChilds(int delta)
      {
         // No change means no work.
         if (delta == 0)
            return;
         foreach (Control child in Children)
         {
            int left = 0;
            if (child.Left >= minWidthHeight)
            {
               left = child.Left + delta / 2;
            }
            else
            {
               left = child.Left + delta;
            }
            int right = 0;
            if (child.Right <= this.Width - minWidthHeight)
            {
               right = child.Right - delta / 2;
            }
            else
            {
               right = child.Right - delta;
            }
            int top = 0;
            if (child.Top >= minWidthHeight)
            {
               top = child.Top + delta / 2;
            }
            else
            {
               top = child.Top + delta;
            }
            int bottom = 0;
            if (child.Bottom <= this.Height - minWidthHeight)
            {
               bottom = child.Bottom - delta / 2;
            }
            else
            {
               bottom = child.Bottom - delta;
            }
            Rectangle r = new Rectangle(left, top, right - left, bottom - top);
            child.Bounds = r;
         }
      }

      private void ApplySkin()
      {
         // This sets the control's own colours, which show through the gaps between children, that
         // is, the bars. The hatch style is optional and only recolours the drag hint line.
         DrawStyle style = MziGui.Application.GetDrawStyle("SplitterPanelBorder");
         BackColor = style.BackColor;
         ForeColor = style.ForeColor;

         DrawStyle ds = MziGui.Application.GetDrawStyle("SplitterPanelLineHatch");
         if (ds != null)
         {
            m_SplitLine.BackHatchColor = ds.BackColor;
            m_SplitLine.ForeHatchColor = ds.ForeColor;
         }
      }

      #region Panels definition collection
      [AceObjectAttribute]
      [Saveable()]
      [GlobalizedDisplayName("אוסף תכנים")]
      public MziPanelCollection MziPanelCollection
      {
         // Returns a fresh collection on every call, so editing it does not add or remove
         // controls. The null check looks at Controls, which can also hold the hint line.
         get
         {
            if (this.Controls.Count == 0)
               return null;
            MziPanelCollection panels = new MziPanelCollection();
            foreach (MziSplitterPanel panel in Children)
            {
               panels.Add(panel);
            }
            return panels;
         }
         set
         {
            // Disposes every current panel before adding the given ones. Each added panel keeps
            // the Bounds it already has.
            ClearControls();
            foreach (MziSplitterPanel panel in value)
            {
               Controls.Add(panel);
            }
         }
      }
      #endregion

      private void ClearControls()
      {
         // Copies to an array first, because disposing a child detaches it from Controls and would
         // disturb the loop. The hint line is skipped so it survives for later drags.
         Control[] controls = new Control[this.Controls.Count];
         this.Controls.CopyTo(controls, 0);
         foreach (Control c in controls)
            if (c != m_SplitLine) c.Dispose();

         this.Controls.Clear();
      }

      /// <summary>
      /// Picks the border inset before creating the first child. With barw 5, that child sits at
      /// (5, 5) and fills the interior minus 10 pixels each way.
      /// </summary>
      private void InitializeComponent()
      {
         SuspendLayout();
         Name = "MultiSplitter";
         MouseLeave += new EventHandler(this.MultiSplitter_MouseLeave);
         MouseMove += new MouseEventHandler(this.MultiSplitter_MouseMove);
         MouseDown += new MouseEventHandler(this.MultiSplitter_MouseDown);
         MouseUp += new MouseEventHandler(this.MultiSplitter_MouseUp);
         VisibleChanged += new EventHandler(this.MultiSplitter_VisibleChanged);

         if (BorderStyle == BorderStyle.FixedSingle)
            borderw = 2;
         if (BorderStyle == BorderStyle.Fixed3D)
            borderw = 4;
         CreateChild(new Rectangle(barw, barw, InWidth - 2 * barw, InHeight - 2 * barw));
         ResumeLayout(false);
      }

      /// <summary>
      /// Changing the type after children exist hides those children from Children, and so from
      /// every layout operation here.
      /// </summary>
      public Type SplitChildType
      {
         get { return childType; }
         set { childType = value; }
      }

      /// <summary>
      /// A lazy filter over Controls, re-run on each enumeration.
      /// </summary>
      public IEnumerable Children
      {
         get
         {
            foreach (Control control in this.Controls)
            {
               if (control.GetType() == childType) yield return control;
            }
         }
      }

      public Control CreateChild(Rectangle r)
      {
         // The type must be a Control with a public parameterless constructor. The new child takes
         // the given rectangle and is added as a control of this splitter.
         Control child = Activator.CreateInstance(childType) as Control;
         child.Bounds = r;
         Controls.Add(child);
         return child;
      }

      /// <summary>
      /// Reads a CanDelete property by reflection and casts it to Boolean. The result is false for
      /// null, for a control of another type, or when no such property exists.
      /// </summary>
      public Boolean CanRemove(Control w)
      {
         if (w == null)
            return false;
         if (w.GetType() != childType)
            return false;
         PropertyInfo propertyInfo = w.GetType().GetProperty("CanDelete");
         if (propertyInfo == null)
            return false;
         return (Boolean)propertyInfo.GetValue(w, null);
      }

      /// <summary>
      /// The setter halves with integer division and clamps to at least 1. The getter then rebuilds
      /// an odd width: set 4 stores 2 and reads back 5, set 6 reads back 7, set 0 reads back 3.
      /// </summary>
      [Saveable]
      public int BarWidth
      {
         get { return 2 * barw2 + 1; }
         set { barw2 = Math.Max(1, value / 2); }
      }

      /// <summary>
      /// Same value as BarWidth, used internally for geometry.
      /// </summary>
      private int barw
      {
         get { return 2 * barw2 + 1; }
      }

      public int MinSplitSize
      {
         get { return minWidthHeight; }
         // Stores the smaller of 20 and the given value. Setting 50 stores 20, while the field's
         // own default is 50.
         set { minWidthHeight = Math.Min(20, value); }
      }

      private int InWidth { get { return Width - borderw; } }
      private int InHeight { get { return Height - borderw; } }

      /// <summary>
      /// When the splitter becomes visible, its panels are shown again, because resizing and
      /// AdjustSize hide them while they move.
      /// </summary>
      private void MultiSplitter_VisibleChanged(Object sender, EventArgs e)
      {
         if (!Visible) return;
         foreach (MziSplitterPanel splitterPanel in Children)
         {
            splitterPanel.Visible = true;
         }
      }

      internal bool IgnoreResize
      {
         get { return m_IgnoreResize; }
         set { m_IgnoreResize = value; }
      }

      /// <summary>
      /// Runs base handling first, then bails while disposing, while the application bar is absent
      /// or disposing, while resize is ignored, or at zero size. Those early exits leave oldSize
      /// unchanged, so the next handled resize still scales from the last known layout.
      /// </summary>
      protected override void OnSizeChanged(EventArgs e)
      {
         base.OnSizeChanged(e);
         if (IsDisposed || Disposing)
            return;
         XMziBar mziBar = MziGui.Application.AceBar;
         if (mziBar == null || mziBar.IsDisposed || mziBar.Disposing)
            return;

         if (m_IgnoreResize)
            return;
         if (Height == 0 && Width == 0)
            return;
         // A single control is simply refitted to the interior with a barw margin.
         if (Controls.Count == 1)
         {
            Controls[0].Bounds = new Rectangle(barw, barw, InWidth - 2 * barw, InHeight - 2 * barw);
         }
         else if (Controls.Count > 1)
         {
            // Panels are hidden during the two scaling passes and reshown afterwards. Vertical
            // lines are scaled first, then horizontal ones, both using interior sizes.
            foreach (MziSplitterPanel panel in Children)
            {
               panel.Visible = false;
            }
            ApplySplitterWinSizeChanged(true, oldSize.Height - borderw, Height - borderw);
            ApplySplitterWinSizeChanged(false, oldSize.Width - borderw, Width - borderw);
            foreach (MziSplitterPanel panel in Children)
            {
               panel.Visible = this.Visible;
            }
         }
         oldSize = this.Size;
      }

      /// <summary>
      /// Scales every bar line on one axis by k = to / from. Each line is keyed by its centre
      /// (child far edge + barw2), with a point along the other axis as its value. Children sharing
      /// a line overwrite one entry, so each line moves once. When growing, keys are negated so the
      /// farthest lines move first, and each moved line goes into space already vacated. When
      /// shrinking, the nearest lines move first for the same reason.
      /// </summary>
      private void ApplySplitterWinSizeChanged(Boolean isHorz, Int32 from, Int32 to)
      {
         if (from == to || to < 0) return;
         double k = to / (double)from;
         SortedList<Int32, Int32> l_list = new SortedList<Int32, Int32>();
         foreach (Control child in Children)
         {
            Int32 odline = isHorz ? child.Bottom + barw2 : child.Right + barw2;
            if (k > 1) odline = -odline;
            l_list[odline] = isHorz? child.Left + child.Width / 2: child.Top + child.Height / 2;
         }
         foreach (KeyValuePair<Int32, Int32> pair in l_list)
         {
            Int32 ndline = pair.Value;
            Int32 odline = Math.Abs(pair.Key);
            Point tp1 = new Point(ndline, odline);
            if (!isHorz) { tp1.X = odline; tp1.Y = ndline; }
            // Rounds to the nearest pixel. For example, from 400 to 600 gives k = 1.5, so a line
            // at 205 goes to 308.
            Int32 td2line = (Int32)(0.5 + odline * k);
            // The line along the far border is pinned so the last child ends at to - barw, keeping
            // a full bar-width margin there. Passing maximize and forced to AdjustSize moves the
            // whole line without minimum-size checks or removals.
            if (odline >= from - barw) td2line = to - barw2 - 1;
            Point tp2 = tp1; if (isHorz) tp2.Y = td2line; else tp2.X = td2line;
            AdjustSize(isHorz, tp1, tp2, true, true);
         }
      }

      /// <summary>
      /// Clamps a point into the rectangle. Right and Bottom are allowed as values here.
      /// </summary>
      private Point CheckLimits(Rectangle bounds, Point p)
      {
         Point to = p;
         to.X = p.X > bounds.Left ? p.X : bounds.Left;
         to.Y = p.Y > bounds.Top ? p.Y : bounds.Top;
         to.X = to.X < bounds.Right ? to.X : bounds.Right;
         to.Y = to.Y < bounds.Bottom ? to.Y : bounds.Bottom;
         return to;
      }

      /// <summary>
      /// Sizes and places the hint bar between the two endpoints: 2 * barw2 thick, centred on the
      /// line, and clamped to the display area. An empty point, which includes (0, 0), draws
      /// nothing. A visible hint gets a new Destination; a hidden one is placed, shown and brought
      /// to the front of the child order.
      /// </summary>
      private void DrawHintLine(Boolean isHorz, Point p1, Point p2)
      {
         if (p1.IsEmpty || p2.IsEmpty) return;

         Rectangle bounds = DisplayRectangle;
         Point o1 = p1;
         Point o2 = p2;
         Int32 rw = 0;
         Int32 rh = 0;
         if (isHorz)
         {
            if (p2.X < p1.X) { o1 = p2; o2 = p1; }
            o1.Offset(0, -barw2);
            o2.Offset(-barw2, barw2);
            rw = o2.X - o1.X + 1;
            rh = 2 * barw2;
         }
         else
         {
            if (p2.Y < p1.Y) { o1 = p2; o2 = p1; }
            o1.Offset(-barw2, 0);
            o2.Offset(barw2, -barw2);
            rw = 2 * barw2;
            rh = o2.Y - o1.Y + 1;
         }
         o1 = CheckLimits(bounds, o1);
         o2 = CheckLimits(bounds, o2);
         // The hint line may have been detached by ClearControls, so it is re-added on demand.
         if (!Controls.Contains(m_SplitLine))
         {
            Controls.Add(m_SplitLine);
         }
         m_SplitLine.Size = new Size(rw, rh);
         if (m_SplitLine.Visible)
         {
            m_SplitLine.Destination = o1;
            return;
         }
         m_SplitLine.Location = o1;
         m_SplitLine.Visible = true;
         m_SplitLine.BringToFront();
      }

      /// <summary>
      /// True when both axes differ by less than barw. Mouse-up uses this to treat a short press
      /// and release as a click.
      /// </summary>
      private Boolean IsNear(Point p1, Point p2)
      {
         if (Math.Abs(p1.X - p2.X) < barw &&
             Math.Abs(p1.Y - p2.Y) < barw) return true;
         return false;
      }

      private void MultiSplitter_MouseUp(Object sender, MouseEventArgs e)
      {
         m_SplitLine.Visible = false;
         repeatMouseMove.Stop();
         // A release near the press point clears every mode and the drag state. Nothing is split,
         // removed or moved.
         if (IsNear(m_OldMouseDownPoint, e.Location))
         {
            Capture = false;
            removeMode = false;
            splitMode = false;
            pullMode = false;
            prev1 = prev2 = dragFrom = Point.Empty;
            Cursor = Cursors.Default;
            return;
         }
         
         if (removeMode)
         {
            Capture = false;
            // MouseMove sets the Hand or split cursor only over a panel, so the cursor tells
            // whether a panel is under the release point.
            if (Cursor != Cursors.No && Cursor != Cursors.Default)
               RemoveChild(e.Location);
            Cursor = Cursors.Default;
            removeMode = false;
         }

         if (splitMode)
         {
            Capture = false;
            if (Cursor != Cursors.No && Cursor != Cursors.Default)
               SplitChild(e.Location, modeHorz);
            splitMode = false;
         }

         if (pullMode)
         {
            // A right-button drag, or Shift alone, means the move applies to the whole line rather
            // than only its connected segment.
            bool maximize = e.Button == MouseButtons.Right || ModifierKeys == Keys.Shift;
            Point cp = CheckLimits(Bounds, e.Location);
            Point t = RoundToGrid(modeHorz, cp, dragFrom);
            // A drag that started within barw of the outer interior border adds a panel. Any other
            // drag moves an existing line.
            if (modeHorz && (dragFrom.Y < barw || dragFrom.Y >= InHeight - barw) ||
               !modeHorz && (dragFrom.X < barw || dragFrom.X >= InWidth - barw))
            {
               ApplyPullEdges(maximize, t);
            }
            else
            {
               AdjustSize(modeHorz, dragFrom, t, maximize, false);
            }
         }
         Cursor = Cursors.Default;
         Capture = false;
         pullMode = false;
         prev1 = prev2 = dragFrom = Point.Empty;
      }

      /// <summary>
      /// Handles drags that start on the outer border. Without maximize, it splits the panel under
      /// the drop point. With maximize, it adds a new panel spanning the full interior along the
      /// dragged edge and squeezes the existing panels away. A target nearer than minWidthHeight to
      /// the origin is ignored.
      /// </summary>
      private void ApplyPullEdges(bool maxPull, Point t)
      {
         if (!maxPull) 
         { 
            SplitChild(t, modeHorz); 
            return; 
         }
         if (modeHorz) { if (t.Y < minWidthHeight) return; }
         else if (t.X < minWidthHeight) return;

         int oldWH = modeHorz ? InHeight : InWidth;

         if (dragFrom.Y < barw || dragFrom.X < barw)
         {
            // Top or left edge. Example with barw 5, barw2 2 and t.Y 100: delta = 92. The existing
            // panels are squeezed into oldWH - 92 and shifted down by 92, so the first one starts
            // at 97. The new panel covers 5..92, which leaves a 5-pixel bar.
            int delta = (modeHorz ? t.Y : t.X) - barw2 - barw - 1;
            ApplySplitterWinSizeChanged(modeHorz, oldWH, oldWH - delta);
            foreach (Control child in Children)
            {
               if (modeHorz) child.Top += delta; else child.Left += delta;
            }
            if (modeHorz) CreateChild(new Rectangle(barw, barw, InWidth - barw * 2, delta - barw));
            else CreateChild(new Rectangle(barw, barw, delta - barw, InHeight - barw * 2));
        }
         else
         {
            // Bottom or right edge. For t.Y 300, left_top is 303: the existing panels are squeezed
            // to end at 298, and the new panel runs from 303 to InHeight - barw.
            int left_top = modeHorz ? t.Y + barw2 + 1 : t.X + barw2 + 1;
            ApplySplitterWinSizeChanged(modeHorz, oldWH, left_top);
            if (modeHorz) CreateChild(new Rectangle(barw, left_top, InWidth - barw * 2, InHeight - barw - left_top));
            else CreateChild(new Rectangle(left_top, barw, InWidth - barw - left_top, InHeight - barw * 2));
         }
      }

      private void MultiSplitter_MouseDown(Object sender, MouseEventArgs e)
      {
         // When splitters are globally disabled, mouse input is ignored entirely.
         if (!MziGui.AllowSplitters)
            return;

         m_OldMouseDownPoint = new Point(e.X, e.Y);
         // Split and remove modes do their work on release, so a press only records its point for
         // click detection.
         if (splitMode || removeMode) return;
         pullMode = CursorPullMode(e.Location, out modeHorz);
         if (pullMode)
         {
            // Snaps the press point to the centre of the bar under it, so later edge tests compare
            // against the true line position.
            dragFrom = RoundToGrid(modeHorz, e.Location);
            Cursor = modeHorz? Cursors.HSplit: Cursors.VSplit;
            Capture = true;
            CalcPoints(e);
            DrawHintLine(modeHorz, prev1, prev2);
         }
      }

      protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
      {
         // Escape clears the split and remove modes, capture and the cursor. pullMode is not reset
         // here.
         if (keyData == Keys.Escape)
         {
            repeatMouseMove.Stop();
            Capture = false;
            Cursor = Cursors.Default;
            splitMode = false;
            removeMode = false;
         }
         return base.ProcessCmdKey(ref msg, keyData);
      }

       /// <summary>
       /// Re-runs the last MouseMove every 200 ms while the mouse is still, but only when the
       /// modifier keys changed. This lets pressing or releasing Shift switch the hint between full
       /// span and segment without moving the mouse.
       /// </summary>
       private Timer repeatMouseMove = new Timer();
       private void RepeatMouseMove(object sender, EventArgs ev)
       {
           if (oldModifiers != System.Windows.Forms.Control.ModifierKeys)
               MultiSplitter_MouseMove(sender, prevMouseEventArgs);
       }

      /// <summary>
      /// Computes the hint endpoints. For a whole-line move they span the client area. Otherwise
      /// they span the connected segment of the dragged bar found by CalcPullSize. The line is
      /// drawn at the pointer's current cross-axis position.
      /// </summary>
      private void CalcPoints(MouseEventArgs e)
      {
         Int32 left_line, right_line;
         if (e.Button == MouseButtons.Right || ModifierKeys == Keys.Shift)
         {
            if (modeHorz)
            {
               left_line = ClientRectangle.Left;
               right_line = ClientRectangle.Right - 1;
            }
            else
            {
               left_line = ClientRectangle.Top;
               right_line = ClientRectangle.Bottom - 1;
            }
         }
         else
         {
            CalcPullSize(modeHorz, dragFrom, e.Location, out left_line, out right_line);
         }
         if (modeHorz)
         {
            prev1 = new Point(left_line, e.Y);
            prev2 = new Point(right_line, e.Y);
         }
         else
         {
            prev1 = new Point(e.X, left_line);
            prev2 = new Point(e.X, right_line);
         }
      }

      MouseEventArgs prevMouseEventArgs;
      Keys oldModifiers;
      private void MultiSplitter_MouseMove(Object sender, MouseEventArgs e)
      {
         if (!MziGui.AllowSplitters)
            return;

         prevMouseEventArgs = e;
         // Restarts the repeat timer on every move. The handler is removed before it is added, so
         // it stays subscribed exactly once.
         repeatMouseMove.Interval = 200;
         repeatMouseMove.Start();
         repeatMouseMove.Tick -= RepeatMouseMove;
         repeatMouseMove.Tick += RepeatMouseMove;
         oldModifiers = System.Windows.Forms.Control.ModifierKeys;
        
         if (splitMode || removeMode)
         {
            // In split or remove mode, the cursor previews the action. Over a panel it shows the
            // split cursor or Hand. Inside Bounds but not over a panel (a bar) it shows No.
            // Anywhere else it shows Default.
            foreach (Control child in Children)
            {
               Rectangle r = child.Bounds;
               if (r.Contains(e.Location))
               {
                  if (splitMode) Cursor = MziMesh.GetCursor(modeHorz);
                  if (removeMode) Cursor = Cursors.Hand;
                  return;
               }
            }
            Rectangle mr = Bounds;
            if (mr.Contains(e.Location))
            {
               Cursor = Cursors.No;
               return;
            }
            Cursor = Cursors.Default;
            return;
         }
         // During a pull, the hint line follows the pointer.
         if (pullMode)
         {
            CalcPoints(e);
            DrawHintLine(modeHorz, prev1, prev2);
            return;
         }

         // With no mode active, the cursor only signals whether the pointer is over a bar.
         bool isHorz;
         if (CursorPullMode(e.Location, out isHorz))
         {
            Cursor = isHorz ? Cursors.HSplit : Cursors.VSplit;
            return;
         }
         Cursor = Cursors.Default;
      }

      private void MultiSplitter_MouseLeave(object sender, System.EventArgs e)
      {
         // Split and pull keep their cursor on leave because the mouse is captured. Otherwise the
         // cursor resets.
         repeatMouseMove.Stop();
         if (splitMode) return;
         if (pullMode) return;
         Cursor = Cursors.Default;
      }

      Boolean pullMode = false;
      /// <summary>
      /// Counts child edges within barw of the point that also lie within that child's span on the
      /// other axis. Horizontal hits win where both occur, as at bar crossings. Example with barw
      /// 5: a child with Top 105 makes Y 100..110 over its width a horizontal bar.
      /// </summary>
      private Boolean CursorPullMode(Point p, out Boolean isHorz)
      {
         isHorz = false;
         if (!ClientRectangle.Contains(p))
            return false;
         Int32 vr = 0, hr = 0;
         foreach (Control child in Children)
         {
            if (child.Top >= p.Y - barw && child.Top <= p.Y + barw && child.Left <= p.X && p.X <= child.Right) hr++;
            if (child.Bottom <= p.Y + barw && child.Bottom >= p.Y - barw && child.Left <= p.X && p.X <= child.Right) hr++;
            if (child.Left >= p.X - barw && child.Left <= p.X + barw && child.Top <= p.Y && p.Y <= child.Bottom) vr++;
            if (child.Right <= p.X + barw && child.Right > p.X - barw && child.Top <= p.Y && p.Y <= child.Bottom) vr++;
         }
         isHorz = hr > 0;
         return hr > 0 || vr > 0;
      }

      /// <summary>
      /// Toggles the mode. Calling it again with the same orientation turns it off, the other
      /// orientation switches, and it stays off when splitters are disallowed. Capturing the mouse
      /// routes clicks anywhere to this control.
      /// </summary>
      public void SetSplitMode(Boolean horz)
      {
         removeMode = false; 
         splitMode = !splitMode || modeHorz != horz;
         if (!MziGui.AllowSplitters)
         splitMode = false;

         modeHorz = horz;
         if (splitMode)
         {
            Capture = true;
            Cursor = MziMesh.GetCursor(horz);
         }
         else
            Cursor = Cursors.Default;
      }

      /// <summary>
      /// Toggles remove mode and always clears split mode.
      /// </summary>
      public void SetRemoveMode()
      {
         splitMode = false;
         removeMode = !removeMode;
         if (removeMode)
         {
            Capture = true;
            Cursor = Cursors.Hand;
         }
         else
            Cursor = Cursors.Default;
      }

      Boolean splitMode = false;
      Boolean removeMode = false;
      Boolean modeHorz = false;
      /// <summary>
      /// dragFrom is the snapped start of a pull, and prev1 and prev2 are the current hint
      /// endpoints. Empty values mean no drag is active.
      /// </summary>
      Point dragFrom;
      Point m_OldMouseDownPoint;
      Point prev1;
      Point prev2;

      private Control FindChildAt(Int32 x, Int32 y) { return FindChildAt(new Point(x, y)); }
      /// <summary>
      /// Returns the first child whose Bounds contains the point. Points on bars or outside every
      /// panel give null.
      /// </summary>
      private Control FindChildAt(Point at)
      {
         foreach (Control child in Children)
         {
            if (child.Bounds.Contains(at)) return child;
         }
         return null;
      }

      /// <summary>
      /// Splits the panel under the point into two parts with a bar centred on the snapped point.
      /// Example with a local height of 200, a split at Y 100 and barw 5: the lower part is 97
      /// high, the upper part 98, and the bar covers 98..102. Both parts must reach minWidthHeight
      /// in each dimension, otherwise nothing changes. Returns the new child, or the original when
      /// no split happened.
      /// </summary>
      public Control SplitChild(Point at, Boolean isHorz)
      {
         Control child = FindChildAt(at);
         Control newChild = null;
         if (child is null) return null;
         // Snaps to nearby edges. Passing Point.Empty excludes edges near coordinate 0.
         at = RoundToGrid(isHorz, at, Point.Empty);
         at -= (Size)child.Location;
         Size s1 = child.Size;
         Size s2 = s1;
         if (isHorz)
         {
            s2.Height = s1.Height - barw2 - at.Y - 1;
            s1.Height -= s2.Height + barw;
         }
         else
         {
            s2.Width = s1.Width - barw2 - at.X - 1;
            s1.Width -= s2.Width + barw;
         }
         if (s1.Width >= minWidthHeight && s1.Height >= minWidthHeight &&
             s2.Width >= minWidthHeight && s2.Height >= minWidthHeight)
         {
            Rectangle r1 = child.Bounds;
            Rectangle r2 = r1;
            if (isHorz) r2.Y += s1.Height + barw;
            else r2.X += s1.Width + barw;
            r1.Size = s1; r2.Size = s2;
            // In split mode, a horizontal split keeps the original panel on top, and a vertical
            // split keeps it on the right part. Otherwise, the part the original keeps depends on
            // comparing the split point with dragFrom.
            if (splitMode)
            {
               if (isHorz)
               {
                  child.Bounds = r1;
                  newChild = CreateChild(r2);
               }
               else
               {
                  child.Bounds = r2;
                  newChild = CreateChild(r1);
               }
            }
            else if ((isHorz && at.Y > dragFrom.Y) || (!isHorz && at.X > dragFrom.X))
            {
               child.Bounds = r2;
               newChild = CreateChild(r1);
            }
            else
            {
               child.Bounds = r1;
               newChild = CreateChild(r2);
            }
         }

         if (newChild == null)
            return child;
         else return newChild;
      }

      /// <summary>
      /// Merges the panel into a neighbour that shares exactly the same full edge. It probes just
      /// across each bar at the edge midpoint, in the order right, top, left, bottom. The neighbour
      /// grows by the panel's size plus barw. If no neighbour matches exactly, nothing changes.
      /// </summary>
      public void RemoveChild(Point at)
      {
         Control child = FindChildAt(at);
         if (child is null) return;
         Control sibling = FindChildAt(child.Right + barw, child.Top + child.Height / 2);
         if (sibling is object && child.Top == sibling.Top && child.Height == sibling.Height)
         {
            sibling.Left = child.Left; sibling.Width += child.Width + barw;
            Controls.Remove(child); return;
         }
         sibling = FindChildAt(child.Left + child.Width / 2, child.Top - barw - 1);
         if (sibling is object && child.Left == sibling.Left && child.Width == sibling.Width)
         {
            sibling.Height += child.Height + barw;
            Controls.Remove(child); return;
         }
         sibling = FindChildAt(child.Left - barw - 1, child.Top + child.Height / 2);
         if (sibling is object && child.Top == sibling.Top && child.Height == sibling.Height)
         {
            sibling.Width += child.Width + barw;
            Controls.Remove(child); return;
         }
         sibling = FindChildAt(child.Left + child.Width / 2, child.Bottom + barw);
         if (sibling is object && child.Left == sibling.Left && child.Width == sibling.Width)
         {
            sibling.Top = child.Top; sibling.Height += child.Height + barw;
            Controls.Remove(child); return;
         }
      }

      /// <summary>
      /// Inclusive band of plus or minus delta around the line.
      /// </summary>
      private Boolean EdgeOnLine(Int32 edge, Int32 line, Int32 delta)
      {
         return edge >= line - delta && edge <= line + delta;
      }

      /// <summary>
      /// Accepts edges within three times delta of the line, but never those within delta of the
      /// excluded line. Snapping can reach further, yet cannot return to the line being dragged.
      /// </summary>
      private Boolean EdgeOnLineX(Int32 edge, Int32 line, Int32 notline, Int32 delta)
      {
         return EdgeOnLine(edge, line, 3 * delta) && !EdgeOnLine(edge, notline, delta);
      }

      /// <summary>
      /// Moves the coordinate onto the centre of the bar next to any qualifying edge. Example with
      /// barw 5: a Top at 105 gives 102, and a Bottom at 100 also gives 102. When several edges
      /// qualify, the later child wins.
      /// </summary>
      private Point RoundToGrid(Boolean isHorz, Point t, Point not)
      {
         foreach (Control child in Children)
         {
            if (isHorz && EdgeOnLineX(child.Top, t.Y, not.Y, barw)) t.Y = child.Top - barw2 - 1;
            if (isHorz && EdgeOnLineX(child.Bottom, t.Y, not.Y, barw)) t.Y = child.Bottom + barw2;
            if (!isHorz && EdgeOnLineX(child.Left, t.X, not.X, barw)) t.X = child.Left - barw2 - 1;
            if (!isHorz && EdgeOnLineX(child.Right, t.X, not.X, barw)) t.X = child.Right + barw2;
         }
         return t;
      }

      /// <summary>
      /// A tighter variant used on press. An edge counts only on the near side within barw and only
      /// inside that child's span.
      /// </summary>
      private Point RoundToGrid(Boolean isHorz, Point p)
      {
         foreach (Control child in Children)
         {
            if (isHorz && child.Top > p.Y && child.Top <= p.Y + barw && child.Left <= p.X && p.X <= child.Right) p.Y = child.Top - barw2 - 1;
            if (isHorz && child.Bottom <= p.Y && child.Bottom > p.Y - barw && child.Left <= p.X && p.X <= child.Right) p.Y = child.Bottom + barw2;
            if (!isHorz && child.Left > p.X && child.Left <= p.X + barw && child.Top <= p.Y && p.Y <= child.Bottom) p.X = child.Left - barw2 - 1;
            if (!isHorz && child.Right <= p.X && child.Right > p.X - barw && child.Top <= p.Y && p.Y <= child.Bottom) p.X = child.Right + barw2;
         }
         return p;
      }

      /// <summary>
      /// With delta = barw2 and line at a bar centre, a child just after the bar starts at line +
      /// barw2 + 1, and a child just before it ends at line - barw2 - 1. Both bounds are inclusive.
      /// </summary>
      private Boolean WinEdgeOnLine(Int32 from, Int32 to, Int32 line, Int32 delta)
      {
         return (from >= line && from <= line + delta + 1) || (to <= line && to >= line - delta - 1);
      }

      /// <summary>
      /// True when the closed ranges [a, b] and [c, d] intersect.
      /// </summary>
      private Boolean LineOverlay(Int32 a, Int32 b, Int32 c, Int32 d)
      {
         return b >= c && a <= d;
      }

      private Boolean WinEdgeOnline(Boolean isHorz, Control w, Point p)
      {
         return (isHorz && WinEdgeOnLine(w.Top, w.Bottom - 1, p.Y, barw2)) ||
         (!isHorz && WinEdgeOnLine(w.Left, w.Right - 1, p.X, barw2));
      }

      /// <summary>
      /// Moves the bar line through p to t. Only children touching the line within the affected
      /// range move: all of them with maximize, otherwise the connected segment. Children after the
      /// line move their start and shrink, while children before it grow.
      /// </summary>
      private void AdjustSize(Boolean isHorz, Point p, Point t, Boolean maximize, Boolean forced)
      {
         Int32 line_delta;
         if (isHorz) line_delta = t.Y - p.Y;
         else line_delta = t.X - p.X;
         Int32 first_on, last_on;
         if (maximize)
         {
            first_on = 0;
            last_on = int.MaxValue;
         }
         else CalcPullSize(isHorz, p, t, out first_on, out last_on);
         // Unless forced, a child that would shrink below minWidthHeight limits the move. For
         // example, height 80 with a 50-pixel push and a minimum of 50 clamps the delta to 30. If
         // that child is removable and spans the whole segment, it is removed and the delta
         // swallows it plus its bar. The loop then stops.
         if (!forced)
         {
            foreach (Control child in Children)
            {
               if (WinEdgeOnline(isHorz, child, p))
               {
                  Int32 from = child.Left;
                  Int32 to = child.Right - 1;
                  Int32 swh = child.Height;
                  Boolean isim1 = child.Top > p.Y;
                  if (!isHorz)
                  {
                     from = child.Top;
                     to = child.Bottom - 1;
                     swh = child.Width;
                     isim1 = child.Left > p.X;
                  }
                  if (LineOverlay(from, to, first_on, last_on))
                  {
                     if (isim1 && line_delta >= 0 || !isim1 && line_delta <= 0)
                     {
                        if (swh - (isim1 ? line_delta : -line_delta) < minWidthHeight)
                        {
                           if (CanRemove(child) && from - barw == first_on && to + barw == last_on)
                           {
                              Controls.Remove(child);
                              line_delta = (swh + barw) * (isim1 ? 1 : -1);
                              break;
                           }
                           line_delta = (swh - minWidthHeight) * (isim1 ? 1 : -1);
                        }
                     }
                  }
               }
            }
         }
         foreach (Control child in Children)
         {
            child.Visible = false;
         }
         foreach (Control child in Children)
         {
            if (WinEdgeOnline(isHorz, child, p))
            {
               if (isHorz && LineOverlay(child.Left, child.Right - 1, first_on, last_on))
               {
                  if (child.Top > p.Y) { child.Top += line_delta; child.Height -= line_delta; }
                  else child.Height += line_delta;
               }
               if (!isHorz && LineOverlay(child.Top, child.Bottom - 1, first_on, last_on))
               {
                  if (child.Left > p.X) { child.Left += line_delta; child.Width -= line_delta; }
                  else child.Width += line_delta;
               }
            }
         }
         foreach (Control child in Children) child.Visible = Visible;
      }

      /// <summary>
      /// Finds the connected extent of the bar at p along the line. The range starts at p's own
      /// coordinate and repeatedly absorbs each child bordering the line that overlaps it, padded
      /// by barw, until it stops growing. Example: above the line are panels at 5..100 and
      /// 105..200, below it one at 5..200. Starting at 50, the range grows to cover all three.
      /// Where a crossing bar separates the panels on both sides, the extent stops.
      /// </summary>
      private void CalcPullSize(Boolean isHorz, Point p, Point t, out Int32 first_on, out Int32 last_on)
      {
         if (isHorz) first_on = last_on = p.X; else first_on = last_on = p.Y;
         List<Control> nearChildren = new List<Control>();
         // Определяем окна имеющие ребра на линии детпункта p
         foreach (Control child in Children)
         {
            if (isHorz && WinEdgeOnLine(child.Top, child.Bottom - 1, p.Y, barw2) ||
           !isHorz && WinEdgeOnLine(child.Left, child.Right - 1, p.X, barw2))
               nearChildren.Add(child);
         }
         // Расширяем линию пока она расширяется
         Int32 oldFirst, oldLast;
         do
         {
            oldFirst = first_on;
            oldLast = last_on;
            foreach (Control child in nearChildren)
            {
               if (isHorz && LineOverlay(child.Left, child.Right - 1, first_on, last_on))
               {
                  first_on = Math.Min(child.Left - barw, first_on);
                  last_on = Math.Max(child.Right + barw - 1, last_on);
               }
               if (!isHorz && LineOverlay(child.Top, child.Bottom - 1, first_on, last_on))
               {
                  first_on = Math.Min(child.Top - barw, first_on);
                  last_on = Math.Max(child.Bottom + barw - 1, last_on);
               }
            }
         } while (oldFirst != first_on || oldLast != last_on);
      }

      /// <summary>
      /// The application events hold delegates to this control, so they are detached here. The
      /// timer is stopped, unhooked, disposed and nulled.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            MziGui.Application.CurrentSkinChanged -= HandleCurrentSkinChanged;
            MziGui.Application.AceApplicationEvent -= HandleApplicationEvent;
            ControlRemoved -= MultiSplitter_ControlRemoved;
            if (repeatMouseMove != null)
            {
               repeatMouseMove.Stop();
               repeatMouseMove.Tick -= RepeatMouseMove;
               repeatMouseMove.Dispose();
               repeatMouseMove = null;
            }
         }
         base.Dispose(disposing);
      }

      public Boolean DoSave
      {
         get { return true; }
      }

      /// <summary>
      /// Saves the whitelisted Size plus a RestoreSize attribute holding oldSize in invariant
      /// format. Loading can then rescale children from the size they were actually laid out for.
      /// </summary>
      public XmlElement GetXmlElement(System.Xml.XmlDocument doc, SaveableOption saveableOption)
      {
         SaveableHelper saveHelper = new SaveableHelper(this);
         saveHelper.WhiteList.Add("Size");
         XmlElement element = saveHelper.GetXmlElement(doc);

         XmlAttribute attribute = doc.CreateAttribute("RestoreSize");
         TypeConverter sizeConverter = TypeDescriptor.GetConverter(typeof(Size));
         attribute.Value = sizeConverter.ConvertToInvariantString(oldSize);
         element.Attributes.Append(attribute);

         return (element);
      }

      public XmlElement GetXmlElement(XmlDocument doc)
      {
         return (GetXmlElement(doc, default(SaveableOption)));
      }

      /// <summary>
      /// Loads with resize ignored and docking off, so setting Size does not rescale the loaded
      /// panel bounds. oldSize comes from RestoreSize, or from Size when that attribute is empty.
      /// Restoring Dock afterwards triggers one real resize that scales from it.
      /// </summary>
      public void LoadFromElement(XmlElement xmlElement)
      {
         ClearControls();
         string sizeStr = xmlElement.GetAttribute("Size");
         string restoreSizeStr = xmlElement.GetAttribute("RestoreSize");
         TypeConverter sizeConverter = TypeDescriptor.GetConverter(typeof(Size));
         Size size = (Size)sizeConverter.ConvertFromInvariantString(sizeStr);
         m_IgnoreResize = true;
         DockStyle ds = Dock;
         Dock = DockStyle.None;
         Size = size;
         new SaveableHelper(this).LoadProperties(xmlElement);
         if (String.IsNullOrEmpty(restoreSizeStr))
            oldSize = size;
         else
            oldSize = (Size)sizeConverter.ConvertFromInvariantString(restoreSizeStr);
         m_IgnoreResize = false;
         Dock = ds;
      }

      /// <summary>
      /// The new splitter starts with its own default child, which the collection setter disposes.
      /// The cloned panels are assigned with resize ignored and docking off, so they keep their
      /// copied bounds.
      /// </summary>
      public MultiSplitter Clone()
      {
         MultiSplitter split = new MultiSplitter();
         split.BarWidth = BarWidth;
         split.SplitChildType = SplitChildType;
         split.Bounds = Bounds;
         MziPanelCollection col = new MziPanelCollection();
         foreach (MziSplitterPanel sp in Children)
         {
            MziSplitterPanel newSp = sp.Clone();
            col.Add(newSp);
         }
         split.m_IgnoreResize = true;
         DockStyle ds = split.Dock;
         split.Dock = DockStyle.None;
         split.MziPanelCollection = col;
         split.m_IgnoreResize = false;
         split.Dock = ds;
         return split;
      }

      /// <summary>
      /// Satisfies the untyped Clone by returning the typed copy.
      /// </summary>
      object ICloneable.Clone()
      {
         return Clone();
      }
   }
}
