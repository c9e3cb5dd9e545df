/*
 * Holds one skin's XML document and turns it into DrawStyle objects for controls, and keeps the
 * skin's font sizes and generated CSS files in step with it. GetDrawStyle builds an XPath from
 * control, element path, field and stance through OneGetDrawStyle. DrawStyleAtElement then climbs
 * the ancestors to inherit any missing colors and fonts and resolves them through the
 * RefDictionary, and the result is cached under a string key. Assigning XmlDoc or calling LoadXml
 * clears that cache, reloads references and GUI lines and reapplies the stored size indexes. Any
 * other edit to the document needs ClearCache. CreateCssSkin fills a CSS template with each
 * reference group's colors and fonts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;

using Lanralin;
using FensaVio;
using System.Drawing;
using System.Xml.Serialization;

namespace Solvelin.Ace.UI
{
  /// <summary>
  /// A named skin whose styles come from the XmlDoc assigned to it; until XmlDoc is set, every
  /// lookup and font method that reads it fails.
  /// </summary>
  [DisplayName("מגמה 20/20")]
  [AceObjectImage("Solvelin.Ace.UI.Resources.skin.png;Mzi")]
  public class AceSkin : MziObjectNoId
  {
    private string m_Name;

    /// <summary>
    /// Reference groups loaded from the skin XML; its Count is the number of groups and decides
    /// between the grouped and the single-SizeIndex font paths.
    /// </summary>
    private RefDictionary m_ColorRefs = new RefDictionary();

    /// <summary>
    /// Resolved styles keyed by GetStyleKey of the caller's original arguments, including fallback
    /// results, so a missing style is logged only once until the cache is cleared.
    /// </summary>
    private Dictionary<string, DrawStyle> m_CachedDrawStyles = new Dictionary<string, DrawStyle>();

    #region ctors

    public AceSkin()
    {
    }

    public AceSkin(string name)
    {
      this.Name = name;
    }

    #endregion ctors

    #region Properties

    [Saveable]
    [GlobalizedCategory("Properties")]
    [DisplayName("שם")]
    public string Name
    {
      get
      {
        return this.m_Name;
      }
      set
      {
        this.m_Name = value;
      }
    }

    public override string ToString()
    {
      return this.Name;
    }

    /// <summary>
    /// Path of the skin file on disk; NeedCreateCssFiles compares its write time against the
    /// generated CSS files.
    /// </summary>
    private string m_SkinPath;

    public string SkinPath
    {
      get { return this.m_SkinPath; }
      internal set { this.m_SkinPath = value; }
    }

    #endregion Properties

    /// <summary>
    /// Walks from node toward the root, taking ForeColor, BackColor and Font or FontKind each from
    /// the nearest DrawStyle that defines it; later finds never overwrite earlier ones. A null node
    /// yields null at once, which is how OneGetDrawStyle reports a missing path.
    /// </summary>
    public DrawStyle DrawStyleAtElement(XmlNode node, string privColorRef)
    {
      XmlNode ndStyle = null;
      XmlNode startNode = node;
      XmlAttribute atrFgColor = null;
      XmlAttribute atrBgColor = null;
      XmlAttribute atrFont = null;
      XmlAttribute atrFontKind = null;
      // The start node's Name attribute is the stance used to pick a same-named DrawStyle on each
      // ancestor.
      string stance =
        null != node && null != node.Attributes["Name"]
          ? node.Attributes["Name"].Value
          : null;
      // The font counts as found when either Font or FontKind is present.
      while (null != node && (null == atrFgColor || null == atrBgColor || (null == atrFont && null == atrFontKind)))
      {
        if (node.Name == "DrawStyle")
        {
          ndStyle = node;
        }
        else
        {
          // On a non-DrawStyle node, a DrawStyle child named after the stance is preferred, and
          // the unnamed child is used when there is none or when the match is the start node
          // itself.
          ndStyle = null == stance ? null : node.SelectSingleNode("./DrawStyle[@Name='" + stance + "']");
          if (null == ndStyle || ndStyle == startNode)
          {
            ndStyle = node.SelectSingleNode("./DrawStyle[not(@Name)]");
          }
        }
        if (null != ndStyle)
        {
          atrFgColor = atrFgColor ?? ndStyle.Attributes["ForeColor"];
          atrBgColor = atrBgColor ?? ndStyle.Attributes["BackColor"];
          atrFont = atrFont ?? ndStyle.Attributes["Font"];
          atrFontKind = atrFontKind ?? ndStyle.Attributes["FontKind"];
        }
        // At the document element, if something is still missing and a stance is set, the stance
        // is dropped and the same node is examined again for its unnamed DrawStyle instead of
        // moving up.
        if ((null == atrFgColor || null == atrBgColor || null == atrFont) && null != stance && node.ParentNode is XmlDocument)
        {
          stance = null;  // react to inacurate stance values
        }
        else
        {
          node = node.ParentNode;
        }
      }
      // ndStyle reflects only the final step of the walk, so null here means that step found no
      // DrawStyle.
      if (null == ndStyle)
      {
        return null;
      }
      string sfg = null == atrFgColor ? null : atrFgColor.Value;
      string sbg = null == atrBgColor ? null : atrBgColor.Value;
      string font = null == atrFont ? null : atrFont.Value;
      string fontKind = null == atrFontKind ? null : atrFontKind.Value;
      string fontName = null;
      // A FontKind that the reference dictionary can resolve overrides any literal Font; when it
      // cannot be resolved the Font attribute stays in use.
      if (null != fontKind)
      {
        fontName = m_ColorRefs.GetFontName(fontKind, privColorRef);
      }
      if(fontName!=null)
      {
        font = fontName;
      }
      // Color strings go through GetColorName with the private color reference, so reference names
      // become real color names here.
      return new DrawStyle(m_ColorRefs.GetColorName(sfg, privColorRef), m_ColorRefs.GetColorName(sbg, privColorRef), font);
    }

    internal DrawStyle OneGetDrawStyle(string controlName, string element, string fieldId, string stance,
      string privColorRef)
    {
      string path = "Control[@Name='"+controlName+"']";
      string elems = "";
      if (null != element && "" != element)
      {
        // The pattern and replacement turn each slash-separated segment into an Element step, so
        // "A/B" becomes two nested Element[@Name=...] steps.
        elems = element + (rx)@"([^/]+)(/|$)" / "Element[@Name='$1']$2";
      }
      if ("" != elems)
      {
        path = path + "/" + elems;
      }
      else
      {
        path = path;
      }
      if (null != fieldId && "" != fieldId)
      {
        // Field names are lowercased, so the skin XML must store them in lower case to match.
        path = path + "/Field[@Name='" + fieldId.ToLower() + "']";
      }
      if (null == stance || "" == stance)
      {
        path = path + "/" + "DrawStyle[not(@Name)]";
      }
      else
      {
        path = path + "/" + "DrawStyle[@Name='" + stance + "']";
      }
      // A null result from SelectSingleNode passes through to DrawStyleAtElement, which then
      // returns null.
      var node = this.xmlDoc.DocumentElement.SelectSingleNode(path);
      return this.DrawStyleAtElement(node, privColorRef);
    }

    /// <summary>
    /// Guard set during ChangeFontSize(int) so a nested call returns false instead of adjusting
    /// sizes twice.
    /// </summary>
    private bool m_OnChangeFont;

    public void ClearCache()
    {
      this.m_CachedDrawStyles.Clear();
    }

    private StyleGui m_StyleGuiLines = new StyleGui();
    public StyleGui StyleGuiLines
    {
      get { return this.m_StyleGuiLines; }
    }

    /// <summary>
    /// Joins the parts with '!' after mapping nulls to empty; for example ("Grid", null,
    /// "DataCell", null, "S1") gives "Grid!!DataCell!!S1".
    /// </summary>
    private static string GetStyleKey(string TypeName, string id, string elements, string field, string stance)
    {
      TypeName = TypeName ?? "";
      id = id ?? "";
      elements = elements ?? "";
      field = field ?? "";
      stance = stance ?? "";
      return TypeName + '!' + id + '!' + elements + '!' + field + '!' + stance;
    }

    public DrawStyle GetDrawStyle(object o)
    {
      return this.TypeGetDrawStyle(o.GetType(), null);
    }

    public DrawStyle GetDrawStyle(object o, string elem)
    {
      return this.TypeGetDrawStyle(o.GetType(), elem);
    }

    public DrawStyle TypeGetDrawStyle(Type TypeName, string elementsPath = null)
    {
      // The regex removes everything up to the last dot of the full type name, so "A.B.Grid"
      // becomes the control name "Grid".
      return this.GetDrawStyle(TypeName.ToString() - (rx)@".*\." / "", null, elementsPath, null, null);
    }

    /// <summary>
    /// Null or empty input yields null; otherwise "0x" plus the hexadecimal string hash, used as a
    /// synthetic Control name.
    /// </summary>
    public string PrivateStyleID(string privateStyle)
    {
      if (string.IsNullOrEmpty(privateStyle))
      {
        return null;
      }
      return "0x" + privateStyle.GetHashCode().ToString("x");
    }
   
    /// <summary>
    /// The id mixes private style and private color reference, so the same type with different
    /// private settings gets separate cache entries.
    /// </summary>
    public DrawStyle GetDrawStyle(string typeName, AceControlBase acb, string elementsPath, string fieldId = null, string stance = null)
    {
      string privateStyle = null;
      string privColorRef = null;
      if (null != acb)
      {
        privateStyle = acb.PrivateStyle;
        privColorRef = acb.PrivateColorRef;
      }

      string id = PrivateStyleID(privateStyle + privColorRef);
      string key = GetStyleKey(typeName, id, elementsPath, fieldId, stance);
      DrawStyle ds;

      // The key uses the arguments as passed, before the stance remapping and fallbacks below.
      if (m_CachedDrawStyles.TryGetValue(key, out ds))
      {
        // found in cache
        return ds;
      }

      // A control with a private style gets its own Control element named by id, and all lookups
      // below run against that element instead of typeName.
      if (null != privateStyle)
      {
        bool newControl = false;
        // check if it's new style
        foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
        {
          if (node.Name == "Control" &&
            node.Attributes["Name"].Value == id)
          {
            newControl = true;
            break;
          }
        }

        // newControl is true when a Control with this id already exists; otherwise the private
        // style XML is appended once as a new Control child.
        if (false == newControl)
        {
          // create it
          var el = xmlDoc.CreateElement("Control");
          el.InnerXml = privateStyle;
          el.SetAttributeNode(xmlDoc.CreateAttribute("Name"));
          el.Attributes["Name"].Value = id;

          xmlDoc.DocumentElement.AppendChild(el);
        }

        typeName = id;
      }

      string eps = elementsPath;
      
      // Remaps DrawStyle attributes specified like GetDrawStyle(..., "DataCell/S00000"/*fieldId*/) instead of GetDrawStyle(..., "DataCell", "S00000")
      if (null != eps && stance == null && fieldId == null)
      {
        // When the path has a slash, the last segment becomes the stance and the rest the element
        // path, e.g. "DataCell/S00000" gives element "DataCell", stance "S00000"; a path with no
        // slash becomes the stance alone.
        if (eps == (rx)"/([^/]*)$")
        {
          stance = rx.D1;
          eps = rx.Pre;
        }
        else
        {
          stance = eps;
          eps = null;
        }
      }

      ds = OneGetDrawStyle(typeName, eps, fieldId, stance, privColorRef);

      // A field without its own style falls back to the field named "generic" under the same
      // element.
      if (null == ds && fieldId != null)
      {
        ds = OneGetDrawStyle(typeName, eps, "generic", stance, privColorRef);
      }

      if (null == ds && null != eps && eps.Length > 1 && eps[eps.Length - 1] == '2')
      {
        // If we can't find specific elements, replace them by a less specific element.
        // Examples:
        // DataSummary2 -> DataSummary
        // DataValuesRow2 -> DataValuesRow
        // DataFooter2 -> DataFooter
        eps = new string(eps.ToCharArray(), 0, eps.Length - 1);
        ds = OneGetDrawStyle(typeName, eps, fieldId, stance, privColorRef);
        if (null == ds && fieldId != null)
        {
          ds = OneGetDrawStyle(typeName, eps, "generic", stance, privColorRef);
        }
      }

      // Final fallbacks: log the miss, then use the control's top-level unnamed DrawStyle, then an
      // empty DrawStyle, so callers never receive null.
      if (null == ds)
      {
        AceLogger.WriteError("DrawStyle '{0}' not found in skin '{1}'",
          typeName + ":" + elementsPath, Name);

        ds = this.OneGetDrawStyle(typeName, null, null, null, privColorRef);

        if (null == ds)
        {
          ds = new DrawStyle();
        }
      }

      m_CachedDrawStyles[key] = ds;

      return ds;
    }

    private XmlDocument xmlDoc;

    /// <summary>
    /// Setting the document rebuilds everything derived from it: the cache, color references, GUI
    /// lines and the current font sizes.
    /// </summary>
    public XmlDocument XmlDoc
    {
      get
      {
        return this.xmlDoc;
      }
      set
      {
        this.xmlDoc = value;
        this.m_CachedDrawStyles.Clear();
        this.m_ColorRefs.LoadFromSkinXml(this.xmlDoc);
        this.m_StyleGuiLines.LoadFromSkinXml(this.xmlDoc);
        this.ChangeFontSize(0);
      }
    }

    /// <summary>
    /// Loads into the existing XmlDoc, so XmlDoc must already be assigned before this is called.
    /// </summary>
    public void LoadXml(string xml)
    {
      this.XmlDoc.LoadXml(xml);
      this.m_CachedDrawStyles.Clear();
      this.m_ColorRefs.LoadFromSkinXml(XmlDoc);
      this.m_StyleGuiLines.LoadFromSkinXml(xmlDoc);
      ChangeFontSize(0);
    }

    public void ReLoadColorRefs()
    {
      m_ColorRefs.LoadFromSkinXml(XmlDoc);
    }

    public ColorRef GetColorRef(string colorRefId, string group = null)
    {
      return m_ColorRefs.GetColorRef(colorRefId, group);
    }

    /// <summary>
    /// On a successful update the CSS files are rebuilt for the manager's current skin, which need
    /// not be this instance.
    /// </summary>
    public bool SetColorRef(string colorRefId, string scolor, string group)
    {
      if (!m_ColorRefs.UpdateColorRef(colorRefId, scolor, group))
      {
        return false;
      }
      AceSkinManager.Instance.CurrentSkin.CreateCssSkin();

      return true;
    }

    public RefDictionary ColorRefs
    {
      get { return this.m_ColorRefs; }
    }

    /// <summary>
    /// Nineteen sizes, so valid size indexes run from 0 to 18, matching the clamp in
    /// ChangeFontIndex.
    /// </summary>
    static string[] defaultFontsizes = "8.25, 8.75, 9.25, 9.75, 10.25, 10.75, 11.25, 11.75, 12.25, 12.75, 13.25, 13.75, 14.25, 14.75, 15.25, 15.75, 16.25, 16.75, 17.25".Split(',');
    static string defaultFontName = "Tahoma";

    /// <summary>
    /// With reference groups, delta shifts each group's SizeIndex and the dictionary's font index;
    /// without them, the single root SizeIndex is shifted and every Font attribute is rewritten. A
    /// delta of 0 just reapplies the stored index.
    /// </summary>
    internal bool ChangeFontSize(int delta)
    {
      try
      {
        if (this.m_OnChangeFont)
        {
          return false;
        }
        this.m_OnChangeFont = true;
        var docElem = this.XmlDoc.DocumentElement;

        if (m_ColorRefs.Count > 0)
        {
          var sizeRefs = docElem.SelectNodes("//RefGroup/SizeIndex");
          if (null == sizeRefs)
          {
            return false;
          }
          foreach (XmlNode sizeIndex in sizeRefs)
          {
            ChangeFontIndex(sizeIndex as XmlElement, delta);
          }
          m_ColorRefs.ChangeFontIndex(delta, null);
        }
        else
        {
          // A negative result means the root has no SizeIndex element, and nothing is changed.
          int i = this.ChangeFontIndex(docElem.SelectSingleNode("SizeIndex") as XmlElement, delta);
          if (i < 0)
          {
            return false;
          }

          return ChangeFontSize(i, docElem);
        }

        return true;
      }
      finally
      {
        this.m_OnChangeFont = false;
      }
    }

    internal bool ChangeGroupFontSize(int delta, string refGroup)
    {
      if (string.IsNullOrEmpty(refGroup))
      {
        return false;
      }
      var sizeIndex = XmlDoc.DocumentElement.SelectSingleNode(".//RefGroup[@Name='" + refGroup + "']/SizeIndex") as XmlElement;
      if (null == sizeIndex)
      {
        return false;
      }
      if (ChangeFontIndex(sizeIndex, delta) < 0)
      {
        return false;
      }
      m_ColorRefs.ChangeFontIndex(delta, refGroup);
      return true;
    }

    /// <summary>
    /// Adds delta to the Val attribute and clamps to 0..18, writing the result back; e.g. Val 17
    /// with delta +3 stores 18. Returns -1 only for a missing element; a non-numeric Val throws.
    /// </summary>
    private int ChangeFontIndex(XmlElement sizeIndex, int delta)
    {
      if (null == sizeIndex)
      {
        return -1;
      }
      int i = int.Parse(sizeIndex.Attributes["Val"].Value) + delta;
      if (i < 0)
      {
        i = 0;
      }
      int max = 18;
      if (i > max)
      {
        i = max;
      }
      sizeIndex.Attributes["Val"].Value = i.ToString();
      return i;
    }

    /// <summary>
    /// Rewrites fonts for size index: each FontSizes element's FontName gets its size, then every
    /// DrawStyle Font is resized from the size list of its FontKind group, or "default" when it has
    /// no FontKind.
    /// </summary>
    public static bool ChangeFontSize(int index, XmlNode root, string select = null)
    {
      // Without a selector, FontSizes elements under the AceSkin root are used.
      select = string.IsNullOrEmpty(select) ? "//AceSkin/FontSizes" : select;
      XmlNodeList xnlSizes = root.SelectNodes(select);

      var eFontSizes = new Dictionary<string, string[]>();
      var ejFontName = new Dictionary<string, string>();
      eFontSizes.Add("default", defaultFontsizes);
      ejFontName.Add("default", defaultFontName);
      for (int i = 0; i < xnlSizes.Count; i++)
      {
        string gName = xnlSizes[i].Attributes["Name"].Value;
        string[] szSizes = xnlSizes[i].Attributes["Sizes"].Value.Split(',');
        eFontSizes[gName] = szSizes;

        // An index past the end of a group's list uses its last size; e.g. index 5 with Sizes
        // "8,9,10" picks "10".
        int j = index < szSizes.Length ? index : szSizes.Length - 1;
        string newFont = "";
        if (xnlSizes[i].Attributes["FontName"] != null)
        {
          newFont = FontRef.AddSizeToFontName(xnlSizes[i].Attributes["FontName"].Value, szSizes[j]);
          xnlSizes[i].Attributes["FontName"].Value = newFont;
        }
        ejFontName[gName] = newFont;
      }

      var nds = root.SelectNodes("//DrawStyle[@Font]");
      for (int i = 0; i < nds.Count; i++)
      {
        var drawStyle = nds[i] as XmlElement;
        var fontNode = drawStyle.Attributes["Font"].Value;
        var fontKindAttr = drawStyle.Attributes["FontKind"];
        // A FontKind naming no FontSizes group and no "default" throws KeyNotFoundException at the
        // lookup below.
        string fontKind = null != fontKindAttr ? fontKindAttr.Value : "default";
        string[] szSizes = eFontSizes[fontKind];

        int j = index < szSizes.Length ? index : szSizes.Length - 1;
        string newFontName = ejFontName[fontKind];
        string fnt;
        if (newFontName != "")
        {
          // When the group has a font name, its size and pt or px unit part is replaced with the
          // new size, keeping the unit.
          newFontName = fnt = newFontName + (rx)@", *[\d.]+ *(p[tx])" / (", " + szSizes[j] + "$1");
        }
        else
        {
          if(fontNode == null)
          { 
            throw new Exception("internal font/skin err");
          }
          fnt = FontRef.AddSizeToFontName(fontNode, szSizes[j]);
        }

        drawStyle.SetAttribute("Font", fnt);
      }
      return true;
    }

    /// <summary>
    /// Without reference groups, only the legacy theme name from GetJackcssFname is returned, with
    /// no folder or extension.
    /// </summary>
    public string GetCssFname(string refname)
    {
      if (m_ColorRefs.Count == 0)
      {
        return GetJackcssFname(Name);
      }
      var cssName = GetCssName(refname);
      return Path.Combine(AceFile.Instance.UserAppData, @"Skins\css", cssName + ".css");
    }

    /// <summary>
    /// The skin name alone for the default group or an unknown group, otherwise name plus "-" plus
    /// group, e.g. "Dark-Grid".
    /// </summary>
    public string GetCssName(string refname)
    {
      string fname = this.Name;
      if (refname != null && RefDictionary.DefaultGroupName != refname && m_ColorRefs.ContainsKey(refname))
      {
        fname = fname + "-" + refname;
      }
      return fname;
    }

    /// <summary>
    /// The pattern matches every CSS file whose name begins with the skin name, which covers the
    /// per-group files; failures are logged, not thrown.
    /// </summary>
    public void RemoveSkinCssFiles()
    {
      try
      {
        string CssFolder = Path.Combine(AceFile.Instance.UserAppData, @"Skins\css");
        var files = Directory.GetFiles(CssFolder, Name + "*.css");
        foreach (var file in files)
        {
          File.Delete(file);
        }
      }
      catch(Exception ex)
      {
        AceLogger.WriteException(ex, "fail to delete skin " + Name + " css files");
      }
    }

    /// <summary>
    /// Writes one CSS file per reference group from template.css; with force false it writes only
    /// when NeedCreateCssFiles reports a missing or stale file, and it stops quietly if the
    /// template is missing.
    /// </summary>
    public void CreateCssSkin(bool force = true)
    {
      if (!force && !NeedCreateCssFiles())
      {
        return;
      }
      string CssFile;
      string templateFile = AceFile.Instance.GetFile("", "Skins", "template.css");

      if (string.IsNullOrEmpty(templateFile))
      {
        return;
      }

      string templateContent = Misc.ReadTextFile(templateFile);
      var refGroups = ColorRefs.Values.ToArray();
      for (int i = 0; i < refGroups.Length; i++)
      {
        var group = refGroups[i];
        CssFile = GetCssFname(group.Name);
        CreateCssSkin(group, CssFile, templateContent);
      }
    }

    public void CreateCssSkin(RefGroup colorRefs, string cssFile, string templateContent)
    {
      if (colorRefs == null || string.IsNullOrEmpty(cssFile))
      {
        return;
      }

      AceFile.Instance.CreateUserFolder("", @"Skins\css");
      // A group with no references gets a copy of the built-in 2020.css, and only when the target
      // file does not yet exist.
      if (colorRefs.Count == 0)
      {
        Lanralin.Logger.WriteVerbose("{0} Skin Dont contain ColorRef's", Name);
        var jacksCssTemplate = Path.Combine(AceFile.Instance.AceAppData, @"web\themes", "2020.css");
        try
        {
          if (!File.Exists(cssFile))
          {
            File.Copy(jacksCssTemplate, cssFile);
          }
        }
        catch (Exception ex)
        {
          AceLogger.WriteException(ex, "fail to create css file");
        }

        return;
      }
      string csscontent;

      foreach (ResourceRef resource in colorRefs.Values)
      {
        var crf = resource as ColorRef;
        var ftr = resource as FontRef;
        if (null != crf)
        {
          // Each color reference followed by a space or semicolon is replaced by its HTML color,
          // keeping the delimiter; a reference followed by anything else is left as is.
          var reg = @"\" + crf.Id + "([ ;])";
          templateContent = templateContent + (rx)reg / (ColorTranslator.ToHtml(crf.RealColor) + "$1");
        }
        else if (null != ftr)
        {
          // Font references are replaced only inside a "font : $Id" declaration, using the font at
          // the group's current FontIndex.
          var reg = @"font\s*:\s*\$" + ftr.Id + "([ ;])";
          csscontent = "font : " + FontRef.FontToHtml(ftr.GetRealFont(colorRefs.FontIndex)) + "$1";
          templateContent = templateContent + (rx)reg / csscontent;
        }
      }

      Misc.WriteTextFile(cssFile, templateContent);
    }

    public bool CreateRefGroupCssFile(string gname)
    {
      RefGroup RefGroup;
      if (!ColorRefs.TryGetValue(gname, out RefGroup))
      {
        return false;
      }

      string templateFile = AceFile.Instance.GetFile("", "Skins", "template.css");

      if (string.IsNullOrEmpty(templateFile))
      {
        return false;
      }

      string templateContent = Misc.ReadTextFile(templateFile);

      string CssFile = GetCssFname(gname);
      CreateCssSkin(RefGroup, CssFile, templateContent);
      return true;
    }

    /// <summary>
    /// True when any group's CSS file is missing or older than the newer of the skin file and the
    /// template; errors, such as a null SkinPath, are logged and yield false.
    /// </summary>
    public bool NeedCreateCssFiles()
    {
      try
      {
        string templateFile = AceFile.Instance.GetFile("", "Skins", "template.css");
        if (string.IsNullOrEmpty(templateFile))
        {
          AceLogger.WriteError("Error on skin, css template file is missing");
          return false;
        }

        // This variable holds the skin file's time, not the template's.
        var templateFileDate = File.GetLastWriteTime(SkinPath);
        var templateCssFileDate = File.GetLastWriteTime(templateFile);
        templateCssFileDate = templateFileDate > templateCssFileDate ? templateFileDate : templateCssFileDate;

        var refGroups = ColorRefs.Values.ToArray();
        for (int i = 0; i < refGroups.Length; i++)
        {
          var group = refGroups[i];
          string CssFile = GetCssFname(group.Name);
          if (!File.Exists(CssFile))
          {
            return true;
          }
          var cssFileDate = File.GetLastWriteTime(CssFile);
          if (cssFileDate < templateCssFileDate)
          {
            return true;
          }
        }
      }
      catch (Exception ex)
      {
        Lanralin.Logger.WriteVerbose("Faul to check css files : ex message: {0}", ex.Message);
      }
      return false;
    }

    /// <summary>
    /// Maps a skin display name to a legacy CSS theme name: empty gives "2020", known names map to
    /// fixed theme names, and any other name is returned as it is after the suffix is stripped.
    /// </summary>
    private static string GetJackcssFname(string name)
    {
      if (string.IsNullOrEmpty(name))
        return "2020";
      // Greedy match keeps the text before the last " - ", so "X - Y" becomes "X".
      name -= (rx)"^(.*) - .*$" / "$1";
      switch (name)
      {
        case "2020": return "2020";
        case "אפור": return "gray";
        case "לילה": return "night";
        case "מגמה": return "m2k";
        case "אייס": return "ace";
        case "ירח": return "moon";
        case "מקרן": return "projector";
        case "פלזמה": return "plasma";

        case "2020 - ישן": return "ace";
        case "אפור - ישן": return "gray";
        case "לילה - ישן": return "night";
        case "מגמה - ישן": return "m2k";
        case "אייס - ישן": return "ace";
        case "ירח - ישן": return "moon";
        case "מקרן - ישן": return "projector";
        case "פלזמה - ישן": return "plasma";
        default:
          return name;
      }
    }
  }
}
