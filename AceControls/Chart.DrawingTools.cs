/*
 * Manages the chart's drawing objects and line tools, and handles its events and disposal.
 * InitChartObjects builds the tool panel, property grid and object tree and passes them with the
 * chart to an ObjectManager. Line-style edits in the panel are copied into the ToolDraw properties
 * and marked dirty. After drawing objects are loaded from XML, only the dirty values are pushed
 * back to the panel. NotifyEvent records the clicked item and may replace the active item, and
 * Dispose unhooks toolbar handlers before releasing managers and toolbars.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Drawing.Drawing2D;
using Lanralin.Core;
using Lanralin.CoreClient;
using Easychart.Finance;
using Easychart.Finance.Win;
using Easychart.Finance.Objects;

namespace Solvelin.Ace.UI
{
	public partial class Chart : AceRTControlBase, ILanralinHistUpdatee
	{
		private void InitChartObjects()
		{
			m_ToolPanel = new ObjectToolPanel();
			m_ToolPanel.Dock = DockStyle.Fill;
			m_PropGrid = new PropertyGrid();
			m_PropGrid.Dock = DockStyle.Fill;
			m_ObjectTree = new ObjectTree();
			m_ObjectTree.Dock = DockStyle.Fill;
			// The handler is attached before the manager is built, so every later default line
			// change in the panel reaches the ToolDraw properties.
			m_ToolPanel.DefaultDrawLineChanged += new DrawLinePropertyEventHandler(this.m_ToolPanel_DefaultDrawLineChanged);
			m_Manager = new ObjectManager(m_Chart, m_PropGrid, m_ToolPanel, m_ObjectTree);
			if (this.ChartObjectsInitialized != null)
			{
				this.ChartObjectsInitialized(this, EventArgs.Empty);
			}
		}

		private void m_ToolPanel_DefaultDrawLineChanged(object sender, DrawLinePropertyKind kind)
		{
			this.SetChartDrawToolFromToolPanel(kind);
		}

		private void SetChartDrawToolFromToolPanel(DrawLinePropertyKind kind)
		{
			// Each kind copies one default from the panel and sets only its own dirty flag, so
			// SetToolPanelDrawToolFromChart later writes back just that value; any other kind
			// changes nothing.
			switch (kind)
			{
				case DrawLinePropertyKind.DashStyle:
					{
						this.ToolDrawDashStyle = this.m_ToolPanel.DefaultLineDashStyle;
						this.ToolDrawDashStyleDirty = true;
						return;
					}
				case DrawLinePropertyKind.LineColor:
					{
						this.ToolDrawColor = this.m_ToolPanel.DefaultLineColor;
						this.ToolDrawColorDirty = true;
						return;
					}
				case DrawLinePropertyKind.LineWidth:
					{
						this.ToolDrawWidth = this.m_ToolPanel.DefaultLineWidth;
						this.ToolDrawWidthDirty = true;
						return;
					}
				default:
					{
						return;
					}
			}
		}

		/// <summary>
		/// Defaults never edited through the panel keep the panel's own values, because only
		/// flagged properties are copied.
		/// </summary>
		private void SetToolPanelDrawToolFromChart()
		{
			if (this.ToolDrawColorDirty)
			{
				this.m_ToolPanel.DefaultLineColor = this.ToolDrawColor;
			}
			if (this.ToolDrawWidthDirty)
			{
				this.m_ToolPanel.DefaultLineWidth = this.ToolDrawWidth;
			}
			if (this.ToolDrawDashStyleDirty)
			{
				this.m_ToolPanel.DefaultLineDashStyle = this.ToolDrawDashStyle;
			}
		}

		private void m_ToolsWindow_VisibleChanged(object sender, EventArgs e)
		{
			this.OnPropertyChanged();
		}

		private void LoadDrawObjectsXmlElements()
		{
			this.LoadDrawObjectsXmlElements(this.m_LayoutObjectsXmlElements);
		}

		private void LoadDrawObjectsXmlElements(XmlElement xmlElements)
		{
			// A null element leaves the current objects untouched and skips the redraw and change
			// notice.
			if (xmlElements == null)
			{
				return;
			}
			ObjectCollection objects = DrawObjectsSerializer.XmlToObjects(xmlElements);
			// Clearing and refilling under the manager's lock means other code that also locks it
			// sees the old set or the full new set, never a partial one.
			lock (this.m_Manager)
			{
				this.m_Manager.Objects.Clear();
				for (int i = 0; i < objects.Count; i++)
				{
					this.m_Manager.Objects.Add(objects[i]);
				}
			}
			this.SetToolPanelDrawToolFromChart();
			this.m_Chart.NeedRedraw();
			this.OnPropertyChanged();
		}

		public override object Clone()
		{
			Chart chart = (base.Clone() as Chart);
			// An existing XmlElement means the clone already carries one; otherwise a fresh
			// element is built and tagged with the clone's Id.
			if (base.XmlElement != null)
			{
				return chart;
			}
			XmlDocument xmlDocument = new XmlDocument();
			chart.XmlElement = base.GetXmlElement(xmlDocument);
			chart.XmlElement.SetAttribute("Id", chart.Id);
			return chart;
		}

		public override void NotifyEvent(AceApplicationEventArgs args)
		{
			if (args.EventType == AceApplicationEventType.MouseDown)
			{
				string itemName = string.Empty;
				string itemType = string.Empty;
				TitleBarCaptionEventArgs titleBarEvt = args.EventData as TitleBarCaptionEventArgs;
				// For example "Item-ABC" gives type "Item" and name "ABC", while "A-B-C" splits
				// into three parts, so the whole id becomes the name with type "Item".
				string[] spl = titleBarEvt.Id.Split(new string[] { "-" }, StringSplitOptions.None);
				if (spl.Length == 2)
				{
					itemType = spl[0];
					itemName = spl[1];
				}
				else
				{
					itemName = titleBarEvt.Id;
					itemType = "Item";
				}
				if (itemType == "Item")
				{
					this.m_ClickedItem = new Item(itemName);
				}
			}
			if ((args.EventType == AceApplicationEventType.ActiveItemChanged) && !base.Locked)
			{
				Item lastActiveItem = AceBase.GetLastActiveItem(base.ItemType);
				Item replaceItem = null;
				// The first Symbol element of the cluster counts as a replacement item; when one
				// exists, the active item is not swapped.
				if (((Cluster != null) && (Cluster.Elements.Count > 0)))
				{
					for (int i = 0; i < Cluster.Elements.Count; i++)
					{
						ClusterElement element = Cluster.Elements[i];
						if (element.Kind == ClusterElementKind.Symbol)
						{
							replaceItem = new Item(element.Symbol);
							break;
						}
					}
				}
				if ((lastActiveItem != null) && (replaceItem == null))
				{
					ReplaceActiveItem(lastActiveItem);
					OnClusterChanged();
				}
			}
			base.NotifyEvent(args);
		}

		public override bool AllowDefaultToolbar
		{
			get
			{
				return false;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.m_HistManager != null)
				{
					this.m_HistManager.Dispose();
				}
				if (this.m_IntradayManager != null)
				{
					this.m_IntradayManager.Dispose();
				}
				if (m_ChartPeriodManager != null)
					m_ChartPeriodManager.Destroy();

				if (this.m_StartTimeToolStrip != null)
				{
					// A new delegate for the same instance and method compares equal to the one
					// added, so this removes the subscription.
					this.m_StartTimeToolStrip.DateTimePicker.ValueChanged -= new EventHandler(this.m_StartTimeToolStrip_ValueChanged);
				}
				if (this.m_EndTimeToolStrip != null)
				{
					this.m_EndTimeToolStrip.DateTimePicker.ValueChanged -= new EventHandler(this.m_EndTimeToolStrip_ValueChanged);
				}
				if (this.m_StudiesToolBar != null)
					this.m_StudiesToolBar.PropertyChanged -= m_StudiesToolBar_PropertyChanged;

				this.m_FixedPeriodToolStrips.Clear();
				if (this.m_PeriodToolBar != null)
				{
					this.m_PeriodToolBar.Dispose();
				}
				if (this.m_DatesToolBar != null)
				{
					this.m_DatesToolBar.Dispose();
				}
				if (this.m_StudiesToolBar != null)
				{
					this.m_StudiesToolBar.Dispose();
				}
			}
			base.Dispose(disposing);
		}
	}
}
