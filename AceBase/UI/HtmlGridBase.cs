/*
 * Base for HTML grid controls showing many rows: it sets the cluster query on activation, wraps
 * updates for the page and applies the grid changes the page reports (visible row range, column
 * widths, order, sorting, deletion) to the cluster. Each column change ends by requesting a new
 * cluster id. When an update round carries no cells and more than the highlight interval has
 * passed since the last round with cells, it sends highlights-off, carrying the current row count,
 * so the page can clear change highlights.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	public class HtmlGridBase : HtmlClusterBase
	{
		
		protected string m_HtmlTemplate = "jackgrid";
		private DateTime m_LastHighlightOff = DateTime.MinValue;
		/// <summary>
		/// Milliseconds since the last cell update after which an empty round sends highlights-off.
		/// </summary>
		private int m_HighlightInterval = 1000;

		public HtmlGridBase(string html_page)
			: base(html_page)
		{
			IsSingleItem = false;
		}

		protected override void OnControlActivate(bool firstTime)
		{
			base.OnControlActivate(firstTime);
			string cql = GetCql();
			SetHtmlCluster(cql);
		}

		public override void OnClusterUpdate(Lanralin.CoreClient.ClusterUpdates updates)
		{
			// Measured before the base call, so e.g. cells at 10:00:00.000 and an empty round at
			// 10:00:01.500 give 1500 > 1000 and highlights-off is sent.
			bool highlightOff = (DateTime.Now - m_LastHighlightOff).TotalMilliseconds > m_HighlightInterval;
			base.OnClusterUpdate(updates);
			if (updates != null && updates.Cells.Count > 0)
			{
				m_LastHighlightOff = DateTime.Now;
			}
			else if (highlightOff)
			{
				ClusterUpdates cu = new ClusterUpdates();
				cu.Cells = new List<ClusterCellUpdate>();
				cu.RowsCount = m_RowsCount;
				Send("cluster.highlights-off", m_lastClusterId, cu);
			}
		}

		public override Item GetActiveItem()
		{
			// Uses the application's last active item of any type rather than the cluster.
			return AceBase.GetLastActiveItem(ItemType.All);
		}

        
		protected virtual string GetCql()
		{
			// Throws when neither the current columns nor the template's field list yield any
			// fields.
			if (string.IsNullOrEmpty(Cluster.Columns.Count > 0 ? Lanralin.Core.Cluster.FieldInfoListTostring(Cluster.Columns, Cluster.Core) : ClustersFields[m_HtmlTemplate]))
			{
				throw (E)("error - no cluster fields for " + m_HtmlTemplate);
			}
			return @"select updatetime,name,last,percentchange,ask,bid,value from ta25 headers none,nototal";
		}

	    protected override void OnClusterChanged()
		{
			OnCaptionChanged();
		}

		public override void OnClusterItemsChanged()
		{
		}


		protected override string ClusterUpdates2JSON(ClusterUpdates updates, bool forceEmpty = false)
		{
			if (updates == null || (!forceEmpty && updates.Cells.Count == 0)) return null;


			var s = base.ClusterUpdates2JSON(updates, forceEmpty);
			if (s == null) return null;

			StringBuilder sb = new StringBuilder();
			sb.Append("{\"GetClusterUpdatesResult\":{");
			sb.Append(s);
			sb.Append("}}");
			return sb.ToString();
		}

		protected override void browser__HTMLNotify(AIEBrowser.aieBrowserEventArgs e)
		{
			if (e.Url == (rx)@"^cluster.rows=")
			{
				OnSetClusterRows(rx.Post);
			}
			else if (e.Url == (rx)@"^columns.resized=")
			{
				OnColumnsResized(rx.Post);
			}
			else if (e.Url == (rx)@"^columns.reordered=")
			{
				OnColumnsReordered(rx.Post);
			}
			else if (e.Url == (rx)@"^columns.sorted=")
			{
				OnColumnsSorted(rx.Post);
			}
            else if (e.Url == (rx)@"^columns.deleted=")
            {
                OnColumnsDeleted(rx.Post);
            }
			else
			{
				 base.browser__HTMLNotify(e);
			}
		}
		private void OnSetClusterRows(string args)
		{
			var arr = args.Split(new char[] { ',' });
			int from, to;
			// Expects exactly "from,to", e.g. "0,49"; anything else is logged and ignored.
			if (arr.Length != 2 || !int.TryParse(arr[0], out from) || !int.TryParse(arr[1], out to))
			{
				AceLogger.WriteError("Illegal query rows range input - rowStart or rowEnd are missing or non numeric");
				return;
			}

			var cluster = Cluster;
			cluster.SetBounds(from, to, -1, -1);
		}

		private void OnColumnsResized(string args)
		{
			var cols = fastJSON.JSON.Parse(args) as List<object>;
			var cur = Cluster.Columns;
			for (int i = 0; i < cols.Count; i++)
			{
				var d = cols[i] as Dictionary<string, object>;
				var name = Convert.ToString(d["name"]);
				var width = Convert.ToInt32(d["width"]);
				// Widths map to columns by position, and each name must match that column's symbol
				// ignoring case, otherwise it throws.
				if (!(cur[i].FullSymbol.Equals(name, StringComparison.CurrentCultureIgnoreCase))) throw (E)"html grid - inconsistency in cluster's columns";
				cur[i].Width = width;
			}
			Cluster.GetNewClusterId(true);
		}

		private void OnColumnsReordered(string args)
		{
			var new_fl = new FieldInfoList();
			var cur = Cluster.Columns;
			// The page sends old indices in their new order, e.g. [2,0,1] puts the third column
			// first.
			foreach (var src in fastJSON.JSON.Parse(args) as List<object>)
			{
				int idx = Convert.ToInt32(src);
				var f = cur[idx];
				new_fl.Add(f);
			}
			cur.Clear();
			Cluster.SetColumns(new_fl);
			Cluster.GetNewClusterId(true);
		}

		private void OnColumnsSorted(string args)
		{
			var dic = fastJSON.JSON.Parse(args) as Dictionary<string, object>;
			var sorts = Cluster.SortFields;
			sorts.Clear();
			foreach (var de in dic)
			{
				string name = de.Key;
				string dir = Convert.ToString(de.Value);
				// Each sorted column becomes its name, with a trailing minus for descending, e.g.
				// price with desc becomes price-.
				string sort = name + (dir == "desc" ? "-" : "");
				sorts.Add(sort);
			}
			Cluster.GetNewClusterId(true);
		}

		private void OnColumnsDeleted(string args)
		{
			// The argument is a zero-based column index.
			var iCol = Convert.ToInt32(args.Trim());
			Cluster.Columns.RemoveAt(iCol);
			Cluster.GetNewClusterId(true);
		}
	}
}
