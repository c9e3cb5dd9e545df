/*
 * A right-to-left WinForms dialog edits skin draw styles stored in an XML tree, changing the XML
 * nodes in place. On load, AddXml walks the XML recursively into a TreeView, tagging each tree
 * node with its XmlNode. Selecting a tree node makes fillList put that node's DrawStyle children
 * into an owner-drawn ListBox. A double-click opens a color picker, and the font spinner, font
 * dialog and context menu change the Font, ForeColor and BackColor attributes. The fields
 * doubleClickNode, doubleClickBackground and fontApplyNode carry the edit target between separate
 * UI events, so styles_MouseDown must run before styles_DoubleClick. Most edits then call
 * AceSkinManager.OnCurrentSkinChanged so the skin is redrawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Lanralin;
using Lanralin.Core;
using Solvelin;
using Solvelin.Ace.Util;
using Lanralin.UI;

#pragma warning disable CS8632 // The annotation for nullable reference types should only be used in code within a '#nullable' annotations context. 

namespace Solvelin.Ace.UI
{
    public class StyleEdit : MziForm
    {
        /// <summary>
        /// Holds element descriptions that elem2hebrew looks up. StyleEdit_Load fills it before the
        /// tree is built, so tree labels can use it.
        /// </summary>
        private XmlDocument xml2hebrew = new XmlDocument();
        
        /// <summary>
        /// Copied from the applyGlobal checkbox in StyleEdit_FormClosed, so callers should read it
        /// after the dialog has closed.
        /// </summary>
        public bool ApplyGlobal { get; set; }

        /// <summary>
        /// The caller's XML. Every edit is written straight into its descendants, and this class
        /// keeps no copy to restore them from.
        /// </summary>
        private XmlNode styleRoot;
        /// <summary>
        /// When not null, the tree shows only branches that lead to a Field whose Name equals this
        /// value, and StyleEdit_Load selects that Field.
        /// </summary>
        private string dispOnly;
        /// <summary>
        /// Passed unchanged to every DrawStyleAtElement call so styles resolve against the same
        /// reference.
        /// </summary>
        private string ColorRef;

        /// <summary>
        /// Index 0 is the folder icon and index 1 is the "new" icon, both added in StyleEdit_Load.
        /// Color swatches from GetImage follow from index 2 on.
        /// </summary>
        private ImageList imageList = new ImageList();
        /// <summary>
        /// Caches the swatch image index for each foreground/background pair, so one bitmap serves
        /// every tree node with the same colors.
        /// </summary>
        private Dictionary<Pair<Color, Color>, int> fgbg2index = new Dictionary<Pair<Color, Color>, int>();

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TreeView tree;
        private System.Windows.Forms.ListBox styles;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ColorDialog colorDialog1;
        private Lanralin.UI.WebColorPicker webColorPicker1;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button ChangeFont;
        private System.Windows.Forms.CheckBox applyGlobal;
        private System.Windows.Forms.NumericUpDown FontSize;
        private System.Windows.Forms.FontDialog fontDialog1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem MenuItemDelFont;
        private System.Windows.Forms.ToolStripMenuItem MenuItemDelBack;
        private System.Windows.Forms.ToolStripMenuItem MenuItemDelFore;
        private System.Windows.Forms.CheckBox cbAdvanced;

        /// <summary>
        /// isPrivate both unchecks "apply to all windows" and enables button1, which is the only
        /// control that closes with DialogResult.Abort.
        /// </summary>
        public StyleEdit(XmlNode styleRoot, bool isPrivate, String dispOnly, String colorRef )
        {
            InitializeComponent();
            this.TopMost = true;

            this.styleRoot = styleRoot;

            applyGlobal.Checked = !isPrivate;
            button1.Enabled = isPrivate;

            this.dispOnly = dispOnly;
            this.ColorRef = colorRef;

            // The picker's color change is the only path by which ForeColor/BackColor attributes
            // are written.
            webColorPicker1.SelectedColorChanged += new System.EventHandler(this.HandleSelectedColorChanged);

            // Runs after InitializeComponent because it styles controls that must already exist.
            SetSkin();
        }

        /// <summary>
        /// A tree node's Tag is the XmlNode that AddXml gave it. A missing node or a non-element
        /// Tag passes null, which just clears the list.
        /// </summary>
        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            TreeNode node = e.Node;
            XmlElement par = null;

            if (node != null)
            {
                par = node.Tag as XmlElement;
            }           
            
            fillList( par );
        }

        /// <summary>
        /// Maps a name to its Description attribute in xml2hebrew. At each failure (null, empty,
        /// caught by the (rx) check, no matching element, no Description) it returns the input
        /// unchanged, so the caller always gets a label.
        /// </summary>
        private String elem2hebrew( String elem )
        {
            if( elem == null || elem == "" || elem == (rx)@"(^\d)|[^\w\d.]" )
            {
                return elem;
            }

            // The name is used as a relative XPath from the description document's root, so it
            // finds an element of that name directly under the root.
            XmlElement n = xml2hebrew.DocumentElement.SelectSingleNode(elem) as XmlElement;
            if( n == null )
            {
                return elem;
            }
            
            XmlAttribute d = n.Attributes["Description"];
            if( d == null )
            {
                return elem;
            }

            return d.Value;
        }

        /// <summary>
        /// Order matters here. The two fixed icons must take image indexes 0 and 1 before AddXml,
        /// because AddXml calls GetImage, which appends swatches after them.
        /// </summary>
        private void StyleEdit_Load(object sender, EventArgs e)
        {
            AceFile.Instance.TryReadUserXmlFile( null, xml2hebrew, "Skins", "nameddrawstyledescription.ace" );

            TreeNode root = new TreeNode( );

            Image img = ImageLoader.Load("Solvelin.Ace.UI.Resources.AceFolder.png;Mzi");
            imageList.Images.Add(img);
            
            Image img2 = ImageLoader.Load("Solvelin.Ace.UI.Resources.new.png;Mzi");
            imageList.Images.Add(img2);

            tree.Nodes.Add (root);
            // The root TreeNode itself represents styleRoot. AddXml sets its text, image and Tag
            // as well as its children.
            AddXml( root, styleRoot);

            tree.ImageList = imageList;
            root.Expand();

            // The rest of this method runs only in single-field mode: it opens the last top-level
            // branch and selects the requested Field.
            if (this.dispOnly == null)
            {
                return;
            }

            if (root.Nodes.Count == 0)
            {
                return;
            }

            TreeNode lastNode = root.Nodes[root.Nodes.Count - 1];            
            if (lastNode == null)
            {
                return;
            }
            lastNode.Expand();

            foreach( TreeNode t in lastNode.Nodes )
            {
                XmlNode n = t.Tag as XmlNode;
                if( n == null )
                {
                    continue;
                }
                if( n.Attributes["Name"].Value == this.dispOnly )
                {
                    // Setting SelectedNode raises AfterSelect, which fills the style list for that
                    // field.
                    this.tree.SelectedNode = t;
                }
            }
        }

        /// <summary>
        /// Returns a 16x16 swatch index for a color pair, drawing "8" in fg on a bg fill the first
        /// time a pair is seen. For example, the first new pair gets index 2, and asking for the
        /// same pair again returns 2 without drawing.
        /// </summary>
        private Int32 GetImage( Color fg, Color bg )
        {
            var sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;

            Pair<Color, Color> fgbg = new Pair< Color, Color > ( fg, bg );
            if( fgbg2index.ContainsKey( fgbg ) )
            {
                return fgbg2index[fgbg];
            }

            Image bmp = new Bitmap( 16, 16 );

            Graphics graphics = Graphics.FromImage(bmp);
            graphics.Clear(bg);
            graphics.DrawString("8", SystemFonts.DefaultFont, new SolidBrush( fg ), new RectangleF(0, 0, bmp.Width, bmp.Height ), sf );

            // The count before Add is the index the new image will get.
            int imgindex = imageList.Images.Count;
            imageList.Images.Add(bmp);
            fgbg2index.Add(fgbg, imgindex);

            return imgindex;
        }

        /// <summary>
        /// Lists the DrawStyle element children of parent, sorted by Name. Other child nodes are
        /// skipped.
        /// </summary>
        private void fillList(XmlElement parent)
        {
            styles.Items.Clear();
            // 0 is the value FontSize_ValueChanged ignores, so this reset writes nothing to the
            // XML.
            FontSize.Value = 0;
            
            if( parent == null )
            {
                return;
            }

            List<XmlElement> sorted = new List<XmlElement>();

            foreach (XmlNode c in parent.ChildNodes)
            {
                XmlElement e = c as XmlElement;
                if (e == null || e.Name != "DrawStyle")
                {
                    continue;
                }
                sorted.Add(e);
            }
            
            // Unnamed (generic) styles sort first, then names compare as strings. For example,
            // [Up, (no name), Down] becomes [(no name), Down, Up].
            sorted.Sort( ( xa, xb ) =>
            {
                XmlAttribute anameattr = xa.Attributes["Name"];
                XmlAttribute bnameattr = xb.Attributes["Name"];
                // This is a reference comparison. It is true only when both attributes are null,
                // because two separate attribute objects are never the same reference.
                if( anameattr == bnameattr )
                {
                    return 0;
                }
                if (anameattr == null)
                {
                    return -1;
                }
                if (bnameattr == null)
                {
                    return 1;
                }
                return anameattr.Value.CompareTo(bnameattr.Value);
            });

            // The items are the XmlElements themselves; styles_DrawItem and the edit handlers cast
            // them back.
            styles.Items.AddRange( sorted.ToArray() );
        }

        /// <summary>
        /// Fills one TreeNode from one XML node depth-first: it builds the child tree nodes first,
        /// then sets this node's label, icon and Tag.
        /// </summary>
        private void AddXml( TreeNode tree, XmlNode node)
        {
            XmlNode nodeGeneric = null;
            List< XmlNode > sortedChildrens = new List<XmlNode>();
           
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Text || child.NodeType == XmlNodeType.Comment)
                {
                    continue;
                }

                // DrawStyle elements are shown in the list, not the tree. The unnamed one supplies
                // this node's swatch colors, and if there are several, the last one found is used.
                if (child.Name == "DrawStyle")
                {
                    if (child.Attributes["Name"] == null)
                    {
                        nodeGeneric = child;
                    }
                    // Ignore drawstyles here
                    continue;
                }

                // In single-field mode, a Field is kept only if its Name matches, and any other
                // element is kept only if it has such a Field somewhere below it.
                if (dispOnly != null)
                {
                    // If we requeset a certain control
                    if (child.Name == "Field")
                    {
                        if (child.Attributes["Name"].Value != this.dispOnly)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // If it directly has the requested control, continue, otherwise, continue further down the tree
                        XmlNode node2 = child.SelectSingleNode(".//Field[@Name='" + dispOnly + "']");
                        if (node2 == null)
                        {
                            continue;
                        }
                    }
                }

                sortedChildrens.Add(child);
            }             

            // Sort childrens
            sortedChildrens.Sort((xa, xb) =>
            {
                // Children sort by element name first. Within one name, unnamed or "generic"
                // entries come first, "RTData" comes last, and the rest sort by Name. For example,
                // Fields named RTData, Bid and generic become generic, Bid, RTData.
                if (xa.Name != xb.Name)
                {
                    return xa.Name.CompareTo(xb.Name);
                }

                XmlAttribute anameattr = xa.Attributes["Name"];
                XmlAttribute bnameattr = xb.Attributes["Name"];
                if (anameattr == bnameattr)
                {
                    return 0;
                }
                if (anameattr == null || anameattr.Value == "generic")
                {
                    return -1;
                }
                if (bnameattr == null || bnameattr.Value == "generic")
                {
                    return 1;
                }
                if (anameattr.Value == "RTData")
                {
                    return 1;
                }
                if (bnameattr.Value == "RTData")
                {
                    return -1;
                }
                return anameattr.Value.CompareTo(bnameattr.Value);
            });

            // For each childrens            
            foreach (XmlNode child in sortedChildrens)
            {
                TreeNode newTree = new TreeNode();

                tree.Nodes.Add(newTree);
                AddXml(newTree, child );
            }

            // Prepare Text

            String txt = node.Attributes["Name"].Value;
            
            // A Name that passes this (rx) check is replaced by a fixed Hebrew label before the
            // description lookup.
            if (txt == ( rx )"^0x")
            {
                txt = "פרטי";
            }
            String hebrew = elem2hebrew(txt);

            // A Field is labelled from the field info that CoreClient returns. If GetFieldInfo
            // gives null, the description lookup's result stays as the label.
            if( node.Name == "Field" )
            {
                // Handle Generic Fields
                if (txt == "generic")
                {
                    hebrew = "שדה: כללי";
                }
                else
                {
                    txt += (rx)@"^solvelin:(.*)$" / "$1";
                    FieldInfo f = Lanralin.CoreClient.CoreClient.Instance.GetFieldInfo(txt, "");
                    if (f != null)
                    {
                        hebrew = "שדה: " + f.Name;
                    }
                }
            }
            else if (node.Name != "Element")
            {
                // Elements other than Field and Element get the description of their element name
                // as a prefix, giving "element label: name label".
                hebrew = elem2hebrew(node.Name) + ": " + hebrew;
            }
            
            tree.Text = hebrew;

            // Icon priority: Fields marked New="yes" get icon 1. Otherwise a node with a generic
            // DrawStyle gets its color swatch, and all other nodes keep the folder icon 0.
            tree.ImageIndex = 0;
            if (node.Name == "Field" && node.Attributes["New"] != null && node.Attributes["New"].Value == "yes")
            {
                tree.ImageIndex = 1;
            }
            else
            {                
                if (nodeGeneric != null)
                {
                    // We only Draw Generic Colors
                    // Reason: We can'tpaint field drawstyles
                    DrawStyle d = AceSkinManager.Instance.CurrentSkin.DrawStyleAtElement(nodeGeneric, ColorRef);
                    if (d != null)
                    {
                        tree.ImageIndex = GetImage(d.ForeColor, d.BackColor);
                    }
                }
            }

            // Using the same index for the selected image keeps the icon from changing when the
            // node is selected.
            tree.SelectedImageIndex = tree.ImageIndex;
            // treeView1_AfterSelect and tree_KeyDown read this Tag back.
            tree.Tag = node;
        }

        /// <summary>
        /// Splits each row in half. The right half shows the style's label and flags, and the left
        /// half shows a sample in the style's resolved colors. For example, with a width of 260,
        /// hebSzie is 130, the label starts at X+130 and the sample covers X to X+130.
        /// </summary>
        private void styles_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index == -1)
            {
                return;
            }

            XmlElement n = styles.Items[e.Index] as XmlElement;
            if (n == null)
            {
                return;
            }
            if( n.Name != "DrawStyle" )
            {
                return;
            }

            DrawStyle d = AceSkinManager.Instance.CurrentSkin.DrawStyleAtElement(n, ColorRef);
            if (d == null)
            {
                return;
            }
                        
            String name;
            XmlAttribute nameattr = n.Attributes["Name"];
            if( nameattr == null )
            {
                name = "generic";
            }
            else
            {
                name = nameattr.Value;
            }
            
            String hebrew = elem2hebrew( name );
            
            var sf = new StringFormat(StringFormatFlags.DirectionRightToLeft);

            Rectangle rc = e.Bounds;
            int hebSzie = e.Bounds.Width / 2;
            // Dropping one pixel from the height leaves a gap line between rows.
            rc.Height--;

            rc.X += hebSzie;
            rc.Width -= hebSzie;

            e.Graphics.FillRectangle(new SolidBrush(e.BackColor), e.Bounds);

            e.Graphics.DrawString(hebrew, e.Font, new SolidBrush( e.ForeColor ), rc, sf);
            // The flags " f", " b" and " T" show which of ForeColor, BackColor and Font this
            // element sets itself, as opposed to inheriting them.
            String withFont = "";
            if (n.Attributes["ForeColor"] != null)
            {
                withFont += " f";
            }
              if (n.Attributes["BackColor"] != null)
            {
                withFont += " b";
            }
            if (n.Attributes["Font"] != null)
            {
                withFont += " T";
            }
            e.Graphics.DrawString(withFont, e.Font, new SolidBrush(e.ForeColor), rc );

            rc.X -= hebSzie;
            Brush bkbrush = new SolidBrush(d.BackColor);
            Brush tbrush = new SolidBrush(d.ForeColor);

            e.Graphics.FillRectangle(bkbrush, rc);

            // Up/Down style names get signed percentage samples, and every other name gets a
            // generic Hebrew sample word.
            String sample = "דוגמא";
            if (name == "Up")
            {
                sample = "+2.34%";
            }
            if (name == "Down")
            {
                sample = "-2.34%";
            }
            if (name == "StrongUp")
            {
                sample = "+7.89%";
            }
            if (name == "StrongDown")
            {
                sample = "-7.89%";
            }
            e.Graphics.DrawString(sample, e.Font, tbrush, rc, sf);

            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Opens the color picker for the selected DrawStyle. Whether it edits the background or
        /// the foreground comes from doubleClickBackground, which styles_MouseDown set on the click
        /// before.
        /// </summary>
        private void styles_DoubleClick(object sender, EventArgs e)
        {
            if (styles.SelectedIndex == -1)
            {
                return;
            }

            // Get current DrawStyle at Selected Element
            doubleClickNode = styles.Items[styles.SelectedIndex] as XmlElement;
            if (doubleClickNode == null)
            {
                return;
            }
            if (this.doubleClickNode.Name != "DrawStyle")
            {
                return;
            }

            DrawStyle d = AceSkinManager.Instance.CurrentSkin.DrawStyleAtElement(this.doubleClickNode, ColorRef);
            if (d == null)
            {
                return;
            }
            // Without "advanced", and with a parent that has no New attribute at all, only a color
            // this element sets itself can be edited. An inherited one is refused with a message.
            if (!cbAdvanced.Checked && this.doubleClickNode.ParentNode.Attributes["New"] == null)
            {
                if (this.doubleClickNode.Attributes[doubleClickBackground ? "BackColor" : "ForeColor"] == null)
                {
                    AceMessageBox.Show( "לא ניתן לשנות צבע זה", "לא ניתן לשנות צבע זה מאחר והוא נלקח מלמעלה בעץ הסגנונות\nסמן את הקופסא 'מתקדם' בכדי לשנות בכל זאת - (לא מומלץ)" );
                    return;
                }
            }

            System.Drawing.Color c = d.ForeColor;
            if( doubleClickBackground )
            {
                c = d.BackColor;
            }

            webColorPicker1.Color = c;
            // Centers the picker horizontally on the cursor, 8 pixels above it.
            webColorPicker1.Show( Cursor.Position.X - WebColorPicker.PreferredWidth/2, Cursor.Position.Y - 8 );                
        
            webColorPicker1.ParentForm.TopMost = true;
        }

        /// <summary>
        /// Removes the edited attribute first, then resolves the style again to get the inherited
        /// color. The attribute is written back only if the chosen color differs from that, so
        /// picking the inherited color leaves the style inheriting.
        /// </summary>
        private void HandleSelectedColorChanged(object sender, EventArgs e)
        {
            if (this.doubleClickNode == null)
            {
                AceLogger.WriteError("Color Picker HandleSelectedColorChanged: node is null");
                return;
            }

            // Convert the color to hex format and replace the color in the xml document.
            System.Drawing.Color c = webColorPicker1.Color;
            // Both the new color and the inherited color go through the same converter, so the
            // comparison below is between strings in the same form.
            System.ComponentModel.TypeConverter conv = System.ComponentModel.TypeDescriptor.GetConverter(typeof(Color));
            String cs = conv.ConvertToString(c);

            string attr = doubleClickBackground == true ? "BackColor" : "ForeColor";
            if (doubleClickNode.Attributes[attr] != null)
            {
                doubleClickNode.Attributes.RemoveNamedItem(attr);
            }

            DrawStyle d = AceSkinManager.Instance.CurrentSkin.DrawStyleAtElement(doubleClickNode, ColorRef);
            Color t = doubleClickBackground == true ? d.BackColor : d.ForeColor;

            // FIX: Sometimes color picker fire up just after closing, thus we get into a loop of reopening the edit style window
            if (conv.ConvertToString(t) != cs)
            {
                doubleClickNode.SetAttributeNode(doubleClickNode.OwnerDocument.CreateAttribute(attr));
                doubleClickNode.SetAttribute(attr, cs);
            }
            XmlNode n = doubleClickNode.ParentNode;
            // Any edit clears a Field's New mark, so its tree icon and the inherited-color rule
            // treat it as an existing field.
            if (n.Name == "Field" && n.Attributes["New"] != null)
            {
                n.Attributes["New"].Value = "no";
            }
            AceSkinManager.Instance.OnCurrentSkinChanged(SkinChangeKind.ColorSchemeChanged, null);
        }

        /// <summary>
        /// Set on every mouse press in the list and read by styles_DoubleClick and
        /// HandleSelectedColorChanged.
        /// </summary>
        private bool doubleClickBackground;

        /// <summary>
        /// A press in the left quarter of the list selects background. For example, with a width of
        /// 260, X up to 65 means background and anything further right means foreground.
        /// </summary>
        private void styles_MouseDown(object sender, MouseEventArgs e)
        {
            // Determine if we want to edit the background or the foreground.             
            this.doubleClickBackground = e.X <= styles.Width / 4;
        }

        /// <summary>
        /// Hides the font controls and shows them only for a DrawStyle that sets its own Font, or
        /// for any DrawStyle when "advanced" is checked.
        /// </summary>
        private void styles_SelectedIndexChanged(object sender, EventArgs e)
        {
            FontSize.Hide();
            ChangeFont.Hide();

            if (styles.SelectedIndex >= 0)
            {
                XmlElement n = styles.Items[styles.SelectedIndex] as XmlElement;
                if (n != null)
                {
                    if (n.Name == "DrawStyle")
                    {
                        if (!cbAdvanced.Checked && n.Attributes["Font"] == null )
                        {
                            return;
                        }
                        DrawStyle d = AceSkinManager.Instance.CurrentSkin.DrawStyleAtElement(n, ColorRef);
                        if (d != null)
                        {
                            // Setting Value raises FontSize_ValueChanged, which writes only when
                            // its rebuilt font string differs from the current one.
                            FontSize.Value = (decimal)d.Font.Size;
                            FontSize.Show();
                            ChangeFont.Show();
                            return;
                        }
                    }
                }
            }
            // The 0 sentinel makes FontSize_ValueChanged skip the write.
            FontSize.Value = 0;

        }

        /// <summary>
        /// Rewrites the selected style's Font with the spinner's size. 0 is the "no selection"
        /// value set by fillList and styles_SelectedIndexChanged, and it is ignored.
        /// </summary>
        private void FontSize_ValueChanged(object sender, EventArgs e)
        {
            if (FontSize.Value == 0)
            {
                return;
            }
            if (styles.SelectedIndex == -1)
            {
                return;
            }

            XmlElement n = styles.Items[styles.SelectedIndex] as XmlElement;
            if (n == null)
            {
                return;
            }
            if (n.Name != "DrawStyle")
            {
                return;
            }

            DrawStyle d = AceSkinManager.Instance.CurrentSkin.DrawStyleAtElement(n, ColorRef);
            if (d == null)
            {
                return;
            }

            String oldfont = Conv.font2str(d.Font);
            String newfont = oldfont + (rx)@"\s[\d.]+" / (" " + FontSize.Value.ToString());
            // An unchanged string means nothing is written and no skin change is raised.
            if (oldfont == newfont)
            {
                return;
            }

            if (n.Attributes["Font"] == null)
            {
                n.SetAttributeNode(n.OwnerDocument.CreateAttribute("Font"));
            }
            n.SetAttribute("Font", newfont);
            XmlNode p = n.ParentNode;
            if (p.Name == "Field" && p.Attributes["New"] != null)
            {
                p.Attributes["New"].Value = "no";
            }
            AceSkinManager.Instance.OnCurrentSkinChanged(SkinChangeKind.FontChanged, null);
        }

        /// <summary>
        /// Opens the font dialog on the resolved font and writes the chosen font on OK. The target
        /// is stored in fontApplyNode so the dialog's Apply button edits the same element.
        /// </summary>
        private void ChangeFont_Click(object sender, EventArgs e)
        {
            if (styles.SelectedIndex == -1)
            {
                return;
            }

            XmlElement n = styles.Items[styles.SelectedIndex] as XmlElement;
            if (n == null)
            {
                return;
            }
            if (n.Name != "DrawStyle")
            {
                return;
            }

            DrawStyle d = AceSkinManager.Instance.CurrentSkin.DrawStyleAtElement(n, ColorRef);
            if (d == null)
            {
                return;
            }
            fontApplyNode = n;
            fontDialog1.Font = d.Font;
            try
            {
                DialogResult r = this.fontDialog1.ShowDialog();
                if (r != DialogResult.OK)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "StyleEditor: Exception in showing font dialog");
            }

            if (n.Attributes["Font"] == null)
            {
                n.SetAttributeNode(n.OwnerDocument.CreateAttribute("Font"));
            }
            n.SetAttribute("Font", Conv.font2str(fontDialog1.Font));
            XmlNode p = n.ParentNode;
            if (p.Name == "Field" && p.Attributes["New"] != null)
            {
                p.Attributes["New"].Value = "no";
            }
            // Keeps the spinner in step with the new font. Its ValueChanged handler then finds the
            // string unchanged.
            this.FontSize.Value = (decimal)fontDialog1.Font.Size;
            AceSkinManager.Instance.OnCurrentSkinChanged(SkinChangeKind.FontChanged, null);
        }

        /// <summary>
        /// The DrawStyle element that the color picker edits, set in styles_DoubleClick.
        /// </summary>
        XmlElement doubleClickNode;
        /// <summary>
        /// The DrawStyle element that the font dialog's Apply edits, set in ChangeFont_Click.
        /// </summary>
        XmlElement fontApplyNode;

        /// <summary>
        /// Runs while the font dialog is still open, so it uses the element stored when the dialog
        /// opened rather than the list selection.
        /// </summary>
        private void fontDialog1_Apply(object sender, System.EventArgs e)
        {
            XmlElement n = this.fontApplyNode;
            if (n.Attributes["Font"] == null)
            {
                n.SetAttributeNode(n.OwnerDocument.CreateAttribute("Font"));
            }
            n.SetAttribute("Font", Conv.font2str(fontDialog1.Font));
            XmlNode p = n.ParentNode;
            if (p.Name == "Field" && p.Attributes["New"] != null)
            {
                p.Attributes["New"].Value = "no";
            }
            this.FontSize.Value = (decimal)fontDialog1.Font.Size;
            AceSkinManager.Instance.OnCurrentSkinChanged(SkinChangeKind.FontChanged, null);
        }

        /// <summary>
        /// Delete removes the selected Field from both the XML and the tree. Non-Field nodes and
        /// the "generic" field are kept.
        /// </summary>
        private void tree_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Delete)
            {
                e.Handled = true;
                XmlElement ch = null;
                if (tree.SelectedNode != null)
                {
                    ch = tree.SelectedNode.Tag as XmlElement;
                }
                if (ch == null)
                {
                    return;
                }
                if (ch.Name != "Field" || ch.Attributes["Name"].Value == "generic")
                {
                    return;
                }
                // The XML node is removed first, while SelectedNode still points at the tree node
                // that carries it.
                ch.ParentNode.RemoveChild(ch);
                tree.SelectedNode.Remove();
            }      
        }

        /// <summary>
        /// Publishes the checkbox state for the caller once the form is gone.
        /// </summary>
        private void StyleEdit_FormClosed(object sender, FormClosedEventArgs e)
        {
            ApplyGlobal = applyGlobal.Checked;
        }

        /// <summary>
        /// Closes with Abort, which is distinct from OK and Cancel, so the caller can tell this
        /// outcome apart.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Abort;
            Close();
        }

        /// <summary>
        /// One handler serves all three menu items, and sender picks which attribute to drop.
        /// Removing an attribute makes the style inherit that value again.
        /// </summary>
        private void MenuItemDel_Click(object sender, EventArgs e)
        {
            if (styles.SelectedIndex == -1)
            {
                return;
            }

            XmlElement n = styles.Items[styles.SelectedIndex] as XmlElement;
            if (n == null)
            {
                return;
            }
            if (n.Name != "DrawStyle")
            {
                return;
            }

            if (sender == this.MenuItemDelFore)
            {
                n.Attributes.RemoveNamedItem("ForeColor");
            }
            if (sender == this.MenuItemDelBack)
            {
                n.Attributes.RemoveNamedItem("BackColor");
            }
            if (sender == this.MenuItemDelFont)
            {
                n.Attributes.RemoveNamedItem("Font");
            }
            styles.Refresh();
        }

        /// <summary>
        /// Shows the menu only for a DrawStyle item, and enables each item only when the element
        /// has the attribute that item removes.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (styles.SelectedIndex == -1)
            {
                e.Cancel = true;
                return;
            }

            XmlElement n = styles.Items[styles.SelectedIndex] as XmlElement;
            if (n == null)
            {
                e.Cancel = true;
                return;
            }
            if (n.Name != "DrawStyle")
            {
                e.Cancel = true;
                return;
            }

            MenuItemDelFore.Enabled = (n.Attributes["ForeColor"] != null);
            MenuItemDelBack.Enabled = (n.Attributes["BackColor"] != null);
            MenuItemDelFont.Enabled = (n.Attributes["Font"] != null);
        }

        /// <summary>
        /// Re-running the selection logic makes the font controls appear or hide as soon as
        /// "advanced" is toggled.
        /// </summary>
        private void cbAdvanced_CheckedChanged(object sender, EventArgs e)
        {
            styles_SelectedIndexChanged(sender, e);
        }

        /// <summary>
        /// Looks up draw styles keyed by this class's name, with the sub-keys "", "Tree", "Styles"
        /// and "Buttons", for the form, tree, list and three buttons.
        /// </summary>
        private void SetSkin()
        {
            String n = GetType( ).Name + "";
            
            AceSkin s = AceSkinManager.Instance.CurrentSkin;
            DrawStyle dw = s.GetDrawStyle( n, null, null, null, "" );
            this.ForeColor = dw.ForeColor;
            this.BackColor = dw.BackColor;
            this.Font = dw.Font;

            DrawStyle tr = s.GetDrawStyle(n, null, null, null, "Tree");
            DrawStyle.ApplyDrawStyle( this.tree, tr );
            
            DrawStyle st = s.GetDrawStyle(n, null, null, null, "Styles");
            DrawStyle.ApplyDrawStyle( this.styles, st );

            DrawStyle b = s.GetDrawStyle(n, null, null, null, "Buttons");
            buttonCancel.ForeColor = buttonOK.ForeColor = this.button1.ForeColor = b.ForeColor;
            buttonCancel.BackColor = buttonOK.BackColor = this.button1.BackColor = b.BackColor;
            buttonCancel.Font = buttonOK.Font = this.button1.Font = b.Font;                       
        }

        /// <summary>
        /// Disposes the designer container when disposing is true, then defers to the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for the form. It builds the controls, sets right-to-left layout and
        /// wires the event handlers used above. webColorPicker1 is not added to Controls; it is
        /// opened with Show at a screen point.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tree = new System.Windows.Forms.TreeView();
            this.styles = new System.Windows.Forms.ListBox();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.MenuItemDelFont = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemDelBack = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemDelFore = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.cbAdvanced = new System.Windows.Forms.CheckBox();
            this.button1 = new System.Windows.Forms.Button();
            this.FontSize = new System.Windows.Forms.NumericUpDown();
            this.applyGlobal = new System.Windows.Forms.CheckBox();
            this.ChangeFont = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.colorDialog1 = new System.Windows.Forms.ColorDialog();
            this.webColorPicker1 = new Lanralin.UI.WebColorPicker();
            this.fontDialog1 = new System.Windows.Forms.FontDialog();
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FontSize)).BeginInit();
            this.SuspendLayout();
            // 
            // tree
            // 
            this.tree.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tree.Location = new System.Drawing.Point(0, 0);
            this.tree.Name = "tree";
            this.tree.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.tree.RightToLeftLayout = true;
            this.tree.Size = new System.Drawing.Size(267, 222);
            this.tree.TabIndex = 0;
            this.tree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
            this.tree.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tree_KeyDown);
            // 
            // styles
            // 
            this.styles.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
            this.styles.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.styles.ContextMenuStrip = this.contextMenuStrip1;
            this.styles.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.styles.FormattingEnabled = true;
            this.styles.ItemHeight = 15;
            this.styles.Location = new System.Drawing.Point(5, 36);
            this.styles.Name = "styles";
            this.styles.Size = new System.Drawing.Size(259, 167);
            this.styles.TabIndex = 1;
            this.styles.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.styles_DrawItem);
            this.styles.SelectedIndexChanged += new System.EventHandler(this.styles_SelectedIndexChanged);
            this.styles.DoubleClick += new System.EventHandler(this.styles_DoubleClick);
            this.styles.MouseDown += new System.Windows.Forms.MouseEventHandler(this.styles_MouseDown);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuItemDelFont,
            this.MenuItemDelBack,
            this.MenuItemDelFore});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.contextMenuStrip1.Size = new System.Drawing.Size(174, 70);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // MenuItemDelFont
            // 
            this.MenuItemDelFont.Name = "MenuItemDelFont";
            this.MenuItemDelFont.Size = new System.Drawing.Size(173, 22);
            this.MenuItemDelFont.Text = "בטל שימוש בפונט";
            this.MenuItemDelFont.Click += new System.EventHandler(this.MenuItemDel_Click);
            // 
            // MenuItemDelBack
            // 
            this.MenuItemDelBack.Name = "MenuItemDelBack";
            this.MenuItemDelBack.Size = new System.Drawing.Size(173, 22);
            this.MenuItemDelBack.Text = "בטל צבע רקע";
            this.MenuItemDelBack.Click += new System.EventHandler(this.MenuItemDel_Click);
            // 
            // MenuItemDelFore
            // 
            this.MenuItemDelFore.Name = "MenuItemDelFore";
            this.MenuItemDelFore.Size = new System.Drawing.Size(173, 22);
            this.MenuItemDelFore.Text = "בטל צבע טקסט";
            this.MenuItemDelFore.Click += new System.EventHandler(this.MenuItemDel_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.tree);
            this.splitContainer1.Panel1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.cbAdvanced);
            this.splitContainer1.Panel2.Controls.Add(this.button1);
            this.splitContainer1.Panel2.Controls.Add(this.FontSize);
            this.splitContainer1.Panel2.Controls.Add(this.applyGlobal);
            this.splitContainer1.Panel2.Controls.Add(this.ChangeFont);
            this.splitContainer1.Panel2.Controls.Add(this.label1);
            this.splitContainer1.Panel2.Controls.Add(this.buttonCancel);
            this.splitContainer1.Panel2.Controls.Add(this.buttonOK);
            this.splitContainer1.Panel2.Controls.Add(this.styles);
            this.splitContainer1.Panel2.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.splitContainer1.Size = new System.Drawing.Size(267, 504);
            this.splitContainer1.SplitterDistance = 222;
            this.splitContainer1.TabIndex = 2;
            // 
            // cbAdvanced
            // 
            this.cbAdvanced.AutoSize = true;
            this.cbAdvanced.Location = new System.Drawing.Point(7, 6);
            this.cbAdvanced.Name = "cbAdvanced";
            this.cbAdvanced.Size = new System.Drawing.Size(61, 17);
            this.cbAdvanced.TabIndex = 10;
            this.cbAdvanced.Text = "מתקדם";
            this.cbAdvanced.UseVisualStyleBackColor = true;
            this.cbAdvanced.CheckedChanged += new System.EventHandler(this.cbAdvanced_CheckedChanged);
            // 
            // button1
            // 
            this.button1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.button1.Location = new System.Drawing.Point(7, 244);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 9;
            this.button1.Text = "אפס";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // FontSize
            // 
            this.FontSize.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.FontSize.Location = new System.Drawing.Point(7, 213);
            this.FontSize.Name = "FontSize";
            this.FontSize.Size = new System.Drawing.Size(36, 20);
            this.FontSize.TabIndex = 8;
            this.FontSize.Visible = false;
            this.FontSize.ValueChanged += new System.EventHandler(this.FontSize_ValueChanged);
            // 
            // applyGlobal
            // 
            this.applyGlobal.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.applyGlobal.AutoSize = true;
            this.applyGlobal.Location = new System.Drawing.Point(125, 214);
            this.applyGlobal.Name = "applyGlobal";
            this.applyGlobal.Size = new System.Drawing.Size(134, 17);
            this.applyGlobal.TabIndex = 7;
            this.applyGlobal.Text = "הפעל על כל החלונות";
            this.applyGlobal.UseVisualStyleBackColor = true;
            // 
            // ChangeFont
            // 
            this.ChangeFont.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.ChangeFont.Location = new System.Drawing.Point(49, 210);
            this.ChangeFont.Name = "ChangeFont";
            this.ChangeFont.Size = new System.Drawing.Size(52, 23);
            this.ChangeFont.TabIndex = 6;
            this.ChangeFont.Text = "גופן...";
            this.ChangeFont.UseVisualStyleBackColor = true;
            this.ChangeFont.Visible = false;
            this.ChangeFont.Click += new System.EventHandler(this.ChangeFont_Click);
            // 
            // label1
            // 
            this.label1.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(73, 7);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(189, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "דאבל קליק על הדוגמא/רקע לשינוי\r\n";
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(103, 244);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "בטל";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(184, 244);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 3;
            this.buttonOK.Text = "אשר";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // colorDialog1
            // 
            this.colorDialog1.AnyColor = true;
            this.colorDialog1.ShowHelp = true;
            // 
            // webColorPicker1
            // 
            this.webColorPicker1.AutoColor = System.Drawing.Color.Empty;
            this.webColorPicker1.Color = System.Drawing.Color.Black;
            this.webColorPicker1.Location = new System.Drawing.Point(93, 23);
            this.webColorPicker1.Name = "webColorPicker1";
            this.webColorPicker1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.webColorPicker1.Size = new System.Drawing.Size(142, 151);
            this.webColorPicker1.TabIndex = 1;
            // 
            // fontDialog1
            // 
            this.fontDialog1.FontMustExist = true;
            this.fontDialog1.ShowApply = true;
            this.fontDialog1.ShowEffects = false;
            this.fontDialog1.Apply += new System.EventHandler(this.fontDialog1_Apply);
            // 
            // StyleEdit
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(267, 504);
            this.Controls.Add(this.splitContainer1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StyleEdit";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "שינוי סגנון";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.StyleEdit_FormClosed);
            this.Load += new System.EventHandler(this.StyleEdit_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.FontSize)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
