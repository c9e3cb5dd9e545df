using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Holds the current skin: the file the options name (SkinFileName under the Skins folder, 2020.skin
    /// by default) loaded into an AceSkin, loaded again when the options change it. Every change of the
    /// skin or of its colors and fonts is told through CurrentSkinChanged.
    /// </summary>
    public class AceSkinManager
    {
        private const string SkinsFolder = "Skins";
        private const string DefaultSkinFile = "2020.skin";

        private static readonly AceSkinManager m_Instance = new AceSkinManager();
        private AceSkin m_CurrentSkin;
        private AceApplicationOptions m_Options;
        private readonly Dictionary<string, string> m_SkinNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static AceSkinManager Instance
        {
            get { return m_Instance; }
        }

        public event SkinEventHandler CurrentSkinChanged;

        public AceSkin CurrentSkin
        {
            get
            {
                if (m_CurrentSkin == null)
                    LoadSkin();
                return m_CurrentSkin;
            }
        }

        private AceApplicationOptions Options
        {
            get
            {
                var options = MziGui.Application?.Options as AceApplicationOptions;
                if (options != m_Options)
                {
                    if (m_Options != null)
                        m_Options.SkinFileChanged -= HandleSkinFileChanged;
                    m_Options = options;
                    if (m_Options != null)
                        m_Options.SkinFileChanged += HandleSkinFileChanged;
                }
                return m_Options;
            }
        }

        private void HandleSkinFileChanged(object sender, EventArgs e)
        {
            LoadSkin();
        }

        /// <summary>Loads the skin file the options name; a missing file gives an empty skin.</summary>
        public void LoadSkin()
        {
            string fileName = Options?.SkinFileName;
            if (string.IsNullOrEmpty(fileName))
                fileName = DefaultSkinFile;

            string path = AceFile.Instance.GetFile(null, SkinsFolder, fileName);
            var doc = new XmlDocument();
            try
            {
                if (!string.IsNullOrEmpty(path))
                    doc.Load(path);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "Failed to load skin " + path);
            }
            if (doc.DocumentElement == null)
                doc.LoadXml("<AceSkin/>");

            string name = doc.DocumentElement.GetAttribute("Name");
            if (string.IsNullOrEmpty(name))
                name = Path.GetFileNameWithoutExtension(fileName);

            m_CurrentSkin = new AceSkin(name) { XmlDoc = doc, SkinPath = path ?? fileName };
            OnCurrentSkinChanged(SkinChangeKind.All, null);
        }

        /// <summary>Drops the styles resolved so far and tells every listener of the change.</summary>
        public void OnCurrentSkinChanged(SkinChangeKind kind, object data)
        {
            m_CurrentSkin?.ClearCache();
            CurrentSkinChanged?.Invoke(this, new SkinEventArgs(kind, data));
        }

        /// <summary>The names of the skins in the Skins folders (a skin's Name, or its file name).</summary>
        public List<string> GetAllSkinsNames()
        {
            m_SkinNames.Clear();
            foreach (string file in SkinFiles("*.skin"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                try
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    string skinName = doc.DocumentElement.GetAttribute("Name");
                    if (!string.IsNullOrEmpty(skinName))
                        name = skinName;
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, "Bad skin file " + file);
                }
                m_SkinNames[name] = Path.GetFileNameWithoutExtension(file);
            }
            return m_SkinNames.Keys.ToList();
        }

        /// <summary>The file name (without .skin) of a skin shown by its name.</summary>
        public string HebToSkinName(string name)
        {
            if (m_SkinNames.Count == 0)
                GetAllSkinsNames();
            string file;
            return m_SkinNames.TryGetValue(name ?? "", out file) ? file : name;
        }

        /// <summary>The image sets: the sub folders of Skins/Images.</summary>
        public List<string> GetSkinImagesList()
        {
            var list = new List<string>();
            foreach (string dir in new[] { AceFile.Instance.AceAppData, AceFile.Instance.UserAppData })
            {
                string images = Path.Combine(dir ?? "", SkinsFolder, "Images");
                if (Directory.Exists(images))
                    list.AddRange(Directory.GetDirectories(images).Select(Path.GetFileName).Where(n => !list.Contains(n)));
            }
            return list;
        }

        private IEnumerable<string> SkinFiles(string pattern)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string dir in new[] { AceFile.Instance.UserAppData, AceFile.Instance.AceAppData })
            {
                string folder = Path.Combine(dir ?? "", SkinsFolder);
                if (!Directory.Exists(folder))
                    continue;
                foreach (string f in Directory.GetFiles(folder, pattern))
                    if (seen.Add(Path.GetFileName(f)))
                        yield return f;
            }
        }

        /// <summary>
        /// Edits the draw styles of a control's type (or of one of its fields) in the current skin; true
        /// when the user accepted the change.
        /// </summary>
        public bool ShowStyleDialog(object obj, FieldInfo field)
        {
            if (obj == null)
                return false;
            var doc = CurrentSkin.XmlDoc;
            string typeName = obj.GetType().Name;
            var node = doc.DocumentElement.SelectSingleNode("Control[@Name='" + typeName + "']") as XmlElement;
            if (node == null)
            {
                node = doc.CreateElement("Control");
                node.SetAttribute("Name", typeName);
                doc.DocumentElement.AppendChild(node);
            }
            using (var dlg = new StyleEdit(node, false, field?.Symbol, (obj as AceControlBase)?.PrivateColorRef))
            {
                if (dlg.ShowDialog() != DialogResult.OK)
                    return false;
            }
            OnCurrentSkinChanged(SkinChangeKind.All, null);
            return true;
        }

        /// <summary>
        /// Edits the current skin's color groups for the object (a control: its own group); the
        /// skin is put back when the user cancels.
        /// </summary>
        public void ShowColorRefDialog(object obj)
        {
            using (var dlg = new ColorRefsEditor(CurrentSkin.XmlDoc.DocumentElement, CurrentSkin.XmlDoc.OuterXml, obj))
                dlg.ShowDialog();
        }

        /// <summary>The current skin's fonts delta sizes larger (smaller when negative).</summary>
        public void ChangeFontSize(int delta)
        {
            if (CurrentSkin.ChangeFontSize(delta))
                OnCurrentSkinChanged(SkinChangeKind.FontChanged, null);
        }

        /// <summary>Sets a control's own colors and font, not its children's.</summary>
        public static void SimpleApplyDrawStyle(Control c, DrawStyle ds)
        {
            if (c == null || ds == null)
                return;
            c.ForeColor = ds.ForeColor;
            c.BackColor = ds.BackColor;
            c.Font = ds.Font;
        }

        public static void DrawTextWithStyle(Graphics g, string text, RectangleF r, DrawStyle ds, StringFormat format)
        {
            using (var b = new SolidBrush(ds.ForeColor))
                g.DrawString(text ?? "", ds.Font, b, r, format);
        }

        public static void DrawTextWithStyle(Graphics g, string text, PointF p, DrawStyle ds, StringFormat format)
        {
            using (var b = new SolidBrush(ds.ForeColor))
                g.DrawString(text ?? "", ds.Font, b, p, format);
        }

        /// <summary>
        /// Fills the cell with the style's back color and draws the value (formatted by the formatter when
        /// there is one) aligned in it; returns the width the text takes.
        /// </summary>
        public static int DrawTextWithStyle(Graphics g, object value, Rectangle r, Formatter formatter, DrawStyle ds,
            RightToLeft rtl, StringAlignment align, StringAlignment lineAlign = StringAlignment.Center)
        {
            string text = value == null ? "" : formatter != null ? formatter.ToString(value, value.GetType()) : value.ToString();
            using (var back = new SolidBrush(ds.BackColor))
                g.FillRectangle(back, r);
            using (var format = new StringFormat { Alignment = align, LineAlignment = lineAlign, Trimming = StringTrimming.EllipsisCharacter })
            {
                format.FormatFlags |= StringFormatFlags.NoWrap;
                if (rtl == RightToLeft.Yes)
                    format.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                DrawTextWithStyle(g, text, (RectangleF)r, ds, format);
                return (int)Math.Ceiling(g.MeasureString(text, ds.Font, r.Width, format).Width);
            }
        }

        public static int DrawTextWithStyle(Graphics g, object value, Rectangle r, Formatter formatter, DrawStyle ds,
            RightToLeft rtl, ContentAlignment alignment)
        {
            int a = (int)alignment;
            // ContentAlignment has three bits a row (top, middle, bottom), each Left, Center, Right.
            int col = a >= 0x100 ? a >> 8 : a >= 0x10 ? a >> 4 : a;
            int row = a >= 0x100 ? 2 : a >= 0x10 ? 1 : 0;
            StringAlignment h = col == 1 ? StringAlignment.Near : col == 2 ? StringAlignment.Center : StringAlignment.Far;
            return DrawTextWithStyle(g, value, r, formatter, ds, rtl, h, (StringAlignment)row);
        }
    }
}
