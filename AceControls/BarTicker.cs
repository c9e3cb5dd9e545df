/*
 * A Windows Forms control that scrolls the items of its cluster across a bar. Cluster items are
 * mirrored into a list of TickerItem objects, each holding the latest value and stance for every
 * column. That list is handed to BarTickerGraphics, which draws into a buffer that OnPaint copies
 * to the screen. After the first activation, a 17 ms rendering timer drives the scrolling. Left or
 * right clicks toggle a suspended state, and a 5-second release timer ends that state on its own.
 * Cluster callbacks that arrive on another thread are posted to the UI thread with BeginInvoke
 * before the ticker list is rebuilt or updated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Solvelin.Ace.Util;
using Solvelin.Ace;
using FieldInfo = Lanralin.Core.FieldInfo;

namespace Solvelin.Ace.UI
{
	[TypeConverter(typeof(MziControlTypeConverter))]
	[MziControl("פסנוע בר", "BarTicker Description", "__barTicker.png", MziControlUsage.All)]
	[AceBridge(AceBridgeType.All)]
	[PermanentControl]
	public class BarTicker : AceRTControlBase, IFieldObjPropertiesControl
	{
		/// <summary>
		/// Ticker entries in the order given by Cluster.GetItems(). UpdateTickerList rebuilds the
		/// list and passes it to the graphics object as the set of items to draw.
		/// </summary>
		private List<TickerItem> m_TickerList = new List<TickerItem>();
		/// <summary>
		/// Static, so every instance shares this empty list. It is returned or iterated in place
		/// whenever Cluster.Columns is null, so it must not be filled.
		/// </summary>
		private static FieldInfoList m_EmptyFieldInfoList = new FieldInfoList();

		private DragSourceHelper m_DragHelper;
		private BarTickerGraphics m_BarGfx;
		private Timer m_RenderingTimer = new Timer();
		private Timer m_ReleaseTimer = new Timer();
		/// <summary>
		/// The item last hit by a click or double-click. Dragging, DeleteItem and GetActiveItem all
		/// read it, and null means nothing is selected.
		/// </summary>
		private TickerItem m_SelectedItem = null;
		/// <summary>
		/// Set when the rendering timer stops because the core is disconnected. OnConnectToCore
		/// checks it to restart scrolling.
		/// </summary>
		private bool m_StartRenderingOnConnect = false;
		private bool m_bAllowScrollOnDisconnect;
		/// <summary>
		/// The column count seen at the last field refresh. guiOnClusterUpdate compares it with the
		/// current count to detect added or removed columns, and it starts at 0.
		/// </summary>
		private int m_NumFields;
		private System.ComponentModel.IContainer components;

		public BarTicker()
		{
			// The background is never erased separately, because OnPaint covers the whole surface
			// by copying the graphics buffer.
			SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
			m_BarGfx = new BarTickerGraphics(this, m_RenderingTimer);

			MouseDown += new MouseEventHandler(BarTicker_MouseDown);

			m_DragHelper = new DragSourceHelper(this);
			m_DragHelper.BeforeStartDrag +=new DragSourceHelperEventHandler(DragHelper_BeforeStartDrag);

			// The cluster stays disabled until OnControlActivate sets Enabled to true.
			Cluster.Enabled = false;
			base.Cluster.Columns.Clear();
			SetDefaultFields();
			Cluster.HeadersOption.Add("none");
			Cluster.HeadersOption.Add("nototal");
		}

		/// <summary>
		/// A drag is cancelled when no item is selected. Otherwise the drag data carries the
		/// selected item plus this control as an extra data entry.
		/// </summary>
		private void DragHelper_BeforeStartDrag(object sender, DragSourceHelperEventArgs e)
		{
			e.DragSource = this;
			if (m_SelectedItem == null)
			{
				e.Cancel = true;
				return;
			}

			DataObject data = CommonDragArgs.MakeData(m_SelectedItem.Item, null);
			data.SetData(this);
			e.Data = data;
		}

		public override string ToString()
		{
			return Locale.GetString("פסנוע בר");
		}

		/// <summary>
		/// The location comes from the cursor position, because the event arguments carry none. The
		/// selection is cleared first, so a double-click on empty space leaves nothing selected and
		/// skips the base handling.
		/// </summary>
		protected override void HandleDoubleClick(object sender, EventArgs e)
		{
			
			Point pt = Control.MousePosition;
			
			pt = PointToClient(pt);

			m_SelectedItem = null;
			TickerItem hititem = m_BarGfx.GetHitItem(pt);
			if (hititem != null)
			{
				m_SelectedItem = hititem;
				base.HandleDoubleClick(sender, e);
			}
		}

		/// <summary>
		/// Null items and ItemHeader items are ignored. The details window is parented to the
		/// notebook window of the mesh under the cursor when there is one, and to this control
		/// otherwise. The time taken is logged at verbose level.
		/// </summary>
		public override void ShowItemDialog(Item item, bool alt = false)
		{
			if (item == null || item is ItemHeader)
			{
				return;
			}

			Stopwatch stopWatchSdl = new Stopwatch();
			stopWatchSdl.Start();

			Control parentControl = this;

			MziMesh mesh = MziControlHelper.GetMeshAtPoint(Cursor.Position);
			if (mesh != null)
			{
				parentControl = MziNotebook.GetWindow(mesh);
			}

			DetailsWindow.Instance.Show(parentControl, item, alt);

			stopWatchSdl.Stop();
			Logger.WriteVerbose("BarTicker.ShowItemDialog took {0}", stopWatchSdl.ElapsedMilliseconds);
		}

		public override Item GetActiveItem()
		{
			if (m_SelectedItem == null)
			{
				return null;
			}

			return m_SelectedItem.Item;
		}

		/// <summary>
		/// The middle button flips the scroll direction. A left or right click selects the item it
		/// hits, if any, and toggles Suspended even when nothing is hit. For example, one click
		/// while scrolling stops the rendering timer and starts the 5 s release timer, and a second
		/// click before then resumes at once.
		/// </summary>
		private void BarTicker_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Middle)
			{
				if (ScrollerDirection == ScrollerDirection.Right)
				{
					ScrollerDirection = ScrollerDirection.Left;
				}
				else
				{
					ScrollerDirection = ScrollerDirection.Right;
				}
			}
			else if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)
			{
				TickerItem item = m_BarGfx.GetHitItem(e.Location);
				if (item != null)
				{
					m_SelectedItem = item;
					OnPropertyChanged();
				}

				Suspended = !Suspended;
			}
		}

		private void RenderingTimer_Tick(object sender, EventArgs e)
		{
			// artificial check for design mode because undoEngine is null but can't check
			// this way in constructor
			if (ParentForm == null)
			{
				return;
			}

			// When disconnected, the timer stops itself. Only OnConnectToCore restarts it, through
			// the flag set here.
			if (CoreClient.GetConnectionStatus() != ConnectionStatus.Connected)
			{
				m_RenderingTimer.Stop();
				m_StartRenderingOnConnect = true;
				return;
			}

			m_BarGfx.DoScroll();
		}

		/// <summary>
		/// Returns false only when the base connection fails. If the AceBar needs an invoke, the
		/// resume is posted to its thread and true is returned before rendering actually restarts.
		/// </summary>
		protected override bool OnConnectToCore()
		{
			if (base.OnConnectToCore())
			{
				if (m_StartRenderingOnConnect)
				{
					if (MziGui.Application.AceBar.InvokeRequired)
					{
						Action act = () => { ResumeRendering(); };
						MziGui.Application.AceBar.BeginInvoke(act);
						return true;
					}
					ResumeRendering();
				}
				return true;
			}
			return false;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Nothing is drawn here. All drawing happens in BarTickerGraphics, and this only
			// copies its buffer.
			m_BarGfx.BufferedGraphics.Render(e.Graphics);
		}

		/// <summary>
		/// Setting true stops scrolling and arms the release timer. Setting false cancels the
		/// release timer and restarts the rendering timer, so the two timers are never both started
		/// by this setter.
		/// </summary>
		public bool Suspended
		{
			get
			{
				return m_BarGfx.Suspended;
			}
			set
			{
				m_BarGfx.Suspended = value;
				if (value)
				{
					m_RenderingTimer.Stop();
					m_ReleaseTimer.Start();
				}
				else
				{
					m_ReleaseTimer.Stop();
					m_RenderingTimer.Start();
				}
			}
		}

		/// <summary>
		/// The reconnect flag is cleared before unsuspending, so a later connect does not resume a
		/// second time.
		/// </summary>
		private void ResumeRendering()
		{
			m_StartRenderingOnConnect = false;
			Suspended = false;
		}

		[MziProperty]
		[Saveable]
		[GlobalizedDisplayName("כיוון תנועה")]
		[GlobalizedCategory("Properties")]
		[DefaultValue(ScrollerDirection.Right)]
		public ScrollerDirection ScrollerDirection
		{
			get
			{
				return m_BarGfx.ScrollerDirection;
			}
			set
			{
				// The graphics object holds the direction. The property-changed notification
				// follows every set, including the toggle done by a middle click.
				m_BarGfx.ScrollerDirection = value;
				OnPropertyChanged();
			}
		}

		[MziProperty]
		[Saveable]
		[GlobalizedDisplayName("אפשר תנועה בניתוק תקשורת")]
		[GlobalizedCategory("Properties")]
		[DefaultValue(false)]
		public bool AllowScrollOnDisconnect
		{
			get
			{
				return m_bAllowScrollOnDisconnect;
			}
			set
			{
				m_bAllowScrollOnDisconnect = value;
			}
		}

		/// <summary>
		/// Clears the cluster and requests a new cluster id. RebuildAll then empties the ticker
		/// list and hands that empty list to the graphics.
		/// </summary>
		public void DeleteAllItems()
		{
			Cluster.Clear();
			Cluster.GetNewClusterId(true);
			m_SelectedItem = null;
			RebuildAll();
		}

		/// <summary>
		/// Removes only the selected entry from the cluster and the ticker list, then restarts
		/// rendering with the remaining entries without rebuilding their values.
		/// </summary>
		private void DeleteItem()
		{
			if (m_SelectedItem == null)
				return;

			Cluster.Remove(m_SelectedItem.Item);
			Cluster.GetNewClusterId(true);
			if (m_TickerList.Contains(m_SelectedItem))
				m_TickerList.Remove(m_SelectedItem);

			m_SelectedItem = null;

			m_BarGfx.StartRendering(m_TickerList);
		}

		/// <summary>
		/// Replaces all columns with the name, last_known and last_known_pcg fields fetched from
		/// the core by symbol.
		/// </summary>
		public void SetDefaultFields()
		{
			FieldInfoList fi_list = new FieldInfoList();
			FieldInfo fi;

			fi = this.CoreClient.GetFieldInfo("name", "");
			fi_list.Add(fi);
			fi = this.CoreClient.GetFieldInfo("last_known", "");
			fi_list.Add(fi);
			fi = this.CoreClient.GetFieldInfo("last_known_pcg", "");
			fi_list.Add(fi);

			Cluster.Columns.Clear();

			Cluster.AddFields(fi_list);
		}

		/// <summary>
		/// Looks up a column by an exact Symbol match. It returns silently when the cluster, the
		/// column list or the match is missing.
		/// </summary>
		public void ColumnProperties(string symbol)
		{
			if (Cluster == null)
				return;
			FieldInfoList columns = Cluster.Columns;
			if (columns == null)
				return;
			FieldInfo columnInfo = columns.Find(item => item.Symbol == symbol);
			if (columnInfo == null)
				return;

			FieldObjProperties obj = new FieldObjProperties(this, columnInfo);
			MziGui.Application.ShowPropertiesForObject(obj);
		}

		private string SelectedItemCaption
		{
			get
			{
				if (m_SelectedItem == null)
					return "";
				return m_SelectedItem.Name;
			}
		}

		private bool AnySelectedItem
		{
			get
			{
				return (m_SelectedItem != null);
			}
		}

		/// <summary>
		/// Builds one menu entry per field except name, compared case-insensitively. For columns
		/// name, last_known and last_known_pcg, this gives GetFieldsToDelete0 with
		/// DeleteField(last_known) and GetFieldsToDelete1 with DeleteField(last_known_pcg). The
		/// index counts only kept fields, so the entry names stay contiguous.
		/// </summary>
		protected LanralinAttribsList GetFieldsToDelete()
		{
			int index = 0;
			LanralinAttribsList list = new LanralinAttribsList();
			foreach (FieldInfo fi in this.FieldInfoList)
			{
				if (!fi.Symbol.Equals("name", StringComparison.OrdinalIgnoreCase))
				{
					Dictionary<string, object> props = new Dictionary<string, object>();
					string name = string.Format("GetFieldsToDelete{0}", index);
					string cmd = string.Format("DeleteField({0})", fi.Symbol);
					props.Add("name", name);
					props.Add("command", cmd);
					props.Add("text", fi.Name);
					list.Add(props);
					index++;
				}
			}
			return list;
		}

		private void RebuildAll()
		{
			// Clearing first means GetTickerItem finds no old entry, so every item gets a fresh
			// TickerItem and stale values are dropped.
			m_TickerList.Clear();
			UpdateTickerList();
			m_BarGfx.Redraw();
		}

		private void MakeDefaultItemList()
		{
		}

		/// <summary>
		/// Each call returns a new list that leaves out the column whose Symbol is exactly "name".
		/// </summary>
		public FieldInfoList FieldInfoList
		{
			get
			{
				if (Cluster.Columns == null)
					return m_EmptyFieldInfoList;
				// If cluster has been activated then first column is always 'name'
				// So adjust the return list accordingly.
				FieldInfoList fieldInfoList = new FieldInfoList();
				foreach (FieldInfo fieldInfo in Cluster.Columns)
				{
					if (fieldInfo.Symbol != "name")
						fieldInfoList.Add(fieldInfo);
				}
				return fieldInfoList;
			}
		}

		protected override void OnClusterChanged()
		{
			base.OnClusterChanged();

			// Cluster notifications may come from a worker thread, so the rebuild is posted to the
			// UI thread and runs later.
			if (InvokeRequired)
			{
				BeginInvoke(new MethodInvoker(() =>
				{
					RebuildAll();
				}));
				return;
			}
			RebuildAll();
		}

		public override void OnClusterItemsChanged()
		{
			base.OnClusterItemsChanged();
			if (InvokeRequired)
			{
				BeginInvoke(new MethodInvoker(() =>
				{
					RebuildAll();
				}));
				return;
			}
			RebuildAll();
		}

		/// <summary>
		/// A linear search using Item.Equals, returning null when nothing matches. If the match has
		/// a different ViewType, the stored Item is replaced with the incoming one, so later reads
		/// see the new view type.
		/// </summary>
		private TickerItem GetTickerItem(Item item)
		{
			foreach (TickerItem ti in m_TickerList)
			{
				if (ti.Item.Equals(item))
				{
					if (ti.Item.ViewType != item.ViewType)
					{
						ti.Item = item;
					}
					return ti;
				}
			}

			return null;
		}

		protected override bool InternalLoadFromElement()
		{
			// Must call this before base.InternalLoadFromElement(). If headers are
			// visible base.InternalLoadFromElement() will eventually call Cluster.GetNewClusterId()
			// and we won't be able to retrieve old columns.
			XmlElement xmlElement = XmlElement;

			// Read in settings from persistent storage.
			if (!base.InternalLoadFromElement())
				return false;

			// If base loading produced no columns, the columns are read from the ColumnCollection
			// element of the older layout. The name column is then ensured and a new cluster id
			// requested. Loading fails if the core has no name field.
			if (Cluster.Columns.Count == 0 && xmlElement != null)
			{
				xmlElement = xmlElement.SelectSingleNode("ColumnCollection") as XmlElement;
				FieldInfoList oldColumns = GetColumnsFromOldLayout(xmlElement);
				if (oldColumns != null)
				{
					Cluster.Columns.AddRange(oldColumns);
				}

				FieldInfo nameFi = CoreClient.GetFieldInfo("name", "");
				if (nameFi == null)
					return false;
				if (!Cluster.Columns.Contains(nameFi))
					Cluster.Columns.Add(nameFi);
				Cluster.GetNewClusterId(true);
			}
			return true;
		}

		/// <summary>
		/// The list is cleared before the loop, so GetTickerItem only finds entries added earlier
		/// in this pass, and a repeated item would share one entry. Empty values and values
		/// starting with "!error!" become "N/A". Each value and its stance style are stored under
		/// the field's FullSymbol.
		/// </summary>
		private void UpdateTickerList()
		{
			if (Cluster == null)
				return;

			m_TickerList.Clear();
			foreach (Item i in Cluster.GetItems())
			{
				TickerItem ti = GetTickerItem(i);
				if (ti == null)
				{
					ti = new TickerItem(i);
					m_TickerList.Add(ti);
				}

				if (Cluster.Columns != null)
				{
					foreach (FieldInfo fi in Cluster.Columns)
					{
						ClusterCellUpdate ccu = Cluster.GetLastUpdatedCell(i, fi);
						if (ccu != null)
						{
							string val = ccu.Value;
							if (string.IsNullOrEmpty(val) || val.StartsWith("!error!", StringComparison.Ordinal))
							{
								val = "N/A";
							}
							ti.SetValue(fi.FullSymbol, val);

							string sStance = ccu.Stance.StyleString();
							ti.SetStance(fi.FullSymbol, sStance);
						}
					}
				}
			}

			m_BarGfx.StartRendering(m_TickerList);
		}

		private void OnFieldsChanged()
		{
			// Records the new column count, so the next update with the same count does not
			// refresh all entries again.
			m_NumFields = Cluster.Columns.Count();

			UpdateTickerList();
			m_BarGfx.Redraw();
		}

		public override void OnClusterUpdate(ClusterUpdates updates)
		{
			base.OnClusterUpdate(updates);
			// The base handler runs on the calling thread, and only the ticker refresh is moved to
			// the UI thread.
			if (InvokeRequired)
			{
				BeginInvoke(new MethodInvoker(() =>
				{
					guiOnClusterUpdate(updates);
				}));
			}
			else
			{
				guiOnClusterUpdate(updates);
			}
		}

		/// <summary>
		/// A changed column count first refreshes every entry. Cells at row or column index 0 are
		/// skipped. The HashSet means an item updated in several cells is processed once, and every
		/// column of that item is re-read, not only the updated cells. Items with no ticker entry
		/// are ignored until the next rebuild.
		/// </summary>
		private void guiOnClusterUpdate(ClusterUpdates updates)
		{
			if (Cluster.Columns.Count() != m_NumFields)
				OnFieldsChanged();
			HashSet<Item> tempListOfItems = new HashSet<Item>();
			foreach (ClusterCellUpdate ccu in updates.Cells)
			{
				if (ccu.ColumnIndex == 0 || ccu.RowIndex == 0)
					continue;
				Item updateItem = ccu.Item;
				tempListOfItems.Add(updateItem);
			}

			foreach (Item item in tempListOfItems)
			{
				TickerItem ti = GetTickerItem(item);
				if (ti != null)
				{
					FieldInfoList columns = new FieldInfoList();
					if (Cluster.Columns == null)
					{
						columns = m_EmptyFieldInfoList;
					}
					else
					{
						columns.AddRange(Cluster.Columns);
					}
					foreach (FieldInfo fi in columns)
					{
						ClusterCellUpdate cuurentCcu = Cluster.GetLastUpdatedCell(item, fi);
						if (cuurentCcu != null)
						{
							string val = cuurentCcu.Value;
							if (string.IsNullOrEmpty(val) || val.StartsWith("!error!", StringComparison.Ordinal))
							{
								val = "N/A";
							}
							ti.SetValue(fi.FullSymbol, val);

							string sStance = cuurentCcu.Stance.StyleString();
							ti.SetStance(fi.FullSymbol, sStance);
						}
					}

					// The graphics object is told about each changed entry separately, instead of
					// being asked for a full redraw.
					m_BarGfx.ItemDataChanged(ti);
				}
			}
		}

		protected override void OnControlActivate(bool firstTime)
		{
			base.OnControlActivate(firstTime);

			// Only if this is the first time the control has been
			// [de]serialized does this block execute.
			if (firstTime)
			{
				RebuildAll();
				// Enable the [moving]ticker when the control gets activated i.e [de]serialized
				m_RenderingTimer.Interval = 17;
				m_RenderingTimer.Tick += new EventHandler(RenderingTimer_Tick);
				m_RenderingTimer.Start();
				//Set the ReleaseTimer of ticker with 5000ms Interval
				m_ReleaseTimer.Interval = 5000;
				m_ReleaseTimer.Tick += new EventHandler(m_ReleaseTimer_Tick);
			}
			// This runs on every activation: it enables the cluster and drops any pending
			// reconnect resume.
			Cluster.Enabled = true;
			m_StartRenderingOnConnect = false;
		}

		/// <summary>
		/// Acts as a one-shot timer by stopping itself. It unsuspends only if scrolling is still
		/// suspended, so a click that already resumed it is left alone.
		/// </summary>
		private void m_ReleaseTimer_Tick(object sender, EventArgs e)
		{
			m_ReleaseTimer.Stop();
			if (m_BarGfx.Suspended)
			{
				Suspended = false;
			}
		}

		protected override void OnSkinChanged()
		{
			// The back color comes from the current draw style before the graphics object reacts
			// to the skin change.
			this.BackColor = GetDrawStyle().BackColor;

			m_BarGfx.OnSkinChanged();
		}

		public override void MenuClick(string component, string cmd, string parm)
		{
			// Commands not listed here, such as the DeleteField(...) entries built by
			// GetFieldsToDelete, fall through to the base class.
			switch (cmd)
			{
				case "DeleteAllItems":
					DeleteAllItems();
					break;
				case "DeleteItem":
					DeleteItem();
					break;
				case "SetDefaultFields":
					SetDefaultFields();
					break;
				case "Style":
					AceBase.Application.ShowStyleDialog(this);
					break;
				case "AceBarStyle":
					AceBase.Application.ShowStyleDialog(AceBase.Application.AceBar);
					break;
				case "Properties":
					AceBase.Application.ShowPropertiesForObject(this);
					break;
				case "NewZone":
					AceBase.Application.NewZone();
					break;
				case "ColumnProperties":
					ColumnProperties(parm);
					break;
				default:
					base.MenuClick(component, cmd, parm);
					break;
			}
		}

		/// <summary>
		/// Builds one entry per non-name field, named GetAllFields0, GetAllFields1 and so on, each
		/// with a command of the form ColumnProperties(symbol).
		/// </summary>
		protected LanralinAttribsList GetAllFields()
		{
			int index = 0;
			LanralinAttribsList list = new LanralinAttribsList();
			foreach (FieldInfo fi in this.FieldInfoList)
			{
				Dictionary<string, object> props = new Dictionary<string, object>();
				string name = string.Format("GetAllFields{0}", index);
				string cmd = string.Format("ColumnProperties({0})", fi.Symbol);
				props.Add("name", name);
				props.Add("command", cmd);
				props.Add("text", fi.Name);
				list.Add(props);
				index++;
			}
			return list;
		}

		public void SetFormat(FieldInfo fi, string format)
		{
			// The && binds tighter than ||. The method returns when fi is null, or when fi already
			// has a formatter with exactly this format string.
			if (fi == null || fi.Formatter != null && fi.Formatter.FormatString == format)
				return;

			fi.Formatter = new Formatter(format);

			// A new cluster id is requested before the values are re-read. The ticker list is
			// rebuilt from the cluster, and the redraw is done here.
			Cluster.GetNewClusterId(true);
			UpdateTickerList();
			m_BarGfx.Redraw();
		}

		public override void SetContext(FieldInfo fi, string context)
		{
			// The base class applies the context, and the ticker values are then re-read and
			// redrawn.
			base.SetContext(fi, context);

			UpdateTickerList();
			m_BarGfx.Redraw();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}

				// Each timer is stopped before disposal and the field set to null, so the null
				// checks keep a second Dispose from touching it.
				if (m_RenderingTimer != null)
				{
					m_RenderingTimer.Stop();
					m_RenderingTimer.Dispose();
					m_RenderingTimer = null;
				}

				if (m_ReleaseTimer != null)
				{
					m_ReleaseTimer.Stop();
					m_ReleaseTimer.Dispose();
					m_ReleaseTimer = null;
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "BarTicker";
			this.Size = new System.Drawing.Size(548, 261);
			this.ResumeLayout(false);
		}
	}
}
