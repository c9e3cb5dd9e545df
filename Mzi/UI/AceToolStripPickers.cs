/*
 * Provides toolbar items that edit one property of a control, or run a colour command. The
 * property buttons share a base that checks the property's type, reads and writes the value
 * through reflection, and redraws the button whenever the control reports a change. Colour and
 * font pickers open the standard dialogs. The sample pickers list every value of an enum, each
 * with a small drawn image. ToolStripColorPicker is separate: it mirrors a command's enabled state
 * and colour, and runs the command with the colour picked in the dialog. Swatch, the colour square
 * it draws, is also used by the colour property picker.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Base of the toolbar editors of a control's property: shows the property's display name as
    /// its tool tip, follows the control's changes, and writes the value picked.
    /// </summary>
    public abstract class AceToolStripPropertyButton : ToolStripDropDownButton
    {
        /// <summary>
        /// The control whose property is edited; its PropertyChanged event drives the redraws.
        /// </summary>
        protected readonly IMziControl m_MziControl;
        protected readonly PropertyInfo m_PropertyInfo;

        protected AceToolStripPropertyButton(IMziControl c, PropertyInfo pi, Type propertyType)
        {
            // The type must match exactly: a property declared with a derived or base type is
            // rejected.
            if (pi.PropertyType != propertyType)
                throw new Lanralin.AceException("Given property is not of type {0}", propertyType.Name);
            m_MziControl = c;
            m_PropertyInfo = pi;
            DisplayStyle = ToolStripItemDisplayStyle.Image;
            string name = Reflection.GetDisplayName(pi);
            // Falls back to the property's own name when it has no display name.
            ToolTipText = string.IsNullOrEmpty(name) ? pi.Name : name;
            m_MziControl.PropertyChanged += HandlePropertyChanged;
            // Called from the base constructor, so ShowValue runs before the derived constructor
            // body; the font picker, for instance, changes DisplayStyle to Text only afterwards.
            ShowValue();
        }

        protected object Value
        {
            get { return m_PropertyInfo.GetValue(m_MziControl, null); }
            set
            {
                // An unchanged value is not written back to the control; object.Equals also
                // handles null on either side.
                if (!Equals(Value, value))
                    m_PropertyInfo.SetValue(m_MziControl, value, null);
            }
        }

        /// <summary>
        /// Any property change of the control redraws the button, not only changes of this
        /// property.
        /// </summary>
        void HandlePropertyChanged(object sender, EventArgs e)
        {
            ShowValue();
        }

        /// <summary>
        /// Draws the current value on the button.
        /// </summary>
        protected abstract void ShowValue();

        protected override void Dispose(bool disposing)
        {
            // Unsubscribes so the control no longer calls back into a disposed button.
            if (disposing)
                m_MziControl.PropertyChanged -= HandlePropertyChanged;
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Edits a colour property: the button shows the colour, a click opens the colour dialog.
    /// </summary>
    public class AceToolStripColorPicker : AceToolStripPropertyButton
    {
        public AceToolStripColorPicker(IMziControl c, PropertyInfo pi) : base(c, pi, typeof(Color))
        {
            // A click opens the dialog directly, so no drop-down arrow is shown.
            ShowDropDownArrow = false;
        }

        protected override void ShowValue()
        {
            // The button image is a swatch of the current colour.
            Image = ToolStripColorPicker.Swatch((Color)Value);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            using (ColorDialog d = new ColorDialog())
            {
                // The dialog opens on the current colour; on Cancel the property is left as it is.
                d.Color = (Color)Value;
                if (d.ShowDialog() == DialogResult.OK)
                    Value = d.Color;
            }
        }
    }

    /// <summary>
    /// Edits a font property through the font dialog.
    /// </summary>
    public class AceToolStripFontPicker : AceToolStripPropertyButton
    {
        public AceToolStripFontPicker(IMziControl c, PropertyInfo pi) : base(c, pi, typeof(Font))
        {
            ShowDropDownArrow = false;
            // Replaces the Image style set by the base, so the font's name is shown as text.
            DisplayStyle = ToolStripItemDisplayStyle.Text;
        }

        protected override void ShowValue()
        {
            Font f = Value as Font;
            // Shows "A" when the value is not a Font, including null.
            Text = f == null ? "A" : f.Name;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            using (FontDialog d = new FontDialog())
            {
                // The dialog is seeded only when the current value is a Font.
                if (Value is Font)
                    d.Font = (Font)Value;
                if (d.ShowDialog() == DialogResult.OK)
                    Value = d.Font;
            }
        }
    }

    /// <summary>
    /// Edits an enum property drawn as samples (dash or hatch styles): one item a value.
    /// </summary>
    public abstract class AceToolStripSamplePicker : AceToolStripPropertyButton
    {
        protected AceToolStripSamplePicker(IMziControl c, PropertyInfo pi, Type enumType) : base(c, pi, enumType)
        {
            // One menu item for each enum value, with its description as text and its sample as
            // image.
            foreach (object v in Enum.GetValues(enumType))
            {
                // A local copy, so each item's click delegate sets its own value.
                object value = v;
                ToolStripMenuItem item = new ToolStripMenuItem(Reflection.GetEnumValueDescription(v), Sample(v));
                item.Click += delegate { Value = value; };
                DropDownItems.Add(item);
            }
        }

        protected abstract Image Sample(object value);

        protected override void ShowValue()
        {
            Image = Sample(Value);
        }
    }

    public class AceToolStripDashStylePicker : AceToolStripSamplePicker
    {
        public AceToolStripDashStylePicker(IMziControl c, PropertyInfo pi) : base(c, pi, typeof(DashStyle))
        {
        }

        protected override Image Sample(object value)
        {
            // Draws a 2-pixel black line across the middle of a 32 by 16 bitmap; the caller owns
            // the bitmap.
            Bitmap bmp = new Bitmap(32, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen p = new Pen(Color.Black, 2))
            {
                DashStyle ds = (DashStyle)value;
                // Custom leaves the pen at its default style, so its sample is drawn as a plain
                // line.
                if (ds != DashStyle.Custom)
                    p.DashStyle = ds;
                g.DrawLine(p, 0, 8, 32, 8);
            }
            return bmp;
        }
    }

    public class AceToolStripHatchStylePicker : AceToolStripSamplePicker
    {
        public AceToolStripHatchStylePicker(IMziControl c, PropertyInfo pi) : base(c, pi, typeof(HatchStyle))
        {
        }

        protected override Image Sample(object value)
        {
            // A 16 by 16 square filled with the hatch, black on white.
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Brush b = new HatchBrush((HatchStyle)value, Color.Black, Color.White))
                g.FillRectangle(b, 0, 0, 16, 16);
            return bmp;
        }
    }

    /// <summary>
    /// The toolbar button of a colour command: it shows the command's colour; a click picks a
    /// colour and runs the command with it.
    /// </summary>
    public class ToolStripColorPicker : ToolStripButton
    {
        private readonly AceColorPickerCommand m_Command;

        public ToolStripColorPicker(ICommand command)
        {
            // Null when the command is not a colour command; the button then only mirrors the
            // caption and enabled state, and a click does nothing.
            m_Command = command as AceColorPickerCommand;
            Text = command.Caption;
            ToolTipText = command.Caption;
            DisplayStyle = ToolStripItemDisplayStyle.Image;
            Enabled = command.Enabled;
            // Keeps the button's enabled state in step with the command.
            command.EnabledChanged += delegate { Enabled = command.Enabled; };
            if (m_Command != null)
            {
                // An empty command colour is shown as the command's AutoColor at first.
                Image = Swatch(m_Command.Color.IsEmpty ? m_Command.AutoColor : m_Command.Color);
                // Redraws from Color as it is; an empty colour draws only the frame.
                m_Command.ColorChanged += delegate { Image = Swatch(m_Command.Color); };
            }
        }

        internal static Image Swatch(Color c)
        {
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // An empty colour leaves the square unfilled inside the frame.
                if (!c.IsEmpty)
                {
                    using (Brush b = new SolidBrush(c))
                        g.FillRectangle(b, 1, 1, 14, 14);
                }
                // DrawRectangle covers width plus one pixel, so 0..15 frames the whole 16-pixel
                // bitmap around the 14-pixel fill at 1..14.
                g.DrawRectangle(Pens.Gray, 0, 0, 15, 15);
            }
            return bmp;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (m_Command == null)
                return;
            using (ColorDialog d = new ColorDialog())
            {
                // The dialog opens on the colour shown: AutoColor when the command has none.
                d.Color = m_Command.Color.IsEmpty ? m_Command.AutoColor : m_Command.Color;
                // Cancel leaves both the command's colour and the command itself untouched.
                if (d.ShowDialog() != DialogResult.OK)
                    return;
                // The colour is stored before Execute so the command runs with the colour just
                // picked.
                m_Command.Color = d.Color;
            }
            m_Command.Execute();
        }
    }
}
