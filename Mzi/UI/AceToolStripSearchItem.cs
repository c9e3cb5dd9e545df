/*
 * Makes a bound search text box show a fixed placeholder whenever it has no real text. Clicking
 * clears the placeholder, and leaving with empty text puts it back. On writing, the placeholder
 * counts as empty input and is converted from an empty string. On reading, a value whose converted
 * text is empty is shown as the placeholder.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing.Design;
using Solvelin.Ace;


namespace Solvelin.Ace.UI
{
    public class AceToolStripSearchItem : AceToolStripTextBox
    {
        private string m_DefaultText = "חיפוש";

        public AceToolStripSearchItem(IMziControl c, PropertyInfo pi)
            : base(c, pi)
        {
            this.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.TextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.TextBox.Click += new EventHandler(HandleClick);
            this.TextBox.Leave += new EventHandler(HandleLeave);
        }

        void HandleLeave(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(this.Text))
            {
                this.Text = m_DefaultText;
            }
        }

        void HandleClick(object sender, EventArgs e)
        {
            if (this.Text == m_DefaultText)
            {
                this.Text = string.Empty;
            }
        }

        protected override object GetNewValue()
        {
            if (this.Text == m_DefaultText)
            {
                // The property receives the converter's value for an empty string instead of the
                // placeholder text.
                return this.m_Converter.ConvertFromString(string.Empty);
            }
            return base.GetNewValue();
        }

        protected override object GetPropertyValue()
        {
            object val = base.GetPropertyValue();
            // Emptiness is judged on the converted text, not the raw value, so any value whose
            // text form is empty shows the placeholder.
            if (string.IsNullOrEmpty(this.m_Converter.ConvertToString(val)))
            {
                return m_DefaultText;
            }
            return val;
        }
    }
}
