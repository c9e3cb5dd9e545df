using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.ComponentModel;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Class which can be added to ToolStrip (actually, a ToolStripButton)
    /// and binds its checkedness to a given property of bool type.
    /// If the property has a value associated with MziPropertyAttribute
    /// (which has an Image set), this image will be shown on the button.
    /// The MziPropertyAttribute can also contain a named property called
    /// FalseImage which should contain the filename of an image which
    /// holds the image which should be shown when the button's Checked
    /// property is false.
    /// </summary>
	public class AceToolStripCheckBox : ToolStripButton
	{
		IMziControl	m_MziControl	= null;

		PropertyInfo m_PropertyInfo = null;

		Image m_FalseImage = null;
		Image m_TrueImage = null;

        /// <summary>
        /// Create an AceToolStripCheckBox
        /// </summary>
        /// <param name="c">IMziControl owning the property as given by pi</param>
        /// <param name="pi">PropertyInfo of the property to bind to. Must be bool</param>
        /// <exception cref="Lanralin.AceException">pi is not of type bool</exception>
		public AceToolStripCheckBox(IMziControl c, PropertyInfo pi)
		{
			// The type is checked before anything else so a non-bool property never reaches the
			// (bool) casts in the constructor and change handler.
			if (pi.PropertyType != typeof(bool))
			{
				throw new Lanralin.AceException("Given property is not of type bool");
			}

			m_MziControl = c;
			m_PropertyInfo = pi;

            // The button flips Checked itself before Click fires, so HandleClick writes the new
            // state, not the old one.
            CheckOnClick = true;

            DisplayNameAttribute displayName = Reflection.GetAttribute(typeof(DisplayNameAttribute), pi) as DisplayNameAttribute;
            if(displayName != null && !String.IsNullOrEmpty(displayName.DisplayName))
            {
                Text = displayName.DisplayName;
            }
            else
            {
                Text = pi.Name;
            }

			MziPropertyAttribute mpa = Reflection.GetAttribute(typeof(MziPropertyAttribute), pi) as MziPropertyAttribute;

			if (mpa != null && mpa.Image != null)
			{
				Image = mpa.Image;
				m_TrueImage = mpa.Image;
			}

			// Image is only set when the attribute supplies one; without it the button falls back
			// to text and any FalseImage entry is ignored.
			if (Image != null)
			{
				DisplayStyle = ToolStripItemDisplayStyle.Image;

				string falseImage;

				if (mpa != null && mpa.NamedProperties != null &&
					mpa.NamedProperties.TryGetValue("FalseImage", out falseImage))
				{
					m_FalseImage = ImageLoader.Load(falseImage);
				}
			}
			else
			{
				DisplayStyle = ToolStripItemDisplayStyle.Text;
			}

			// A disposed or non-Control owner leaves the button unbound: no initial state, no
			// tooltip, no event hookups.
			if (!IsValidControl(c))
			{
				return;
			}

			// The initial Checked value comes from the property; Click is wired afterwards, so
			// this does not write the value back.
			Checked = (bool) pi.GetValue(c, null);

			ToolTipText = pi.Name;

			m_MziControl.PropertyChanged += new EventHandler(HandlePropertiesChanged);

			Click += new EventHandler(HandleClick);

			SetImage();
		}

		private bool IsValidControl(IMziControl c)
		{
			Control control = c as Control;

			return control != null && !control.IsDisposed && !control.Disposing;
		}

		public Image FalseImage
		{
			get
			{
				// Falls back to the true image, so with no FalseImage the picture stays the same
				// in both states.
				return m_FalseImage ?? Image;
			}
			set { m_FalseImage = value; }
		}

		public Image TrueImage
		{
			get
			{
				return m_TrueImage ?? Image;
			}	
			set { m_TrueImage = value; }
		}

		private void HandlePropertiesChanged(object sender, EventArgs e)
		{
			if (!IsValidControl(m_MziControl))
			{
				return;
			}

			// Checked and the image swap are both applied on the control's thread.
			Control control = m_MziControl as Control;

			// The update runs on the owner's UI thread; BeginInvoke queues it without blocking the
			// thread that raised the event.
			if (control != null && control.InvokeRequired)
			{
				control.BeginInvoke(new EventHandler(HandlePropertiesChanged), sender, e);
			}
			else
			{
				Checked = (bool) m_PropertyInfo.GetValue(m_MziControl, null);
				SetImage();
			}
		}

		private void SetImage()
		{
			Image = Checked ? TrueImage : FalseImage;
		}

		private void HandleClick(object sender, EventArgs e)
		{
			m_PropertyInfo.SetValue(m_MziControl, Checked, null);
		}
	}
}
