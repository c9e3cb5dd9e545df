/*
 * Drives an HTML market-map page for a cluster of items, keeping the layout settings on the native
 * side and exchanging them with the page. When the page reports readyforproperty, the current
 * layout and display field are pushed and a new cluster id is requested; later the page can set or
 * query properties or open an item's details. Cluster column 2 holds a main field chosen from the
 * active item's weight field, and column 4 the displayed field. Cluster updates are counted, and a
 * one-minute timer forces a hidden resize to free memory once enough have arrived.
 */
using Solvelin.AIEBrowser;
using Lanralin;
using Lanralin.CoreClient;
using Lanralin.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using fastJSON;
using System.ComponentModel;
using System.Drawing;
using System.Windows;

namespace Solvelin.Ace.UI
{
  [MziControlAttribute("מפת שוק", "הצגת מפת שוק לאוכלוסיה ", "", MziControlUsage.All, "מפת שוק לאוכלוסיה")]
  [TypeConverter(typeof(MziControlTypeConverter))]
  [NeededTool("Solvelin.Ace.UI.ItemChooser")]
  [AceBridge(AceBridgeType.Follow)]
  public class HeatmapChartControl : HtmlClusterBase
  {
    Item m_LastNavigateItem;
    Timer m_ClearMemTimer;
    int m_UpdatesCount = 0;
    Item m_ActiveItem = null;

    int m_MsgId;
    bool m_ReadyForProperty;

    /// <summary>
    /// Number of cluster updates after which the minute timer triggers a memory-clearing resize;
    /// saved with the control.
    /// </summary>
    int m_ClearMemUpdatesCount = 1000;
    string m_LayoutAlgorithm = "squarified";
    string m_LayoutDirection = "horizontal";
    string m_MinValue = "";

    /// <summary>
    /// Fixed column positions: the main field at index 2, set from the item's weight field, and the
    /// display field at index 4, set by the page; Caption and DisplayField read the same positions.
    /// </summary>
    int m_MainFieldIndex = 2;
    int m_DisplayFieldIndex = 4;

    /// <summary>
    /// Cached lookup of market_value, used when an item has no weight field.
    /// </summary>
    FieldInfo m_DefaulFieldInfo;
    string m_DefaultFieldSymbol = "market_value";

    public HeatmapChartControl()
      : base(AceBase.ApplicationOptions.HeatmapChartPage)
    {
      TimerInterval = 1000;
      SendClusterUpdatesInTimer = true;
    }

    protected override void DoItemNavigate(Item it)
    {
      // Off the UI thread the method re-enters itself through BeginInvoke and returns at once.
      if (MziGui.Application.AceBar.InvokeRequired)
      {
        System.Action o = () =>
        {
          DoItemNavigate(it);
        };
        MziGui.Application.AceBar.BeginInvoke(o);
        return;
      }

      Item nit = it;
      // When the cluster has elements, the symbol of its first element is navigated instead of the
      // given item.
      if (Cluster != null && Cluster.Elements != null && Cluster.Elements.Count > 0)
      {
        nit = new Item(Cluster.Elements[0].Symbol);
      }
      // A second navigation to the same symbol is skipped, so repeated calls don't reload the
      // page.
      if (m_LastNavigateItem != null && m_LastNavigateItem.Symbol == nit.Symbol)
      {
        return;
      }
      m_LastNavigateItem = nit;

      base.DoItemNavigate(nit);
    }

    protected override bool IsEqualUrls(string url1, string url2)
    {
      //step.1 remove skin=pasteltheme from urls and then compare Urls to know if page has to be reloaded
      string skinRegx = "skin=[^&]+";
      if(!string.IsNullOrEmpty(url1))
      {
        url1 = url1 - (rx_i)skinRegx / "";
      }
      if (!string.IsNullOrEmpty(url2))
      {
        url2 = url2 - (rx_i)skinRegx / "";
      }

      return base.IsEqualUrls(url1, url2);
    }

    protected override bool OnConnectToCore()
    {
      var rt = base.OnConnectToCore();
      Cluster.GetNewClusterId(true);
      return rt;
    }

    protected override void OnHtmlReady()
    {     
      base.OnHtmlReady();
      TrySendTemplate("heatmapchart");

      // Created once the page is ready and ticks every 60 seconds; a tick acts only when the
      // update count has reached ClearMemUpdatesCount.
      m_ClearMemTimer = new Timer();
      m_ClearMemTimer.Interval = 60000;
      m_ClearMemTimer.Tick += ClearMemoryTimer;
      m_ClearMemTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
      if(disposing && m_ClearMemTimer != null)
      {
        m_ClearMemTimer.Stop();
        m_ClearMemTimer.Dispose();
        m_ClearMemTimer = null;
      }

      base.Dispose(disposing);
    }

    [Saveable]
    [DefaultValue(1000)]
    public int ClearMemUpdatesCount
    {
      get
      {
        return m_ClearMemUpdatesCount;
      }
      set
      {
        m_ClearMemUpdatesCount = value;
      }
    }

    private void ClearMemoryTimer(object sender, EventArgs e)
    {
      // With the default 1000, a tick while fewer than 1000 updates have arrived since the last
      // clear does nothing; once reached, the control is resized and the count restarts at zero.
      if (m_UpdatesCount < m_ClearMemUpdatesCount)
      {
        return;
      }

      ResizeToClearMemory();
      m_UpdatesCount = 0;
    }

    /// <summary>
    /// A screenshot of the control is laid over it on the parent, so the 1x1 shrink and restore
    /// isn't seen; a 300 ms timer then removes and disposes the cover. Parent must be set when this
    /// runs.
    /// </summary>
    void ResizeToClearMemory()
    {
      Logger.WriteInfo("HeatmapChart.ResizeToClearMemory {0}", Caption);
      System.Drawing.Size p = this.Size;
      System.Drawing.Bitmap bmp = AcePrint.CaptureControl(this);
      var dummy = new BitmapControl(bmp);
      dummy.Size = p;

      var pr = Parent;
      pr.Controls.Add(dummy);
      dummy.BringToFront();

      Size = new System.Drawing.Size(1, 1);
      Size = p;

      System.Windows.Forms.Timer t = new Timer();
      t.Interval = 300;
      t.Tick += (object sender, EventArgs e) =>
      {
        pr.Controls.Remove(dummy);
        dummy.Dispose();
        t.Stop();
      };
      t.Start();
    }

    public override void OnClusterUpdate(ClusterUpdates updates)
    {
      base.OnClusterUpdate(updates);
      // Counted for the memory-clearing timer.
      m_UpdatesCount++;
    }

    protected override void browser__HTMLNotify(Solvelin.AIEBrowser.aieBrowserEventArgs e)
    {
      if (e.Url == (rx_i)"readyforproperty")
      {
        // The page is ready for properties: the stored values are pushed first, then a new cluster
        // id is requested.
        m_ReadyForProperty = true;
        SendProperties();
        Cluster.GetNewClusterId(true);
        return;
      }

      if(e.Url == (rx_i)"setpropertyvalue\\((.*)\\)")
      {
        // The text inside the parentheses is passed on as "name,value".
        SetPropertyValueCmd(rx.D1);
        return;
      }

      if (e.Url == (rx_i)"getpropertyvalue\\((.*)\\)")
      {
        GetPropertyValueCmd(rx.D1);
        return;
      }

      if (e.Url == (rx_i)"opendetails\\((.*)\\)")
      {
        OpenDetailsCmd(rx.D1);
        return;
      }

      if (e.Url == (rx_i)"htmllog:")
      {
        Logger.WriteInfo("-- {0}", e.Url);
        return;
      }

      base.browser__HTMLNotify(e);
    }

    bool SetPropertyValueCmd(string name)
    {
      // Expects "name, value"; e.g. "LayoutDirection, vertical" sets LayoutDirection to
      // "vertical". Only the text between the first and second comma becomes the value, and fewer
      // than two parts returns false.
      string[] values = name.Split(',');

      string val = null;      
      if (values.Length < 2)
      {
        return false;
      }
      name = values[0];
      name = name.Trim();
      val = values[1];
      val = val.Trim();

      if (name == "LayoutAlgorithm")
      {
        LayoutAlgorithm = val;
        return true;
      }

      if (name == "LayoutDirection")
      {
        LayoutDirection = val;
        return true;
      }

      if (name == "MinValue")
      {
        MinValue = val;
        return true;
      }

      if (name == "DisplayField")
      {
        // Looks the field up by symbol and puts it in column 4, keeping the old column's format.
        UpdateField(val, m_DisplayFieldIndex, true);
      }

      return false;
    }

    bool GetPropertyValueCmd(string name)
    {
      // Replies with ongetproperty carrying the name and value as JSON; unknown names get no reply
      // and return false.
      name = name.Trim();
      string val = "";
      if (name == "LayoutAlgorithm")
      {
        val = LayoutAlgorithm;
      }
      else if (name == "LayoutDirection")
      {
        val = LayoutDirection;
      }
      else if (name == "MinValue")
      {
        val = MinValue;
      }
      else
      {
        return false;
      }

      {
        string js = PropertyControl.ToJson(new PropertyValueJs() { name = name, val = val });
        Send("ongetproperty", m_MsgId++.ToString(), js);
      }

      return true;
    }

    public override Item GetActiveItem()
    {
      // An item opened through opendetails stays the active item from then on, overriding the base
      // choice.
      if (m_ActiveItem != null)
      {
        return m_ActiveItem;
      }

      return base.GetActiveItem();
    }

    void OpenDetailsCmd(string symbol)
    {
      symbol = symbol.Trim();
      if (symbol == "" || Cluster == null)
      {
        return;
      }

      var ii = CoreClient.GetItemInfo(symbol);
      // Symbols without item info are ignored.
      if (ii == null)
      {
        return;
      }

      m_ActiveItem = ii;
      ShowItemDialog(ii, false);
    }

    void SendSetProperty(string prop, string val)
    {
      string js = PropertyControl.ToJson(new PropertyValueJs() { name = prop, val = val });
      Send("dosetproperty", m_MsgId++.ToString(), js);
    }

    void SendProperties()
    {
      SendSetProperty("LayoutAlgorithm", m_LayoutAlgorithm);
      SendSetProperty("LayoutDirection", m_LayoutDirection);
      SendSetProperty("MinValue", m_MinValue);
      string defFldProp = DisplayField;
      // DisplayField is sent only when the cluster has a column at that position.
      if (!string.IsNullOrEmpty(defFldProp))
      {
        SendSetProperty("DisplayField", defFldProp);
      }
    }

    [Saveable]
    public string LayoutAlgorithm
    {
      get
      {
        return m_LayoutAlgorithm;
      }
      set
      {
        // Setting the same value does nothing; the setter only stores the value, and the page
        // receives it on the next readyforproperty.
        if (value == m_LayoutAlgorithm)
        {
          return;
        }

        m_LayoutAlgorithm = value;
      }
    }

    [Saveable]
    public string LayoutDirection
    {
      get
      {
        return m_LayoutDirection;
      }
      set
      {
        if (value == m_LayoutDirection)
        {
          return;
        }

        m_LayoutDirection = value;
      }
    }

    [Saveable]
    public string MinValue
    {
      get
      {
        return m_MinValue;
      }
      set
      {
        if (value == m_MinValue)
        {
          return;
        }

        m_MinValue = value;
      }
    }

    public string DisplayField
    {
      get
      {
        // Empty when there is no cluster or it has fewer than five columns.
        if (Cluster == null || Cluster.Columns.Count <= m_DisplayFieldIndex)
        {
          return "";
        }

        return Cluster.Columns[m_DisplayFieldIndex].Symbol;
      }
    }

    public override string Caption
    {
      get
      {
        if(InDesignMode)
        {
          return "";
        }

        if (Cluster == null)
        {
          return base.Caption;
        }

        // Builds "display לפי main - base caption" from column headers with | turned into spaces;
        // e.g. headers "Change|%" and "Market|Value" give "Change % לפי Market Value - " followed
        // by the base caption.
        string sbView = "";
        if (Cluster.Columns.Count > m_MainFieldIndex)
        {
          sbView += Cluster.Columns[m_MainFieldIndex].Header.Replace("|", " ");
        }

        if (Cluster.Columns.Count > m_DisplayFieldIndex)
        {
          string ss = Cluster.Columns[m_DisplayFieldIndex].Header.Replace("|", " ");
          if (!string.IsNullOrEmpty(sbView))
          {
            sbView = " לפי " + sbView;
          }
          sbView = ss + sbView;
        }

        return string.Format("{0} - {1}", sbView, base.Caption);
      }
    }

    void UpdateField(FieldInfo fld, int index, bool holdFmt = true)
    {
      // Replaces the column only when the index exists and the symbol differs ignoring case, then
      // requests a new cluster id and refreshes the caption; with holdFmt the new field gets a
      // copy of the old format string.
      if (Cluster.Columns.Count > index && string.Compare(Cluster.Columns[index].Symbol, fld.Symbol, true) != 0)
      {
        var oldfld = Cluster.Columns[index];
        if(holdFmt && oldfld.Formatter != null)
        {
          fld.Formatter = new Formatter(oldfld.Formatter.FormatString);
        }
        Cluster.Columns[index] = fld;
        Cluster.GetNewClusterId(true);
        OnCaptionChanged();
      }
    }

    void AutoUpdateField(Item item)
    {
      if (item == null || string.IsNullOrEmpty(item.Symbol))
      {
        return;
      }

      // For an item X the field weight_X is looked up first.
      var weightSym = "weight_" + item.Symbol;
      var weightFld = CoreClient.GetFieldInfo(weightSym);
      // A field whose Symbol equals its Name, or whose Name is empty, is treated as not found, and
      // the default market_value field is used instead.
      if (weightFld.Symbol == weightFld.Name || weightFld.Name == "")
      {
        if(m_DefaulFieldInfo == null)
        {
          m_DefaulFieldInfo = CoreClient.GetFieldInfo(m_DefaultFieldSymbol);
        }
        weightFld = m_DefaulFieldInfo;
      }

      // holdFmt is false, so the main column keeps the weight field's own format.
      UpdateField(weightFld, m_MainFieldIndex, false);
    }

    void UpdateField(string symbol, int index, bool holdFmt = true)
    {
      var fi = CoreClient.GetFieldInfo(symbol);
      UpdateField(fi, index, holdFmt);
    }

    public override bool ReplaceActiveItem(Item item)
    {
      var rt = base.ReplaceActiveItem(item);
      AutoUpdateField(item);
      return rt;
    }

    /// <summary>
    /// Paints a fixed image at the top-left; it serves as the temporary cover during
    /// ResizeToClearMemory.
    /// </summary>
    private class BitmapControl : UserControl
    {
      Image m_Image;
      public BitmapControl(Image image)
      {
        this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        m_Image = image;
      }

      protected override void OnPaint(PaintEventArgs e)
      {
        e.Graphics.DrawImage(m_Image, new System.Drawing.Point(0, 0));
      }
    }
  }
}
