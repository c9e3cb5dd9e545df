using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;


namespace Solvelin.Ace.UI
{
	/// <summary>
	/// This class sets the language of the controls when they get focus.
	/// </summary>
	[ProvideProperty("Language", typeof(Control)), ExtenderProvidedProperty, MergableProperty(true)]
    public class LanguageManager : Component, IExtenderProvider
	{
		Hashtable m_languages = new Hashtable();

		private System.ComponentModel.Container components;

		/// <summary>
		/// Creates the manager and adds it to the given container.
		/// </summary>
		/// <param name="container">The ComponentLibrary container.</param>
		public LanguageManager(System.ComponentModel.IContainer container)
		{
			container.Add(this);
			InitializeComponent();
		}
        public LanguageManager()
        {
            InitializeComponent();
        }
		/// <summary>
		/// Cleans up the resources on exit.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
            if (disposing && components != null)
            {
                components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method. Don't edit, use the Windows Designer.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		#region IExtenderProvider Members

		/// <inheritdoc />
		public bool CanExtend(object extendee)
		{
			// Only text boxes and combo boxes get the Language property in the designer.
			if (extendee is TextBox)
			{
				return true;
			}
			if (extendee is ComboBox)
			{
				return true;
			}
			return false;
		}

		/// <inheritdoc />
		public LanguageSelection GetLanguage(Control control)
		{
			// An unregistered control gets a selection with an empty language rather than null.
			if (!m_languages.ContainsKey(control))
			{
				return new LanguageSelection(String.Empty);
			}
			else
			{
				return (LanguageSelection) m_languages[control];
			}
		}

		/// <inheritdoc />
		public void SetLanguage(Control control, LanguageSelection value)
		{
			if (m_languages.ContainsKey(control))
			{
				if (value == null)
				{
					control.GotFocus -= control_GotFocus;
				}
				m_languages.Remove(control);
			}
			else
			{
				control.GotFocus += control_GotFocus;
			}

			if (value == null)
			{
				return;
			}

			m_languages.Add(control, value);
		}

		/// <summary>
		/// When any of the languages controls get the focus sets the new language.
		/// </summary>
		/// <param name="sender">The object that generates the event.</param>
		/// <param name="e">TheEventArgs described the event.</param>
		private void control_GotFocus(object sender, EventArgs e)
		{
			Control control = (Control) sender;
			LanguageSelection selection = GetLanguage(control);
			if (selection == null)
			{
				return;
			}
			CultureInfo culture = null;
			try
			{
				// Languages the culture constructor rejects are ignored, and the input language
				// stays as it was.
				culture = new CultureInfo(selection.Language);
			}
			catch (ArgumentException)
			{
                return;
			}
		    // FromCulture returns null when no keyboard layout is installed for the culture. What
		    // happens on assigning that depends on the InputLanguage setter.
		    InputLanguage.CurrentInputLanguage = InputLanguage.FromCulture(culture);
		}

		#endregion

		// ReSharper disable InconsistentNaming
		private bool ShouldSerializeLanguage(Control c)
		{
            // The designer writes the property only for controls that have a stored selection.
            return m_languages.ContainsKey(c);
		}
		// ReSharper restore InconsistentNaming
	}

    /// <summary>
    /// Holder of language selection. Used with LanguageEditor as a UITypeEditor
    /// </summary>
	[Editor(typeof(LanguageEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [System.ComponentModel.TypeConverter(typeof(LanguageSelectionConverter))]
    public class LanguageSelection
    {
        /// <summary>
        /// Current language hex representation
        /// </summary>
        public string m_language = string.Empty;

        /// <summary>
        /// Creates LanguageSelection object with a given 
        /// language hex representation
        /// </summary>
        /// <param name="language"></param>
        public LanguageSelection(string language)
		{
			m_language = language;
		}

        /// <summary>
        /// Current language hex representation
        /// </summary>
		public string Language
		{
			get
			{
				return m_language;
			}
		}

		/// <inheritdoc />
		public override string ToString()
		{
            if (m_language == null)
            {
                return "";
            }
            return m_language;
		}
    }

    /// <summary>
    /// If the property shows in SmartPropertyGrid, then during serialization
    /// this type convert will be used for generating code for the serialization
    /// </summary>
    public class LanguageSelectionConverter : TypeConverter
    {
        /// <inheritdoc/>
        public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        /// <inheritdoc/>
        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, System.Type destinationType)
        {
            if (value is LanguageSelection &&
                (destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor)))
            {
                // The selection is emitted as a call to the string constructor, so
                // designer-generated code rebuilds it from the Language text.
                System.Reflection.ConstructorInfo ci = typeof(LanguageSelection).GetConstructor(new Type[] {typeof(string)});

                string lang = ((LanguageSelection)value).Language;

                return new System.ComponentModel.Design.Serialization.InstanceDescriptor(ci, new object[] { lang });
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// Drop-down editor for a LanguageSelection value
    /// </summary>
    public class LanguageEditor : System.Drawing.Design.UITypeEditor
    {
        /// <inheritdoc />
        public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
		{
			if (context != null)
			{
				return System.Drawing.Design.UITypeEditorEditStyle.DropDown;
			}
			return base.GetEditStyle(context);
		}

        /// <summary>
        /// adds the dropdown control
        /// </summary>
        /// <param name="context"></param>
        /// <param name="provider"></param>
        /// <param name="value"></param>
        /// <returns></returns>
		public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			if (context != null && provider != null)
			{
                System.Windows.Forms.Design.IWindowsFormsEditorService edSvc = 
                    (System.Windows.Forms.Design.IWindowsFormsEditorService) 
                    provider.GetService(typeof(System.Windows.Forms.Design.IWindowsFormsEditorService));
                if (edSvc != null)
				{
					LanguageComboBox lcb = new LanguageComboBox(edSvc);
					// Assumes value is a LanguageSelection. A null value throws here.
					lcb.Language = ((LanguageSelection) value).Language;
                    edSvc.DropDownControl(lcb);
					// Choosing an empty language returns null, which SetLanguage treats as
					// removing the control's selection.
					if (lcb.Language == "")
					{
						return null;
					}
					return new LanguageSelection(lcb.Language);
				}
			}
			return base.EditValue(context, provider, value);
		}
	}
}
