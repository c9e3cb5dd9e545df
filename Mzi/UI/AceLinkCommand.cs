/*
 * Builds a navigation link to one fixed target description and, when executed, hands it to the
 * view that holds the source control. Each read of AceLink creates a new MziLink and copies the
 * listed properties of the source control into it by reflection: into a new DataObject keyed by
 * property type when the data-object flag is set, otherwise into the link's NamedProperties keyed
 * by name. Caption and Image are read through such a freshly built link. Enabled and Visible raise
 * their change events only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Command that navigates the view of a MziControl to a link pointing at the given MziControlDescription,
    /// optionally carrying named properties of the MziControl.
    /// </summary>
    public class AceLinkCommand : ICommand {
        /// <summary>
        /// Never null: the constructor rejects a null target before any field is set.
        /// </summary>
        private MziControlDescription m_Target;
        private IMziControl m_MziControl;
        /// <summary>
        /// Names of properties read from the source control; a null or empty list means nothing is
        /// copied into the link.
        /// </summary>
        private System.Collections.Generic.List<string> m_Properties;
        /// <summary>
        /// When true, values go into a DataObject keyed by property type instead of the link's
        /// NamedProperties.
        /// </summary>
        private bool m_UseDataObject;
        private bool m_Enabled = true;
        private bool m_Visible = true;
        private string m_ToolbarName = ToolBarsManager.DefaultToolbarName;

        public AceLinkCommand(IMziControl aceControl, MziControlDescription target, System.Collections.Generic.List<string> properties, bool useDataObject) {
            if (target == null) {
                throw new AceNullParameterException("target");
            }
            m_Target = target;
            m_MziControl = aceControl;
            m_Properties = properties;
            m_UseDataObject = useDataObject;
        }

        public AceLinkCommand(IMziControl aceControl, MziControlDescription target, System.Collections.Generic.List<string> properties)
            : this(aceControl, target, properties, false) {
        }

        /// <summary>
        /// A new link is built on every read, so property values reflect the control's state at
        /// that moment; Caption and Image also pay for this full build.
        /// </summary>
        public MziLink AceLink {
            get {
                // Default - no data object
                IDataObject dataObject = null;
                // Use a dataobject?
                if (m_UseDataObject) {
                    dataObject = new DataObject();
                }
                MziLink mziLink = new MziLink(m_Target, dataObject);
                mziLink.ParentControl = m_MziControl; 
                // Without a source control there is nothing to reflect on, so the link carries no
                // properties.
                if (m_Properties != null && m_Properties.Count > 0 && m_MziControl != null) {
                    System.Collections.Generic.Dictionary<string, object> np = mziLink.NamedProperties;
                    foreach (string p in m_Properties) {
                        // A name already present is skipped, so a name listed twice is added to
                        // NamedProperties only once.
                        if (!np.ContainsKey(p)) {
                            // Try to fetch a property by name
                            PropertyInfo pi = m_MziControl.GetType().GetProperty(p, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                            if (pi != null) {
                                // Fetch the value from the object
                                object val = pi.GetValue(m_MziControl, null);
                                // Store it according to the use-data parameter
                                if (m_UseDataObject) {
                                    // Two listed properties of the same type share one data
                                    // format, so the later value wins.
                                    dataObject.SetData(pi.PropertyType, val);
                                }
                                else {
                                    np.Add(p, val);
                                }
                            }
                            else {
                                // A missing property is only logged; the link is still returned
                                // without it.
                                Logger.WriteInfo("Cannot find a property {0}", p);
                            }
                        }
                    }
                }
                return mziLink;
            }
        }

        public IMziControl Source {
            get { return m_MziControl; } 
        }

        #region ICommand Members

        public bool Enabled {
            get { return m_Enabled; }
            set {
                // Assigning the current value raises no event.
                if (m_Enabled != value) {
                    m_Enabled = value;
                    if (EnabledChanged != null) 
                        EnabledChanged(this, EventArgs.Empty);
                }
            }
        }
        public event EventHandler EnabledChanged;

        public bool Visible {
            get { return m_Visible; }
            set {
                if (m_Visible != value) {
                    m_Visible = value;
                    if (VisibleChanged != null)
                        VisibleChanged(this, EventArgs.Empty);
                }
            }
        }
        public event EventHandler VisibleChanged;

        public string Caption {
            get { return this.AceLink.MziControlDescription.Name; }
        }

        public System.Drawing.Image Image {
            get { return this.AceLink.MziControlDescription.Image; }
        }

        /// <summary>
        /// Looks up the view holding the source control and navigates it to a freshly built link.
        /// </summary>
        public virtual void Execute() {
            MziControlView mziControlView = MziControlView.GetMziControlView(m_MziControl);
            System.Diagnostics.Trace.Assert(mziControlView != null);
            mziControlView.NavigateTo(this.AceLink);
        }

        public void UnExecute() {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool CanUndo {
            get { return false; }
        }

        public System.Collections.Generic.List<ICommand> SubCommands {
            get { return null; }
        }

        public string ToolbarName { 
            get { return m_ToolbarName; } 
            set { m_ToolbarName = value; } 
        }

        #endregion
    }
}
