using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Resources;
using Lanralin;

namespace Solvelin.Ace.UI
{

    /// <summary>
    ///     Attribute that used to determine what is the MenuItem(if any) that 
    ///     represents this property on Main menu
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Property, Inherited = false)]
    public class MziPropertyAttribute : Attribute
    {
        /// <summary>
        ///     default constructor
        /// </summary>
        public MziPropertyAttribute() : this(null, ToolBarsManager.DefaultToolbarName, null, null)
        {
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="toolStripItemType"></param>
        public MziPropertyAttribute(Type toolStripItemType) : this(toolStripItemType, ToolBarsManager.DefaultToolbarName, null, null)
        {
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="toolStripItemType"></param>
        /// <param name="toolbarName"></param>
        public MziPropertyAttribute(Type toolStripItemType, string toolbarName) : this(toolStripItemType, toolbarName, null, null)
        {
            // This check and the assignments below repeat what the four-argument constructor has
            // already done through the chained call.
            if (toolStripItemType != null && !AceToolStripItem.IsAceToolStripItem(toolStripItemType))
            {
                throw new AceException("{0} is not an AceToolStripItem", toolStripItemType.FullName);
            }

            m_ToolStripItemType = toolStripItemType;

            if (string.IsNullOrEmpty(toolbarName))
            {
                toolbarName = ToolBarsManager.DefaultToolbarName;
            }

            // The stored toolbar name is the localized string, so comparisons must use localized
            // names, not the key passed in.
            m_ToolBarName = Util.Locale.GetString(toolbarName);
        }

        /// <summary>
        /// Constructor:
        /// </summary>
        /// <param name="toolStripItemType"></param>
        /// <param name="toolbarName"></param>
        /// <param name="imageLocation">
        ///     Path to an image such as
        ///     "Solvelin.Ace.UI.Resources.general.ico;Common"
        /// </param>
        public MziPropertyAttribute(Type toolStripItemType, string toolbarName, string imageLocation) : this(toolStripItemType, toolbarName, imageLocation, null)
        {
        }


        /// <summary>
        /// Constructor:
        /// </summary>
        /// <param name="imageLocation">
        ///     Path to an image such as
        ///     "Solvelin.Ace.UI.Resources.general.ico;Common"
        /// </param>
        public MziPropertyAttribute(string imageLocation) : this(null, ToolBarsManager.DefaultToolbarName, imageLocation, null)
        {
        }

        //separators used to parse the named properties
        char[] semiColon = new char[] { ';' };
        char[] equalSign = new char[] { '=' };

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="toolStripItemType"></param>
        /// <param name="toolbarName"></param>
        /// <param name="imageLocation">
        ///     Path to an image such as
        ///     "Solvelin.Ace.UI.Resources.general.ico;Common"
        /// </param>
        /// <param name="namedProperties">
        ///     Some commands recieve additonal properties they use for initialization. For example
        ///     AceSimpleCommand recieves a property: MethodName. Another example is the
        ///     set ground tool (tile is much more vague):
        ///     attribute = new MziPropertyAttribute(typeof(AceButtonItem),
        ///            ToolBarsManager.GroundToolName, "Solvelin.Ace.UI.Resources.mousetool.png;Mzi",
        ///            "Type = Solvelin.Ace.UI.LandTool; Argument1 = SelectNone");
        ///     As a result:
        ///     1. seperators are denoted as ;
        ///     2. the structure is KEY=Value parirs. Key as to be a valid identifier. Value cannot include 
        ///     a semi-colon ';' and should be a valid property (string type) of a class type.
        /// </param>
        public MziPropertyAttribute(Type toolStripItemType, string toolbarName,
            string imageLocation, string namedProperties)
        {
            if (toolStripItemType != null && !AceToolStripItem.IsAceToolStripItem(toolStripItemType))
            {
                throw new AceException("{0} is not an AceToolStripItem", toolStripItemType.FullName);
            }

            m_ToolStripItemType = toolStripItemType;

            if (string.IsNullOrEmpty(toolbarName))
            {
                toolbarName = ToolBarsManager.DefaultToolbarName;
            }

            m_ToolBarName = Util.Locale.GetString(toolbarName);

            // A missing image location falls back to the default image, so Image is never left
            // unset by this constructor.
            if (string.IsNullOrEmpty(imageLocation))
            {
                m_Image = Util.ImageLoader.DefaultImage;
            }
            else 
            {
                m_Image = Util.ImageLoader.Load(imageLocation);
            }

            // With no named properties the dictionary stays null, not empty, so callers must check
            // for null.
            if (string.IsNullOrEmpty(namedProperties))
            {
                return;
            }

            m_NamedProperties = new Dictionary<string, string>();
            string[] members = namedProperties.Split(semiColon);
            foreach (string s in members)
            {
                // A pair with more than one '=' gives more than two parts and is dropped, so
                // values cannot contain '='. For example "Type = LandTool" gives key "Type" and
                // value "LandTool".
                string[] keyValue = s.Trim().Split(equalSign);
                if (keyValue.Length != 2)
                {
                    continue;
                }

                string key = keyValue[0].Trim();
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                string val = keyValue[1].Trim();
                if (string.IsNullOrEmpty(val))
                {
                    continue;
                }

                // When a key repeats, the first value wins and later ones are ignored.
                if (m_NamedProperties.ContainsKey(key))
                {
                    continue;
                }
                m_NamedProperties.Add(key, val);
            }
        }

        /// <summary>
        ///     the additional key/value properties, or null if none were given
        /// </summary>
        public Dictionary<string, string> NamedProperties
        {
            get { return m_NamedProperties; }
        }

        /// <summary>
        ///     the image of the command
        /// </summary>
        public Image Image
        {
            get { return m_Image; }
        }

        /// <summary>
        ///     The type of the command to use for the toolstrip
        /// </summary>
        public Type ToolStripItemType
        {
            get { return m_ToolStripItemType; }
        }

        /// <summary>
        ///     the correct toolbar name to use for this command
        /// </summary>
        public string ToolBarName
        {
            get { return m_ToolBarName; }
        }


        /// <summary>
        ///     Returns the attribute of the given property, or null
        /// </summary>
        /// <param name="pi"></param>
        /// <returns></returns>
        static public MziPropertyAttribute GetAttribute(PropertyInfo pi)
        {
            return Util.Reflection.GetAttribute(typeof(MziPropertyAttribute), pi) as MziPropertyAttribute;
        }

        private Dictionary<string, string> m_NamedProperties;

        private Image m_Image;

        private Type m_ToolStripItemType;

        private string m_ToolBarName;
    }
}
