/*
 * Keeps drawn panels ordered by an integer attribute on the control class shown in each panel's
 * selected view, and tracks which panel is selected. Add works out that order through the chain
 * article, control view collection, selected view, control, attribute, and places the panel before
 * the first panel with a higher order. Insert and remove events attach and detach each panel's
 * StatusChanged handler, so a panel that opens becomes selected. Ordered insertion and removal
 * change the stored index directly, while the SelectedIndex setter raises SelectedIndexChanged.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI {
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  public class DrawnPanelOrderAttribute : Attribute {
    private int m_Order;

    public DrawnPanelOrderAttribute(int order) {
      m_Order = order;
    }
    public int Order {
      get { return m_Order; }
    }

    /// <summary>
    /// Returns null for a null object or a type without the attribute. Inherited declarations
    /// count, and the first match is used.
    /// </summary>
    public static DrawnPanelOrderAttribute GetDrawnPanelOrderAttribute(object o) {
      if (o == null) {
        return null;
      }
      object[] att = o.GetType().GetCustomAttributes(typeof(DrawnPanelOrderAttribute), true);
      if (att == null || att.Length == 0) {
        return null;
      }
      return att[0] as DrawnPanelOrderAttribute;
    }
  }


  [SaveAsElement]
  [AceObjectImage("Solvelin.Ace.UI.Resources.drawnpanel.png;Mzi")]
  public class DrawnPanelCollection : AceCollectionWithEvents<DrawnPanel> {
    public DrawnPanelCollection() : base() {
      AfterInsert += new EventHandler<CollectionEventArgs<DrawnPanel>>(HandleAfterInsert);
      AfterRemove += new EventHandler<CollectionEventArgs<DrawnPanel>>(HandleAfterRemove);
    }

    /// <summary>
    /// A removal that leaves the stored index past the end moves it to the last panel, or to -1
    /// when none remain.
    /// </summary>
    private void HandleAfterRemove(object sender, CollectionEventArgs<DrawnPanel> e) {
      if (m_SelectedIndex >= this.Count) {
        m_SelectedIndex = this.Count - 1;
      }
      // Detaching stops a removed panel from changing the selection.
      e.Item.StatusChanged -= HandleItemStatusChanged;
    }


    /// <summary>
    /// Any missing link in the chain gives int.MaxValue, so such a panel counts as unordered and
    /// goes last.
    /// </summary>
    private int GetDrawnPanelOrder(DrawnPanel dp) {
      if (dp == null) {
        return int.MaxValue;
      }
      MziArticle article = dp.AceArticle;
      if (article == null) {
        return int.MaxValue;
      }
      MziControlViewCollection controlViewCollection = article.ControlViewCollection;
      if (controlViewCollection == null) {
        return int.MaxValue;
      }
      MziControlView view = controlViewCollection.SelectedView;
      if (view == null) {
        return int.MaxValue;
      }
      DrawnPanelOrderAttribute ditAtt = DrawnPanelOrderAttribute.GetDrawnPanelOrderAttribute(view.MziControl);
      if (ditAtt == null) {
        return int.MaxValue;
      }
      return ditAtt.Order;
    }

    /// <summary>
    /// Example: with orders [1, 5, MaxValue], a panel of order 3 stops at i=1 because 3 &lt; 5 and
    /// is inserted there. The comparison is strict, so a panel whose order equals an existing one
    /// goes after it.
    /// </summary>
    public new void Add(DrawnPanel dp) {
      int order = GetDrawnPanelOrder(dp);
      if (order == int.MaxValue) {
        base.Add(dp);
        return;
      }
      for (int i = 0; i < this.Count; i++) {
        int order2 = GetDrawnPanelOrder(this[i]);
        if (order < order2) {
          this.Insert(i, dp);
          // Shifting keeps the index on the same panel. Writing the field directly raises no
          // SelectedIndexChanged.
          if (m_SelectedIndex >= i) {
            m_SelectedIndex++;
          }
          return;
        }
      }
      base.Add(dp);
    }

    private void HandleAfterInsert(object sender, CollectionEventArgs<DrawnPanel> e) {
      e.Item.StatusChanged += new EventHandler(HandleItemStatusChanged);
    }

    /// <summary>
    /// An opened panel becomes selected. A closed panel that holds focus has Select called on
    /// itself.
    /// </summary>
    private void HandleItemStatusChanged(object sender, EventArgs e) {
      DrawnPanel dp = sender as DrawnPanel;
      Trace.Assert(dp != null);
      int sender_index = IndexOf(dp);

      switch (dp.Status) {
	      case DrawnPanelStatus.Open:
	        SelectedIndex = sender_index;
	        break;

	      case DrawnPanelStatus.Closed:
	        if (dp.ContainsFocus) {
	          dp.Select();
	        }
	        break;
      }
    }

    public override string ToString() {
      return Locale.GetString("מאמרים נשלפים");
    }
    private int m_SelectedIndex = -1;

    public event EventHandler SelectedIndexChanged;
    protected void OnSelectedIndexChanged() {
      if (SelectedIndexChanged != null) {
        SelectedIndexChanged(this, EventArgs.Empty);
      }
    }
    public int SelectedIndex {
      get {
        return m_SelectedIndex;
      }
      set{
        // Assigning the current value raises no event.
        if( m_SelectedIndex == value){
          return;
        }
        m_SelectedIndex = value;
        OnSelectedIndexChanged();
      }
    }
    public DrawnPanel SelectedPanel {
      get {
        if (m_SelectedIndex < 0) {
          return null;
        }
        return this[SelectedIndex];
      }
      internal set {
        // Compares references. A panel not found in the collection leaves the selection unchanged.
        if (value == SelectedPanel) {
          return;
        }
        if (value == null) {
          SelectedIndex = -1;
          return;
        }
        for (int i = 0; i < this.Count; i++) {
          if (this[i] == value) {
            SelectedIndex = i;
            return;
          }
        }
        return;
      }
    }

    /// <summary>
    /// Checks every view of each article, not only the selected one, and returns the first panel
    /// with a matching description. Panels without an article are skipped, and null means no match.
    /// </summary>
    public DrawnPanel GetDrawnPanel(MziControlDescription aceControlDescription) {
      AceControlsManager cm = MziGui.Application.AceControlsManager;
      foreach (DrawnPanel d in this) {
        MziArticle a = d.AceArticle;
        if (a != null) {
          foreach (MziControlView v in  a.ControlViewCollection) {
            IMziControl mc = v.MziControl;
            if ((mc != null) && (cm.GetMziControlDescription(mc) == aceControlDescription)) {
              return d;
            }
          }
        }
      }
      return null;
    }

    public DrawnPanel GetDrawnPanel(IMziControl aceControl) {
      if (aceControl == null) {
        return null;
      }
      // The description is looked up once and then matched against each panel's controls.
      MziControlDescription cd = MziGui.Application.AceControlsManager.GetMziControlDescription(aceControl);
      return GetDrawnPanel(cd);
    }

  }
}
