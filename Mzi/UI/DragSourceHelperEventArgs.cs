/*
 * Carries the values that BeforeStartDrag handlers may change before a drag begins: the drag
 * source, the data, the allowed effects and a cancel flag, plus a read-only press location.
 * Instances can only be created inside this assembly, and Cancel starts as false.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace Solvelin.Ace.UI
{
    public class DragSourceHelperEventArgs : EventArgs
    {
        private Component m_DragSource;
        private object m_Data;
        private DragDropEffects m_AllowedEffects;
        private Point m_Location;
        private bool m_Cancel;

        internal DragSourceHelperEventArgs(Component dragSource, object data, Point location, DragDropEffects allowedEffects)
        {
            m_DragSource = dragSource;
            m_Data = data;
            m_AllowedEffects = allowedEffects;
            m_Location = location;
            m_Cancel = false;
        }

        public Component DragSource
        {
            get { return m_DragSource; }
            set { m_DragSource = value; }
        }

        public object Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }

        public DragDropEffects AllowedEffects
        {
            get { return m_AllowedEffects; }
            set { m_AllowedEffects = value; }
        }

        /// <summary>
        /// Set only through the constructor, so handlers can read it but not move it.
        /// </summary>
        public Point Location
        {
            get { return m_Location; }
        }

        public bool Cancel
        {
            get { return m_Cancel; }
            set { m_Cancel = value; }
        }
    }
}
