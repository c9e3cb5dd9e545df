/*
 * Marks a method as a UI command and resolves its display data once, when the attribute is built.
 * The caption goes through Locale, the image is loaded by ImageLoader with a fallback, and the
 * toolbar name falls back to the ToolBarsManager default.
 */
using System;
using System.Drawing;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace.Util;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class AceCommandAttribute : Attribute
    {
        string m_Caption;
        Image m_Image;
        string m_ToolbarName;
        
		public AceCommandAttribute(string caption, string imageLocation, string toolbarName)
		{
            if (string.IsNullOrEmpty(caption))
                throw new AceNullParameterException("caption");
            
            // The caption is localized here, so Caption returns the translated text rather than
            // the string written in the attribute.
            this.m_Caption = Locale.GetString(caption);

            // The default image is set before the load is tried. A failed load leaves that default
            // in place and is logged at info level, not thrown.
            this.m_Image = ImageLoader.DefaultImage;
            if (!string.IsNullOrEmpty(imageLocation))
                try
                {
                    this.m_Image = ImageLoader.Load(imageLocation);
                }
                catch (Exception e)
                {
                    Lanralin.Logger.WriteInfo("Cannot load image from location {0}. {1}.", imageLocation, e.Message);
                }

            // Same default-first pattern: only a non-empty toolbar name replaces the default, and
            // it is localized.
            this.m_ToolbarName = ToolBarsManager.DefaultToolbarName;
            if (!string.IsNullOrEmpty(toolbarName))
                this.m_ToolbarName = Locale.GetString(toolbarName);
		}

        public AceCommandAttribute(string caption, string imageLocation)
            : this(caption, imageLocation, null) {}

        public AceCommandAttribute(string caption)
            : this(caption, null, null) {}

        public string Caption
        {
            get {return this.m_Caption;}
        }

        public Image Image
        {
            get {return this.m_Image;}
        }

        public string ToolbarName
        {
            get { return this.m_ToolbarName; }
        }
    }
}
