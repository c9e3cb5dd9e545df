/*
 * Static UI helpers tie the desktop client's windows to the core data service: they show item
 * details, open floating panels, copy cluster data to CSV or a spread control, and turn typed text
 * into typed values. The most recently active item of each item type is kept in a shared
 * dictionary that SetLastActiveItem writes and GetLastActiveItem reads. Floating panels are loaded
 * by calling each control's non-public OnDragDrop method through reflection with a made-up drag
 * event. An export to a spread control starts in ExportToSpreadAndDoAction, which marks the source
 * busy, and ends in DoAfterExportToSpread, which clears that mark and closes the window. Two
 * saveable option classes follow.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Text;
using System.Linq;
using System.Xml.Linq;

using Lanralin;
using Lanralin.Core;
using WelvaTia;
using Lanralin.CoreClient;

using Janus.Windows.GridEX;

namespace Solvelin.Ace.UI
{
  public static class AceBase
  {
    /// <summary>
    /// Shows details for the item named by symbol, or for the newest remembered item of any type
    /// when symbol is null or empty. A plain Item is re-read as an ItemInfo first. A frame window
    /// shows the details in its own splitter panel, a splitter panel shows them in itself, and any
    /// other control gets a virtual details window.
    /// </summary>
    public static void ExpandItem(Control c, string symbol, bool alt)
    {
      Item item = null;

      if (String.IsNullOrEmpty(symbol))
      {
        item = GetLastActiveItem(ItemType.All);
      }
      else
      {
        item = CoreClient.Instance.GetItemInfo(symbol);
      }

      if (item == null) return;

      // GetLastActiveItem and callers may hand over a plain Item, so it is re-read by symbol to
      // get the full ItemInfo.
      if (item as ItemInfo == null)
        item = CoreClient.Instance.GetItemInfo(item.Symbol);

      MziSplitterPanel ctrl = null;
      MziFrameWin mf = c as MziFrameWin;
      if (mf != null)
        ctrl = mf.MziSplitterPanel;
      else
        ctrl = c as MziSplitterPanel;

      if (ctrl != null)
        DetailsWindow.Instance.ShowInPanel(ctrl, item, alt);
      else
        DetailsWindow.Instance.Show(c, item, DetailsWindowType.DW_VIRTUAL, alt);
    }

    /// <summary>
    /// Type is a flag mask, and every stored entry whose type shares a flag with it is a candidate;
    /// the one with the latest timestamp wins. For example, entries for Fund at 10:00 and Warrant
    /// at 10:05 queried with ItemType.All return the Warrant item. With no match, a new Item built
    /// from the default item option is returned, so the result is never null.
    /// </summary>
    public static Item GetLastActiveItem(ItemType type)
    {
      var matched = m_LastActiveItems.Where(x => (x.Key & type) != 0);

      Item last = new Item(AceBase.ApplicationOptions.DefaultItem);
      DateTime lastDtm = DateTime.MinValue;
      foreach (var it in matched)
      {
        if (it.Value.Item2 > lastDtm)
        {
          lastDtm = it.Value.Item2;
          last = it.Value.Item1;
        }
      }

      return last;
    }

    /// <summary>
    /// Keeps one entry per ItemType: the type comes from the ItemInfo, but the item as passed is
    /// what gets stored, stamped with the current local time. Setting a new item of the same type
    /// replaces the earlier entry. A null item, or one whose info can't be found, is logged and
    /// ignored.
    /// </summary>
    public static void SetLastActiveItem(Item item)
    {
      if (item == null)
      {
        AceLogger.WriteError("Null item in SetLastActiveItem()");
        return;
      }

      var info = item as ItemInfo;
      if (info == null) info = CoreClient.Instance.GetItemInfo(item.Symbol);
      if (info == null)
      {
        AceLogger.WriteError("Cant get ItemInfo in SetLastActiveItem()");
        return;
      }

      m_LastActiveItems[info.ItemType] = Tuple.Create(item, DateTime.Now);
    }

    public static ItemInfo DefaulItemInfo { get { return CoreClient.Instance.GetItemInfo(AceBase.ApplicationOptions.DefaultItem); } }

    /// <summary>
    /// Maps an item type to the last item of that type and when it was set. Written only by
    /// SetLastActiveItem.
    /// </summary>
    internal static Dictionary<ItemType, Tuple<Item, DateTime>> m_LastActiveItems = new Dictionary<ItemType, Tuple<Item, DateTime>>();

    /// <summary>
    /// Lazily falls back to the default account option. Assigning null makes the next read return
    /// that default again.
    /// </summary>
    public static string LastAccountUsed
    {
      get
      {
        if (m_LastAccountUsed == null)
          m_LastAccountUsed = ApplicationOptions.DefaultAccount;
        return m_LastAccountUsed;
      }
      set { m_LastAccountUsed = value; }
    }

    private static string m_LastAccountUsed = null;

    /// <summary>
    /// For a string field the text is returned as it is, with no parsing or unquoting. For other
    /// fields the text is first parsed by shape, then converted to the field's type. For example,
    /// "12" parses to the int 12 and becomes 12.0 for a double field. Types other than double,
    /// decimal, int and DateTime keep the parsed value. A failed conversion returns false rather
    /// than throwing.
    /// </summary>
    public static bool TryParseValue(string s, Lanralin.Core.FieldInfo field, out object val)
    {
      if (field != null && field.DataType == typeof(string))
      {
        val = s;
        return true;
      }

      if (!TryParseValue(s, out val))
        return false;

      try
      {
        if (field.DataType == typeof(double))
          val = Convert.ToDouble(val);
        else if (field.DataType == typeof(decimal))
          val = Convert.ToDecimal(val);
        else if (field.DataType == typeof(int))
          val = Convert.ToInt32(val);
        else if (field.DataType == typeof(DateTime))
          val = Convert.ToDateTime(val);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
    /// <summary>
    /// If no seconds were given, ":00" is appended before parsing, so "05/12/2020 10:30" is parsed
    /// as "05/12/2020 10:30:00".
    /// </summary>
    private static bool TryParseDateTimeValue(string sdate, string sSeconds, out DateTime dt)
    {
      if (sSeconds == "") sdate += ":00";
      if (DateTimeParser.TryParseExact(sdate, out dt))
        return true;

      return false;
    }

    /// <summary>
    /// The branches are tried in order and the first that succeeds decides the value's type. The
    /// patterns are anchored only at the start, so the date-and-time pattern must come before the
    /// date-only one. The decimal pattern must come before the digit-only ones, and ten or more
    /// digits must come before plain digits. A digit run of ten or more becomes a double, because
    /// int.Parse can't hold values above 2147483647, such as 9999999999. Any exception is logged
    /// and reported as a failed parse with val set to null.
    /// </summary>
    private static bool TryParseValue(string s, out object val)
    {
      try
      {
        if (s == (rx)@"^\d\d?[/-]\d\d?[/-](19|20)?\d\d\s\d\d:\d\d(:\d\d)?" &&
        TryParseDateTimeValue(rx.D0, rx.D2, out var dt))
        {
          val = dt;
          return true;
        }
        else if (s == (rx)@"^\d\d:\d\d(:\d\d)?" &&
          TryParseDateTimeValue(rx.D0, rx.D1, out var dt2))
        {
          var tm = DateTime.MinValue.Date;
          val = tm.Add(dt2.TimeOfDay);
          return true;
        }
        else if (s == (rx)@"^\d\d?[/-]\d\d?[/-](19|20)?\d\d" &&
          DateTimeParser.TryParseExact(rx.D0, out var dt3))
        {
          val = dt3;
          return true;
        }
        else if (s == (rx)@"^[-+]?\d*\.\d+([eE][-+]?\d+)?")
        {
          val = double.Parse(rx.D0);
          return true;
        }
        else if (s == (rx)@"^[-+]?\d{10,}")
        {
          val = double.Parse(rx.D0);
          return true;
        }
        else if (s == (rx)@"^[-+]?\d+")
        {
          val = int.Parse(rx.D0);
          return true;
        }
        else if (s == (rx)@"^""(([^""]|"""")*)""")
        {
          val = rx.D1.Replace("\"\"", "\"");
          return true;
        }
        else if (s == (rx)@"^'(([^']|'')*)'")
        {
          val = rx.D1.Replace("''", "'");
          return true;
        }
      }
      catch (Exception exc)
      {
        AceLogger.WriteException(exc, "TryParseValue(): error parsing value " + s);
      }
      val = null;
      return false;
    }

    /// <summary>
    /// Each brace pair in the caption is replaced, one per pass, until none is left. With a null
    /// context every placeholder becomes empty. Empty braces give context.ToString(). A name
    /// starting with @ goes through GetContextLookup, and any other name is looked up directly in
    /// the context. For example, "Change {}" becomes "Change " followed by the context's text.
    /// </summary>
    public static string ReplaceColumnHeaderContext(string cap, Context context)
    {
      while (cap == (rx)@"\{([^}]*)\}")
      {
        string pre = rx.Pre;
        string mid = rx.D1;
        string post = rx.Post;

        if (context == null)
          mid = "";
        else if (mid == "")
          mid = context.ToString();
        else if (mid == (rx)"^@")
          mid = GetContextLookup(context, rx.Post);
        else
          mid = context[mid];

        cap = pre + mid + post;
      }
      return cap;
    }

    /// <summary>
    /// The "item" key holds a symbol, so it is turned into the item's display name; every other key
    /// returns the raw context value.
    /// </summary>
    private static string GetContextLookup(Context context, string part)
    {
      if (part == "item")
        return CoreClient.Instance.GetItemName(context[part]);
      else
        return context[part];
    }

    /// <summary>
    /// Builds the control from its registered description, then drops the item list on it before
    /// showing it. If the control has no OnDragDrop method, the control is returned without being
    /// shown or activated. Otherwise it is shown as a floating article, given the optional field
    /// chains on its tabs, and activated. Returns null only when the description or control can't
    /// be created.
    /// </summary>
    public static IMziControl OpenFloatingArticle(MziMesh mesh, string controlFullName,
      ItemList itemList, Item selectedItem, FieldChainList fieldListCollection = null)
    {
      MziControlDescription description = Application.AceControlsManager.GetMziControlDescription(controlFullName);
      if (description == null) return null;

      IMziControl control = description.CreateControl();
      if (control == null) return null;

      if (description.ToolStripVisible)
        MziControlHelper.SetToolStripVisible(control);

      if (SimulateDropItems(control, itemList, DragDropEffects.All) == false)
        return control;

      MziControlHelper.ShowFloatingArticle(mesh, control, true, false);
      SimulateFieldDropOnTab(control, fieldListCollection);
      control.ActiveStatus = true;

      return control;
    }

    /// <summary>
    /// Fills the view-type-to-template map from the user's ItemTypeTemplates.ace file. A later
    /// entry with the same Type overwrites an earlier one. Elements with an empty Template are
    /// logged and skipped. If the file can't be read, the map is left as it was.
    /// </summary>
    public static void LoadItemTypeTemplates()
    {
      string fname = "ItemTypeTemplates.ace";

      var doc = new XmlDocument();
      if (AceFile.Instance.TryReadUserXmlFile("", doc, fname) == false)
      {
        AceLogger.WriteError("LoadItemTypeTemplates: Failed to read item type templates from {0}",  fname);
        return;
      }

      foreach (var node in doc.SelectNodes("ItemTypeTemplates/Item"))
      {
        var el = node as XmlElement;
        if (el == null) continue;

        string type = el.GetAttribute("Type");
        string template = el.GetAttribute("Template");
        if (type == null || String.IsNullOrEmpty(template))
        {
          AceLogger.WriteError("LoadItemTypeTemplates: bad item line {0} in file {1}", el.OuterXml, fname);
          continue;
        }

        m_ItemTypeTemplates[type] = template;
      }
    }

    private const string SpreadControlName = "Solvelin.Ace.UI.FRSpread";
    /// <summary>
    /// Maps an item view type to a template article file name. It is filled by
    /// LoadItemTypeTemplates and read by OpenFloatingTemplate, so templates exist only after that
    /// load has run.
    /// </summary>
    private static System.Collections.Concurrent.ConcurrentDictionary<string, string> m_ItemTypeTemplates = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

    /// <summary>
    /// Finds the template for the item's view type, with a null view type looked up as "". It loads
    /// the template from the Templates/ForTypes folder, opens it floating, activates its selected
    /// control, and drops the item list on that control with the Move effect. If the article can't
    /// be loaded it is closed and null is returned.
    /// </summary>
    public static IMziControl OpenFloatingTemplate(MziMesh mesh, Item item, Lanralin.CoreClient.ItemList itemList)
    {
      if (mesh == null || item == null)
        return null;

      string vtype = item.ViewType ?? "";

      string template;
      if (m_ItemTypeTemplates.TryGetValue(vtype, out template) == false)
      {
        Logger.WriteVerbose("OpenFloatingTemplate: unable to find template for item {0} vtype {1}", item.Symbol, item.ViewType);
        return null;
      }

      MziArticle article = new MziArticle();
      if (article.LoadArticleFromFile(template, "Templates/ForTypes") == false)
      {
        article.Close();
        Logger.WriteWarning("OpenFloatingTemplate: cant load file {0}", template);
        return null;
      }

      IMziControl ctrl = article.GetSelectedControl();
      if (ctrl == null)
      {
        AceLogger.WriteError("OpenFloatingTemplate: no selected control");
        return null;
      }

      MziNotebook.OpenFloatingArticle(mesh, article, true);
      ctrl.ActiveStatus = true;

      SimulateDropItems(ctrl, itemList, DragDropEffects.Move);
      return ctrl;
    }

    /// <summary>
    /// Loads the template from the given path instead of by item type, then feeds the selected
    /// control a cluster string rather than items. A null mesh or cluster returns null before
    /// anything is loaded.
    /// </summary>
    public static IMziControl OpenFloatingTemplate(MziMesh mesh, string template, string cluster)
    {
      if (mesh == null || cluster == null)
        return null;

      MziArticle article = new MziArticle();
      if (article.LoadArticleFromFile(template) == false)
      {
        article.Close();
        Logger.WriteWarning("OpenFloatingTemplate: cant load file {0}", template);
        return null;
      }

      IMziControl ctrl = article.GetSelectedControl();
      if (ctrl == null)
      {
        AceLogger.WriteError("OpenFloatingTemplate: no selected control");
        return null;
      }

      MziNotebook.OpenFloatingArticle(mesh, article, true);
      ctrl.ActiveStatus = true;

      SimulateDropCluster(ctrl, cluster, DragDropEffects.Scroll);
      return ctrl;
    }
    public static FieldChainList GetDefaultFields(ItemInfo item)
    {
      if (item == null) return null;
      return GetDefaultFields(item.ItemType, item.ViewType);
    }

    /// <summary>
    /// Certain view types force the type to Fund, replacing all other flags, so "eb" always selects
    /// the funds chain. Otherwise the first matching flag in order bonds, Maof, Warrant, provident
    /// fund, fund decides the chain, with "Stocks" when none match. For example, a type carrying
    /// both Warrant and Fund flags gets "Warrant".
    /// </summary>
    public static FieldChainList GetDefaultFields(ItemType t, string viewType)
    {
      if (viewType == "e" || viewType == "eb" || viewType == "ec" || viewType == "n" || viewType == "nb" ||
        viewType == "ft")
        t = ItemType.Fund;

      string chainSymbol = "Stocks";

      if ((t & (ItemType.BondMakam | ItemType.BondMazran | ItemType.BondCpi | ItemType.BondUnknown)) != 0)
        chainSymbol = "Bonds";
      else if ((t & ItemType.Maof) != 0)
        chainSymbol = "Maof";
      else if ((t & ItemType.Warrant) != 0)
        chainSymbol = "Warrant";
      else if ((t & ItemType.ProvidentFund) != 0)
        chainSymbol = "ProvidentFund";
      else if ((t & ItemType.Fund) != 0)
        chainSymbol = "funds4grid";


      return GetDefaultFields(chainSymbol);
    }

    /// <summary>
    /// Every sub-chain entry of the chain is expanded into its own field chain. If any of them
    /// can't be fetched, the whole result is null. A chain with no sub-chains yields a list holding
    /// only the chain itself.
    /// </summary>
    public static FieldChainList GetDefaultFields(string chainSymbol)
    {
      var fc = CoreClient.Instance.GetFieldChain(chainSymbol);
      if (fc == null) return null;

      FieldChainList fieldChainList = new FieldChainList();
      foreach (var f in fc.Content)
      {
        if (f.IsChain)
        {
          var fc1 = CoreClient.Instance.GetFieldChain(f.Symbol);
          if (fc1 == null) return null;
          fieldChainList.Add(fc1);
        }
      }
      if(fieldChainList.Count==0) fieldChainList.Add(fc);
      return fieldChainList;
    }

    /// <summary>
    /// Only multi-tab AceControlBase controls that have a tab selector beside them take part. Field
    /// chains are delivered through the control's non-public OnDragDrop, and afterwards both the
    /// selector and the control are reset to the first tab.
    /// </summary>
    private static void SimulateFieldDropOnTab(IMziControl control, FieldChainList fieldListCollection)
    {

      if (fieldListCollection != null)
      {
        var cc = control as AceControlBase;
        if (cc == null || cc.IsMultiTab == false) return;

        // The tab selector is expected beside the control in its parent; without it no fields
        // are dropped.
        var ctrlNext = cc.Parent.Controls.OfType<UltraTabSelectionControl>().FirstOrDefault();
        if (ctrlNext == null) return;

        var meth = control.GetType().GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance);
        if (meth == null) return;

        DataObject dao = new DataObject();
        dao.SetData(typeof(FieldChainList), fieldListCollection);

        DragEventArgs arg = new DragEventArgs(dao, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
        meth.Invoke(control, new object[] { arg });
        ctrlNext.SelectedIndex = 0;
        cc.SelectedIndex = 0;
      }
    }

    /// <summary>
    /// Returns false only when the control has no OnDragDrop method. A null list is skipped but
    /// still counts as success. The whole list is always set under the ItemList format. A single
    /// item that is not a chain is also set as an Item, so handlers that read one item get it.
    /// </summary>
    private static bool SimulateDropItems(IMziControl control, ItemList itemList, DragDropEffects dropEffect = DragDropEffects.All)
    {
      MethodInfo mi = control.GetType().GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance);
      if (mi == null) return false;

      if (itemList != null)
      {
        DataObject dao = new DataObject();
        if (itemList.Count == 1)
        {
          var ii = itemList[0] as ItemInfo;
          if (ii == null || ii.IsChain == false)
            dao.SetData(typeof(Item), itemList[0]);
        }
        dao.SetData(typeof(ItemList), itemList);
        DragEventArgs arg = new DragEventArgs(dao, 0, 0, 0, dropEffect, DragDropEffects.None);
        mi.Invoke(control, new object[] { arg });
      }
      return true;
    }

    /// <summary>
    /// The cluster goes under the named "Cluster" format rather than a type key; a null control or
    /// cluster, or no OnDragDrop, returns false.
    /// </summary>
    private static bool SimulateDropCluster(IMziControl control, string cluster, DragDropEffects dropEffect = DragDropEffects.All)
    {
      if (control == null || cluster == null)
        return false;

      MethodInfo mi = control.GetType().GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance);
      if (mi == null) return false;

      DataObject dao = new DataObject();
      dao.SetData("Cluster", cluster);

      DragEventArgs arg = new DragEventArgs(dao, 0, 0, 0, dropEffect, DragDropEffects.Scroll);
      mi.Invoke(control, new object[] { arg });

      return true;
    }

    /// <summary>
    /// Opens a new spread control floating at 600 by 450 and passes the caller's original drag
    /// event on to it, so the spread gets the same data that was dropped on the caller.
    /// </summary>
    public static void OpenFloatingSpread(MziMesh mesh, DragEventArgs eventArgs)
    {
      MziControlDescription description = Application.AceControlsManager.GetMziControlDescription(SpreadControlName);
      if (description == null) return;

      IMziControl control = description.CreateControl();
      if (control == null) return;

      if (description.ToolStripVisible)
        MziControlHelper.SetToolStripVisible(control);

      IMziControl floatingControl = MziControlHelper.OpenFloatingControl(control, new System.Drawing.Size(600, 450), false);

      MethodInfo mi = floatingControl.GetType().GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance);
      if (mi == null) return;

      mi.Invoke(control, new object[] { eventArgs });
    }

    /// <summary>
    /// The drag source must be in the drag data as a Control, or nothing happens. The spread
    /// control opens at 100 by 100 and must implement IExcelExportControl. The source's article is
    /// marked busy before the export starts. DoAfterExportToSpread clears that mark, so both steps
    /// are needed to leave the source usable-looking.
    /// </summary>
    public static void ExportToSpreadAndDoAction(MziMesh mesh, DragEventArgs eventArgs, ExportToExcelAction doAfterExport, params string[] args)
    {
      Control dragDropSource = eventArgs.Data.GetData(typeof(Control)) as Control;
      if (dragDropSource == null) return;

      MziControlDescription description = Application.AceControlsManager.GetMziControlDescription(SpreadControlName);
      if (description == null) return;

      IMziControl control = description.CreateControl();
      if (control == null) return;

      IExcelExportControl expCtrl = MziControlHelper.OpenFloatingControl(control, new System.Drawing.Size(100, 100)) as IExcelExportControl;
      if (expCtrl == null) return;

      //At this point the spread control is opened, so throw a request.
      SetBusyIndicator(dragDropSource, true);
      expCtrl.PerformDragDrop(dragDropSource, eventArgs, doAfterExport, args);
    }

    /// <summary>
    /// If the bar control needs a cross-thread call, the method posts itself to that bar's thread
    /// and returns; any exception while reaching the bar ends the call silently. On the UI thread
    /// it clears the source's busy mark and shows any export error in a message box. It then resets
    /// the drag data and closes the frame window. A control that isn't an export control only has
    /// its window closed.
    /// </summary>
    public static void DoAfterExportToSpread(IMziControl ctrl)
    {
      XMziBar activeBar;
      try {
          activeBar = MziGui.Application.AceBar;

          if (activeBar != null)
          {
            if (activeBar.InvokeRequired)
            {
              Action act = () =>
              { DoAfterExportToSpread(ctrl); };
              activeBar.BeginInvoke(act);
              return;
            }
          }
      } catch {
          return;
      }

      var c = ctrl as Control;
      if (c == null) return;
      MziFrameWin win = MziFrameWin.GetAceFrameWin(c);
      if (win == null) return;

      var expCtrl = ctrl as IExcelExportControl;
      if (expCtrl == null)
      {
        win.Close();
        return;
      }

      SetBusyIndicator(expCtrl.DragDropSource as Control, false);
      string errText = expCtrl.ProcessDragDropError;
      if (!String.IsNullOrEmpty(errText))
      {
        string s = String.Format("היצוא לאקסל נכשל\n{0}", errText);
        AceMessageBox.Show("שגיאה", s);
      }
      expCtrl.ResetDragDropData();
      win.Close();
    }

    /// <summary>
    /// Quotes are doubled, and the value is wrapped in quotes when it holds a comma or quote. For
    /// example, a,"b" becomes "a,""b""". A null value becomes an empty field.
    /// </summary>
    public static string ToCsvValue(string s)
    {
      if (s == null) return "";

      s = s.Replace("\"", "\"\"");

      if (s.Contains(",") || s.Contains("\""))
        s = "\"" + s + "\"";
      return s;
    }

    /// <summary>
    /// Returns false for a null cluster, a fetch error or zero rows. Cells are grouped by row
    /// number, and column 0 is left out. Core error values, nulls and "NaN" are written as empty
    /// fields, and each row is joined with commas.
    /// </summary>
    public static bool SaveToCSVFile(string fname, Cluster cluster)
    {
      if (cluster == null) return false;

      string err;
      CellArrayResponse rsc = GetClusterData(cluster.ToString(), out err);
      if (err != "" || rsc.RowsCount == 0) return false;


      Dictionary<int, Dictionary<int, string>> rows = new Dictionary<int, Dictionary<int, string>>();

      foreach (var cell in rsc.Cells)
      {
        if (cell.Column == 0) continue;

        Dictionary<int, string> row;
        if (!rows.TryGetValue(cell.Row, out row))
        {
          row = new Dictionary<int, string>();
          rows[cell.Row] = row;
        }

        row[cell.Column] = cell.Value;
      }

      StringBuilder sb = new StringBuilder();
      string sep = ",";

      foreach (var row in rows.Values)
      {
        string sep1 = "";
        foreach(int k in row.Keys)
        {
          string s = row[k];
          if (s == null) s = "";
          if (CoreResult.IsCoreError(s) || s == "NaN") s = "";
          s = ToCsvValue(s);

          sb.Append(sep1 + s);
          sep1 = sep;
        }

        sb.AppendLine();
      }
      return WriteTextFile(fname, sb.ToString());
    }

    /// <summary>
    /// The export timeout option is raised to at least 5 before the chunked fetch. Both a returned
    /// error and an exception give null, with the text in err. On success err stays "", which
    /// SaveToCSVFile relies on.
    /// </summary>
    public static Lanralin.Core.CellArrayResponse GetClusterData(string clusterStr, out string err)
    {
      err = "";
      Lanralin.Core.CellArrayResponse result = null;
      try
      {
        int tct = AceBase.ApplicationOptions.SpreadOptions.ExportValuesTimeout;
        if (tct < 5) tct = 5;
        result = CoreClient.Instance.GetClusterValuesInChunks(clusterStr, 100, tct);

        if (String.IsNullOrEmpty(result.Error) == false)
        {
          err = result.Error;
          Logger.WriteError("fail to get cluster updates " + result.Error);
          return null;
        }

        return result;
      }
      catch (Exception exc)
      {
        AceLogger.WriteException(exc, "fail to get cluster updates: " + clusterStr);
        err = "fail to get cluster updates: "+exc.Message;
        return null;
      }
    }
    /// <summary>
    /// Overwrites the file using the system's default ANSI code page. Any exception gives false,
    /// and the writer is closed in every case.
    /// </summary>
    public static bool WriteTextFile(string fname, string content)
    {
      StreamWriter tw = null;
      try
      {
        tw = new StreamWriter(fname, false, Encoding.Default);
        tw.Write(content);
        return true;
      }
      catch
      {
        return false; //ignore;
      }
      finally
      {
        if (tw != null) tw.Close();
      }
    }

    /// <summary>
    /// Does nothing when the control is null or isn't inside an article.
    /// </summary>
    public static void SetBusyIndicator(Control c, bool isBusy)
    {
      if (c != null)
      {
        MziArticle ac = MziArticle.GetArticle(c);
        if (ac != null)
          ac.BusyIndicator = isBusy;
      }
    }

    /// <summary>
    /// OpenFloatingSpread ignores the extra arguments; every other action goes through the export
    /// path, which hands the action and arguments to the spread control.
    /// </summary>
    public static void ExcelExport(MziMesh mesh, DragEventArgs eventArgs, ExportToExcelAction exportToExcelKind, params string[] exportToExceArgs)
    {
      if (exportToExcelKind == ExportToExcelAction.OpenFloatingSpread)
      {
        OpenFloatingSpread(mesh, eventArgs);
      }
      else
      {
        ExportToSpreadAndDoAction(mesh, eventArgs, exportToExcelKind, exportToExceArgs);
      }
    }

    public static void OpenInflationSetDialog()
    {
      var dlg = new InflationSetDialog();
      dlg.ShowDialog();
    }

    public static string ArticleSyncName = "ItemArticle";
    public static string BridgeSyncName = "ItemBridge";
    public static string AccountSyncName = "AccountPage";
    public static string FinReportSyncName = "FinReportBridge";

    private static IApplication m_Application;
    /// <summary>
    /// Setting this also sets MziGui.Application, keeping both references to the same application.
    /// ApplicationOptions, the default item helpers and LastAccountUsed read through it, so it must
    /// be assigned before they are used.
    /// </summary>
    public static IApplication Application
    {
      get { return m_Application; }
      set
      {
        m_Application = value;
        MziGui.Application = value;
      }
    }

    public static AceApplicationOptions ApplicationOptions { get { return m_Application.Options as AceApplicationOptions; } }

    public static ITradeHelper TradeHelper { get { return TorenHelper.Instance; } }

    /// <summary>
    /// Accounts come from the trading helper when it reports itself available; otherwise they come
    /// from the core client. GetAccountName below picks its source the same way.
    /// </summary>
    public static XElement GetAllAccounts()
    {
      if (TorenHelper.Instance.Available == false)
      {
        return CoreClient.Instance.GetAllAccounts();
      }
      else
        return TorenHelper.Instance.GetAllAccountsXml();
    }

    public static string GetAccountName(string id)
    {
      if (TorenHelper.Instance.Available == false)
      {
        return CoreClient.Instance.GetAccountName(id);
      }
      else
        return TorenHelper.Instance.GetAccountName(id);
    }
  }


  /// <summary>
  /// Saveable settings for deleting old files by pattern, with defaults of *.log, subfolders
  /// included and 30 days. The DefaultValue attributes match the field initializers.
  /// </summary>
  [AceObjectImage("Solvelin.Ace.UI.Resources.log.png;Mzi")]
  [SaveAsElement]
  public class AceFileCleanupOptions : MziObjectNoId
  {
    private string m_Files = "*.log";
    private bool m_IncludeSubDirectories = true;
    private int m_MaxDays = 30;

    [Saveable]
    [System.ComponentModel.DefaultValue("*.log")]
    public string Files { get { return m_Files; } set { m_Files = value; } }

    [Saveable]
    [System.ComponentModel.DefaultValue(true)]
    public bool IncludeSubDirectories { get { return m_IncludeSubDirectories; } set { m_IncludeSubDirectories = value; } }

    [Saveable]
    [System.ComponentModel.DefaultValue(30)]
    public int MaxDays { get { return m_MaxDays; } set { m_MaxDays = value; } }
  }

  [AceObjectImage("Solvelin.Ace.UI.Resources.log.png;Mzi")]
  [SaveAsElement]
  public class AceSearchOptions : MziObjectNoId
  {

    private bool m_DisplayLastColumn = true;

    [GlobalizedDisplayName("הצג עמודת סוג נייר")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [System.ComponentModel.DefaultValue(false)]
    public bool DisplayTypeColumn
    {
      get { return m_DisplayTypeColumn; }
      set { m_DisplayTypeColumn = value; }
    }
    private bool m_DisplayTypeColumn = false;

    [GlobalizedDisplayName("הצג עמודת שער")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [System.ComponentModel.DefaultValue(true)]
    public bool DisplayLastColumn
    {
      get { return m_DisplayLastColumn; }
      set { m_DisplayLastColumn = value; }
    }

    private bool m_DisplayPercentColumn = true;

    [GlobalizedDisplayName("הצג עמודת שינוי ב-%")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [System.ComponentModel.DefaultValue(true)]
    public bool DisplayPercentColumn
    {
      get { return m_DisplayPercentColumn; }
      set { m_DisplayPercentColumn = value; }
    }

    public override string ToString()
    {
      return Util.Locale.GetString("אפשרויות חיפוש");
    }

    public override string Caption { get { return ToString(); } set { } }

  }
}
