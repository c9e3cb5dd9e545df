/*
 * Forwards drag-and-drop events raised on one control to the protected OnDragEnter, OnDragLeave,
 * OnDragDrop and OnDragOver methods of another control, which it finds by reflection. An instance
 * subscribes to the selected source events in its constructor and caches the matching destination
 * methods. It keeps forwarding until StopDispatch or Dispose removes the subscriptions. The static
 * Dispatch methods do a one-off forward without any instance state. For enter, over and drop, the
 * destination receives the arguments returned by MouseLocation.Translate, and the Effect it sets
 * is copied back to the source's arguments.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using Lanralin;


namespace Solvelin.Ace.UI
{
    public class DragEventsDispatcher : IDisposable
    {
        #region declarations

        /// <summary>
        /// Bit flags that select which source events to forward; All sets every low 16 bits, so it
        /// includes all four single flags.
        /// </summary>
        [Flags]
        public enum Events
        {
            None = 0x0000,
            Enter = 0x0001,
            Leave = 0x0002,
            Drop = 0x0004,
            Over = 0x0008,
            All = 0xffff
        }


        Control m_Source;
        Control m_Destination;

        /// <summary>
        /// Cached destination methods; each stays null unless its flag was passed to the
        /// constructor, and its handler is subscribed only in that case.
        /// </summary>
        MethodInfo m_OnDragEnter;
        MethodInfo m_OnDragLeave;
        MethodInfo m_OnDragDrop;
        MethodInfo m_OnDragOver;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="DragEventsDispatcher"/> class.
        /// </summary>
        /// <param name="source">The source of drag events - for example a list with attributes.</param>
        /// <param name="destination">The destination of drag events - for example list control.</param>
        /// <param name="events">The events to dispatch.</param>
        public DragEventsDispatcher(Control source, Control destination, Events events)
        {
            m_Destination = destination;
            m_Source = source;

            // Each flag both subscribes the source handler and caches the destination method;
            // NonPublic is needed because these On methods are protected on Control.
            if ((events & Events.Enter) != Events.None)
            {
                source.DragEnter += new DragEventHandler(HandleDragEnter);
                m_OnDragEnter = destination.GetType().GetMethod("OnDragEnter", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            if ((events & Events.Leave) != Events.None)
            {
                source.DragLeave += new EventHandler(HandleDragLeave);
                m_OnDragLeave = destination.GetType().GetMethod("OnDragLeave", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            if ((events & Events.Drop) != Events.None)
            {
                source.DragDrop += new DragEventHandler(HandleDragDrop);
                m_OnDragDrop = destination.GetType().GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            if ((events & Events.Over) != Events.None)
            {
                source.DragOver += new DragEventHandler(HandleDragOver);
                m_OnDragOver = destination.GetType().GetMethod("OnDragOver", BindingFlags.Instance | BindingFlags.NonPublic);
            }
        }


        /// <summary>
        /// Removes all four handlers whether or not they were added. Removing a delegate that is
        /// not subscribed does nothing, and a new delegate to the same method and instance matches
        /// the one added, so calling this again has no further effect.
        /// </summary>
        public void StopDispatch()
        {
            m_Source.DragEnter -= new DragEventHandler(HandleDragEnter);
            m_Source.DragLeave -= new EventHandler(HandleDragLeave);
            m_Source.DragDrop -= new DragEventHandler(HandleDragDrop);
            m_Source.DragOver -= new DragEventHandler(HandleDragOver);
        }

        /// <summary>
        /// Looks up OnDragEnter on every call and does nothing when destination is null or the
        /// method is absent; the Effect chosen by the destination is written back to e.
        /// </summary>
        public static void DispatchDragEnter(Control source, Control destination, DragEventArgs e)
        {
            if (destination == null)
                return;

            MethodInfo m = destination.GetType().GetMethod("OnDragEnter", BindingFlags.Instance | BindingFlags.NonPublic);

            if (m == null)
                return;

            DragEventArgs e1 = MouseLocation.Translate(source, destination, e);
            m.Invoke(destination, new object[] { e1 });

            e.Effect = e1.Effect;
        }

        public static void DispatchDragDrop(Control source, Control destination, DragEventArgs e)
        {
            if (destination == null)
                return;

            MethodInfo m = destination.GetType().GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic);

            if (m == null)
                return;

            DragEventArgs e1 = MouseLocation.Translate(source, destination, e);
            m.Invoke(destination, new object[] { e1 });

            e.Effect = e1.Effect;
        }

        public static void DispatchDragOver(Control source, Control destination, DragEventArgs e)
        {
            if (destination == null)
                return;

            MethodInfo m = destination.GetType().GetMethod("OnDragOver", BindingFlags.Instance | BindingFlags.NonPublic);

            if (m == null)
                return;

            DragEventArgs e1 = MouseLocation.Translate(source, destination, e);
            m.Invoke(destination, new object[] { e1 });

            e.Effect = e1.Effect;
        }

        /// <summary>
        /// Passes e through unchanged, with no MouseLocation.Translate step and no Effect copied
        /// back, since a plain EventArgs has no Effect.
        /// </summary>
        public static void DispatchDragLeave(Control source, Control destination, EventArgs e)
        {
            if (destination == null)
                return;

            MethodInfo m = destination.GetType().GetMethod("OnDragLeave", BindingFlags.Instance | BindingFlags.NonPublic);

            if (m == null)
                return;

            m.Invoke(destination, new object[] { e });
        }

        #region internal handlers


        void HandleDragEnter(object sender, DragEventArgs e)
        {
            HandleDragMethod(e, m_OnDragEnter);
        }


        /// <summary>
        /// Invokes the cached method directly with e, skipping the translation and Effect copy done
        /// for the DragEventArgs events.
        /// </summary>
        void HandleDragLeave(object sender, EventArgs e)
        {
            m_OnDragLeave.Invoke(m_Destination, new object[] { e });
        }
        void HandleDragDrop(object sender, DragEventArgs e)
        {
            HandleDragMethod(e, m_OnDragDrop);
        }
        void HandleDragOver(object sender, DragEventArgs e)
        {
            HandleDragMethod(e, m_OnDragOver);
        }
        /// <summary>
        /// Shared by enter, drop and over: builds the destination's arguments from the source's,
        /// invokes mi on the destination, then copies Effect back so the source's drag uses the
        /// destination's decision.
        /// </summary>
        void HandleDragMethod(DragEventArgs e, MethodInfo mi)
        {
            DragEventArgs e1 = MouseLocation.Translate(m_Source, m_Destination, e);
            mi.Invoke(m_Destination, new object[] { e1 });

            e.Effect = e1.Effect;
        }
        #endregion

        /// <summary>
        /// Gets the destination control.
        /// </summary>
        /// <value>The destination.</value>
        public Control Destination
        {
            get
            {
                return m_Destination;
            }
        }


        #region IDisposable Members

        /// <summary>
        /// Only unsubscribes from the source; neither control is disposed.
        /// </summary>
        public void Dispose()
        {
            StopDispatch();
        }

        #endregion
    }
}
