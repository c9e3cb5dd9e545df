/*
 * Base for HTML controls that show one instrument: it picks a page template and a set of database
 * query ids from the cluster's templates XML, sends the cluster to the page and pushes extra
 * database tables alongside it. SetActiveItem and SendNewCluster record the shown symbol, view
 * type and template, which later filter updates and decide when a new cluster must be announced.
 * After the newdata message for the current cluster, and whenever ProcessResult sees a newer
 * update time for a database the item queries, the tables are fetched on a background thread and
 * sent as dbtables. Page notifications route button clicks, template and control opening, and
 * Excel export.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	public abstract class HtmlDetailsBase : HtmlClusterBase
	{
		/// <summary>
		/// Symbol currently shown; ClusterUpdates2JSON drops updates for any other symbol, and
		/// GetActiveItem rebuilds an item from it when the base has none.
		/// </summary>
		protected string m_HtmlSymbol = String.Empty;
		protected string m_HtmlViewType = String.Empty;
		protected string m_HtmlTemplate = String.Empty;
		/// <summary>
		/// Query ids split from a comma-separated db attribute; an empty list means no table
		/// queries run.
		/// </summary>
		protected List<string> m_DbQueryIds = new List<string>();
		/// <summary>
		/// Last accepted update time per database key (hist, day, main); only strictly newer times
		/// replace an entry.
		/// </summary>
		protected ConcurrentDictionary<string, DateTime> m_DbUpdates = new ConcurrentDictionary<string, DateTime>();

		public HtmlDetailsBase(string html_page) : base(html_page)
		{
			SupportSetCodeJS = true;
			// Starts disabled; SetActiveItem also disables it before navigating to a new item.
			Cluster.Enabled = false;
			Size = MziSplitterPanel.DefaultFloatControlSize;
		}

		protected override void browser__HTMLNotify(AIEBrowser.aieBrowserEventArgs e)
		{

			// Re-applying the current item reselects its template and rebuilds the cluster query.
			if (e.Url == "cluster.reload")
			{
				Item it = GetActiveItem();
				if (it != null) {
					SetActiveItem(it);
				}
				return;
			}
			else if (e.Url == (rx)@"^button.click=")
			{
				OnButtonClick(rx.Post);
			}
			else if (e.Url == (rx)@"^open.template=")
			{
				OpenFloatingTemplate(rx.Post);
			}
			else if (e.Url == (rx)@"^open.newcontrol=")
			{
				OpenSingleControl(rx.Post, GetActiveItem());
			}
			else if (e.Url == (rx_i)@"^doexport(ex)?:")
			{
				HandleExportMessage(rx.Post, rx.D1 == "ex");
			}
			else
			{
				base.browser__HTMLNotify(e);
			}
		}

		protected virtual void HandleExportMessage(string data, bool extrn = false)
		{
			try
			{
				// Malformed JSON or a failing export is only logged.
				var exportData = fastJSON.json.ToObject<JSExportObject>(data);
				ExportToExcel(exportData, extrn);
			}
			catch (Exception e)
			{
				Logger.WriteVerbose("Html export fail: {0}", e.Message);
			}
		}

		protected override void DoSend(JSMessage msg)
		{
			base.DoSend(msg);
			// Tables follow only the newdata message of the cluster now shown, so a late message
			// for an earlier cluster starts no queries.
			if (msg.Kind == "cluster.newdata" && m_lastClusterId == msg.Info && m_DbQueryIds.Count > 0)
			{
				SendDbTables();
			}
		}

		protected override string StringifyMessageData(JSMessage msg)
		{
			if (msg.Kind == "dbtables")
			{
				// Anything other than the query dictionary is logged and sent as an empty JSON
				// object.
				if (!(msg.Data is Dictionary<string, LanralinDBResponse>))
				{
					Logger.WriteError("null aocday response {0}", msg.Data ?? "");
					return "{}";
				}

				var d = (Dictionary<string, LanralinDBResponse>) msg.Data;
				var json = fastJSON.JSON.ToJSON(d, jsonParams);
				// The dictionary is wrapped as MultiQueryResult and escaped for embedding in a
				// JavaScript string literal.
				return System.Web.HttpUtility.JavaScriptStringEncode(String.Format("{{ \"MultiQueryResult\": {0} }}", json));
			}
			return base.StringifyMessageData(msg);
		}

		/// <summary>
		/// Runs on a worker thread and returns null if the active cluster changes mid-loop, so
		/// tables for a stale instrument are dropped. On that early return the busy indicator is
		/// cleared when the new cluster queries no tables; otherwise its own query clears it.
		/// </summary>
		private Dictionary<string, LanralinDBResponse> QueryData(out string cid)
		{
			// The id is captured first so the loop can detect a cluster switch and the sent tables
			// are tagged with the cluster they were queried for.
			cid = m_lastClusterId;
			var item = GetActiveItem();
			AceBase.SetBusyIndicator(this, true);
			Dictionary<string, LanralinDBResponse> dic = new Dictionary<string, LanralinDBResponse>();
			foreach (var id in m_DbQueryIds)
			{
				if (cid != m_lastClusterId)
				{
					if (m_DbQueryIds.Count == 0)
						AceBase.SetBusyIndicator(this, false);
					return null;
				}
				string db, query;
				if (GetDbQuery(id, out db, out query))
				{
					var lanralinRes = CoreClient.LanralinDbQ(item, db, query);
					dic.Add(id, lanralinRes);
				}
			}
			AceBase.SetBusyIndicator(this, false);
			return dic;
		}

		public override void ProcessResult(System.Xml.Linq.XElement elm)
		{
			base.ProcessResult(elm);
			// Nothing more happens for a null result or when the item queries no tables.
			if (elm == null) return;
			if (m_DbQueryIds.Count == 0) return;
			var updated = new HashSet<string>();
			try
			{
				// Collects the database names the item's queries read, to match them against the
				// update times below.
				foreach (var id in m_DbQueryIds)
				{
					string db, query;
					if (GetDbQuery(id, out db, out query))
					{
						updated.Add(db);
					}
				}
				var histDate = GetDate(elm, "LanralinHist", "UpdateDate");
				var dayDate = GetDate(elm, "aocday", "UpdateTime");
				var mainDate = GetDate(elm, "aocmain", "UpdateTime");

				// All three keys are updated even when unused, so stored times stay current; e.g.
				// day moving from 10:00 to 10:05 with a query on day resends tables, while a newer
				// hist time with no hist query sends nothing.
				var histUpdate = TrySetDbUpdate("hist", histDate);
				var dayUpdate = TrySetDbUpdate("day", dayDate);
				var mainUpdate = TrySetDbUpdate("main", mainDate);
				var needSend = (histUpdate && updated.Contains("hist")) || (dayUpdate && updated.Contains("day")) || (mainUpdate && updated.Contains("main"));
				if (!needSend) return;
				SendDbTables();

			}
			catch (Exception)
			{
			}
		}

		private void SendDbTables()
		{
			// A background thread keeps the queries off the caller's thread and does not hold the
			// process open; a null result means the cluster changed and nothing is sent.
			var th = new System.Threading.Thread(() =>
			{
				string cid;
				var d = QueryData(out cid);
				if (d != null)
				{
					Send("dbtables", cid, d);
				}
			});
			th.IsBackground = true;
			th.Start();
		}

		private bool TrySetDbUpdate(string db, DateTime dt)
		{
			// MinValue marks a missing or unparsable date and never counts as an update.
			if (dt == DateTime.MinValue) return false;
			DateTime last;
			if (!m_DbUpdates.TryGetValue(db, out last))
			{
				last = DateTime.MinValue;
			}
			// Equal or older times are ignored, so repeated results carrying the same time trigger
			// one send.
			if (last >= dt) return false;
			m_DbUpdates[db] = dt;
			return true;
		}

		/// <summary>
		/// Reads the named child element's attribute as a date; a missing element or attribute, a
		/// parse failure or an exception all yield MinValue.
		/// </summary>
		private DateTime GetDate(System.Xml.Linq.XElement elm, string name, string attribute)
		{
			try
			{
				var aocday = elm.Element(name);
				if (aocday == null) return DateTime.MinValue;
				var attr = aocday.Attribute(attribute);
				if (attr == null) return DateTime.MinValue;
				DateTime dt;
				if (DateTimeParser.TryParseExact(attr.Value, out dt))
				{
					return dt;
				}
				return DateTime.MinValue;
			}
			catch (Exception e)
			{
				AceLogger.WriteException(e, "Error in getting date for " + name);
				return DateTime.MinValue;
			}
		}

		protected virtual void OnButtonClick(string text)
		{
			
		}

		public virtual void SetItem(Item item, string orderId = null)
		{
			SetActiveItem(item);
		}

		public virtual void SendBondYieldTypes()
		{
			// Splits the configured list on spaces and commas, dropping empties, so "a, b" becomes
			// the lowercased JSON array ["a","b"].
			string json = fastJSON.JSON.ToJSON(AceBase.ApplicationOptions.BondDetailsYieldTypes.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries), jsonParams);
			Send("ppd.setprop", "SetBondYieldTypes", json.FastToLower());
		}

		public override void OnClusterUpdate(Lanralin.CoreClient.ClusterUpdates updates)
		{
			lock (m_SyncObj)
			{
				// A non-null update without cells is ignored; a null update still passes so a new
				// cluster can be announced.
				if(updates != null && updates.Cells.Count == 0 ) return;
				// the cluster id is different - send new cluster message
				// the cluster id is still the same - send updates
				bool sendNewCluster = m_lastClusterId != Cluster.ClusterId;
				if(!sendNewCluster) {
					// The same cluster id with a different first symbol also counts as a new
					// cluster.
					sendNewCluster = Cluster.Elements.Count > 0 && Cluster.Elements[0].Symbol != m_HtmlSymbol;
				}
				// With no items yet nothing is sent and the stored cluster id stays unchanged, so
				// the next update tries again.
				if(sendNewCluster && !SendNewCluster()) return;
				var type = "cluster." + (sendNewCluster ? "newdata" : "updates");
				Send(type, m_lastClusterId, updates);
				if (sendNewCluster)
				{
					SendBondYieldTypes();
				}
			}
		}

		protected bool SendNewCluster()
		{
			var items = Cluster.GetItems();
			if(items.Count == 0) return false;
			m_lastClusterId = Cluster.ClusterId;
			var item = items[0];
			m_HtmlSymbol = item.Symbol;
			m_HtmlViewType = item.ViewType;
			m_HtmlTemplate = GetItemHtmlTemplate();
			var dbs = GetItemDbQueryIds();
			// E.g. a db attribute "q1,q2" gives two query ids; no attribute gives none, which
			// stops table sending.
			m_DbQueryIds = dbs != null ? new List<string>(dbs.Split(',')) : new List<string>();
			var dic = new Lanralin.Collections.DSi<object>();
			dic["symbol"] = m_HtmlSymbol;
			dic["ppd"] = m_HtmlTemplate;
			// The template is offered before cluster.new and cluster.columns; OnClusterUpdate then
			// sends the newdata message that starts the table queries.
			TrySendTemplate(m_HtmlTemplate);
			Send("cluster.new", m_lastClusterId, AppendContext(dic));
			Send("cluster.columns", m_lastClusterId, Cluster.Columns);
			return true;
		}

		public override void OnClusterItemsChanged()
		{
			// Marshals to the AceBar thread only when no WebAddress is set; with one, the call
			// stays on the current thread and uses Sync instead of the base handling.
			if (MziGui.Application.AceBar.InvokeRequired  && string.IsNullOrEmpty(WebAddress))
			{
				Action a = delegate()
				{
					OnClusterItemsChanged();
				};
				MziGui.Application.AceBar.BeginInvoke(a);
				return;
			}
			if (string.IsNullOrEmpty(WebAddress))
			{
				base.OnClusterItemsChanged();
			}
			else
			{
				Sync();
			}
			var item = GetActiveItem();
			if (item != null)
			{
				// The item is applied again only when its symbol or view type differs from what is
				// shown, so repeated notifications don't navigate again.
				if (m_HtmlSymbol != item.Symbol || m_HtmlViewType != item.ViewType)
				{
					SetActiveItem(item);
				}
			}
			OnCaptionChanged();
			return;
		}

		public override Item GetActiveItem()
		{
			var item = base.GetActiveItem();
			// Falls back to an item rebuilt from the stored symbol and view type, so the control
			// keeps its instrument when the base has no active item.
			if (item != null) return item;
			if (!string.IsNullOrEmpty(m_HtmlSymbol))
			{
				return new Item(m_HtmlSymbol) {ViewType = m_HtmlViewType};
			}
			return null;
		}

		protected override bool InternalNavigate(string url)
		{
			bool res = base.InternalNavigate(url);
			if (res)
			{
				lock (m_SyncObj)
				{
					m_HtmlReady = false;
				}
				OnNavigate();
				Item item = GetActiveItem();
				// Missing items and symbols starting with # return false although navigation
				// succeeded, and are not applied.
				if(item == null || item.Symbol == null || item.Symbol == (rx_i)"^#") return false;
				SetActiveItem(item);
			}
			return res;
		}

		public override System.Xml.XmlElement GetXmlElement(System.Xml.XmlDocument doc, SaveableOption saveableOption)
		{
			var el = base.GetXmlElement(doc, saveableOption);
			// ActiveItem is filled only when the base left it empty; the view type is saved
			// separately because LoadFromElement reads it back.
			if(string.IsNullOrEmpty(el.GetAttribute("ActiveItem"))) 
			{
				var item = GetActiveItem();
				if(item != null) el.SetAttribute("ActiveItem", item.FullSymbol);
			}
			if(!string.IsNullOrEmpty(m_HtmlViewType)) el.SetAttribute("HtmlViewType", m_HtmlViewType);
			return el;
		}

		public override void LoadFromElement(System.Xml.XmlElement xmlElement)
		{
			base.LoadFromElement(xmlElement);
			string viewType = xmlElement.GetAttribute("HtmlViewType");
			if(!string.IsNullOrEmpty(viewType)) m_HtmlViewType = viewType;
		}

		public override object Clone()
		{
			// Copies the shown symbol, view type and template so the clone shows the same
			// instrument.
			var hd = base.Clone() as HtmlDetailsBase;
			hd.m_HtmlViewType = m_HtmlViewType;
			hd.m_HtmlSymbol = m_HtmlSymbol;
			hd.m_HtmlTemplate = m_HtmlTemplate;
			return hd;
		}

		protected override string ClusterUpdates2JSON(Lanralin.CoreClient.ClusterUpdates updates, bool forceEmpty = false)
		{
			if (updates == null || (!forceEmpty && updates.Cells.Count == 0)) return null;

			// The row with RowIndex 1 identifies the instrument; without it the updates are logged
			// and dropped.
			var first = updates.Cells.Where(x => x.RowIndex == 1).FirstOrDefault();
			if (first == null)
			{
				AceLogger.WriteError("HtmlDetails bad updates: {0} cells out of {1} rows (cell[0].RowIndex={2}) in cluster: {3}", updates.Cells.Count, updates.RowsCount, updates.Cells.Count > 0 ? updates.Cells[0].RowIndex : "none", this.Cluster);
				return null;
			}
			// only send updates for the cell that is being shown
			if (first.Item.Symbol != m_HtmlSymbol)
			{
				return null;
			}

			var s = base.ClusterUpdates2JSON(updates, forceEmpty);
			if (s == null) return null;

			StringBuilder sb = new StringBuilder();
			// Wraps the base JSON with template and symbol, e.g.
			// {"GetClusterUpdatesResult":{"ppd": "t", "symbol": "X", ...}}.
			sb.Append("{\"GetClusterUpdatesResult\":{");
			sb.Append("\"ppd\": \"" + m_HtmlTemplate + "\", ");
			sb.Append("\"symbol\": \"" + m_HtmlSymbol + "\", ");
			sb.Append(s);
			sb.Append("}}");
			return sb.ToString();
		}

		protected override bool SetActiveItem(Item item)
		{
			lock (m_SyncObj)
			{
				// Multi-item controls refuse; pending messages and pushed templates are cleared so
				// nothing from the previous item reaches the page.
				if(!IsSingleItem) return false;
				AceBase.SetLastActiveItem(item);
				m_PendingMessages.Clear();
				m_ppdPushed.Clear();
				Cluster.Enabled = false;
				m_HtmlSymbol = item.Symbol;
				m_HtmlViewType = item.ViewType;
				m_HtmlTemplate = GetItemHtmlTemplate();

				DoItemNavigate(item);
			}
			// The query is built outside the lock from the template just chosen.
			var cql = GetCql();
			SetHtmlCluster(cql);
			return true;
		}

		protected override bool SetItemChooserData(Item previousItem, Item newItem)
		{
			if(newItem == null) return false;
			return SetItemFromChooser(previousItem, newItem);
		}

		protected virtual string GetCql()
		{
			// E.g. template t with fields "a,b" and symbol X gives "select a,b from X headers none
			// , nototal".
			return @"select " + ClustersFields[m_HtmlTemplate] + @" from " + m_HtmlSymbol + @" headers none , nototal";
		}

		/// <summary>
		/// An item element matching the symbol wins: if it names a field, that field's select
		/// decides, with the type's default as fallback; otherwise its html attribute is returned,
		/// even if absent. Without a match, the first field whose select yields html wins, else the
		/// default.
		/// </summary>
		protected virtual string GetItemHtmlTemplate(string type = null)
		{
			string att = null;
			string field_id = "";
			if (String.IsNullOrEmpty(type))
			{
				type = GetTypeName();
			}
			XElement xtype = XmlCluster.XPathSelectElement("templates/" + type);

			// Throws when the type has no templates entry; HtmlControl turns this into its own
			// fallback.
			if (xtype == null) throw (E)"oops..missing type";

			var dfl = (string)xtype.Attribute("default");
			XElement xmatch = xtype.XPathSelectElement("item[@symbol='"+m_HtmlSymbol+"']");
			if (xmatch != null)
			{
				var att2 = xmatch.Attribute("field");
				if (att2 != null)
				{
					field_id = att2.Value;
					var xfield = xtype.XPathSelectElement("field[@id='" + att2.Value + "']");
					return SelectTemplate(xfield, m_HtmlSymbol, m_HtmlViewType, field_id) ?? dfl;
				}
				att = (string)xmatch.Attribute("html");
				return att;
			}
			foreach (XElement xfield in xtype.Elements("field"))
			{
				field_id = (string)xfield.Attribute("id");
				att = SelectTemplate(xfield, m_HtmlSymbol, m_HtmlViewType, field_id);
				if (att != null) break;
			}
			return att ?? dfl;
		}

		string SelectTemplate(XElement xfield, string symbol, string view, string field)
		{
			if (xfield == null) return null;
			object value = null;
			// The view_type field selects on the item's view type; any other field id is read from
			// live data for the symbol, and null, empty or error values select the "default"
			// option.
			if (field == "view_type") value = view;
			else value = CoreClient.GetData(symbol, field);
			if (value == null  || Lanralin.Core.CoreResult.IsCoreError(value) || value.ToString() == "")
			{
				value = "default";
			}
			var xis = xfield.XPathSelectElement("select[@v='" + value.ToString() + "']");
			if (xis == null) return null;
			var att = xis.Attribute("html");
			if (att == null) return null;
			return att.Value;
		}

		/// <summary>
		/// Same resolution as GetItemHtmlTemplate but reads db attributes; a matching item without
		/// a field returns its own db attribute, which may be null.
		/// </summary>
		protected virtual string GetItemDbQueryIds(string type = null)
		{
			string field_id = "";
			if (String.IsNullOrEmpty(type))
			{
				type = GetTypeName();
			}
			XElement xtype = XmlCluster.XPathSelectElement("templates/"+type);

			if (xtype == null) throw (E)"oops..missing type";

			var dfl = (string)xtype.Attribute("db");
			XElement xmatch = xtype.XPathSelectElement("item[@symbol='"+m_HtmlSymbol+"']");
			if (xmatch != null) {
				var att2 = xmatch.Attribute("field");
				if (att2 != null)
				{
					field_id = att2.Value;
					var xfield = xtype.XPathSelectElement("field[@id='" + att2.Value + "']");
					return GetDbQueryIds(xfield, m_HtmlSymbol, m_HtmlViewType, field_id) ?? dfl;
				}
				return (string) xmatch.Attribute("db");
			}

			foreach (XElement xfield in xtype.Elements("field"))
			{
				field_id = (string)xfield.Attribute("id");
				var dbcnst = GetDbQueryIds(xfield, m_HtmlSymbol, m_HtmlViewType, field_id);
				if (dbcnst != null) return dbcnst;
			}
			return dfl;
		}

		private string GetDbQueryIds(XElement xfield, string symbol, string view, string field)
		{
			if (xfield == null) return null;
			object value = null;
			if (field == "view_type") value = view;
			else value = CoreClient.GetData(symbol, field, null);
			if (value == null || Lanralin.Core.CoreResult.IsCoreError(value) || value.ToString() == "")
			{
				value = "default";
			}

			var xnq = xfield.XPathSelectElement("select[@v='" + value.ToString() + "']");
			if (xnq == null) return null;
			var att = xnq.Attribute("db");
			if (att == null) return null;
			return att.Value;
		}

		public virtual void ExportToExcel(JSExportObject exportData, bool external)
		{
			// The export is packaged as a drag data object carrying this control and the export
			// data, and handed to the Excel export as a drop event at 0,0.
			var data = new HtmlExportDragData(exportData);
			data.Cluster = Cluster;
			System.Windows.Forms.IDataObject d = new System.Windows.Forms.DataObject(this);
			d.SetData(typeof(System.Windows.Forms.Control), this);
			d.SetData(data);
			System.Windows.Forms.DragDropEffects effect = System.Windows.Forms.DragDropEffects.None;
			System.Windows.Forms.DragEventArgs ev = new System.Windows.Forms.DragEventArgs(d, 0, 0, 0, System.Windows.Forms.DragDropEffects.All, effect);
			// 0 selects the regular export, 1 the external one.
			var action = (ExportToExcelAction)(external ? 1 : 0);
			AceBase.ExcelExport(MziMesh.GetMesh(this), ev, action);
		}

		protected void OpenSingleControl(string fullTypeName, Item item)
		{

			// Does nothing without an item or a registered control description for the type name.
			if (item == null) return;
			var desc = AceControlsManager.Instance.GetMziControlDescription(fullTypeName);
			if (desc == null) return;
			ItemList items = new ItemList();
			items.Add(item);
			AceBase.OpenFloatingArticle(MziMesh.GetMesh(this), desc.Type.FullName, items, item);
		}
	}
}
