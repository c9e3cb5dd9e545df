/*
 * Binds an integer property of a control, read and written through reflection, to an editable
 * combo box that shows the value as a percentage. The constructor puts the current value in the
 * text and fills the drop-down with Percent entries from the zoom list. The control's
 * PropertyChanged event keeps the text in step. Picking an entry or pressing Enter parses the text
 * with Percent.TryParse, writes the number through the PropertyInfo, then reads the property back
 * and shows what it holds. Dispose detaches the event handler.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing.Design;
using Solvelin.Ace;
using Lanralin;


namespace Solvelin.Ace.UI
{
    #region AceToolStripPercentItem

    public class AceToolStripPercentItem : ToolStripComboBox
    {
        public AceToolStripPercentItem(IMziControl c, PropertyInfo pi)
            : this(c, pi, null)
        {
        }

        /// <summary>
        /// Default drop-down entries, listed in this order; the whole array is replaced when the
        /// constructor receives a non-null one.
        /// </summary>
        int[] m_ZoomValues = new int[] { 100, 90, 75, 50, 30, 20, 10, 5, 0 };

        public AceToolStripPercentItem(IMziControl c, PropertyInfo pi, int[] zoomValues)
            : base()
        {
            if (zoomValues != null)
            {
                m_ZoomValues = zoomValues;
            }
            m_MziControl = c;
            m_PropertyInfo = pi;
            ComboBox.DropDownStyle = ComboBoxStyle.DropDown;
            ComboBox.SelectionChangeCommitted += new EventHandler(ComboBox_SelectionChangeCommitted);
            ComboBox.KeyDown += new KeyEventHandler(ComboBox_KeyDown);

            // The value is unboxed as Int32, so pi must be an int property readable on c; any
            // other property type throws InvalidCastException here.
            Int32 val = (Int32)pi.GetValue(m_MziControl, null);
            ComboBox.Text = new Percent(val).ToString();

            foreach (Int32 item in m_ZoomValues)
            {
                // Entries are Percent objects, so each one displays as text such as "75%", and a
                // selected entry is parsed back from that text.
                ComboBox.Items.Add(new Percent(item));
            }


            m_MziControl.PropertyChanged += new EventHandler(m_MziControl_PropertyChanged);
        }

        void m_MziControl_PropertyChanged(object sender, EventArgs e)
        {
            Int32 val = (Int32)m_PropertyInfo.GetValue(m_MziControl, null);
            // The event can arrive when the combo box is gone; the case is logged only if the item
            // is not yet disposed.
            if (ComboBox == null)
            {
                if (!this.IsDisposed)
                {
                    AceLogger.WriteError("AceToolStripPercentItem on property changed: Comobox is null. control={0} ", m_MziControl.Id);
                }
                return;
            }
            ComboBox.Text = new Percent(val).ToString();


        }

        private IMziControl m_MziControl;
        private PropertyInfo m_PropertyInfo;


        void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter commits typed text; until then, editing leaves the property unchanged.
            if (e.KeyCode != Keys.Enter)
                return;

            UpdateValue(ComboBox.Text);
        }


        void ComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // The selected Percent's text, for example "50%", goes through the same parsing as
            // typed text.
            UpdateValue(SelectedItem.ToString());
        }

        private void UpdateValue(String s)
        {
            Percent percent;

            // Text that does not parse is ignored and stays in the box as typed.
            if (Percent.TryParse(s, out percent))
            {
                try
                {
                    // Example: " 75% " parses to 75, and 75 is written to the property.
                    m_PropertyInfo.SetValue(m_MziControl, percent.Value, null);
                }
                catch (Exception ex)
                {
                    // A failing setter is only logged, and the read-back below still runs.
                    Logger.WriteInfo("Failed to update zoom value. {0}", ex.Message);
                }
                // Reading back shows the value the property actually holds, so a setter that
                // changes or rejects the number leaves the box showing the real value.
                Int32 val = (Int32)m_PropertyInfo.GetValue(m_MziControl, null);
                ComboBox.Text = String.Format("{0}%", val);
            }
        }

        public override Size GetPreferredSize(Size constrainingSize)
        {
            Size size = base.GetPreferredSize(constrainingSize);
            // Width is the measured text plus 20 pixels, so text measuring 30 gives 50; height
            // comes from the base size.
            size.Width = TextRenderer.MeasureText(this.Text, this.Font).Width + 20;
            return size;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Removing the handler stops later control events from reaching this disposed
                // item.
                m_MziControl.PropertyChanged -= m_MziControl_PropertyChanged;
            }
        }

    }

    #endregion

    #region Percent

    /// <summary>
    /// Immutable integer wrapper that formats as "N%" and parses that same form back.
    /// </summary>
    public class Percent
    {
        private Int32 m_Value;

        public Percent(Int32 value)
        {
            m_Value = value;
        }

        public Int32 Value
        {
            get { return m_Value; }
        }

        public static Boolean TryParse(String s, out Percent result)
        {
            // Trimming happens first, then one trailing '%' is dropped: "  25% " becomes "25" and
            // parses, while "25%%" leaves "25%" and fails. Int32.TryParse accepts a sign, so
            // "-10%" gives -10, and an empty string fails.
            s = s.Trim();
            if (s.Length > 0 && s[s.Length - 1] == '%')
                s = s.Substring(0, s.Length - 1);
            Int32 val;
            Boolean success = Int32.TryParse(s, out val);
            if (success)
            {
                result = new Percent(val);
                return success;
            }
            else
            {
                result = null;
                return false;
            }
        }

        public override string ToString()
        {
            // For example, 30 formats as "30%".
            return String.Format("{0}%", this.m_Value);
        }


    }

    #endregion

}
