/*
 * Starts a drag-and-drop operation from a control or tool strip item once the mouse, pressed over
 * it, has moved far enough. MouseDown records the press point, and MouseUp, MouseLeave and Abort
 * clear it. MouseMove starts the drag when a point is recorded and the pointer has moved at least
 * MinimalDragStartInterval pixels on either axis. Before starting, BeforeStartDrag lets handlers
 * replace the data, source or effects, or cancel. The data is then made an IDataObject that
 * carries the component under IMziControl. DoDragDrop is called by reflection, so both component
 * kinds share one path.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.ComponentModel;
using Solvelin.Ace.UI;
using Lanralin;


namespace Solvelin.Ace.UI
{
    public class DragSourceHelper
    {
        /// <summary>
        /// The component that owns the drag, either a Control or a ToolStripItem; Dispose sets it
        /// to null.
        /// </summary>
        protected Component m_Control;
        protected MethodInfo m_DoDragDrop;
        /// <summary>
        /// Press location of the pending drag; Point.Empty means no drag is pending.
        /// </summary>
        protected System.Drawing.Point m_DragPoint;
        
        /// <summary>
        /// Minimal drag start distance in any direction.
        /// </summary>
        const int MinimalDragStartInterval = 4;

        /// <summary>
        /// Leaves m_Control and m_DoDragDrop null, so a derived class has to set them before
        /// HandleMouseMove can start a drag.
        /// </summary>
        protected DragSourceHelper()
        {

        }
        public DragSourceHelper(Control control)
        {
            if (control == null)
                throw (new AceNullParameterException("control"));

            // Looked up by name as a public method and later invoked with the data and the allowed
            // effects.
            m_DoDragDrop = control.GetType().GetMethod("DoDragDrop");

            if (m_DoDragDrop == null)
                throw (new AceException("Given component does not implement DoDragDrop method"));

            m_Control = control;

            control.MouseDown += new MouseEventHandler(HandleMouseDown);
            control.MouseMove += new MouseEventHandler(HandleMouseMove);
            
            control.MouseLeave += new EventHandler(HandleResetDragPoint);

            control.MouseUp += new MouseEventHandler(HandleResetDragPoint);

            control.GiveFeedback += new GiveFeedbackEventHandler(HandleGiveFeedback);

        } // DragSourceHelper

        public void Abort()
        {
            m_DragPoint = System.Drawing.Point.Empty;
        }

        /// <summary>
        /// Same wiring as the Control constructor except that no GiveFeedback handler is added, so
        /// the replace cursors apply only to controls.
        /// </summary>
        public DragSourceHelper(ToolStripItem toolStripItem)
        {
            if (toolStripItem == null)
                throw (new AceNullParameterException("toolStripItem"));

            m_DoDragDrop = toolStripItem.GetType().GetMethod("DoDragDrop");

            if (m_DoDragDrop == null)
                throw (new AceException("Given component does not implement DoDragDrop method"));

            m_Control = toolStripItem;

            toolStripItem.MouseDown += new MouseEventHandler(HandleMouseDown);
            toolStripItem.MouseMove += new MouseEventHandler(HandleMouseMove);

            toolStripItem.MouseLeave += new EventHandler(HandleResetDragPoint);

            toolStripItem.MouseUp += new MouseEventHandler(HandleResetDragPoint);
        }


        public event DragSourceHelperEventHandler BeforeStartDrag;

        void HandleResetDragPoint(object sender, EventArgs e)
        {
            m_DragPoint = System.Drawing.Point.Empty;
        }

        protected void HandleMouseMove(object sender, MouseEventArgs e)
        {
            if (m_DragPoint == System.Drawing.Point.Empty)
                return;

            System.Drawing.Point p2 = e.Location;

            // The drag starts only when either axis has moved 4 or more pixels: after a press at
            // (10,10), a move to (13,12) is ignored, while a move to (14,10) starts the drag.
            if (Math.Abs(p2.X - m_DragPoint.X) < MinimalDragStartInterval && 
                Math.Abs(p2.Y - m_DragPoint.Y) < MinimalDragStartInterval)
                return;

            DragSourceHelperEventArgs e1 = GetDragSourceArgs(m_DragPoint);
            // Cleared before the event and the drag, so one press starts at most one drag.
            m_DragPoint = System.Drawing.Point.Empty;

            if (BeforeStartDrag != null)
                BeforeStartDrag(this, e1);

            // Data that is not an IDataObject is wrapped in a new DataObject so the IMziControl
            // entry can be added next; by default the data is the component itself.
            if (e1.Data == null)
                e1.Data = new DataObject();
            else if (!(e1.Data is IDataObject))
            {
                DataObject o = new DataObject();
                o.SetData(e1.Data);
                e1.Data = o;
            }

            (e1.Data as IDataObject).SetData(typeof(IMziControl), m_Control);

            // A handler suppresses the drag by setting Cancel or clearing DragSource.
            if (e1.DragSource != null && !e1.Cancel)
                m_DoDragDrop.Invoke(m_Control, new object[] { e1.Data, e1.AllowedEffects });
        }

        protected virtual DragSourceHelperEventArgs GetDragSourceArgs(System.Drawing.Point location)
        {
            // Offers copy, move, link and scroll; the Scroll bit is what makes HandleGiveFeedback
            // show the replace cursors.
            return new DragSourceHelperEventArgs(m_Control, m_Control, location, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link | DragDropEffects.Scroll);
        }

        protected void HandleMouseDown(object sender, MouseEventArgs e)
        {
            m_DragPoint = e.Location;
        }



        /// <summary>
        /// Shared by all instances and loaded on first need from resources resolved against the
        /// runtime type.
        /// </summary>
        static Cursor DropReplace;
        static Cursor DropMoveReplace;
        static Cursor DropCopyReplace;
        static Cursor DropLinkReplace;

        protected void HandleGiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            e.UseDefaultCursors = true;
            // Default cursors are used unless the effect includes Scroll. Later checks override
            // earlier ones, so Move wins over Copy and Copy over Link: Copy|Move|Scroll shows the
            // move-replace cursor.
            if ((e.Effect & DragDropEffects.Scroll) == DragDropEffects.Scroll)
            {
                if (DropReplace == null)
                {
                    DropReplace = new Cursor(GetType(), "General.replace.cur");
                    DropCopyReplace = new Cursor(GetType(), "General.copyreplace.cur");
                    DropMoveReplace = new Cursor(GetType(), "General.movereplace.cur");
                    DropLinkReplace = new Cursor(GetType(), "General.linkreplace.cur");
                }

                Cursor.Current = DropReplace;
                if ((e.Effect & DragDropEffects.Link) == DragDropEffects.Link)
                    Cursor.Current = DropLinkReplace;
                if ((e.Effect & DragDropEffects.Copy) == DragDropEffects.Copy)
                    Cursor.Current = DropCopyReplace;
                if ((e.Effect & DragDropEffects.Move) == DragDropEffects.Move)
                    Cursor.Current = DropMoveReplace;
                e.UseDefaultCursors = false;
            }
        }

        /// <summary>
        /// Removes the handlers added by whichever constructor ran; the ToolStripItem branch has no
        /// GiveFeedback handler to remove.
        /// </summary>
        public void Dispose()
        {
            ToolStripItem toolStripItem = m_Control as ToolStripItem;

            Control control = m_Control as Control;

            if (toolStripItem != null)
            {
                toolStripItem.MouseDown -= new MouseEventHandler(HandleMouseDown);
                toolStripItem.MouseMove -= new MouseEventHandler(HandleMouseMove);

                toolStripItem.MouseLeave -= new EventHandler(HandleResetDragPoint);

                toolStripItem.MouseUp -= new MouseEventHandler(HandleResetDragPoint);
            }
            else if (control != null)
            {
                control.MouseDown -= new MouseEventHandler(HandleMouseDown);
                control.MouseMove -= new MouseEventHandler(HandleMouseMove);
                
                control.MouseLeave -= new EventHandler(HandleResetDragPoint);

                control.MouseUp -= new MouseEventHandler(HandleResetDragPoint);

                control.GiveFeedback -= new GiveFeedbackEventHandler(HandleGiveFeedback);

            }
            m_Control = null;
        }
    }
}
