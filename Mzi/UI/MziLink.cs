/*
 * Describes a control to open from a link: its control description, an optional data object,
 * properties to set by name and the control the link came from. CreateControl builds the control
 * from the description, applies the named properties by reflection and, when data is present,
 * hands it to the control as a simulated drop. MziControlView.NavigateTo calls it and then
 * notifies ParentControl.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Lanralin;
using Trace = System.Diagnostics.Trace;

namespace Solvelin.Ace.UI
{
    public class MziLink
    {
        #region Private vars
        private MziControlDescription m_MziControlDescription;
        private IDataObject m_Data;
        private Dictionary<string, object> m_NamedProperties;
        private IMziControl m_ParentControl;
        /// <summary>
        /// Stored and exposed through CreateBridge; nothing here reads it.
        /// </summary>
        private bool m_CreateBridge = true;
        #endregion

        #region Constructors
        public MziLink(MziControlDescription aceControlDescription, IDataObject data, Dictionary<string, object> namedProperties, IMziControl parentControl)
        {
            m_MziControlDescription = aceControlDescription;
            m_Data = data;
            // A null dictionary is replaced by an empty one, so NamedProperties never returns
            // null.
            if (namedProperties == null)
            {
                m_NamedProperties = new Dictionary<string, object>();
            }
            else
            {
                m_NamedProperties = namedProperties;
            }
            m_ParentControl = parentControl;
        }
        public MziLink(MziControlDescription aceControlDescription, IDataObject data, Dictionary<string, object> namedProperties) :
            this(aceControlDescription, data, namedProperties, null)
        {
        }
        public MziLink(MziControlDescription aceControlDescription, IDataObject data) : this(aceControlDescription, data, null)
        { }
        public MziLink(MziControlDescription aceControlDescription) : this(aceControlDescription, null, null)
        { }
        #endregion

        public MziControlDescription MziControlDescription
        {
            get { return m_MziControlDescription; }
        }

        public IDataObject Data
        {
            get { return m_Data; }
        }

        public Dictionary<string, object> NamedProperties
        {
            get { return m_NamedProperties; }
        }

        #region Create Control
        /// <summary>
        /// Throws when there is no description.
        /// </summary>
        public IMziControl CreateControl()
        {
            if (m_MziControlDescription == null)
                throw new AceException("Invalid AceLink object. Both XmlElement and description are empty");

            IMziControl newControl;
            newControl = m_MziControlDescription.CreateControl();            

            #region Set properties
            if (m_NamedProperties != null)
            {
                Control c = newControl as Control;
                InternalSetPropertyDelegate id = InternalSetProperty;
                // On the control's own thread each property is set at once. From another thread
                // each assignment is queued with BeginInvoke, so it runs after this method
                // returns.
                bool ir = c.InvokeRequired;
                foreach (string key in m_NamedProperties.Keys)
                {
                    if (!ir)
                    {
                        // Public and non-public instance properties both match; a name with no
                        // property is logged and skipped.
                        PropertyInfo process =
                            c.GetType().GetProperty(key, BindingFlags.Instance | BindingFlags.Public |
                                                         BindingFlags.NonPublic);
                        if (process != null)
                        {
                            process.SetValue(c, m_NamedProperties[key], null);
                        }
                        else
                        {
                            Logger.WriteInfo("Cannot find a property {0}", key);
                        }
                    }
                    else if (c.Handle != IntPtr.Zero && c.Created)
                    {
                        c.BeginInvoke(id, newControl, key, m_NamedProperties[key]);
                    }
                    else
                    {
                        Logger.WriteInfo("That's a bit strange. New control is not really created");
                    }
                }
            }
            #endregion

            #region Handle Data
            if (m_Data == null)
            {
                return newControl;
            }
            // Data is handed over by calling the control's non-public OnDragDrop with a
            // DragEventArgs at point 0,0 that allows all effects. If the control type has no such
            // method, the result is null and the created control is discarded.
            MethodInfo dragDrop = newControl.GetType().GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic);
            if (dragDrop == null)
            {
                return null;
            }
            DragEventArgs e = new DragEventArgs(m_Data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            dragDrop.Invoke(newControl, new object[] { e });
            #endregion

            return newControl;
        }

        private delegate void InternalSetPropertyDelegate(Control c, string propName, object propValue);
        /// <summary>
        /// Same lookup as the direct path, run on the control's thread through BeginInvoke.
        /// </summary>
        private static void InternalSetProperty(Control c, string propName, object propValue)
        {
            PropertyInfo process =
              c.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public |
                                                BindingFlags.NonPublic);
            if (process != null)
            {
                process.SetValue(c, propValue, null);
            }
            else
            {
                Logger.WriteInfo("Cannot find a property {0}", propName);
            }
        }
        #endregion

        public IMziControl ParentControl
        {
            get { return m_ParentControl; }
            set { m_ParentControl = value; }
        }      
        public bool CreateBridge
        {
            get { return m_CreateBridge; }
            set { m_CreateBridge = value; }
        }
    }
  
}
