using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Reflection;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// this class is a bridge between mzi-property and tstoolstripitem
    /// </summary>
    public class AceToolStripIntegerUpDown : ToolStripNumericUpDown
    {
        /// <summary>
        /// Keeps a numeric box and an integer property of a control in sync in both directions
        /// through reflection.
        /// </summary>
        private IMziControl m_MziControl;
        private PropertyInfo m_PropertyInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="AceToolStripIntegerUpDown"/> class.
        /// </summary>
        /// <param name="c">The c.</param>
        /// <param name="pi">The pi.</param>
        public AceToolStripIntegerUpDown(IMziControl c, PropertyInfo pi)
        {

            m_MziControl = c;
            m_PropertyInfo = pi;

            // The property value must convert to Int32 and lie within the NumericUpDown's Minimum
            // and Maximum, which default to 0–100, or setting Value throws.
            this.NumericUpDown.Value = Convert.ToInt32(m_PropertyInfo.GetValue(m_MziControl, null));

            m_MziControl.PropertyChanged += new EventHandler(m_MziControl_PropertyChanged);
            this.NumericUpDown.ValueChanged += new EventHandler(NumericUpDown_ValueChanged);
        }

        /// <summary>
        /// Setting the property raises PropertyChanged, which writes the same value back;
        /// NumericUpDown raises no event for an unchanged value, so the loop ends.
        /// </summary>
        void NumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            m_PropertyInfo.SetValue(m_MziControl, Convert.ToInt32(this.NumericUpDown.Value), null);
        }

         void m_MziControl_PropertyChanged(object sender, EventArgs e)
        {
            this.NumericUpDown.Value = Convert.ToInt32(m_PropertyInfo.GetValue(m_MziControl, null));
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="T:System.Windows.Forms.ToolStripControlHost"/> and its child controls and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_MziControl != null)
                    m_MziControl.PropertyChanged -= m_MziControl_PropertyChanged;
                m_MziControl = null;
                m_PropertyInfo = null;
            }
            base.Dispose(disposing);
        }
    }
}
