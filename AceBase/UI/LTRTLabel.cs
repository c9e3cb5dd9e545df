/*
 * A label that shows one field of one item, drawn in a draw style chosen by highlight state and
 * stance. A cluster update stores the value and stance, switches to the Highlight style and stamps
 * the time. Once HighlightTime seconds have passed, a later UpdateDrawingParams call, driven by
 * the owner's timer, switches back to the RTLabel style. Both paths only set the repaint flag,
 * which OnPaint clears after drawing.
 */
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Solvelin.Ace;
using System;
#pragma warning disable CS0618
using System.ComponentModel;
#pragma warning restore CS0618
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    [System.ComponentModel.DisplayName("תווית נתונים")]
    public class LTRTLabel : LTLabel
    {
        ItemInfo m_Item;
        FieldInfo m_Field;
        private RightToLeft m_RightToLeft = RightToLeft.Yes;
        private DateTime m_LastUpdate = DateTime.MinValue;
        private bool m_Highlited = false;

        public LTRTLabel()
        {            
        }

        /// <summary>
        /// In seconds.
        /// </summary>
        public const double HighlightTime = 5;

        /// <summary>
        /// Setting the item or the field refreshes the parent at once.
        /// </summary>
        [DefaultValue(null)]
        public ItemInfo Item
        {
            get { return m_Item; }
            set
            {
                m_Item = value;
                LTControl.UpdateParent(this);
            }
        }

        [DefaultValue(null)]
        public FieldInfo Field
        {
            get { return m_Field; }
            set
            {
                m_Field = value;
                LTControl.UpdateParent(this);
            }
        }

        private DrawStyle m_Ds;
        private object m_Value;
        private StanceValue m_Stance;
        internal bool m_NeedRepaint;

        /// <summary>
        /// The object values are compared by reference, so a newly boxed equal number still marks a
        /// repaint.
        /// </summary>
        public object Value
        {
            get { return m_Value; }
            set
            {
                if (m_Value == value)
                {
                    return;
                }

                m_Value = value;
                m_NeedRepaint = true;
            }
        }

        public RightToLeft RightToLeft
        {
            get { return m_RightToLeft;}
            set
            {
                if (m_RightToLeft == value) return;
                m_RightToLeft = value;
                ForceNeedRepaint();
            }
        }

        /// <summary>
        /// Without a field nothing is drawn beyond the base label. Without a draw style the value
        /// is skipped, but the repaint flag is still cleared.
        /// </summary>
        public override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Field == null) return;

            if (m_Ds != null)
            {
                AceSkinManager.DrawTextWithStyle(e.Graphics, m_Value, Rectangle.Round(TextBounds), Field.Formatter, m_Ds, RightToLeft, StringAlignment.Center);
            }
            m_NeedRepaint = false;
        }

        public bool NeedRepaint
        {
            get { return m_NeedRepaint; }
        }

        internal void ForceNeedRepaint()
        {
            m_NeedRepaint = true;
        }

        /// <summary>
        /// Acts only when the highlight state changes. Example: an update at 10:00:00 stays
        /// highlighted at 10:00:03, and the first call after 10:00:05 turns the highlight off and
        /// loads the RTLabel style for the current stance. Style failures are logged, not thrown.
        /// </summary>
        public void UpdateDrawingParams(AceRTControlBase aceControl)
        {
            if (LTParent == null || Field == null || Item == null)
            {
                return;
            }

            var newHighlighted = m_LastUpdate.AddSeconds(HighlightTime) > DateTime.Now;
            if (newHighlighted == m_Highlited) return;

            if (!newHighlighted && m_Highlited)
            {
                m_NeedRepaint = true;
                m_Highlited = false;
            }

            try
            {
                m_NeedRepaint = true;
                if (m_Highlited)
                    m_LastUpdate = DateTime.Now;
                string styleName = m_Highlited ? "Highlight" : "RTLabel";
                m_Ds = aceControl.GetDrawStyle(styleName, Field, m_Stance.StyleString());
                var ft = m_Ds.Font;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "Failure while calling UpdateDrawingParams");
            }
        }

        /// <summary>
        /// Does not refresh the parent itself. The caller, or the owner's next timer tick through
        /// NeedRepaint, does that.
        /// </summary>
        public void UpdateAndHighlight(AceRTControlBase AceParentControl, ClusterCellUpdate cu)
        {
            if (LTParent == null || Field == null || Item == null)
            {
                return;
            }

            m_Value = cu.Value;
            m_Stance = cu.Stance;

            m_Ds = AceParentControl.GetDrawStyle("Highlight", Field, m_Stance.StyleString());
            m_LastUpdate = DateTime.Now;
            m_Highlited = true;
            m_NeedRepaint = true;
        }

        /// <summary>
        /// The point is compared in screen coordinates against the rectangle starting at
        /// PointToScreen(Location), with edges inclusive. Example: a corner at (100,50) with width
        /// 80 accepts x from 100 to 180.
        /// </summary>
        public bool Contains(Point p)
        {
            Point l = PointToScreen(Location);
            
            if ((p.X < l.X) || (p.X > l.X + Width))
            {
                return false;
            }

            if ((p.Y < l.Y) || (p.Y > l.Y + Height))
            {
                return false;
            }

            return true;
        }
    }
}
