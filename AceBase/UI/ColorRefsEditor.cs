/*
 * Lets the user edit the color references of a skin's RefGroups, either for one AceControlBase
 * (choosing, cloning and renaming its group) or for the skin as a whole. The three-argument
 * constructor stores the skin root, the saved skin XML and the styled object. Load calls LoadAll,
 * which fills the group combo through InitGroupsListControl and the owner-drawn list through
 * SetColorRefGroupItems. A double-click or a context-menu paste writes a color into the ColorRef
 * XML element and the current skin, then notifies the skin manager and restyles the form. Choosing
 * the "new" entry reloads the saved skin and clones a group; onReload keeps these rebuilds from
 * re-entering one another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Solvelin;
using Lanralin;

namespace Solvelin.Ace.UI {
    public partial class ColorRefsEditor : MziForm
    {
        /// <summary>
        /// Wires the controls, the color picker, the key shortcut and the context menu, then styles
        /// the form. The editing constructor chains here, so this ApplySkin runs before m_SkinRoot
        /// or m_AceControl is set and uses only the current skin. CreateContextMenu comes first so
        /// that SetMenuColors at the end of ApplySkin finds m_Menu.
        /// </summary>
        public ColorRefsEditor()
        {
            InitializeComponent();
            // The picker's change event is the only route by which a color picked after a
            // double-click reaches the XML and the skin; see HandleSelectedColorChanged.
            webColorPicker1.SelectedColorChanged += HandleSelectedColorChanged;
            m_ColorRefs.KeyDown += HandleKeyDown;
            m_ColorRefGroupsList.KeyDown += HandleKeyDown;
            CreateContextMenu();
            ApplySkin();
        }

        /// <summary>
        /// Shared by the list and the group combo: only Ctrl+Alt+S does anything, and it exports
        /// every group as its own skin file.
        /// </summary>
        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.Alt && e.KeyCode == Keys.S)
            {
                CreateAllSkins();
            }
        }

        /// <summary>
        /// Walks every RefGroup of the current skin's document and exports each one through
        /// CreateSkinFromRefGroup. The group's Name and Text, the skin root's Name attribute and
        /// the current skin's Name are passed along, so the old default group can be renamed to the
        /// skin root's name.
        /// </summary>
        private void CreateAllSkins()
        {
            XmlDocument xdoc = AceSkinManager.Instance.CurrentSkin.XmlDoc;
            XmlNodeList list = xdoc.SelectNodes("AceSkin/RefGroups/RefGroup");
            foreach (XmlNode n in list)
            {
                XmlElement e = n as XmlElement;
                CreateSkinFromRefGroup(xdoc, e.GetAttribute("Name"), e.GetAttribute("Text"), (xdoc.SelectSingleNode("AceSkin") as XmlElement).GetAttribute("Name"), AceSkinManager.Instance.CurrentSkin.Name);
            }
        }

        /// <summary>
        /// Writes a copy of the skin in which group name becomes "default" and the former default
        /// takes defname and defFileName. The file is named from the group's Text. Example: root
        /// Name "Dark" and group "g3" with Text "Blue" give "Blue.skin", with root Name "g3", g3
        /// renamed "default", and the old default renamed "Dark" with Text set to the current skin
        /// name. The "default" group itself is skipped.
        /// </summary>
        void CreateSkinFromRefGroup(XmlDocument doc, string name, string fileName, string defname, string defFileName)
        {
            if (name == "default")
            {
                return;
            }

            // All edits go to this clone, so the live skin document stays unchanged.
            XmlDocument nxdoc = doc.Clone() as XmlDocument;
            XmlElement root = nxdoc.SelectSingleNode("AceSkin") as XmlElement;
            // Both groups are looked up before any renaming. Once curg is renamed to "default", a
            // lookup by that name could match either element.
            XmlElement defg = nxdoc.SelectSingleNode("AceSkin/RefGroups/RefGroup[@Name='default']") as XmlElement;
            XmlElement curg = nxdoc.SelectSingleNode(string.Format("AceSkin/RefGroups/RefGroup[@Name='{0}']", name)) as XmlElement;
            root.SetAttribute("Name", name);
            curg.SetAttribute("Name", "default");
            curg.SetAttribute("Text", "ראשי");
            defg.SetAttribute("Name", defname);
            defg.SetAttribute("Text", defFileName);
            // The file goes under "Skins", with ".skin" added to the group's Text.
            AceFile.Instance.TryWriteUserXmlFile(null, nxdoc, "Skins", fileName  + ".skin");
        }

        /// <summary>
        /// Upper limit on the skin's ColorRefs count. InitGroupsListControl offers the "new" entry
        /// only while the count is below it.
        /// </summary>
        public static int MaxRefGroups { get { return 100; } }

        /// <summary>
        /// root is the skin XML the list reads from, savedSkin is the skin XML text that
        /// ReSetToOriginalValues reloads, and obj is the styled object. Only an AceControlBase gets
        /// per-control group selection.
        /// </summary>
        public ColorRefsEditor(XmlNode root, string savedSkin, object obj) : this()
            {
            SavedSkin = savedSkin;
            m_SkinRoot = root;
            m_ObjectControl = obj;
            m_AceControl = m_ObjectControl as AceControlBase;
            // The apply-to-all checkbox starts hidden. It is shown only for control types that
            // SetControlAllWindows accepts.
            m_AllControlsChk.Visible = false;
            if (m_AceControl != null)
                {
                // A PrivateColorRef that names a group missing from the skin, or the default
                // group, is reset to null. So m_OrgRefName is null whenever the control uses the
                // default group, and LoadAll maps null back to DefaultGroupName.
                if ((m_AceControl.PrivateColorRef != null) && (!AceSkinManager.Instance.CurrentSkin.ColorRefs.ContainsKey(m_AceControl.PrivateColorRef)))
                    m_AceControl.PrivateColorRef = null;
                if (m_AceControl.PrivateColorRef == RefDictionary.DefaultGroupName)
                    m_AceControl.PrivateColorRef = null;
                m_OrgRefName = m_AceControl.PrivateColorRef;
                // The style id is derived from the control's runtime type name, the same way as in
                // CleanGuiLineItems.
                string typeId = m_AceControl.GetType().ToString() - (rx)".*\\." / "";
                SetControlAllWindows(typeId);
                }
            }

        /// <summary>
        /// The test is a substring match on one comma-separated string. Any styleId contained in it
        /// matches, e.g. both "Chart" and "YieldCurveControl".
        /// </summary>
        void SetControlAllWindows(string styleId)
        {
            string all = "Chart, FieldsGraphControl, YieldCurveControl";
            m_AllControlsChk.Visible = (all.Contains(styleId));
        }

        /// <summary>
        /// Styles the form from the StyleEdit draw styles of the current skin: the base style for
        /// the form and the info label, "Styles" for the list, "Buttons" for the five buttons, then
        /// the menu colors. It runs again after every color or size change, so the editor tracks
        /// the skin it is editing.
        /// </summary>
        void ApplySkin()
        {
            string name = typeof(StyleEdit).Name;
            AceSkin skin = AceSkinManager.Instance.CurrentSkin;
            DrawStyle ds = skin.GetDrawStyle(name, null, null, null, "");
            SizeF sz = this.CreateGraphics().MeasureString("W", ds.Font);
            // Row height follows the measured height of "W" in the base font, with a floor of 15.
            // A 13.6 px font keeps 15 and an 18.2 px font gives 18.
            m_ColorRefs.ItemHeight = Math.Max((int)sz.Height, 15);
            ApplySkin(this, ds);
            ApplySkin(m_InfoLabel, ds);
            DrawStyle styles = skin.GetDrawStyle(name, null, null, null, "Styles");
            ApplySkin(m_ColorRefs, styles);
            DrawStyle dsbtns = skin.GetDrawStyle(name, null, null, null, "Buttons");
            m_CancelBtn.ForeColor = m_OkBtn.ForeColor = m_AdvanceBtn.ForeColor = m_FontInc.ForeColor = m_FontDis.ForeColor = dsbtns.ForeColor;
            m_CancelBtn.BackColor = m_OkBtn.BackColor = m_AdvanceBtn.BackColor = m_FontInc.BackColor = m_FontDis.BackColor = dsbtns.BackColor;
            m_CancelBtn.Font = m_OkBtn.Font = m_AdvanceBtn.Font = m_FontInc.Font = m_FontDis.Font = dsbtns.Font;
            SetMenuColors();
        }

        void ApplySkin(Control c, DrawStyle ds)
        {
            c.ForeColor = ds.ForeColor;
            c.BackColor = ds.BackColor;
            c.Font = ds.Font;
        }

        /// <summary>
        /// The first fill uses the group the control had on opening, with no clone.
        /// </summary>
        private void ColorRefsEditor_Load(object sender, System.EventArgs e)
        {
            LoadAll(m_OrgRefName, false);
        }

        /// <summary>
        /// Rebuilds the combo and the list for baseRefName, first cloning a new group when cloneNew
        /// is set. onReload stays set for the whole rebuild, so the SelectedIndexChanged raised
        /// when InitGroupsListControl sets SelectedItem returns at once and cannot start another
        /// reload. The finally clears the flag even on the early return for a null m_SkinRoot.
        /// </summary>
        private void LoadAll(string baseRefName, bool cloneNew)
        {
            if (onReload)
                return;
            try
            {
                onReload = true;
                m_ColorRefs.Items.Clear();
                if (m_SkinRoot == null)
                    return;
                
                // The clone source is the group shown before this call, falling back to
                // baseRefName. Picking "new" while viewing "g2" clones "g2", even though
                // m_ColorRefName is then reset to the original group.
                string starter = m_ColorRefName;
                if (string.IsNullOrEmpty(starter))
                    starter = baseRefName;
                m_ColorRefName = baseRefName;
                if (string.IsNullOrEmpty(m_ColorRefName))
                    m_ColorRefName = RefDictionary.DefaultGroupName;

                XmlNode newXmlGroup = null;
                // CreateNewColorRefGroup sets m_ColorRefName to the clone's name, which
                // InitGroupsListControl then matches as the selected group.
                if (cloneNew)
                    newXmlGroup = CreateNewColorRefGroup(starter);
                InitGroupsListControl(newXmlGroup);
                SetColorRefGroupItems(m_ColorRefName);
            }
            finally
            {
                onReload = false;
            }
        }

        /// <summary>
        /// Drops every unsaved edit by reloading SavedSkin, then reloads from the original group.
        /// With newGroup set, a fresh clone is built on the restored skin, so at most one new group
        /// exists at a time and picking "new" discards earlier color changes.
        /// </summary>
        private void ReloadAll(bool newGroup)
        {
            string basestr = m_OrgRefName;
            ReSetToOriginalValues();
            LoadAll(basestr, newGroup);
        }

        /// <summary>
        /// Loads SavedSkin into the current skin, then re-reads m_SkinRoot from its document so
        /// later XPath lookups use the reloaded XML. It also gives the control its original group
        /// again.
        /// </summary>
        void ReSetToOriginalValues()
        {
            AceSkinManager.Instance.CurrentSkin.LoadXml(SavedSkin);
            m_SkinRoot = AceSkinManager.Instance.CurrentSkin.XmlDoc.DocumentElement;
            if (m_AceControl != null)
                m_AceControl.PrivateColorRef = m_OrgRefName;
        }

        /// <summary>
        /// Combo entry: Name is the group key used in XPath lookups and PrivateColorRef, and Text
        /// is what the combo shows through ToString.
        /// </summary>
        class ComboGroupItem
        {
            public string Name;
            public string Text;

            public ComboGroupItem(string name, string text)
            {
                Name = name;
                Text = text;
            }
            public override string ToString()
            {
                return Text;
            }
        }

        /// <summary>
        /// Fills the group combo from the RefGroup elements and selects one. When newXmlGroup is
        /// given, the group matching m_ColorRefName (the clone) is not listed; the "new" entry
        /// stands for it and the name box shows its Text. If m_ColorRefName is not found, the
        /// default group, or else the first item, is selected and written to the control. The combo
        /// and its label appear only when editing a control.
        /// </summary>
        private void InitGroupsListControl(XmlNode newXmlGroup)
        {
            bool isNew = (newXmlGroup != null);
            m_ColorRefGroupsList.Items.Clear();
            if (m_SkinRoot == null)
                return;
            m_NewGroupText.Visible = m_NewGroupLabel.Visible = false;
            m_NewGroupText.Tag = null;
            // The path is relative to the parent of m_SkinRoot, so every RefGroup under that
            // parent is found, not only those beneath the root element.
            XmlNodeList nodeList = m_SkinRoot.SelectNodes("..//RefGroup");
            ComboGroupItem selected = null;
            ComboGroupItem defaultr = null;
            foreach (XmlNode node in nodeList)
            {
                string name = null;
                string text = null;

                if (node.Attributes["Name"] != null)
                    name = node.Attributes["Name"].Value;
                if (node.Attributes["Text"] != null)
                    text = node.Attributes["Text"].Value;
                else
                    text = name;
                if (name != null)
                {
                    bool visible = true;
                    // A missing or unparsable Visible attribute counts as visible; only a parsable
                    // false hides the group. Visible="no" fails to parse and is shown, while
                    // Visible="False" is hidden.
                    if ((node.Attributes["Visible"] == null)  || !bool.TryParse(node.Attributes["Visible"].Value, out visible) || visible)
                    {
                        ComboGroupItem item = new ComboGroupItem(name, text);
                        if (item.Name == RefDictionary.DefaultGroupName)
                            defaultr = item;
                        if (item.Name == m_ColorRefName)
                        {
                            selected = item;
                            if (!isNew)
                                AddGroupItem(item);
                        }
                        else
                        {
                            AddGroupItem(item);
                        }
                    }
                }
            }
            // Checked before the "new" entry is added, so a skin with no visible groups makes the
            // form show a message and close.
            if (m_ColorRefGroupsList.Items.Count == 0)
            {
                AceMessageBox.Show(Text, @"לא ניתן לערוך סגנון ישן");
                Close();
                return;
            }
            // With 100 or more groups in the skin, no "new" entry is offered.
            if ((m_AceControl != null) && (AceSkinManager.Instance.CurrentSkin.ColorRefs.Count < MaxRefGroups))
                AddGroupItem(m_NewGroupItem);
            if (selected == null)
            {
                if (defaultr != null)
                    selected = defaultr;
                else
                    selected = m_ColorRefGroupsList.Items[0] as ComboGroupItem;
                // Keeps the control in step with the fallback selection.
                if (m_AceControl != null)
                    m_AceControl.PrivateColorRef = selected.Name;
                m_ColorRefName = selected.Name;
            }
            else if (isNew)
            {
                // The clone's Text is shown for editing, and the node goes into Tag so
                // m_NewGroupText_TextChanged can rename it live. The combo shows the "new" entry
                // in place of the clone.
                m_NewGroupText.Text = selected.Text;
                m_NewGroupText.Tag = newXmlGroup;
                selected = m_NewGroupItem;
                m_NewGroupText.Visible = m_NewGroupLabel.Visible = true;
            }
            m_ColorRefGroupsList.SelectedItem = selected;
            label1.Visible = m_ColorRefGroupsList.Visible = (m_AceControl != null);
        }

        /// <summary>
        /// A single sentinel reused across reloads. SelectedIndexChanged recognizes it by Name
        /// "newgroup".
        /// </summary>
        private ComboGroupItem m_NewGroupItem = new ComboGroupItem("newgroup", @"חדש...");

        /// <summary>
        /// The "default" group is inserted at index 0 so it stays first whatever its position in
        /// the XML.
        /// </summary>
        private void AddGroupItem(ComboGroupItem item)
        {
            if (item.Name == "default")
            {
                m_ColorRefGroupsList.Items.Insert(0, item);
                return;
            }
            m_ColorRefGroupsList.Items.Add(item);            
        }

        /// <summary>
        /// Pairs a GuiLine with the ColorRef elements of gnode whose Id equals the line's BackColor
        /// and ForeColor ids. Either element stays null when its id is null or has no match.
        /// </summary>
        private ColorGuiItem CreateColorGuiItem(XmlNode gnode, GuiLine gline)
        {
            ColorGuiItem cg = new ColorGuiItem();
            cg.GuiLine = gline;
            if (gline.BackColor != null)
                cg.BCXmlElement = gnode.SelectSingleNode("./ColorRef[@Id='" + gline.BackColor + "']") as XmlElement;
            if (gline.ForeColor != null)
                cg.FCXmlElement = gnode.SelectSingleNode("./ColorRef[@Id='" + gline.ForeColor + "']") as XmlElement;
            return cg;
        }

        /// <summary>
        /// Keeps only the lines the control's skin definition uses. A line stays if "$" plus its
        /// back or fore id occurs in the outer XML of the matching Control element, falling back to
        /// the "FastGrid" element. A section header is kept only if one of its lines is kept, and
        /// it is emitted just before that line. Example: [H1, A, H2, B] where only B matches gives
        /// [H2, B].
        /// </summary>
        private List<object> CleanGuiLineItems(List<object> all)
        {
            List<object> rc = new List<object>();
            if ((all == null) || (all.Count == 0))
                return rc;
            // In whole-skin mode the list is returned unfiltered.
            if (m_AceControl == null)
                return all;
            string typeId = m_AceControl.GetType().ToString() - (rx)".*\\." / "";
            XmlNode cont = AceSkinManager.Instance.CurrentSkin.XmlDoc.SelectSingleNode("//Control[@Name='" + typeId + "']");
            if (cont == null)
            {
                typeId = "FastGrid";
                cont = AceSkinManager.Instance.CurrentSkin.XmlDoc.SelectSingleNode("//Control[@Name='" + typeId + "']");
                {
                    if (cont == null)
                        return rc;
                }
            }
            string controlPart = cont.OuterXml;
            HeaderGuiItem hg = null;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] is HeaderGuiItem)
                {
                    hg = all[i] as HeaderGuiItem;
                    continue;
                }

                ColorGuiItem cgi = all[i] as ColorGuiItem;
                if (cgi == null)
                    continue;
                // A line with no ColorRef element in this group has nothing to edit.
                if (cgi.FCXmlElement == null && cgi.BCXmlElement == null)
                    continue;
                // This is a substring test. Example: BackColor "GridBack" is kept when the control
                // XML contains "$GridBack".
                if ((string.IsNullOrEmpty(cgi.GuiLine.BackColor) || (!controlPart.Contains("$" + cgi.GuiLine.BackColor)))
                    && ((string.IsNullOrEmpty(cgi.GuiLine.ForeColor)) || (!controlPart.Contains("$" + cgi.GuiLine.ForeColor))))
                    continue;
                if (hg != null)
                {
                    rc.Add(hg);
                    hg = null;
                }
                rc.Add(cgi);
            }
            return rc;
        }

        /// <summary>
        /// Gui-line mode. A fixed column header goes in at index 0, then the section headers and
        /// lines from StyleGuiLines as filtered by CleanGuiLineItems. The fixed header is added
        /// outside the filter, so it appears even when filtering leaves nothing.
        /// </summary>
        private void FillGuiLineItems(XmlNode gnode)
        {
            m_ColorRefs.Items.Clear();
            StyleGui sg = AceSkinManager.Instance.CurrentSkin.StyleGuiLines;
            List<object> all = new List<object>();
            for (int i = 0; i < sg.Count; i++)
            {
                if (sg[i].IsHeader)
                {
                    HeaderGuiItem hgi = new HeaderGuiItem() {Column1 = sg[i].Description};
                    all.Add(hgi);
                }
                else
                {
                    ColorGuiItem cgi = CreateColorGuiItem(gnode, sg[i]);
                    if (cgi != null)
                        all.Add(cgi);                    
                }
            }
            HeaderGuiItem h = new HeaderGuiItem();
            h.Column1 = "";
            h.Column2 = "גופן";
            h.Column3 = "רקע";
            h.Column4 = "דוגמא";
            m_ColorRefs.Items.Add(h);
            all = CleanGuiLineItems(all);
            m_ColorRefs.Items.AddRange(all.ToArray());
        }

        /// <summary>
        /// Mode for skins without StyleGuiLines: every ColorRef child of the group is listed
        /// directly and drawn by DrawColorRefItem.
        /// </summary>
        private void FillColRefItems(XmlNode gnode)
        {
            m_ColorRefs.Items.Clear();
            XmlNodeList nodeList = gnode.SelectNodes("ColorRef");
            if (nodeList.Count == 0)
                return;

            List<XmlElement> list = new List<XmlElement>();
            foreach (XmlNode node in nodeList)
            {
                if (node.Name != "ColorRef")
                    continue;
                XmlElement e = node as XmlElement;
                if (e != null)
                    list.Add(e);
            }
            m_ColorRefs.Items.AddRange(list.ToArray());
        }

        /// <summary>
        /// One header row. DrawHeaderItem skips any null column, so section headers, which only set
        /// Column1, draw just their title.
        /// </summary>
        class HeaderGuiItem
        {
            public string Column1 { get; set; }
            public string Column2 { get; set; }
            public string Column3 { get; set; }
            public string Column4 { get; set; }
        }

        /// <summary>
        /// One line of the list. ForeColorBounds and BackColorBounds are filled while the row is
        /// painted and read by the double-click and menu handlers to find which swatch the cursor
        /// is on; they stay empty until the row is drawn.
        /// </summary>
        class ColorGuiItem
        {
            public ColorGuiItem() { }
            public ColorGuiItem(GuiLine gline, XmlElement fcE, XmlElement bcE)
            {
                GuiLine = gline;
                FCXmlElement = fcE;
                BCXmlElement = bcE;
            }
            public GuiLine GuiLine { get; set; }
            public XmlElement FCXmlElement { get; set; }
            public XmlElement BCXmlElement { get; set; }
            public Rectangle ForeColorBounds { get; set; }
            public Rectangle BackColorBounds { get; set; }
            public ColorRef GetBackColorRef()
            {
                return GetXmlElementColorRef(BCXmlElement);
            }
            public ColorRef GetForeColorRef()
            {
                return GetXmlElementColorRef(FCXmlElement);
            }
            /// <summary>
            /// Builds a ColorRef from the element's Id, Color and Description attributes. A missing
            /// attribute is passed as null, and a null element gives null.
            /// </summary>
            public ColorRef GetXmlElementColorRef(XmlElement node)
            {
                if (node == null)
                    return null;
                string id = null, color = null, description = null;
                foreach (XmlAttribute attr in node.Attributes)
                {
                    if (attr.Name == "Id")
                        id = attr.Value;
                    else if (attr.Name == "Color")
                        color = attr.Value;
                    else if (attr.Name == "Description")
                        description = attr.Value;
                }
                return new ColorRef(id, color, description);
            }
        }

        /// <summary>
        /// Shows one group: clears the list, finds the RefGroup by name and chooses gui-line or raw
        /// mode. A missing group leaves the list empty and skips the updates to the info label and
        /// the font controls.
        /// </summary>
        private void SetColorRefGroupItems(string groupName)
        {
            m_ColorRefs.Items.Clear();
            string path = ".//RefGroup[@Name='" + groupName + "']";
            XmlNode gnode = m_SkinRoot.SelectSingleNode(path);
            if (gnode == null)
                return;
            if (AceSkinManager.Instance.CurrentSkin.StyleGuiLines.Count > 0)
                FillGuiLineItems(gnode);
            else
                FillColRefItems(gnode);
            SetInfoLabelText();
            SetFontControlsState();
        }

        /// <summary>
        /// The hint depends on AllowChangeGroup: editable groups get the double-click hint, system
        /// groups get directions to the main style editor.
        /// </summary>
        void SetInfoLabelText()
        {
            string text = @"לחץ דאבל קליק לשינוי צבע";
            if (!AllowChangeGroup(m_ColorRefName))
                text = @"לשינוי הסגנון הראשי פתח תפריט -> סגנון -> עריכה";
            m_InfoLabel.Text = text;
        }

        /// <summary>
        /// The font size controls appear only for editable groups. The size label is refreshed
        /// either way.
        /// </summary>
        void SetFontControlsState()
        {
            bool enb = AllowChangeGroup(m_ColorRefName);
			m_FontDis.Visible = m_FontInc.Visible = label2.Visible = m_FontSize.Visible = enb;
            SetFontSizeLabel();
        }

        /// <summary>
        /// Reads the font stored under "default" for the current group. With none, the system
        /// default font is used, and its Size is shown, e.g. "9".
        /// </summary>
        void SetFontSizeLabel()
        {
            string kfont = AceSkinManager.Instance.CurrentSkin.ColorRefs.GetFontName("default", m_ColorRefName);
            Font f = (kfont == null) ? SystemFonts.DefaultFont : Solvelin.Conv.str2font(kfont);
            m_FontSize.Text = string.Format("{0}", f.Size);
        }

        /// <summary>
        /// Ignored while a reload runs. Picking "new" restores the saved skin and clones a group.
        /// Any other group becomes the current one and the control's PrivateColorRef, and the
        /// control re-skins at once as a preview before its items are listed.
        /// </summary>
        private void m_ColorRefGroupsList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (onReload)
                return;
            ComboGroupItem item = m_ColorRefGroupsList.SelectedItem as ComboGroupItem;
            if (item == null)
                return;
            m_NewGroupText.Visible = m_NewGroupLabel.Visible = false;
            if (item.Name == m_NewGroupItem.Name)
            {
                ReloadAll(true);
            }
            else
            {
                m_ColorRefName = item.Name;
                if (m_AceControl != null)
                {
                    m_AceControl.PrivateColorRef = m_ColorRefName;
                    m_AceControl.ApplySkin();
                }
                SetColorRefGroupItems(m_ColorRefName);
            }
        }

        /// <summary>
        /// Deep-clones groupName, or the default group when null. The clone gets Name NamePrefex
        /// plus the next index, and Text from the name box or else TextPrefex, a space and the
        /// index. It is not attached to the document here, and null is returned when the source
        /// group is missing.
        /// </summary>
        XmlNode CloneGroup(string groupName)
        {
            if (groupName == null)
                groupName = RefDictionary.DefaultGroupName;
            string path = ".//RefGroup[@Name='" + groupName + "']";
            XmlNode gnode = m_SkinRoot.SelectSingleNode(path);
            if (gnode == null)
                return null;
            int idx = AceSkinManager.Instance.CurrentSkin.ColorRefs.GetNextNewGroupIndex();
            string name = RefDictionary.NamePrefex + idx.ToString();
            string text = RefDictionary.TextPrefex + " " + idx.ToString();
            if (!string.IsNullOrEmpty(m_NewGroupText.Text))
                text = m_NewGroupText.Text;
            XmlNode clone = gnode.CloneNode(true);
            // The source was matched by @Name, so the clone always has a Name attribute.
            clone.Attributes["Name"].Value = name;
            if (clone.Attributes["Text"] == null)
                (clone as XmlElement).SetAttribute("Text", text);
            else
                clone.Attributes["Text"].Value = text;
            return clone;
        }

        /// <summary>
        /// Only used when editing a control. The clone goes under the root's RefGroups child and
        /// becomes both the current group and the control's PrivateColorRef. It is attached before
        /// the skin's ReLoadColorRefs and CreateRefGroupCssFile are called with its name.
        /// </summary>
        XmlNode CreateNewColorRefGroup(string baseRefName)
        {
            if (m_AceControl == null)
                return null;
            string starter = baseRefName;
            if (starter == null)
                starter = RefDictionary.DefaultGroupName;
            XmlNode clone = CloneGroup(starter);
            if (clone == null)
                return null;
            XmlNode grups = m_SkinRoot.SelectSingleNode("RefGroups");
            if (grups != null)
                grups.AppendChild(clone);
            m_ColorRefName = clone.Attributes["Name"].Value;
            m_AceControl.PrivateColorRef = m_ColorRefName;
            AceSkinManager.Instance.CurrentSkin.ReLoadColorRefs();
            AceSkinManager.Instance.CurrentSkin.CreateRefGroupCssFile(m_ColorRefName);
            return clone;
        }

        /// <summary>
        /// Reached by the button or Esc (CancelButton). This handler does not undo edits already
        /// written to the current skin.
        /// </summary>
        private void m_CancelBtn_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// When the apply-to-all checkbox is both shown and checked, the shown colors are copied
        /// into the default group before closing.
        /// </summary>
        private void m_OkBtn_Click(object sender, System.EventArgs e)
        {
            if (m_AllControlsChk.Visible && m_AllControlsChk.Checked)
                SetGroupColorToDefaultGroup();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Raw-mode row: the Description text right-to-left in the right half with a 10 px margin,
        /// and a swatch of the color in the left half. The swatch is framed gray for non-editable
        /// groups and black otherwise, with a white inner frame. With width 340, wc is 170: the
        /// text box spans x 170 to 330 and the swatch x 0 to 170.
        /// </summary>
        void DrawColorRefItem(XmlElement node, DrawItemEventArgs e)
        {
            if (node == null)
                return;
            string id = null, color = null, description = null;
            foreach (XmlAttribute attr in node.Attributes)
            {
                if (attr.Name == "Id")
                    id = attr.Value;
                else if (attr.Name == "Color")
                    color = attr.Value;
                else if (attr.Name == "Description")
                    description = attr.Value;
            }
            ColorRef cr = new ColorRef(id, color, description);

            string txt = cr.Dictription;

            StringFormat frm = new StringFormat(StringFormatFlags.DirectionRightToLeft);
            Rectangle cf = e.Bounds;
            int wc = e.Bounds.Width / 2;
            cf.Height--;
            cf.X += wc;
            cf.Width -= wc;
            e.Graphics.FillRectangle(new SolidBrush(e.BackColor), e.Bounds);
            e.Graphics.DrawString(txt, e.Font, new SolidBrush(e.ForeColor), new Rectangle(cf.X, cf.Y, cf.Width - 10, cf.Height), frm);
            DrawStyle ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle("");
            int cs = wc;
            cf.Width = cs;
            cf.X -= cs;
            Brush b =  new SolidBrush(cr.RealColor);
            e.Graphics.FillRectangle(b, cf);
            if (!AllowChangeGroup(m_ColorRefName))
                e.Graphics.DrawRectangle(new Pen(Color.Gray), cf);
            else
                e.Graphics.DrawRectangle(new Pen(Color.Black), cf);

            cf.X += 1;
            cf.Y += 1;
            cf.Width -= 2;
            cf.Height -= 2;
            e.Graphics.DrawRectangle(new Pen(Color.White), cf);
        }

        /// <summary>
        /// Column layout shared by rows and headers. 0 is the right half, 1 the fore swatch, 2 the
        /// back swatch and 3 the example at the far left; other indices get the full bounds. With
        /// width 340: wc=170 and w=(170-3)/4=41, so column 1 is x 128 to 169, column 2 is x 86 to
        /// 127, and column 3 is x 0 with width 170-1-84=85.
        /// </summary>
        Rectangle GetGuiLineDrawRectangle(DrawItemEventArgs e, int index)
        {
            Rectangle cf = e.Bounds;
            int wc = e.Bounds.Width / 2;
            int divider = 1;
            int w = (wc - (3 * divider)) / 4;
            switch (index)
            {
                case 0:
                    cf.X += wc;
                    cf.Width -= wc;
                    return cf;
                case 1:
                    cf.Width = w;
                    cf.X = (wc - (divider + cf.Width));
                    return cf;
                case 2:
                    cf.Width = w;
                    cf.X = (wc - (2 * (divider + cf.Width)));
                    return cf;
                case 3:
                    cf.X = 0;
                    cf.Width = wc - divider - 2 * (w + divider) - cf.X;
                    return cf;
            }
            return e.Bounds;
        }

        /// <summary>
        /// Draws the description, the fore swatch, the back swatch and a sample of Example in the
        /// fore color on the back color, with gray separators and a bottom line. When only one
        /// ColorRef exists it is used for both colors; when neither exists only the description is
        /// drawn and the swatch bounds are left unchanged.
        /// </summary>
        void DrawGuiLineItem(ColorGuiItem guiitem, DrawItemEventArgs e)
        {
            string txt = guiitem.GuiLine.Description;
            
            StringFormat frm = new StringFormat(StringFormatFlags.DirectionRightToLeft);
            Rectangle cf = e.Bounds;
            cf.Height--;
            cf.Y++;

            e.Graphics.FillRectangle(new SolidBrush(e.BackColor), e.Bounds);
            cf = GetGuiLineDrawRectangle(e, 0);
            e.Graphics.DrawString(txt, e.Font, new SolidBrush(e.ForeColor), new Rectangle(cf.X, cf.Y, cf.Width - 10, cf.Height), frm);

            DrawStyle ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle("");

            ColorRef br = guiitem.GetBackColorRef();
            ColorRef fr = guiitem.GetForeColorRef();
            if (br == null)
                br = fr;
            if (fr == null)
                fr = br;
            if ((fr == null) && (br == null))
            {
                return;
            }
            Color bC = Color.Gray;
            
            cf = GetGuiLineDrawRectangle(e, 1);
            // These bounds are in list client coordinates. The handlers convert them with
            // RectangleToScreen before comparing them with Cursor.Position.
            guiitem.ForeColorBounds = new Rectangle(cf.X, cf.Y, cf.Width, cf.Height);
            Brush b = new SolidBrush(fr.RealColor);
            e.Graphics.FillRectangle(b, cf);
            e.Graphics.DrawLine(new Pen(bC), cf.X + cf.Width, cf.Y, cf.X + cf.Width, cf.Y + (cf.Height - 1));

            cf = GetGuiLineDrawRectangle(e, 2);
            guiitem.BackColorBounds = new Rectangle(cf.X, cf.Y, cf.Width, cf.Height);
            b= new SolidBrush(br.RealColor);
            e.Graphics.FillRectangle(b, cf);
            e.Graphics.DrawLine(new Pen(bC), cf.X + cf.Width, cf.Y, cf.X + cf.Width, cf.Y + (cf.Height - 1));

            cf = GetGuiLineDrawRectangle(e, 3);
            b = new SolidBrush(br.RealColor);
            e.Graphics.FillRectangle(b, cf);
            e.Graphics.DrawString(guiitem.GuiLine.Example, e.Font, new SolidBrush(fr.RealColor), cf, frm);
            e.Graphics.DrawLine(new Pen(bC), cf.X + cf.Width, cf.Y, cf.X + cf.Width, cf.Y + (cf.Height - 1));

            cf = new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width / 2, e.Bounds.Height);
            e.Graphics.DrawLine(new Pen(bC), e.Bounds.X, e.Bounds.Y + (e.Bounds.Height - 1), e.Bounds.X + e.Bounds.Width, e.Bounds.Y + (e.Bounds.Height - 1));
        }

        /// <summary>
        /// Index 0, the fixed column header, uses the StyleEdit type style and the item font with
        /// no column frames. Section headers use the "Header" sub-style and its font, and frame
        /// each column they draw.
        /// </summary>
        void DrawHeaderItem(HeaderGuiItem hgi, DrawItemEventArgs e)
        {
            bool first = (e.Index == 0);
            Type t = typeof(StyleEdit);
            DrawStyle ds;
            Font f = e.Font;
            if (first)
                ds = AceSkinManager.Instance.CurrentSkin.TypeGetDrawStyle(t);
            else
            {
                ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(t.Name, null, null, null, "Header");
                f = ds.Font;
            }
            Rectangle cf = e.Bounds;
            cf.Height--;
            cf = GetGuiLineDrawRectangle(e, 0);
            e.Graphics.FillRectangle(new SolidBrush(ds.BackColor), e.Bounds);
            e.Graphics.DrawString(hgi.Column1, f, new SolidBrush(ds.ForeColor), new Rectangle(cf.X, cf.Y, cf.Width - 10, cf.Height), new StringFormat(StringFormatFlags.DirectionRightToLeft));

            StringFormat frm = new StringFormat();
            frm.Alignment = StringAlignment.Center;
            if (hgi.Column2 != null)
            {
                cf = GetGuiLineDrawRectangle(e, 1);
                e.Graphics.DrawString(hgi.Column2, f, new SolidBrush(ds.ForeColor), new Rectangle(cf.X, cf.Y, cf.Width, cf.Height), frm);
                if (!first)
                    e.Graphics.DrawRectangle(new Pen(ds.ForeColor), cf.X, cf.Y, cf.Width, cf.Height);
            }
            if (hgi.Column3 != null)
            {
                cf = GetGuiLineDrawRectangle(e, 2);
                e.Graphics.DrawString(hgi.Column3, f, new SolidBrush(ds.ForeColor), new Rectangle(cf.X, cf.Y, cf.Width, cf.Height), frm);
                if (!first)
                    e.Graphics.DrawRectangle(new Pen(ds.ForeColor), cf.X, cf.Y, cf.Width, cf.Height);
            }
            if (hgi.Column4 != null)
            {
                cf = GetGuiLineDrawRectangle(e, 3);
                e.Graphics.DrawString(hgi.Column4, f, new SolidBrush(ds.ForeColor), new Rectangle(cf.X, cf.Y, cf.Width, cf.Height), frm);
                if (!first)
                    e.Graphics.DrawRectangle(new Pen(ds.ForeColor), cf.X, cf.Y, cf.Width, cf.Height);
            }

            e.Graphics.DrawLine(new Pen(Color.Gray), e.Bounds.X, e.Bounds.Y + (e.Bounds.Height - 1), e.Bounds.X + e.Bounds.Width, e.Bounds.Y + (e.Bounds.Height - 1));
        }

        /// <summary>
        /// Dispatches on the item type: header, gui line, or raw ColorRef element. e.Index is -1
        /// when the list is empty.
        /// </summary>
        private void m_ColorRefs_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0)
                return;
            if (m_ColorRefs.Items[e.Index] is HeaderGuiItem)
            {
                DrawHeaderItem(m_ColorRefs.Items[e.Index] as HeaderGuiItem, e);
                return;
            }
            ColorGuiItem cgi = m_ColorRefs.Items[e.Index] as ColorGuiItem;
            if (cgi != null)
            {
                DrawGuiLineItem(cgi, e);
                return;
            }
            XmlElement node = m_ColorRefs.Items[e.Index] as XmlElement;
            if (node != null)            
                DrawColorRefItem(node, e);
        }

        /// <summary>
        /// Row layout is computed from the row width, so a resize must repaint every row.
        /// </summary>
        private void ColorRefsEditor_Resize(object sender, System.EventArgs e)
        {
            m_ColorRefs.Refresh();
        }

        /// <summary>
        /// Every group is editable in whole-skin mode. For a control, groups that
        /// RefDictionary.IsSysRGroup reports are read-only.
        /// </summary>
        private bool AllowChangeGroup(string group)
        {
            return (m_AceControl == null || (!RefDictionary.IsSysRGroup(group)));
        }

        /// <summary>
        /// A right-click selects the row under the pointer first, because OnBeforShowMenu reads
        /// SelectedIndex. The menu is opened at the pointer in form client coordinates.
        /// </summary>
        private void m_ColorRefs_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;
            int i = m_ColorRefs.IndexFromPoint(e.Location);
            if ((i < 0) || (i >= m_ColorRefs.Items.Count))
                return;
            m_ColorRefs.SelectedIndex = i;
            if (m_Menu != null)
            {
                OnBeforShowMenu();
                Point pos = System.Windows.Forms.Control.MousePosition;
                pos = PointToClient(pos);
                m_Menu.Show(this, pos);
            }
        }

        /// <summary>
        /// Finds the ColorRef element to edit. In gui-line mode it must be the back or fore swatch
        /// under the cursor, and a click elsewhere on the row does nothing; in raw mode it is the
        /// row's element. doubleClickNode is kept for HandleSelectedColorChanged.
        /// </summary>
        private void m_ColorRefs_DoubleClick(object sender, System.EventArgs e)
        {
            if ((m_ColorRefs.SelectedIndex == -1) || (m_ColorRefs.Items[m_ColorRefs.SelectedIndex] is HeaderGuiItem))
                return;
            if (!AllowChangeGroup(m_ColorRefName))
            {
                string msg = "החלון שייך לסגנון הראשי. \r\nלשינוי הסגנון הראשי פתח תפריט ראשי -> סגנון -> עריכה\r\nלשינוי סגנון לחלון זה בחר בתת-סגנון \"חדש\"";
                AceMessageBox.Show(@"סגנון", msg);
                return;
            }
            doubleClickNode = null;
            ColorGuiItem cgi = m_ColorRefs.Items[m_ColorRefs.SelectedIndex] as ColorGuiItem;
            if (cgi != null)
            {
            if (m_ColorRefs.RectangleToScreen(cgi.BackColorBounds).Contains(Cursor.Position))
                doubleClickNode = cgi.BCXmlElement;
            if (m_ColorRefs.RectangleToScreen(cgi.ForeColorBounds).Contains(Cursor.Position))
                doubleClickNode = cgi.FCXmlElement;
            }
            else
                doubleClickNode = m_ColorRefs.Items[m_ColorRefs.SelectedIndex] as XmlElement;
            if ((doubleClickNode == null) || (doubleClickNode.Name != "ColorRef"))
                return;

            // The picker starts from the skin's resolved ColorRef for this group, not from the XML
            // attribute.
            ColorRef cr = AceSkinManager.Instance.CurrentSkin.GetColorRef(doubleClickNode.Attributes["Id"].Value, m_ColorRefName);
            if (cr == null)
            {
                AceLogger.WriteError("Fail to get ColorRef {0}", doubleClickNode.Attributes["Id"].Value);
                return;
            }
            webColorPicker1.Color = cr.RealColor;
            // Opens the picker centered horizontally on the cursor, 8 px above it.
            webColorPicker1.Show(Cursor.Position.X - Lanralin.UI.WebColorPicker.PreferredWidth/2, Cursor.Position.Y - 8);
            webColorPicker1.ParentForm.TopMost = true;
        }

        /// <summary>
        /// Applies a picked color. ColorConverter turns it into text, e.g. "Red" for a known color
        /// or the R, G, B components otherwise. The text goes into the XML attribute and the skin's
        /// ColorRef. The notice passes null for the default group and the group name otherwise.
        /// </summary>
        void HandleSelectedColorChanged(object sender, EventArgs e)
        {
            if (doubleClickNode == null)
            {
                AceLogger.WriteError("Color Picker HandleSelectedColorChanged: node is null");
                return;
            }
            Color col = webColorPicker1.Color;
            string v = TypeDescriptor.GetConverter(typeof(Color)).ConvertToString(col);
            doubleClickNode.Attributes["Color"].Value =  v;
            AceSkinManager.Instance.CurrentSkin.SetColorRef(doubleClickNode.Attributes["Id"].Value, v, m_ColorRefName);
            AceSkinManager.Instance.OnCurrentSkinChanged(SkinChangeKind.Colors, m_ColorRefName == RefDictionary.DefaultGroupName ? null : m_ColorRefName);
            ApplySkin();
        }

        /// <summary>
        /// Moves the form far off-screen, opens the full style dialog for the styled object, and
        /// closes. The result is OK only when that dialog returns true.
        /// </summary>
        private void m_AdvanceBtn_Click(object sender, System.EventArgs e)
        {
            Location = new Point(-10000, -10000);
            if (AceSkinManager.Instance.ShowStyleDialog(m_ObjectControl, null))
            {
                DialogResult = DialogResult.OK;
            }
            Close();
        }

        /// <summary>
        /// Time of the last size-change attempt, used to throttle repeated clicks.
        /// </summary>
        DateTime m_LastChangeSize = DateTime.MinValue;
        
        /// <summary>
        /// Steps the current group's font size by delta. Attempts within 200 ms of the previous one
        /// are ignored, and the finally stamps ignored ones too. Clicks at 0, 150 and 300 ms apply
        /// only the first, since each later one is 150 ms after the stamp before it. The label and
        /// CSS are refreshed even when nothing changed; the notice and restyle happen only when it
        /// did.
        /// </summary>
        private void ChangeSkinSize(int delta)
        {
            if (!AllowChangeGroup(m_ColorRefName))
                return;
            try
            {
                if (m_LastChangeSize != DateTime.MinValue)
                {
                    TimeSpan ts = DateTime.Now - m_LastChangeSize;
                    if (ts.TotalMilliseconds < 200)
                        return;
                }
            bool aply = AceSkinManager.Instance.CurrentSkin.ChangeGroupFontSize(delta, m_ColorRefName);
            SetFontSizeLabel();
            AceSkinManager.Instance.CurrentSkin.CreateCssSkin(true);
            if (!aply)
                return;
            AceSkinManager.Instance.OnCurrentSkinChanged(SkinChangeKind.Dimension, m_ColorRefName == RefDictionary.DefaultGroupName ? null : m_ColorRefName);
            ApplySkin();
            }
            finally
            {
                m_LastChangeSize = DateTime.Now;
            }
        }

        private void m_FontInc_Click(object sender, System.EventArgs e)
        {
            ChangeSkinSize(+1);
        }

        private void m_FontDis_Click(object sender, System.EventArgs e)
        {
            ChangeSkinSize(-1);
        }

        /// <summary>
        /// Renames the pending new group live through the node kept in Tag, only while the name box
        /// is shown. CloneGroup always sets a Text attribute.
        /// </summary>
        private void m_NewGroupText_TextChanged(object sender, System.EventArgs e)
        {
            if (!m_NewGroupText.Visible)
                return;
            XmlNode node = m_NewGroupText.Tag as XmlNode;
            if ((node == null) || (node.Attributes["Text"] == null))
                return;
            node.Attributes["Text"].Value = m_NewGroupText.Text;
        }

        /// <summary>
        /// The styled object as passed in, handed on to ShowStyleDialog.
        /// </summary>
        private object m_ObjectControl;
        /// <summary>
        /// Null means whole-skin mode: no group combo, no "new" entry, and every group editable.
        /// </summary>
        private AceControlBase m_AceControl;
        /// <summary>
        /// The control's group on opening, null for the default group. ReSetToOriginalValues gives
        /// it back to the control.
        /// </summary>
        private string m_OrgRefName;
        /// <summary>
        /// Skin XML text reloaded by every "new" selection, discarding edits made so far.
        /// </summary>
        private string SavedSkin;
        private XmlNode m_SkinRoot;
        /// <summary>
        /// Name of the group currently shown and edited, used in every skin lookup and notice.
        /// </summary>
        private string m_ColorRefName;
        /// <summary>
        /// Set during LoadAll so combo events raised by the rebuild are ignored.
        /// </summary>
        private volatile bool onReload;
        /// <summary>
        /// The ColorRef element chosen by the last double-click, the target of the picker's change
        /// event.
        /// </summary>
        private XmlElement doubleClickNode;
        private ToolStripMenuItem m_CopyItem;
        private ToolStripMenuItem m_PasteItem;
        private ContextMenuStrip m_Menu;
        /// <summary>
        /// The ColorRef element resolved by the last OnBeforShowMenu, the target of copy and paste.
        /// </summary>
        private XmlElement menuClickNode;

        /// <summary>
        /// Builds the copy and paste menu once. Later calls return at once.
        /// </summary>
        private void CreateContextMenu()
        {
            if (m_Menu != null)
                return;
            m_Menu = new ContextMenuStrip();
            SetMenuColors();
            m_CopyItem = new ToolStripMenuItem(@"העתק");
            m_PasteItem = new ToolStripMenuItem(@"הדבק");

            m_Menu.Items.Add(m_CopyItem);
            m_Menu.Items.Add(m_PasteItem);

            m_CopyItem.Click += M_CopyItem_Click;
            m_PasteItem.Click += M_PasteItem_Click;
        }

        /// <summary>
        /// Takes colors, font and renderer from the menu manager's styles, not from the skin being
        /// edited. Does nothing before the menu exists.
        /// </summary>
        void SetMenuColors()
        {
            if (m_Menu == null)
                return;
            m_Menu.BackColor = LanralinMenuManager.Instance.DrawStyle.BackColor;
            m_Menu.ForeColor = LanralinMenuManager.Instance.DrawStyle.ForeColor;
            m_Menu.Font = LanralinMenuManager.Instance.DrawStyle.Font;
            m_Menu.Renderer = new MenuToolStripRenderer(LanralinMenuManager.Instance.CheckedDrawStyle, LanralinMenuManager.Instance.SelectedDrawStyle, LanralinMenuManager.Instance.DrawStyle, LanralinMenuManager.Instance.BorderStyle);
        }

        /// <summary>
        /// For read-only groups both items are disabled. Otherwise the target is the swatch under
        /// the cursor, else the back element, else the fore element, or the raw row element. Copy
        /// needs a ColorRef the skin can resolve; paste needs only non-empty clipboard text.
        /// </summary>
        void OnBeforShowMenu()
        {
            if (!AllowChangeGroup(m_ColorRefName))
            {
                m_PasteItem.Enabled = m_CopyItem.Enabled = false;
                return;
            }
            menuClickNode = null;
            ColorGuiItem cgi = m_ColorRefs.Items[m_ColorRefs.SelectedIndex] as ColorGuiItem;
            if (cgi != null)
            {
                if (m_ColorRefs.RectangleToScreen(cgi.BackColorBounds).Contains(Cursor.Position))
                    menuClickNode = cgi.BCXmlElement;
                if (m_ColorRefs.RectangleToScreen(cgi.ForeColorBounds).Contains(Cursor.Position))
                    menuClickNode = cgi.FCXmlElement;
                if (menuClickNode == null)
                    menuClickNode = (cgi.BCXmlElement != null) ? cgi.BCXmlElement : cgi.FCXmlElement;
            }
            else
                menuClickNode = m_ColorRefs.Items[m_ColorRefs.SelectedIndex] as XmlElement;
            bool dis = false;
            if ((menuClickNode == null) || (menuClickNode.Name != "ColorRef"))
            {
                dis = true;
            }
            if (!dis)
            {
                ColorRef cr = AceSkinManager.Instance.CurrentSkin.GetColorRef(menuClickNode.Attributes["Id"].Value, m_ColorRefName);
                if (cr == null)
                {
                    AceLogger.WriteError("Fail to get ColorRef {0}", menuClickNode.Attributes["Id"].Value);
                    dis = true;
                }
            }
            m_CopyItem.Enabled = !dis;
            m_PasteItem.Enabled = (!string.IsNullOrEmpty(Clipboard.GetText()));
        }

        /// <summary>
        /// Pastes into the element resolved when the menu opened. Text that str2color turns into
        /// Color.Empty is ignored; otherwise the clipboard text is stored unchanged in the XML and
        /// the skin before the notice and repaint.
        /// </summary>
        private void M_PasteItem_Click(object sender, System.EventArgs e)
        {
            string s = Clipboard.GetText();
            if (string.IsNullOrEmpty(s))
                return;
            Color c = Solvelin.Conv.str2color(s);
            if ((c == Color.Empty) || (menuClickNode == null) || (menuClickNode.Name != "ColorRef"))
            {
                return;
            }
            menuClickNode.Attributes["Color"].Value = s;
            AceSkinManager.Instance.CurrentSkin.SetColorRef(menuClickNode.Attributes["Id"].Value, s, m_ColorRefName);
            AceSkinManager.Instance.OnCurrentSkinChanged(SkinChangeKind.Colors, m_ColorRefName == RefDictionary.DefaultGroupName ? null : m_ColorRefName);
            ApplySkin();
            m_ColorRefs.Refresh();
        }

        /// <summary>
        /// Copies the skin's stored Value for the target ColorRef as plain text, so a paste into
        /// another swatch can read it back.
        /// </summary>
        private void M_CopyItem_Click(object sender, System.EventArgs e)
        {
            if ((menuClickNode == null) || (menuClickNode.Name != "ColorRef"))
                return;
            ColorRef cr = AceSkinManager.Instance.CurrentSkin.GetColorRef(menuClickNode.Attributes["Id"].Value, m_ColorRefName);
            if (cr == null)
            {
                AceLogger.WriteError("Fail to get ColorRef {0}", menuClickNode.Attributes["Id"].Value);
                return;
            }
            Clipboard.SetData(DataFormats.Text, cr.Value);
        }

        /// <summary>
        /// Adds Id to Color for a ColorRef element. Non-ColorRef elements, null elements, and a
        /// missing or empty Id or Color are skipped; a repeated Id keeps the last color.
        /// </summary>
        void AddXmlColotRefToDic(Dictionary<string, string> dic, XmlElement el)
        {
            if ((el == null) || (el.Name != "ColorRef"))
                return;
            XmlAttribute aid = el.Attributes["Id"];
            XmlAttribute aco = el.Attributes["Color"];
            string id = null;
            string co = null;
            if (aid != null)
                id = aid.Value;
            if (aco != null)
                co = aco.Value;
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(co))
                return;
            dic[id] = co;
        }

        /// <summary>
        /// Copies the current group's colors into the default group. Only elements reachable from
        /// the list items count, so in gui-line mode only the filtered lines are copied. Default
        /// entries whose Id was not collected keep their color. Example: list A=Red with default
        /// holding A and B sets A to Red and leaves B.
        /// </summary>
        void SetGroupColorToDefaultGroup()
        {
            if (string.IsNullOrEmpty(m_ColorRefName) || (m_ColorRefName == "default"))
                return;
            string path = ".//RefGroup[@Name='default']";
            XmlNode gnode = m_SkinRoot.SelectSingleNode(path);
            if (gnode == null)
                return;
            //get ref list
            Dictionary<string, string> colors = new Dictionary<string, string>();
            for (int i = 0; i < m_ColorRefs.Items.Count; i++)
            {
                object o = m_ColorRefs.Items[i];
                if (o is XmlElement)
                    AddXmlColotRefToDic(colors, o as XmlElement);
                else if (o is ColorGuiItem)
                {
                    ColorGuiItem cgi = o as ColorGuiItem;
                    if (cgi == null)
                        continue;
                    AddXmlColotRefToDic(colors, cgi.BCXmlElement);
                    AddXmlColotRefToDic(colors, cgi.FCXmlElement);
                }
            }
            //update all group colors
            XmlNodeList nodeList = gnode.SelectNodes("ColorRef");
            if (nodeList.Count == 0)
                return;
            foreach (XmlNode node in nodeList)
            {
                if (node.Name != "ColorRef")
                    continue;
                XmlElement e = node as XmlElement;
                if (e == null)
                    continue;
                XmlAttribute aid = e.Attributes["Id"];
                string key = null;
                if (aid != null)
                    key = aid.Value;
                if (string.IsNullOrEmpty(key))
                    continue;
                string val;                
                if (!colors.TryGetValue(key, out val))
                    continue;
                e.Attributes["Color"].Value = val;
                // A null group name writes to the skin's default group.
                AceSkinManager.Instance.CurrentSkin.SetColorRef(key, val, null);
            }
        }
    }
}
