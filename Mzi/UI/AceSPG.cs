/*
 * Property grid that lists an object's reflected properties and lets the user follow object-valued
 * properties as links, with back and forward history. Setting SelectedObject trims the history
 * past the current entry, appends the object and calls InternalSetObject. InternalSetObject
 * rebuilds the grid through BuildGrid, updates the arrow buttons and passes the object to the
 * application's object browser. BuildGrid shows sorted editable rows, styled by
 * CustomizePropertyLook, and then hyperlink rows whose ids index m_LinkedProperties. Clicking a
 * link selects that property's value, and the cycle starts again.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;

using Lanralin;
using Solvelin.Ace.Util;

using VisualHint.SmartPropertyGrid;

namespace Solvelin.Ace.UI
{
    public class AceSPG : VisualHint.SmartPropertyGrid.PropertyGrid
    {
        private object m_SelectedObject;
        private bool m_AdvancedView;

        /// <summary>
        /// Clicked hyperlink ids below this value index m_LinkedProperties. Ids at or above it
        /// index m_Commands after this value is subtracted. BuildGrid also numbers the editable
        /// rows starting from this value.
        /// </summary>
        private const int FirstCommandId = 1000;

        private List<ICommand> m_Commands;

        /// <summary>
        /// Maps each property shown as an editable row to its grid row, so SelectAndFocusProperty
        /// can find it. It is replaced on every build.
        /// </summary>
        private Dictionary<PropertyInfo, PropertyEnumerator> m_PropEnumsCache = new Dictionary<PropertyInfo, PropertyEnumerator>();

        /// <summary>
        /// Properties whose first GlobalizedCategoryAttribute has this localized category name are
        /// shown as editable rows in normal view.
        /// </summary>
        private string m_DetailsCatName = Locale.GetString("Properties");

        // toolbar buttons
        private ToolStripButton m_BackButton = new ToolStripButton();
        private ToolStripButton m_ForwardButton = new ToolStripButton();
        private ToolStripButton m_StyleButton = new ToolStripButton();

        /// <summary>
        /// Object properties shown as links, in build order. A link's grid id is its index in this
        /// list.
        /// </summary>
        private List<PropertyInfo> m_LinkedProperties = new List<PropertyInfo>();
        private List<object> m_History = new List<object>();
        /// <summary>
        /// Position of the displayed object in m_History, or -1 while the history is empty.
        /// </summary>
        private int m_HistoryIndex = -1;

        // Constructor
        public AceSPG()
        {
            // Enable the Right To Left property's value.
            this.RightToLeft = RightToLeft.Yes;

            // Display the comments zone by default.
            this.CommentsVisibility = true;

            // Display the toolbar by default.
            this.ToolbarVisibility = true;

            // Set a tow category display mode.
            this.DisplayMode = DisplayModes.Categorized;

            // T a memory economy, prefer displaying a property's child
            // when its parent property is found.
            this.LazyLoading = true;

            this.ShowDefaultValues = true;

            // Set the comments heigth to 70 pixels.
            this.CommentsHeight = 70;

            this.BackColor = SystemColors.Control;
            this.BorderStyle = BorderStyle.None;
            this.CommentsBackColor = SystemColors.Control;
            this.GridBackColor = Color.Snow;
            this.GridColor = SystemColors.Control;
            this.ReadOnlyForeColor = SystemColors.Control;
            this.ReadOnlyVisual = ReadOnlyVisuals.Disabled;
            this.SelectedNotFocusedBackColor = SystemColors.Control;

            // The custom draw manager paints hyperlink labels underlined in its own link colour.
            this.DrawManager = new AceDrawManager();

            this.Toolbar.AutoSize = true;

            Image img;

            img = new Bitmap(ImageLoader.Load("RightArrow.png"));
            m_BackButton.Image = img;
            m_BackButton.ImageScaling = ToolStripItemImageScaling.None;
            m_BackButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            m_BackButton.Enabled = false;
            m_BackButton.Visible = true;
            m_BackButton.ToolTipText = "הקודם";
            m_BackButton.Click += new EventHandler(HandleBackClick);

            img = new Bitmap(ImageLoader.Load("LeftArrow.png"));
            m_ForwardButton.Image = img;
            m_ForwardButton.ImageScaling = ToolStripItemImageScaling.None;
            m_ForwardButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            m_ForwardButton.Enabled = false;
            m_ForwardButton.Visible = true;
            m_ForwardButton.ToolTipText = "הבא";
            m_ForwardButton.Click += new EventHandler(HandleForwardClick);

            img = new Bitmap(ImageLoader.Load("style.png"));
            m_StyleButton.Image = img;
            m_StyleButton.ImageScaling = ToolStripItemImageScaling.None;
            m_StyleButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            m_StyleButton.Enabled = true;
            m_StyleButton.Visible = true;
            m_StyleButton.ToolTipText = "סגנון";
            m_StyleButton.Click += new EventHandler(HandleStyleClick);

            // The back, forward and style buttons are appended after the grid's built-in toolbar
            // items.
            ToolStripItemCollection tsic = Toolbar.Items;
            tsic.Add(m_BackButton);
            tsic.Add(m_ForwardButton);
            tsic.Add(m_StyleButton);

            // The first two toolbar items are the grid's own ones, which get localized tooltips
            // and custom images for categorized and alphabetical modes.
            tsic[0].ToolTipText = Locale.GetString("Categorized");
            tsic[0].Image = new Bitmap(ImageLoader.Load("sort.png"));
            tsic[0].ImageScaling = ToolStripItemImageScaling.None;

            tsic[1].ToolTipText = Locale.GetString("Alphabetical");
            tsic[1].Image = new Bitmap(ImageLoader.Load("AtoZ.png"));
            tsic[1].ImageScaling = ToolStripItemImageScaling.None;

            // Link rows only take effect through this handler, which either navigates or runs a
            // command.
            this.HyperLinkPropertyClicked += new HyperLinkPropertyClickedEventHandler(HandleHyperLinkPropertyClicked);
        }

        private void HandleBackClick(object sender, EventArgs e)
        {
            GoBack();
        }

        private void GoBack()
        {
            // Does nothing on the first entry or an empty history. It calls InternalSetObject
            // directly, so moving back leaves the history list intact.
            if (m_HistoryIndex <= 0)
                return;
            m_HistoryIndex--;
            InternalSetObject(m_History[m_HistoryIndex]);
        }

        private void HandleForwardClick(object sender, EventArgs e)
        {
            GoForward();
        }
        private void HandleStyleClick(object sender, EventArgs e)
        {
            // Opens the application's style dialog for the object currently shown.
            MziGui.Application.ShowColorRefDialog(m_SelectedObject);
        }

        private void GoForward()
        {
            //on the last location
            if (m_HistoryIndex < 0 || m_HistoryIndex > m_History.Count - 1)
                return;
            // Like GoBack, this moves the index without trimming or appending history.
            m_HistoryIndex++;
            InternalSetObject(m_History[m_HistoryIndex]);
        }

        private void SetButtonsStatus()
        {
            // Example: with three entries and index 1, back and forward are both enabled. With
            // index 2 only back is enabled. With index -1 neither is.
            m_BackButton.Enabled = (m_HistoryIndex > 0);
            m_ForwardButton.Enabled = (m_HistoryIndex >= 0 && m_HistoryIndex < m_History.Count - 1);
        }

        private void HandleHyperLinkPropertyClicked(object sender, PropertyHyperLinkClickedEventArgs e)
        {
            int propId = e.PropertyEnum.Property.Id;

            // Example: a link built at index 2 arrives with id 2 and reads m_LinkedProperties[2].
            // An id of 1003 would run m_Commands[3].
            if (propId < FirstCommandId)
            {
                // The value is read from the object shown now, and it goes through the
                // SelectedObject setter, so following a link adds a history entry.
                object objValue = m_LinkedProperties[e.PropertyEnum.Property.Id].GetValue(m_SelectedObject, null);
                SelectedObject = objValue;
            }
            else
            {
                m_Commands[propId - FirstCommandId].Execute();
            }
        }

        public PropertyEnumerator AppendAceHyperLinkProperty(
            PropertyEnumerator underCategory,
            int id,
            string propName,
            string comment)
        {
            // Only categorized mode is accepted, since the property is added under a category
            // enumerator.
            if (DisplayMode != DisplayModes.Categorized)
                throw new AceException("Properties can only be inserted in categorized mode.");
            Property prop = new AcePropertyHyperLink(id);
            prop.DisplayName = propName;
            prop.Comment = comment;
            prop.ParentGridInternal = this;

            InternalGrid grid = this.InternalGrid as InternalGrid;
            PropertyEnumerator leaf = grid.AddPropertyUnder(underCategory, prop); // by default it is displayed...
            // When an ancestor is already disabled, the new link is disabled as well, so it
            // matches its category.
            if (grid.IsAncestorDisabled(leaf))
                prop.Enable(leaf, false, true/*enable parent*/, true); // Disable parents
            grid.CheckScrollbar();
            OnPropertyCreated(new PropertyCreatedEventArgs(leaf));

            // We must return the Leaf and not the Property because 
            // the Leaf is used as an index in the grid. 
            return leaf;
        }

        private void BuildGrid(object dataObject)
        {
            // The grid and link list are cleared before the null check, so a null object leaves an
            // empty grid with no stale links.
            Clear();
            m_LinkedProperties.Clear();

            if (dataObject == null)
                return;

            ////counter for each property we insert
            m_PropEnumsCache = new Dictionary<PropertyInfo, PropertyEnumerator>();
            // A fresh image list means the image indices set by CustomizePropertyLook start again
            // from zero on each build.
            DisplayMode = DisplayModes.Categorized;
            ImageList = new ImageList();
            ImageList.ColorDepth = ColorDepth.Depth32Bit;

            List<PropertyInfo> props = new List<PropertyInfo>(dataObject.GetType().GetProperties());

            // An object with no public properties gets no categories at all.
            if (props.Count == 0)
                return;

            // The first root category is titled with the object's ToString text after
            // MLRenderer.GetInnerText.
            PropertyEnumerator bigCat = AppendRootCategory(1, String.Format("{0}", MLRenderer.GetInnerText(dataObject.ToString())));
            int propIndex = FirstCommandId;

            // Both sections follow this order, because the link list is filled inside the same
            // loop.
            props.Sort(delegate (PropertyInfo pi1, PropertyInfo pi2) { return string.Compare(GetDisplayName(pi1), GetDisplayName(pi2)); });

            PropertyEnumerator propEnum = null;

            //collect all properties, including inherited ones
            foreach (PropertyInfo pi in props)
            {
                try
                {
                    GlobalizedCategoryAttribute[] gcas = pi.GetCustomAttributes(typeof(GlobalizedCategoryAttribute), true) as GlobalizedCategoryAttribute[];
                    // In advanced view every property becomes an editable row, so nothing reaches
                    // the link branch and no link category is built.
                    if ((gcas != null && gcas.Length > 0 && gcas[0].Category == m_DetailsCatName) || (m_AdvancedView))
                    {
                        string propName = GetDisplayName(pi);
                        string description = GetDescription(pi);
                        propEnum = AppendProperty(bigCat, propIndex++, propName, dataObject, pi.Name, description);
                        CustomizePropertyLook(pi, propEnum);

                        // Only editable rows are cached. Link rows cannot be focused through
                        // SelectAndFocusProperty.
                        m_PropEnumsCache[pi] = propEnum;
                    }
                    else
                    {
                        // A property outside the details category becomes a link only when its
                        // AceObjectAttribute reports IsAceObject. Other properties are left out of
                        // the grid.
                        AceObjectAttribute attribute = Util.Reflection.GetAttribute(typeof(AceObjectAttribute), pi) as AceObjectAttribute;
                        if (attribute != null && attribute.IsAceObject)
                        {
                            m_LinkedProperties.Add(pi);
                        }
                    }
                }
                catch (MemberAccessException mae)
                {
                    // A failing property is logged and skipped, and the remaining properties are
                    // still added.
                    AceLogger.WriteException(mae, String.Format("Failed to handle property {0}", pi.Name));
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, String.Format("Failed to handle property {0}", pi.Name));
                }
            }//foreach (PropertyInfo pi in props)

            //property links
            if (m_LinkedProperties.Count > 0)
            {
                // Links get a second root category, created only when at least one link exists.
                bigCat = AppendRootCategory(2, "תכונות מורכבות");
                for (int i = 0; i < m_LinkedProperties.Count; i++)
                {
                    PropertyInfo pi = m_LinkedProperties[i];
                    string propName = GetDisplayName(pi);
                    string description = GetDescription(pi);
                    // The id is the loop index, and the click handler uses it to read the same
                    // entry of m_LinkedProperties.
                    propEnum = AppendAceHyperLinkProperty(bigCat, i, propName, description);
                }
            }

            // The last row appended, editable or link, is scrolled into view.
            if (propEnum != null) EnsureVisible(propEnum);

            AdjustLabelColumn();
        }

        private void CustomizePropertyLook(PropertyInfo pi, PropertyEnumerator propEnum)
        {
            //Image for each property.
            string imageLocation = GetPropertyImage(pi);
            if (!String.IsNullOrEmpty(imageLocation))
            {
                // Each image is appended to the grid's shared list, and its index is the last
                // position at the time of adding.
                ImageList.Images.Add(ImageLoader.Load(imageLocation));
                propEnum.Property.ImageIndex = ImageList.Images.Count - 1;
            }

            //Default look is textbox.
            //Process the booleans
            if (pi.PropertyType == typeof(bool))
            {
                // Both boolean states get an empty display string, and a checkbox feel and look
                // replace the default textbox.
                propEnum.Property.Value.SetAttribute(new PropertyValueDisplayedAsAttribute(new string[] { "", "" }));
                propEnum.Property.Feel = GetRegisteredFeel("checkbox");
                propEnum.Property.Look = new PropertyCheckboxLook();
            }
            else if (pi.PropertyType.IsEnum)
            {
                string[] displayValues;
                ImageList il;
                // The display strings are always applied, but the list editor with images is used
                // only when each enum value produced an image.
                GetEnumMetaData(pi.PropertyType, out displayValues, out il);
                propEnum.Property.Value.SetAttribute(new PropertyValueDisplayedAsAttribute(displayValues));
                if (displayValues != null && il != null)
                {
                    // Example: a three-value enum with images on only two fields gives two images
                    // against three strings, so the default editor stays.
                    if (il.Images.Count == displayValues.Length)
                    {
                        // Change the editor type.
                        propEnum.Property.Feel = GetRegisteredFeel("list");
                        propEnum.Property.Value.ImageList = il;
                    }
                }
            }
        }

        private void GetEnumMetaData(Type enumType, out string[] displayValues, out ImageList il)
        {
            // This enum gets four localized names in None, Text, Image, ImageAndText order and no
            // image list, so it never gets the image list editor.
            if (enumType == typeof(System.Windows.Forms.ToolStripItemDisplayStyle))
            {
                displayValues = new string[4];
                int i = 0;
                displayValues[i++] = Ace.UI.Properties.Heb.ToolStripItemDisplayStyleNone;
                displayValues[i++] = Ace.UI.Properties.Heb.ToolStripItemDisplayStyleText;
                displayValues[i++] = Ace.UI.Properties.Heb.ToolStripItemDisplayStyleImage;
                displayValues[i++] = Ace.UI.Properties.Heb.ToolStripItemDisplayStyleImageAndText;
                il = null;
            }
            else
            {
                List<object> enumValues = new List<object>();
                foreach (object enumValue in Enum.GetValues(enumType))
                {
                    enumValues.Add(enumValue);
                }
                // Boxed enum values are sorted by their numeric values, and display strings and
                // images follow that order.
                enumValues.Sort();

                displayValues = new string[enumValues.Count];
                il = new ImageList();
                il.ColorDepth = ColorDepth.Depth32Bit;
                int i = 0;
                foreach (object enumValue in enumValues)
                {
                    displayValues[i] = GetFieldEnumDisplayName(enumValue);
                    string imagePath = GetEnumValueImage(enumValue);
                    if (!String.IsNullOrEmpty(imagePath))
                    {
                        // Values without an image attribute add nothing here, which leaves the
                        // image count below the string count.
                        il.Images.Add((Bitmap)ImageLoader.Load(imagePath));
                    }
                    i++;
                }
            }
        }

        public void SelectAndFocusProperty(PropertyInfo pi)
        {
            // Only properties declared by the selected object's exact runtime type are accepted. A
            // property declared on a base class is ignored.
            if (SelectedObject == null ||
                pi.DeclaringType != SelectedObject.GetType())
                return;

            PropertyEnumerator propEnum;
            if (m_PropEnumsCache.TryGetValue(pi, out propEnum))
                SelectAndFocusProperty(propEnum, true);
        }

        public void ResetToDefaultValue()
        {
            PropertyEnumerator propEnum = SelectedPropertyEnumerator;
            // Does nothing when no row is selected or the row has no value.
            if (propEnum == null ||
                propEnum.Property == null ||
                propEnum.Property.Value == null)
                return;

            propEnum.Property.Value.ResetToDefaultValue();
        }

        /// <summary>
        /// Rebuilds from the current object without touching history, for example after
        /// AdvancedView changes.
        /// </summary>
        public void RebuildGrid()
        {
            BuildGrid(m_SelectedObject);
        }

        private static string GetPropertyImage(PropertyInfo pi)
        {
            // Only the first matching attribute, inherited ones included, counts. An empty string
            // means no image.
            AceObjectImageAttribute[] attribs = pi.GetCustomAttributes(typeof(AceObjectImageAttribute), true) as AceObjectImageAttribute[];
            if (attribs == null || attribs.Length == 0)
                return String.Empty;

            return attribs[0].LocationString;
        }

        private static string GetDescription(PropertyInfo pi)
        {
            DescriptionAttribute[] attribs = pi.GetCustomAttributes(typeof(DescriptionAttribute), true) as DescriptionAttribute[];
            if (attribs == null || attribs.Length == 0)
                return String.Empty;

            return attribs[0].Description;
        }

        /// <summary>
        /// Falls back to the property's code name when no display name is found.
        /// </summary>
        private static string GetDisplayName(PropertyInfo pi)
        {
            string displayName = Solvelin.Ace.Util.Reflection.GetDisplayName(pi);
            if (String.IsNullOrEmpty(displayName))
                return pi.Name;

            return displayName;
        }

        private static string GetEnumValueImage(object value)
        {
            Type t = value.GetType();
            object[] Attributes;
            // The attribute is read from the enum field that matches the value's name. Inherited
            // attributes are not checked.
            Attributes = t.GetField(Enum.GetName(t, value)).GetCustomAttributes(typeof(AceObjectImageAttribute), false);
            if (Attributes.GetLength(0) == 0)
                return String.Empty;

            return ((AceObjectImageAttribute)Attributes[0]).LocationString;
        }

        private static string GetFieldEnumDisplayName(object value)
        {
            string fieldDisplayName = null;
            Type t = value.GetType();
            FieldInfo fi = t.GetField(Enum.GetName(t, value));
            object[] attribs = fi.GetCustomAttributes(typeof(EnumDisplayNameAttribute), false);
            // Precedence is EnumDisplayNameAttribute, then DisplayNameAttribute, then
            // DescriptionAttribute. Only the first attribute found is used, so an empty one falls
            // through to the field name rather than to the next attribute.
            if (attribs != null && attribs.Length > 0)
            {
                fieldDisplayName = ((EnumDisplayNameAttribute)attribs[0]).EnumDisplayName;
            }
            else
            {
                attribs = fi.GetCustomAttributes(typeof(DisplayNameAttribute), false);
                if (attribs != null && attribs.Length > 0)
                {
                    fieldDisplayName = ((DisplayNameAttribute)attribs[0]).DisplayName;
                }
                else
                {
                    attribs = fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                    if (attribs != null && attribs.Length > 0)
                    {
                        fieldDisplayName = ((DescriptionAttribute)attribs[0]).Description;
                    }
                }
            }
            if (String.IsNullOrEmpty(fieldDisplayName))
            {
                return fi.Name;
            }
            else
                return fieldDisplayName;
        }

        #region Properties

        public bool AdvancedView
        {
            get { return m_AdvancedView; }
            // Hides or shows the history buttons only. The grid keeps its layout until the next
            // build.
            set
            {
                m_AdvancedView = value;
                m_BackButton.Visible = !m_AdvancedView;
                m_ForwardButton.Visible = !m_AdvancedView;
            }
        }

        public override object SelectedObject
        {
            get { return m_SelectedObject; }
            // Example: with history [A, B, C] and index 1 after one Back, selecting D drops C and
            // gives [A, B, D] with index 2. The first selection removes a range of length zero
            // from the empty list.
            set
            {
                // Reselecting the current object adds no history entry. A new selection drops
                // the forward entries and is appended after the current one.
                if (m_SelectedObject == value)
                    return;

                //update history before stting
                m_History.RemoveRange(m_HistoryIndex + 1, m_History.Count - m_HistoryIndex - 1);
                m_History.Add(value);
                m_HistoryIndex = m_History.Count - 1;
                InternalSetObject(value);
            }
        }

        private void InternalSetObject(object value)
        {
            // The field is set before the rebuild because RebuildGrid reads it.
            m_SelectedObject = value;
            RebuildGrid();
            SetButtonsStatus();
            // The object browser is told of every change, including back, forward and null
            // selections.
            MziGui.Application.ObjectBrowser.ReferencedObject = value;
        }

        #endregion

        internal void ClearHistory()
        {
            // The displayed object stays, so selecting that same object afterwards still adds no
            // history entry. Both arrow buttons end up disabled.
            m_History.Clear();
            m_HistoryIndex = -1;
            SetButtonsStatus();
        }
    }
}
