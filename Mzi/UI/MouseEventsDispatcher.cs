/*
 * Forwards chosen mouse events from one control to another and converts mouse positions between
 * client spaces of controls. The constructor attaches one handler per selected flag to the source.
 * Each handler passes the name of a protected method, which Dispatch looks up on the destination
 * by reflection and calls with a copy of the arguments whose location has been moved into the
 * destination's space. StopDispatch, which Dispose also runs, detaches all six handlers whichever
 * were attached.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Forwards mouse events raised on a source control to a destination control by invoking the
    /// destination's protected OnMouse* methods through reflection, with the mouse position
    /// translated into the destination's space.
    /// </summary>
    public class MouseEventsDispatcher : IDisposable
    {
        /// <summary>
        /// The values are bits that can be combined; for example Down | Wheel (0x21) subscribes
        /// only MouseDown and MouseWheel, while All sets every bit, so each test in the constructor
        /// passes.
        /// </summary>
        [Flags]
        public enum Events
        {
            None = 0x0000,
            Down = 0x0001,
            Up = 0x0002,
            Move = 0x0004,
            Click = 0x0008,
            DoubleClick = 0x0010,
            Wheel = 0x0020,
            All = 0xffff
        }

        private readonly Control m_Source;
        private readonly Control m_Destination;

        public MouseEventsDispatcher(Control source, Control destination)
            : this(source, destination, Events.All)
        {
        }

        public MouseEventsDispatcher(Control source, Control destination, Events events)
        {
            m_Source = source;
            m_Destination = destination;
            // Each test masks one bit, so with Events.None no handler is attached and the
            // dispatcher never forwards anything.
            if ((events & Events.Down) != Events.None)
                source.MouseDown += HandleMouseDown;
            if ((events & Events.Up) != Events.None)
                source.MouseUp += HandleMouseUp;
            if ((events & Events.Move) != Events.None)
                source.MouseMove += HandleMouseMove;
            if ((events & Events.Click) != Events.None)
                source.MouseClick += HandleMouseClick;
            if ((events & Events.DoubleClick) != Events.None)
                source.MouseDoubleClick += HandleMouseDoubleClick;
            if ((events & Events.Wheel) != Events.None)
                source.MouseWheel += HandleMouseWheel;
        }

        public Control Destination
        {
            get { return m_Destination; }
        }

        /// <summary>
        /// Detaches every handler; safe to call more than once.
        /// </summary>
        public void StopDispatch()
        {
            m_Source.MouseDown -= HandleMouseDown;
            m_Source.MouseUp -= HandleMouseUp;
            m_Source.MouseMove -= HandleMouseMove;
            m_Source.MouseClick -= HandleMouseClick;
            m_Source.MouseDoubleClick -= HandleMouseDoubleClick;
            m_Source.MouseWheel -= HandleMouseWheel;
        }

        public void Dispose()
        {
            StopDispatch();
        }

        void HandleMouseDown(object sender, MouseEventArgs e) { Dispatch("OnMouseDown", e); }
        void HandleMouseUp(object sender, MouseEventArgs e) { Dispatch("OnMouseUp", e); }
        void HandleMouseMove(object sender, MouseEventArgs e) { Dispatch("OnMouseMove", e); }
        void HandleMouseClick(object sender, MouseEventArgs e) { Dispatch("OnMouseClick", e); }
        void HandleMouseDoubleClick(object sender, MouseEventArgs e) { Dispatch("OnMouseDoubleClick", e); }
        void HandleMouseWheel(object sender, MouseEventArgs e) { Dispatch("OnMouseWheel", e); }

        private void Dispatch(string method, MouseEventArgs e)
        {
            // A disposed destination is skipped, but the source keeps raising events into these
            // handlers until StopDispatch detaches them.
            if (m_Destination.IsDisposed)
                return;
            // The lookup runs on every event and asks for a non-public instance method taking
            // exactly one MouseEventArgs; when none is found, the event is dropped.
            MethodInfo mi = m_Destination.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic,
                null, new Type[] { typeof(MouseEventArgs) }, null);
            if (mi != null)
                mi.Invoke(m_Destination, new object[] { MouseLocation.Translate(m_Source, m_Destination, e) });
        }
    }

    /// <summary>
    /// Mouse positions moved from one control's client space into another's.
    /// </summary>
    public static class MouseLocation
    {
        public static Point Translate(Control source, Control destination, Point pt)
        {
            // A null control on either side, or the same control on both, leaves the point
            // unchanged.
            if (source == null || destination == null || source == destination)
                return pt;
            // The point goes from source client coordinates to screen coordinates and back to
            // destination client coordinates; with the source origin at screen (100,50) and the
            // destination origin at (80,40), the point (5,5) becomes screen point (105,55) and
            // then (25,15).
            return destination.PointToClient(source.PointToScreen(pt));
        }

        public static MouseEventArgs Translate(Control source, Control destination, MouseEventArgs e)
        {
            Point pt = Translate(source, destination, e.Location);
            // Button, click count and wheel delta are copied unchanged, so only the location
            // differs from the original arguments.
            return new MouseEventArgs(e.Button, e.Clicks, pt.X, pt.Y, e.Delta);
        }

        /// <summary>
        /// Drag positions are screen positions already, so only a copy is made, for the destination
        /// to set its Effect on.
        /// </summary>
        public static DragEventArgs Translate(Control source, Control destination, DragEventArgs e)
        {
            return new DragEventArgs(e.Data, e.KeyState, e.X, e.Y, e.AllowedEffect, e.Effect);
        }
    }
}
