namespace Solvelin.Ace.UI
{
    using System;
    using System.ComponentModel;
   
    
    using System.Reflection;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Media;
    
    using Solvelin.Ace;
    using Solvelin.Ace.Util;
    using Lanralin;

    /// <summary>
    /// Text editor for any property whose type a TypeConverter can turn to and from invariant
    /// strings; the value is written on Enter or when focus is lost.
    /// </summary>
    public class AceToolStripTextBox : ToolStripTextBox
    {
        private IMziControl m_MZIControl;
        private PropertyInfo m_PropertyInfo;
        protected TypeConverter m_Converter;
        private Size m_PreferredSize = Size.Empty;

        public AceToolStripTextBox(IMziControl c, PropertyInfo pi)
        {
            m_MZIControl = c;
            m_PropertyInfo = pi;
            Type t = pi.PropertyType;
            // Does exist a TypeConverter for this type?
            m_Converter = TypeDescriptor.GetConverter(t);
            if (m_Converter == null)
            {
                throw new AceException("Given property is not of of type that can be converted string");
            }
            // Reads the value before subscribing, so the first text comes from the current
            // property value.
            string s = m_Converter.ConvertToInvariantString(pi.GetValue(m_MZIControl, null));
            m_MZIControl.PropertyChanged += new EventHandler(m_AceControl_PropertiesChanged);
            this.TextBox.KeyPress += new KeyPressEventHandler(TextBox_KeyPress);
            this.TextBox.LostFocus += new EventHandler(TextBox_LostFocus);
            this.Text = s;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribes from the control so it does not keep this disposed item alive or
                // call into it.
                m_MZIControl.PropertyChanged -= new EventHandler(m_AceControl_PropertiesChanged);
                this.TextBox.KeyPress -= new KeyPressEventHandler(TextBox_KeyPress);
                this.TextBox.LostFocus -= new EventHandler(TextBox_LostFocus);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Writes the text back to the property; on any failure it beeps and restores the last good
        /// value.
        /// </summary>
        protected void SetPropertyValue()
        {
            // Backup current property value
            object oldPropertyValue = GetPropertyValue();

            try
            {
                // Get the new value
                object newValue = GetNewValue();

                //Set property value
                m_PropertyInfo.SetValue(m_MZIControl, newValue, null);
                // force text update
                oldPropertyValue = GetPropertyValue();
                // Reads back after setting because the setter may change the value, for example by
                // clamping it; the text then shows what was actually stored.
                if (m_Converter.ConvertToInvariantString(oldPropertyValue) != this.Text)
                {
                    this.Text = m_Converter.ConvertToInvariantString(oldPropertyValue);
                }
            }
            catch (Exception)
            {
                SystemSounds.Exclamation.Play();
                // Reached when conversion or the setter throws; the text is selected so the user
                // can type over it.
                this.Text = m_Converter.ConvertToInvariantString(oldPropertyValue);
                this.TextBox.SelectAll();
            }
            
        }

        protected virtual object GetPropertyValue()
        {
            return m_PropertyInfo.GetValue(m_MZIControl, null);
        }

        /// <summary>
        /// Converts text buffer into the attribute's type
        /// </summary>
        /// <returns></returns>
        protected virtual object GetNewValue()
        {
            return m_Converter.ConvertFromInvariantString(this.Text);
        }

        /// <summary>
        /// Get the preferred size according to TextBox.Text content size
        /// </summary>
        /// <remarks>
        /// This is a simple method. With AutoSize=false, size does not fit text content.
        /// With AutoSize=false, each time the text content is changed, size slightly change, wich does not appear good and perform well
        /// then we create m_PreferredSize and memorize size when keypress event occurs 
        /// </remarks>
        /// <param name="constrainingSize"></param>
        /// <returns></returns>
        public override Size GetPreferredSize(Size constrainingSize)
        {
            // The size is computed once and then only grows through key presses, so the box does
            // not resize on every edit.
            if (m_PreferredSize.Equals(Size.Empty))
            {
                m_PreferredSize = base.GetPreferredSize(constrainingSize);
            }
            if (m_PreferredSize.Width < 100)
            {
                // Never narrower than 100 pixels, even for an empty value.
                m_PreferredSize.Width = 100; // minimal value
            }
            return m_PreferredSize;
        }

        private void TextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            Size size = TextRenderer.MeasureText(this.Text, this.TextBox.Font);
            // Width only grows: typing 200 px of text widens the box to 200, and deleting text
            // does not shrink it.
            m_PreferredSize.Width = Math.Max(m_PreferredSize.Width, size.Width);
            // This control handle "Enter" key to set object property from text data
            // The object will be modified as soon as you hit the Enter key
            if (e.KeyChar == (char)13) // Enter key
            {
                e.Handled = true; // this prevents ToolStripDropDown to close
                SetPropertyValue();
            }
        }

        private void TextBox_LostFocus(object sender, EventArgs e)
        {
            SetPropertyValue();
        }

        /// <summary>
        /// Called when properties values changed
        /// </summary>
        /// <remarks>This event is generated by object after a property value changed. There is no parameter</remarks>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_AceControl_PropertiesChanged(object sender, EventArgs e)
        {
            // get view value
            string text = m_Converter.ConvertToInvariantString(GetPropertyValue());
            // Kept in step when the property changes from elsewhere; a null conversion shows as
            // empty text.
            this.Text = (text == null? string.Empty : text.ToString());
        }

      
    }

    /// <summary>
    /// Editable web address box with URL autocomplete, committed on Return or when a list item is
    /// chosen.
    /// </summary>
    public class AceToolStripWebAddress : ToolStripComboBox
    {
        private IMziControl m_MziControl;
        private PropertyInfo m_PropertyInfo;

        /// <summary>
        /// This Combobox displays a web address property 
        /// </summary>
        /// <param name="c"></param>
        /// <param name="pi"></param>
        public AceToolStripWebAddress(IMziControl c, PropertyInfo pi)
        {
            m_MziControl = c;
            m_PropertyInfo = pi;
            RightToLeft = RightToLeft.No;
            ComboBox.DropDownStyle = ComboBoxStyle.DropDown;
            ComboBox.SelectionChangeCommitted += new EventHandler(ComboBox_SelectionChangeCommitted);
            ComboBox.KeyDown += new KeyEventHandler(ComboBox_KeyDown);
            string s = (string)pi.GetValue(m_MziControl, null);
            ComboBox.AutoCompleteMode = AutoCompleteMode.Suggest;
            ComboBox.AutoCompleteSource = AutoCompleteSource.AllUrl;
            ComboBox.Text = s;
            m_MziControl.PropertyChanged += new EventHandler(HandlePropertyChanged);

        }

        private void HandlePropertyChanged(object sender, EventArgs e)
        {
            // The text is refreshed only while the sender is a live Control; other senders are
            // ignored.
            Control c = sender as Control;
            if (c == null || c.IsDisposed)
            {
                return;
            }
            //get text
            string s = (string)m_PropertyInfo.GetValue(m_MziControl, null);
            ComboBox.Text = s;
        }

        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            UpdateValue(ComboBox.Text);
        }

        private void ComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (SelectedItem != null)
            {
                UpdateValue(SelectedItem.ToString());
            }
            else
            {
                // A committed selection with no item clears the address.
                UpdateValue(string.Empty);
            }
        }

        private void UpdateValue(string s)
        {

            try
            {
                m_PropertyInfo.SetValue(m_MziControl, s, null);
            }
            catch (Exception e)
            {
                Logger.WriteInfo("Failed to update Web address value. {0}", e.Message);
            }
            // force text update
            s = (string)m_PropertyInfo.GetValue(m_MziControl, null);
            ComboBox.Text = s;
        }

        public override Size GetPreferredSize(Size constrainingSize)
        {
            Size sz = base.GetPreferredSize(constrainingSize);
            // Fixed width of 300 pixels whatever the content.
            sz.Width = 300;
            return sz;
        }
    }

    /// <summary>
    /// Zoom editor offering the listed percentages, largest first.
    /// </summary>
    public class AceToolStripZoomItem : AceToolStripPercentItem
    {
        public AceToolStripZoomItem(IMziControl c, PropertyInfo pi)
            : base(c, pi, new int[] {400, 200, 150, 100, 50, 25, 12})
        {
        }
    }

    public class AceToolStripZoomItem1 : AceToolStripPercentItem
    {
        public AceToolStripZoomItem1(IMziControl c, PropertyInfo pi)
            : base(c, pi, new int[] { 300, 250, 200, 150, 125, 100, 75, 50, 25 })
        {

        }
    }

    /// <summary>
    /// Toolbar host that fills the width left over by the other visible items, split evenly among
    /// all stretch hosts.
    /// </summary>
    public class ToolStripStretchHost : ToolStripControlHost
    {
        public ToolStripStretchHost(Control c, string name)
            : base(c, name)
        {
        }

        public override Size GetPreferredSize(Size constrainingSize)
        {
            // Nothing to fill in the overflow menu, on a vertical strip or on none (Mono lays a
            // strip out while its items leave it), so the default size is used there.
            if (IsOnOverflow || Owner == null || (Owner.Orientation == Orientation.Vertical))
            {
                return base.DefaultSize;
            }
            int width = Owner.DisplayRectangle.Width;
            if (Owner.OverflowButton.Visible)
            {
                width = (width - Owner.OverflowButton.Width) - Owner.OverflowButton.Margin.Horizontal;
            }
            int countOfStretchItem = 0;
            foreach (ToolStripItem item in Owner.Items)
            {
                if (!item.IsOnOverflow)
                {
                    if (item is ToolStripStretchHost)
                    {
                        countOfStretchItem++;
                        // Only margins of stretch hosts are taken off, since their own width is
                        // what is being computed.
                        width -= item.Margin.Horizontal;
                    }
                    else
                    { // soustract width of this item
                        width = (width - item.Width) - item.Margin.Horizontal;
                    }
                }
            }
            if (countOfStretchItem > 1)
            {
                // Example: 600 px left with 3 stretch hosts gives each 200 px.
                width /= countOfStretchItem;
            }
            // Never narrower than the hosted control's minimum width, even when the strip is full.
            if (width < Control.MinimumSize.Width)
            {
                width = Control.MinimumSize.Width;
            }
            Size preferredSize = base.GetPreferredSize(constrainingSize);
            preferredSize.Width = width;
            return preferredSize;
        }
    }
}
