using System;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Base of the chooser tools (items, accounts, fields): a control that opens a chooser hands it
    /// itself and the value it shows (OriginatingControl); a choice made with a double click goes back
    /// to that control through IChoosableControl.SetChooserData.
    /// </summary>
    public class ChooserBase : AceRTControlBase
    {
        protected IChoosableControl m_OriginatingControl;
        protected object m_OriginatingControlData;

        /// <summary>The control the chooser serves now, or null.</summary>
        public IChoosableControl OriginatingChoosable
        {
            get { return m_OriginatingControl; }
        }

        public virtual void OriginatingControl(IChoosableControl control, object data)
        {
            UnregisterControl();
            m_OriginatingControl = control;
            m_OriginatingControlData = data;
            if (control is Control c)
                c.Disposed += HandleOriginatingControlDisposed;
        }

        private void HandleOriginatingControlDisposed(object sender, EventArgs e)
        {
            if (sender == m_OriginatingControl)
                UnregisterControl();
        }

        protected virtual void UnregisterControl()
        {
            if (m_OriginatingControl is Control c)
                c.Disposed -= HandleOriginatingControlDisposed;
            m_OriginatingControl = null;
            m_OriginatingControlData = null;
        }

        /// <summary>Hands the chosen value to the control that opened the chooser.</summary>
        protected virtual void HandleChooserDoubleClick(object data)
        {
            if (m_OriginatingControl != null && m_OriginatingControl.SetChooserData(this, m_OriginatingControlData, data))
                m_OriginatingControlData = data;
        }

        /// <summary>The tick of a one-shot timer a chooser starts to show its menu after a click.</summary>
        protected virtual void Timer_Tick(object sender, EventArgs e)
        {
            (sender as Timer)?.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                UnregisterControl();
            base.Dispose(disposing);
        }
    }
}
