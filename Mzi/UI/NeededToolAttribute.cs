using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    ///     Indicates an Ace control that needs a certain tool a toolstrip needs to be selected
    /// </summary>
    /// <remarks>
    ///		In order to represent the type, you can either use the FullName of the type 
    ///		or use assambly qualified name of the type.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class NeededToolAttribute : Attribute
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="aceControlFullTypeName">the full path of the ace control type (must already be loaded
        ///     in the registries)
        /// </param>
        public NeededToolAttribute(string aceControlFullTypeName)
        {
            m_MziControlFullTypeName = aceControlFullTypeName;
        }

        /// <summary>
        ///     The MziControlDescription of the tool that is needed to do work on the control associated
        ///     with this attribute
        /// </summary>
        public MziControlDescription MziControlDescription
        {
            get
            { 
                // The name is resolved on every read, so a tool registered after this attribute
                // was built is still found; the result can be null when the name is not in the
                // registries.
                return MziGui.Application.AceControlsManager.GetMziControlDescription(m_MziControlFullTypeName);
            }
        }

        /// <summary>
        ///     Adds a neededTool dynamically for the type of the given control
        /// </summary>
        /// <param name="control">the control whose type we need to alter so that instances yield the additional
        ///     tool
        /// </param>
        /// <param name="neededToolFullTypeName">the full path of the type of the control that will be the
        ///     needed tool
        /// </param>
        /// <example>
        ///     NeededToolAttribute.AddNeededTool(myObject, "Solvelin.Ace.UI.Toolbars.DrawPathTool;Terrain");
        /// </example>
        public static void AddNeededTool(IMziObject control, string neededToolFullTypeName)
        {
            if (control == null)
            {
                throw new AceNullParameterException("control");
            }

            Type objType = control.GetType();
            MziControlDescription mzcd = AceControlsManager.Instance.GetMziControlDescription(neededToolFullTypeName);
            if (mzcd == null)
            {
                throw new AceException("Bad type name: " + neededToolFullTypeName);
            }

            // One collection per concrete runtime type, created on first use, so the added tool
            // applies to every instance of that type and not only to this control.
            if (!m_ProgramaticNeededTools.ContainsKey(objType))
            {
                m_ProgramaticNeededTools.Add(objType, new MziControlDescriptionCollection());
            }
            MziControlDescriptionCollection mzcdc;
            if (!m_ProgramaticNeededTools.TryGetValue(objType,out mzcdc))
            {
                //wont happen... just so that compiler will be happy...
                throw new AceException("cant happen?");
            }
            // Adding the same tool twice for a type is ignored, so repeated setup calls keep the
            // list free of duplicates.
            if (!mzcdc.Contains(mzcd))
            {
                mzcdc.Add(mzcd);
            }

            // The registry is updated even when no application or bar exists yet; only the page
            // refresh is skipped in that case.
            if (MziGui.Application != null && MziGui.Application.AceBar != null)
            {
                UpdatePageNeededToolsDelegate updatePage = new UpdatePageNeededToolsDelegate(UpdatePageNeededTools);
                // BeginInvoke queues the refresh on the bar's UI thread and returns at once, so
                // the page sees the new tool after this method has returned.
                MziGui.Application.AceBar.BeginInvoke(updatePage, new object[] { control as IMziControl });
            }
        }

        private delegate void UpdatePageNeededToolsDelegate(IMziControl control);

        /// <summary>
        ///     Helper function while adding dynamic needed tools
        /// </summary>
        private static void UpdatePageNeededTools(IMziControl control)
        {
            // Controls that are not Windows Forms controls have no page to refresh, so they are
            // silently skipped.
            Control c = control as Control;
            if (c == null)
            {
                return;
            }

            MziPage page = MziPage.GetPage(c);
            if (page != null)
            {
                page.NeededToolsChanged(control);
            }
        }

        /// <summary>
        ///     Returns the tools that the given object needs
        /// </summary>
        /// <param name="aceObject">the object to inspect</param>
        /// <returns>the needed tools, or null</returns>
        /// <remarks>
        ///     2 kinds of neededTool lists:
        ///         1.  ones that are given in compile time as attributes
        ///         2.  dynamic ones (live-added during setup of form/workspace)
        /// </remarks>
        public static MziControlDescription[] GetNeededTools(IMziObject aceObject)
        {
            if (aceObject == null)
            {
                return null;
            }

            // Inherited attributes are included, so a subclass also needs the tools declared on
            // its base classes.
            Attribute[] aceCommandAttributes = aceObject.GetType().GetCustomAttributes(
                typeof(NeededToolAttribute), true) as Attribute[];
            if (aceCommandAttributes == null)
            {
                return null;
            }

            List<MziControlDescription> result = new List<MziControlDescription>();

            foreach (Attribute attrib in aceCommandAttributes)
            {
                MziControlDescription mzcd = (attrib as NeededToolAttribute).MziControlDescription;
                // Attribute entries are de-duplicated, but the dynamic ones added next are
                // appended as they are, so a tool present in both lists appears twice. A tool the
                // registries do not hold is left out.
                if (mzcd != null && !result.Contains(mzcd))
                {
                    result.Add(mzcd);
                }
            }


            MziControlDescriptionCollection mzcdc;
            // Lookup is by the exact runtime type; tools added for a base type are not returned
            // for a subclass.
            if (m_ProgramaticNeededTools.TryGetValue(aceObject.GetType(),out mzcdc) && mzcdc!=null)
            {
                result.AddRange(mzcdc);
            }
            return result.ToArray();
        }

        /// <summary>
        ///     the full type name of tool that this object needs
        /// </summary>
        private string m_MziControlFullTypeName;

        private static Dictionary<Type, MziControlDescriptionCollection> m_ProgramaticNeededTools = new Dictionary<Type, MziControlDescriptionCollection>();
    }
}
