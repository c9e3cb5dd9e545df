using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    ///     represents an object, that was saved in xml format
    /// </summary>
    public class MziObjectTemplate : MziObject
    {
        /// <summary>
        ///     default constructor needed for loading from file
        /// </summary>
        public MziObjectTemplate() : base()
        {
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="aceObject"></param>
        /// <param name="withItems"></param>
        public MziObjectTemplate(string name, IMziObject aceObject, bool withItems):base()
        {
            if(string.IsNullOrEmpty(name))
            {
                throw new AceNullParameterException("name");
            }
            if(aceObject==null)
            {
                throw new AceNullParameterException("aceObject");
            }

            m_Name=name;
            m_ObjectType = aceObject.GetType();

            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlElement = aceObject.GetXmlElement(xmlDoc);

            if (!withItems)
            {
                // The "//" path searches the whole document, so only the first ItemCluster found
                // anywhere in the tree is removed, not every one.
                XmlElement anItemCluster = xmlElement.SelectSingleNode("//ItemCluster") as XmlElement;
                if (anItemCluster != null)
                {
                    XmlNode parent = anItemCluster.ParentNode;
                    if (parent != null)
                    {
                        parent.RemoveChild(anItemCluster);
                    }
                }
            }

            // The Id is blanked so instances made from this template do not reuse the saved
            // object's identity; CreateInstance may set a new one.
            xmlElement.SetAttribute("Id", string.Empty);
            // Data is assigned after Name and type are set because its setter also records the
            // element name as the full type name used by CreateInstance.
            this.Data = xmlElement;

            // The image comes from the control registry for Ace controls and from the general
            // image loader for every other type.
            if (AceControlsManager.IsMziControl(m_ObjectType))
            {
                m_Image = MziControlHelper.GetMziControlImage(m_ObjectType);
            }
            else
            {
                m_Image = Util.ImageLoader.GetImageForType(m_ObjectType);
            }
        }

        #region Properties

        /// <summary>
        ///     The friendly name of a template
        /// </summary>
        [Saveable]
        [GlobalizedCategory("Properties")]
        [DisplayName("שם")]
        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }

        /// <summary>
        ///     the saved xml data of the object
        /// </summary>
        [Saveable]
        [SaveAsElement]
        public System.Xml.XmlElement Data
        {
            get
            {
                if (m_Data != null)
                {
                    return m_Data;
                }

                if (string.IsNullOrEmpty(m_TemplatePath))
                {
                    return null;
                }

                // With a template path set, the element is never cached: every read reloads the
                // file, so each caller gets a fresh copy and edits to it are not kept.
                XmlElement e = Util.XmlFileLoader.Load(m_TemplatePath).DocumentElement.SelectSingleNode("Data") as XmlElement;
                if (e == null)
                {
                    throw new AceException("Cannot find a Data element");
                }

                return e.FirstChild as XmlElement;
            }
            internal set
            {
                if (m_Data == value)
                {
                    return;
                }

                //since we are setting it, it is no longer what it used to be...
                m_Data = null;

                if (value == null)
                {
                    return;
                }

                m_FullTypeName = value.Name;

                // File-backed templates keep no in-memory copy; the getter reads the file instead.
                if (!string.IsNullOrEmpty(m_TemplatePath))
                {
                    return;
                }

                m_Data = value;
            }

        }

        /// <summary>
        ///     the type of the object
        /// </summary>
        public Type ObjectType
        {
            get
            {
                if (m_ObjectType != null)
                {
                    return m_ObjectType;
                }

                // Resolved lazily from the element name stored by Data and then cached; stays null
                // until Data has been set.
                m_ObjectType = AceObjectsCreator.GetType(m_FullTypeName);

                return m_ObjectType;

            }
        }

        /// <summary>
        ///     the full path of the template
        /// </summary>
        public string TemplatePath
        {
            get
            {
                return m_TemplatePath;
            }
            internal set
            {
                m_TemplatePath = value;
            }
        }

        /// <summary>
        ///     the file name of the template
        /// </summary>
        public string TemplateFileName
        {
            get
            {
                if (m_TemplateFileName == null)
                {
                    if (string.IsNullOrEmpty(m_TemplatePath))
                    {
                        return null;
                    }

                    FileInfo fileInfo = new FileInfo(m_TemplatePath);
                    // Only the name part of the path is kept, because Delete looks the template up
                    // by file name in the user's Templates folder.
                    m_TemplateFileName =fileInfo.Name;
                }
        
                return m_TemplateFileName;
            }
            internal set
            {
                m_TemplateFileName= value;
            }
        }
        #endregion

        /// <summary>
        ///     Returns Name
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Name;
        }

        public Image Image
        {
            get
            {
                return MziControlHelper.GetMziControlImage(ObjectType);
            }
        }

        #region Instance Creation and Manipulation

        /// <summary>
        ///     loads an element from a file, incase the filepath points some failure
        ///     a null will be returned
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        static public MziObjectTemplate Load(string filePath)
        {
            if (!AceFile.Instance.FileExists(null,filePath))
            {
                return null;
            }

            MziObjectTemplate itemTemplate = new MziObjectTemplate();
            try
            {
                // The path must be set before loading so that the Data setter, run during loading,
                // keeps only the type name and does not cache the element.
                itemTemplate.TemplatePath = filePath;
                Util.XmlFileLoader.Load(filePath, itemTemplate);
                //we now want to extact the AceElement types in order to make sure we import the
                //correct file for this version of Ace
                //object type is initialized in getter, all we want to do is read the value...
                Type type = itemTemplate.ObjectType;

            }
            catch (Exception e)
            {
                Logger.WriteInfo("Failed to load file {0}. {1}", filePath, e.Message);
                return null;
            }

            return itemTemplate;
        }

        /// <summary>
        ///     override of the method
        /// </summary>
        /// <param name="xmlElement"></param>
        public override void LoadFromElement(XmlElement xmlElement)
        {
            m_Name = xmlElement.GetAttribute("Name");
            XmlElement templateData = xmlElement.SelectSingleNode("Data") as XmlElement;
            if (templateData == null)
            {
                throw new AceException("Cannot find a Data element");
            }

            // Only the first child of Data is taken as the object; a Data element whose first
            // child is text or a comment gives null.
            this.Data = templateData.FirstChild as XmlElement;

        }

        /// <summary>
        ///     Creates an instance out of this prototype. If id is null --> the Id mount point will
        ///     not be changed
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public IMziObject CreateInstance(string id = null)
        {
            IMziObject aceObject = AceObjectsCreator.Create(m_FullTypeName);
            if (aceObject == null)
            {
                return null;
            }

            XmlElement ourData = Data;
            // Setting the Id writes into a copy of the element returned by Data, so the cached
            // element of an in-memory template keeps its own Id for later calls.
            if (ourData != null && id != null)
            {
                ourData = (XmlElement)ourData.CloneNode(true);
                ourData.SetAttribute("Id", id);
            }

            // LoadFromElement is called even when Data is null, for example when no path and no
            // data were ever set.
            aceObject.LoadFromElement(ourData);
            return aceObject;
        }

        /// <summary>
        ///     if the template exists, this method deletes it. The name remains.
        ///     in case we want to save it again.
        /// </summary>
        public void Delete()
        {
            //1. getting the user filepath

            string filePath = AceFile.Instance.FindUserFile(null,this.TemplateFileName, "Templates");

            
            //2. deleting the file
            if (AceFile.Instance.FileExists(null, filePath))
            {
                // Only the user's copy is removed; the template object, its name and its data
                // stay, so it can be saved again.
                AceFile.Instance.TryDelUserFile(null,filePath);
            }
            //3.  done, name remains
        }

        #endregion

        #region IMziObject members

        /// <summary>
        ///     override of base, adds a public delete command...
        /// </summary>
        /// <returns></returns>
        public override List<ICommand> GetCurrentCommands(object caller)
        {
            //first, lets get all other commands, that the base returns
            List<ICommand> commands = base.GetCurrentCommands(caller);
            if(commands==null)
            {
                commands=new List<ICommand>();
            }

            //now let's add a delete command
            if (m_DeleteCommand == null)
            {
                // The command is built once and reused; later calls only refresh its image, and it
                // is appended after whatever the base returns.
                m_DeleteCommand = new AceSimpleCommand("מחק", "Solvelin.Ace.UI.Resources.delete.png;Mzi", this, "Delete", null);
            }
            else
            {
                m_DeleteCommand.RefreshImage();
            }
            commands.Add(m_DeleteCommand);

            return commands;
        }


        #endregion

        #region Members

        //fullTypeName of our data!
        private string m_FullTypeName;

        //name of the template...
        private string m_Name;

        //the data itself!!!
        private XmlElement m_Data = null;

        //the type of this object...
        private Type m_ObjectType;

        //full path of the template
        private string m_TemplatePath;

        //file name of the template
        private string m_TemplateFileName;

        //image of this template
        private Image m_Image;

        //command to allow deleting of the template...
        private AceSimpleCommand m_DeleteCommand;

        #endregion
    }
}
