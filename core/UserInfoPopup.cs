/*
 * Shows one session's details and live usage in a window. The constructor fills the labels once
 * from the given token, sets up both grids and fills them once; OnLoad then starts the timer, and
 * each tick calls UpdateInfo. UpdateInfo looks up the token again by session id and, if the
 * session is active, fills the cluster grid and then the function grid. Both grids reuse rows
 * matched by their header text and store raw previous totals in cell Tags to compute rates. The
 * function grid and the cluster grid each keep their own last-update time. Row clicks show a
 * cluster's string or open a cluster popup, and the buttons disconnect the session or open related
 * popups.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Lanralin.Core.SpreadSheet;
using LorroRix;

namespace Lanralin.Core
{
	/// <summary>
	/// Admin view of one session. It polls the security manager every 3 seconds and keeps two
	/// grids: cluster stats and per-function stats.
	/// </summary>
	public class UserInfoPopup : System.Windows.Forms.Form
	{
		/// <summary>
		/// A Windows Forms timer ticks on the UI thread, so the handlers can update grids and
		/// labels directly.
		/// </summary>
		Timer m_Timer = new Timer();
		/// <summary>
		/// Cluster grid with one row per cluster id, stored in the row header. It is created here
		/// rather than in InitializeComponent and added to m_DataPanel by the constructor.
		/// </summary>
		DataGridView m_DataView = new DataGridView();
		/// <summary>
		/// Function grid with one row per function name, which is the part of a stat name before
		/// the dot.
		/// </summary>
		DataGridView m_UserView = new DataGridView();

		/// <summary>
		/// Holds the session id (Token.Id), not Token.UserId. All later lookups and the disconnect
		/// use it.
		/// </summary>
		string m_UserID;
		/// <summary>
		/// Passed with m_UserID to FindToken when disconnecting.
		/// </summary>
		string m_Software;

		/// <summary>
		/// Time of the last function-grid fill. Per-second rates in that grid are divided by the
		/// time since this value.
		/// </summary>
		DateTime m_LastUserUpd = DateTime.Now;
		/// <summary>
		/// Moves forward only when cluster rates are recomputed, so it can be up to about 12
		/// seconds old on a 3-second tick.
		/// </summary>
		DateTime m_LastClusterUpd = DateTime.Now;

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label m_SessionID_lbl;
		private System.Windows.Forms.Label m_VersionLbl;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label m_LoginLbl;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label m_LastUpdatedLbl;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label m_IPlbl;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label m_MachineLbl;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label m_SoftwareLbl;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label m_StatusLbl;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Panel m_DataPanel;
		private System.Windows.Forms.Panel m_UserPanel;
		private System.Windows.Forms.Label m_ActiveAlertsLbl;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Label m_ClusterIdLbl;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.TextBox m_ClusterStringTb;
		private System.Windows.Forms.Button m_DisconnectBtn;
		private System.Windows.Forms.Label m_ActiveClusters;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Button m_FilterInfoButton;
		private System.Windows.Forms.Button m_AccountsButton;
		private System.Windows.Forms.Label m_Permslbl;
		private System.Windows.Forms.Label m_PermsText;

		/// <summary>
		/// Labels filled here come from s and are not refreshed by later ticks. Only the status,
		/// alerts, active-cluster count and the grids change after construction.
		/// </summary>
		public UserInfoPopup(Token s, bool isLocal)
		{
			m_UserID = s.Id;
			m_Software = s.Software;

			InitializeComponent();

			m_DataView.Dock = DockStyle.Fill;
			m_DataView.AllowUserToAddRows = false;
			m_DataView.AllowUserToDeleteRows = false;
			m_DataView.AllowUserToOrderColumns = false;
			m_DataView.AllowUserToResizeColumns = true;

			// Row headers widen to fit the cluster ids shown in them.
			m_DataView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToDisplayedHeaders;
			m_DataView.TopLeftHeaderCell.Value = "Clusters";
			m_DataView.ReadOnly = true;
			m_DataView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
			m_DataView.SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
			m_DataView.MultiSelect = false;
			m_DataView.AllowUserToResizeRows = false;
			// A single click shows the cluster's string. A double click does the same and then
			// opens a cluster popup.
			m_DataView.RowHeaderMouseClick += new DataGridViewCellMouseEventHandler(m_DataView_RowHeaderMouseClick);
			m_DataView.RowHeaderMouseDoubleClick += new DataGridViewCellMouseEventHandler(M_DataView_RowHeaderMouseDoubleClick);

			m_DataPanel.Controls.Add(m_DataView);

			m_UserView.Dock = DockStyle.Fill;
			m_UserView.AllowUserToAddRows = false;
			m_UserView.AllowUserToDeleteRows = false;
			m_UserView.AllowUserToOrderColumns = false;
			m_UserView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToDisplayedHeaders;
			m_UserView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			m_UserView.TopLeftHeaderCell.Value = "Functions";
			m_UserView.ReadOnly = true;
			m_UserView.MultiSelect = false;
			m_UserView.SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
			// Columns size to their header text, because cell values here are short numbers or
			// rate strings.
			m_UserView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.ColumnHeader;
			m_UserView.AllowUserToResizeRows = false;

			m_UserPanel.Controls.Add(m_UserView);

			// For example, a remote token with empty UserId and Software gives the title
			// "Anonimous [remote] soft: Unknown".
			string isLocalstr = isLocal ? "local" : "remote";
			string userId = s.UserId;
			if (string.IsNullOrEmpty(userId))
				userId = "Anonimous";

			string soft = s.Software;
			if (string.IsNullOrEmpty(soft))
				soft = "Unknown";

			this.Text = string.Format ("{0} [{1}] soft: {2}", userId, isLocalstr, soft);

			if (string.IsNullOrEmpty (s.Id))
				m_SessionID_lbl.Text = "anonymous";
			else
				m_SessionID_lbl.Text = s.Id;

			string version = s.Version;
			if (string.IsNullOrEmpty(version))
				version = "Unknown";

			m_VersionLbl.Text = version;

			m_IPlbl.Text = string.IsNullOrEmpty(s.Ip) ? "Unknown" : s.Ip;
			m_MachineLbl.Text = string.IsNullOrEmpty(s.Machine) ? "Unknown" : s.Machine;
			m_SoftwareLbl.Text = string.IsNullOrEmpty(s.Software) ? "Unknown" : s.Software;

			// GetTokenPermsString is only called when ServicesPerms is set. An empty result also
			// shows as "Unknown".
			string perms = s.ServicesPerms != null ? NorvaNoServer.Instance.SecurityManager.Security.GetTokenPermsString(s) : "Unknown";
			if (string.IsNullOrEmpty(perms))
				perms = "Unknown";

			m_Permslbl.Text = perms;

			// The handler is attached here, but the timer only starts in OnLoad, so ticks begin
			// once the form is shown.
			m_Timer.Tick += new EventHandler(m_Timer_Tick);
			m_Timer.Interval = 3000;

			// Fills the view once so it is not blank until the first tick, 3 seconds after load.
			UpdateInfo ();
		}

		void M_DataView_RowHeaderMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
		{
			// Runs the single-click handler first so the cluster label and text box match the
			// popup being opened.
			m_DataView_RowHeaderMouseClick(sender, e);
			DataGridViewRow row = m_DataView.Rows[e.RowIndex];
			string clusterId = row.HeaderCell.Value as string;
			if (string.IsNullOrEmpty(clusterId)) 
				return;

			// Each double click opens a new, separate popup. Nothing opens if the cluster data
			// lookup returns null.
			ClusterClientData clusterData = ClusterManager.Instance.GetClusterData(clusterId);
			if (clusterData == null)
				return;

			ClusterInfoPopup popup = new ClusterInfoPopup(clusterData);
			popup.Show();
		}

		void m_DataView_RowHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
		{
			// Header values are set from stat ids, so a row with a missing or empty header is
			// ignored.
			DataGridViewRow row = m_DataView.Rows[e.RowIndex];
			string clusterId = row.HeaderCell.Value as string;
			if (string.IsNullOrEmpty(clusterId)) 
				return;

			m_ClusterIdLbl.Text = clusterId;
			Cluster cluster = ClusterManager.Instance.GetClusterFromId(clusterId);
			// An id still in the grid may no longer resolve to a cluster.
			string args = cluster == null ? "Cluster expired" : cluster.ToString();
			m_ClusterStringTb.Text = args;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			// Starts the periodic refresh after the constructor's first fill.
			m_Timer.Start();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
			// Runs after base.OnClosing, so the timer is stopped even if a Closing handler sets
			// e.Cancel.
			m_Timer.Stop();
		}

		void m_Timer_Tick (object sender, EventArgs e)
		{
			UpdateInfo ();
		}

		/// <summary>
		/// Public, so it can also be called outside the timer. It must run on the UI thread because
		/// it writes to controls directly.
		/// </summary>
		public void UpdateInfo ()
		{
			string userExpi;
			Token userToken = NorvaNoServer.Instance.SecurityManager.GetUserToken(m_UserID, out userExpi);

			// A non-null out string is the reason the session is not active. A null token with no
			// reason means the session is gone. Either way the grids keep their last values.
			string foundReason = userExpi;
			if (userToken == null && userExpi == null)
				foundReason = "User not found";

			if (foundReason != null)
			{
				m_StatusLbl.Text = foundReason;
				return;
			}

			m_StatusLbl.Text = "Active";
			// Alert properties are looked up by the token's session id.
			m_ActiveAlertsLbl.Text = AlertsManager.Instance.GetProperty(userToken.Id, "activealerts");

			// Any failure while filling the grids is logged and the tick is dropped; the next tick
			// tries again.
			try
			{
				// The cluster grid is filled first. If it throws, the function grid is not updated
				// on that tick.
				ClusterInfo (userToken);
				UserInfo (userToken);
			}
			catch (Exception exc)
			{
				AceLogger.WriteException (exc);
			}
		}

		private void UserInfo (Token s)
		{
			if (s == null) 
				return;

			// Each entry pairs a stat name (Item1) with an int value (Item2).
			var userStats = NorvaNoServer.Instance.SecurityManager.GetUserStats (s.Id);

			// Maps function name to column key to value. If the same stat name appears twice, the
			// later value wins.
			var fields = new Dictionary<string, Dictionary<string, int>> ();

			foreach (var stat in userStats)
			{
				// Stat names must have exactly one dot, "function.column". Others are skipped. The
				// part after the dot must be a column name, or the cell lookup throws.
				var datas = stat.Item1.Split ('.');
				if (datas.Length != 2)
					continue;

				var func = datas [0];
				var dir = datas [1];
				Dictionary<string, int> dict = null;
				fields.TryGetValue (func, out dict);
				if (dict == null)
				{
					dict = new Dictionary<string, int> ();
					fields.Add (func, dict);
				}

				dict [dir] = stat.Item2;
			}

			// Columns are added only on the first fill. The key names must match the stat
			// suffixes, because cells are looked up by key.
			if (m_UserView.Columns.Count == 0)
			{
				m_UserView.Columns.Add ("Cnt", "Count");
				m_UserView.Columns.Add ("UpdPerSec", "calls/sec");
				m_UserView.Columns.Add ("NBytes", "# bytes");
				m_UserView.Columns.Add ("NBytesPerSec", "bps");
			}

			// A change in the number of functions rebuilds every row. This drops the stored
			// previous values, so the next rate is computed from 0.
			if (fields.Keys.Count != m_UserView.Rows.Count)
			{
				m_UserView.Rows.Clear ();
			}

			var rowsByClusterId = new Dictionary<string, int> ();

			// Maps each existing row's header (a function name) to its index, so rows are updated
			// in place across ticks.
			for (var i = 0; i < m_UserView.Rows.Count; ++i)
			{
				var row = m_UserView.Rows [i];
				rowsByClusterId.Add (row.HeaderCell.Value as string, i);
			}

			// Both grid timers start at construction, so the first rate covers the time since the
			// window was created.
			var deltatime = DateTime.Now - m_LastUserUpd;
			var ms = deltatime.TotalMilliseconds;
			// Keeps the rate divisions below from dividing by zero.
			if (ms == 0)
				ms = 1;

			// The loop variable holds a function name taken from the keys of fields.
			foreach (var clusterid in fields.Keys)
			{
				DataGridViewRow row;
				if (rowsByClusterId.ContainsKey (clusterid))
					row = m_UserView.Rows [rowsByClusterId [clusterid]];
				else
				{
					row = new DataGridViewRow ();
					row.HeaderCell.Value = clusterid;
					var newIndex = m_UserView.Rows.Add (row);
					// The row is read back from the collection by its returned index, so later
					// cell writes go to the row the grid holds.
					row = m_UserView.Rows [newIndex];
				}


				var cdata = fields [clusterid];


				foreach (var key in cdata.Keys)
				{
					// The Tag holds the last raw value as a double. The displayed Value may be a
					// formatted string.
					var cell = row.Cells[key].Tag;
	
					// On a new or rebuilt row the Tag is null, so the first rate counts the whole
					// total over the elapsed time.
					var oldValue = cell == null ? 0 : (double)cell;

					var newValue = (double)cdata [key];

					// From 1,000,000 up, the value is shown divided by 1024 with a "K" suffix,
					// e.g. 2,048,000 -> "2000.00K". The Tag keeps the raw number, so rates are not
					// affected.
					if (newValue < 1000000.0)
						row.Cells [key].Value = cdata [key];
					else
						row.Cells [key].Value = (newValue / 1024.0).ToString("0.00") + "K";

					row.Cells [key].Tag = newValue;

					var deltavalue = newValue - oldValue;

					// Per-second rate since the last refresh, e.g. a count going from 150 to 180
					// over 3000 ms gives 10.00 calls/sec.
					var ps = deltavalue * 1000 / ms;

					// Only Cnt and NBytes have a matching rate column. Other keys just update
					// their own cell.
					string upventry;
					if (key == "Cnt")
						upventry = "UpdPerSec";
					else if (key == "NBytes")
						upventry = "NBytesPerSec";
					else
						continue;

					// Written as a two-decimal string, so this column never holds a raw number.
					row.Cells[upventry].Value = ps.ToString("0.00");

				}
			}

			// Set after all rows, so the next tick's rates cover the full interval.
			m_LastUserUpd = DateTime.Now;

		}

		/// <summary>
		/// Each stat tuple is read as cluster id (Item1), total cells updated (Item2) and seconds
		/// unused (Item3).
		/// </summary>
		private void ClusterInfo (Token s)
		{
			if (s == null) 
				return;

			var clusterstats = NorvaNoServer.Instance.SecurityManager.GetClusterStats (s.Id);

			if (m_DataView.Columns.Count == 0)
			{
				m_DataView.Columns.Add ("UpdPerSec", "upd/sec");
				m_DataView.Columns.Add ("TotalCellsUpdated", "Total Cells");
				m_DataView.Columns.Add ("Unused", "Unused (sec)");
			}

			var rowsByClusterId = new Dictionary<string, int> ();
			// When the cluster count changes, the rows and their Tags are dropped. The next rate
			// then treats the full total as new updates.
			if (clusterstats.Count != m_DataView.Rows.Count)
			{
				m_DataView.Rows.Clear ();
			}

			for (var i = 0; i < m_DataView.Rows.Count; ++i)
			{
				var row = m_DataView.Rows [i];
				rowsByClusterId.Add (row.HeaderCell.Value as string, i);
			}

			var deltatime = DateTime.Now - m_LastClusterUpd;
			var totalms = deltatime.TotalMilliseconds;
			var cleanUp = false;
			if (totalms == 0)
				totalms = 1;

			// The cluster rate column is only refreshed once at least 10 s have passed, which is
			// every fourth 3-second tick. The rate timestamp is only reset then.
			if (totalms >= 10000)
			{
				cleanUp = true;
				m_LastClusterUpd = DateTime.Now;
			}

			var clusterinuse = 0;
			foreach (var cdata in clusterstats)
			{
				// Existing rows are matched by cluster id. Unmatched ids get a new row, which is
				// read back by index as in UserInfo.
				DataGridViewRow row;
				if (rowsByClusterId.ContainsKey (cdata.Item1))
					row = m_DataView.Rows [rowsByClusterId [cdata.Item1]];
				else
				{
					row = new DataGridViewRow ();
					row.HeaderCell.Value = cdata.Item1;
					var rownum = m_DataView.Rows.Add (row);
					row = m_DataView.Rows [rownum];
				}

				// For example, with a Tag of 5000, Item2 of 6200 and 12000 ms elapsed: (6200 -
				// 5000) * 1000 / 12000 = 100.000 upd/sec.
				if (cleanUp)
				{
					var lastTotalObj = row.Cells["TotalCellsUpdated"].Tag;
					// The cast needs Item2 to be an int, because this Tag is only ever set from
					// Item2.
					var lastTotal = lastTotalObj == null ? 0 : (int)lastTotalObj;
					var newTotal = cdata.Item2 - lastTotal;
					var ps = newTotal * 1000.0 / totalms;
					// Set only here, so the Tag holds the total from the last rate computation,
					// not from the last tick.
					row.Cells["TotalCellsUpdated"].Tag = cdata.Item2;

					row.Cells ["UpdPerSec"].Value = ps.ToString ("0.000");	
				}

				// The total and unused columns are refreshed every tick, unlike the rate column.
				row.Cells ["TotalCellsUpdated"].Value = cdata.Item2;
				row.Cells ["Unused"].Value = cdata.Item3;

				// A cluster counts as active if it was used within the last 10 seconds.
				if (cdata.Item3 <= 10)
					clusterinuse++;
			}

			// Shows how many clusters were used within the last 10 seconds.
			m_ActiveClusters.Text = clusterinuse.ToString ();
		}

		void m_DisconnectBtn_Click(object sender, EventArgs e)
		{
			// The button is disabled before the lookup and stays disabled even if no token is
			// found.
			m_DisconnectBtn.Enabled = false;
			// The token is looked up by both session id and software, unlike the tick lookup,
			// which uses only the id.
			Token userToken = NorvaNoServer.Instance.SecurityManager.FindToken(m_UserID, m_Software);
			if (userToken == null || string.IsNullOrEmpty (userToken.Id))
				return;

			// After removal, the next tick's GetUserToken result drives the status label, and the
			// grids keep their last values.
			NorvaNoServer.Instance.SecurityManager.RemoveToken(userToken);
		}

		private void m_FilterInfoButton_Click(object sender, System.EventArgs e)
		{
			// Shown with this form as owner and given the session id, not Token.UserId.
			var info = new ClustersFilterInfoPopup(m_UserID);

			info.Show(this);
		}

		private void m_AccountsButton_Click(object sender, System.EventArgs e)
		{
			// Also passes the session id held in m_UserID.
			Solvelin.Ace.AccountProvider.AccountProvider.Manager.DebugPopup(m_UserID);
		}

		protected override void Dispose(bool disposing)
		{
			// components is only disposed when it is not null.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// panel1 is docked at the top and holds the token labels and buttons. m_DataPanel is
		/// anchored on all sides, so the cluster grid grows with the window. m_UserPanel is
		/// anchored to the bottom, and the cluster string box is docked at the bottom.
		/// </summary>
		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.m_FilterInfoButton = new System.Windows.Forms.Button();
			this.m_ActiveClusters = new System.Windows.Forms.Label();
			this.label12 = new System.Windows.Forms.Label();
			this.m_ActiveAlertsLbl = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.m_StatusLbl = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.m_LastUpdatedLbl = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.m_AccountsButton = new System.Windows.Forms.Button();
			this.m_DisconnectBtn = new System.Windows.Forms.Button();
			this.m_SoftwareLbl = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.m_MachineLbl = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.m_IPlbl = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.m_LoginLbl = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.m_VersionLbl = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.m_SessionID_lbl = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.m_DataPanel = new System.Windows.Forms.Panel();
			this.m_UserPanel = new System.Windows.Forms.Panel();
			this.m_ClusterIdLbl = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.m_ClusterStringTb = new System.Windows.Forms.TextBox();
			this.m_Permslbl = new System.Windows.Forms.Label();
			this.m_PermsText = new System.Windows.Forms.Label();
			this.panel1.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.WhiteSmoke;
			this.panel1.Controls.Add(this.m_FilterInfoButton);
			this.panel1.Controls.Add(this.m_ActiveClusters);
			this.panel1.Controls.Add(this.label12);
			this.panel1.Controls.Add(this.m_ActiveAlertsLbl);
			this.panel1.Controls.Add(this.label10);
			this.panel1.Controls.Add(this.m_StatusLbl);
			this.panel1.Controls.Add(this.label9);
			this.panel1.Controls.Add(this.m_LastUpdatedLbl);
			this.panel1.Controls.Add(this.label5);
			this.panel1.Controls.Add(this.groupBox1);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(663, 151);
			this.panel1.TabIndex = 0;
			// 
			// m_FilterInfoButton
			// 
			this.m_FilterInfoButton.Location = new System.Drawing.Point(585, 121);
			this.m_FilterInfoButton.Name = "m_FilterInfoButton";
			this.m_FilterInfoButton.Size = new System.Drawing.Size(75, 23);
			this.m_FilterInfoButton.TabIndex = 15;
			this.m_FilterInfoButton.Text = "Filter Info";
			this.m_FilterInfoButton.UseVisualStyleBackColor = true;
			this.m_FilterInfoButton.Click += new System.EventHandler(this.m_FilterInfoButton_Click);
			// 
			// m_ActiveClusters
			// 
			this.m_ActiveClusters.AutoSize = true;
			this.m_ActiveClusters.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_ActiveClusters.Location = new System.Drawing.Point(528, 126);
			this.m_ActiveClusters.Name = "m_ActiveClusters";
			this.m_ActiveClusters.Size = new System.Drawing.Size(35, 13);
			this.m_ActiveClusters.TabIndex = 14;
			this.m_ActiveClusters.Text = "label2";
			// 
			// label12
			// 
			this.label12.AutoSize = true;
			this.label12.ForeColor = System.Drawing.Color.Black;
			this.label12.Location = new System.Drawing.Point(446, 126);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(80, 13);
			this.label12.TabIndex = 13;
			this.label12.Text = "Active Clusters:";
			// 
			// m_ActiveAlertsLbl
			// 
			this.m_ActiveAlertsLbl.AutoSize = true;
			this.m_ActiveAlertsLbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_ActiveAlertsLbl.Location = new System.Drawing.Point(379, 126);
			this.m_ActiveAlertsLbl.Name = "m_ActiveAlertsLbl";
			this.m_ActiveAlertsLbl.Size = new System.Drawing.Size(35, 13);
			this.m_ActiveAlertsLbl.TabIndex = 12;
			this.m_ActiveAlertsLbl.Text = "label2";
			// 
			// label10
			// 
			this.label10.AutoSize = true;
			this.label10.ForeColor = System.Drawing.Color.Black;
			this.label10.Location = new System.Drawing.Point(309, 126);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(69, 13);
			this.label10.TabIndex = 11;
			this.label10.Text = "Active Alerts:";
			// 
			// m_StatusLbl
			// 
			this.m_StatusLbl.AutoSize = true;
			this.m_StatusLbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_StatusLbl.Location = new System.Drawing.Point(234, 126);
			this.m_StatusLbl.Name = "m_StatusLbl";
			this.m_StatusLbl.Size = new System.Drawing.Size(35, 13);
			this.m_StatusLbl.TabIndex = 10;
			this.m_StatusLbl.Text = "label2";
			// 
			// label9
			// 
			this.label9.AutoSize = true;
			this.label9.ForeColor = System.Drawing.Color.Black;
			this.label9.Location = new System.Drawing.Point(194, 126);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(40, 13);
			this.label9.TabIndex = 9;
			this.label9.Text = "Status:";
			// 
			// m_LastUpdatedLbl
			// 
			this.m_LastUpdatedLbl.AutoSize = true;
			this.m_LastUpdatedLbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_LastUpdatedLbl.Location = new System.Drawing.Point(78, 126);
			this.m_LastUpdatedLbl.Name = "m_LastUpdatedLbl";
			this.m_LastUpdatedLbl.Size = new System.Drawing.Size(35, 13);
			this.m_LastUpdatedLbl.TabIndex = 8;
			this.m_LastUpdatedLbl.Text = "label2";
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.ForeColor = System.Drawing.Color.Black;
			this.label5.Location = new System.Drawing.Point(3, 126);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(74, 13);
			this.label5.TabIndex = 7;
			this.label5.Text = "Last Updated:";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.m_Permslbl);
			this.groupBox1.Controls.Add(this.m_PermsText);
			this.groupBox1.Controls.Add(this.m_AccountsButton);
			this.groupBox1.Controls.Add(this.m_DisconnectBtn);
			this.groupBox1.Controls.Add(this.m_SoftwareLbl);
			this.groupBox1.Controls.Add(this.label8);
			this.groupBox1.Controls.Add(this.m_MachineLbl);
			this.groupBox1.Controls.Add(this.label7);
			this.groupBox1.Controls.Add(this.m_IPlbl);
			this.groupBox1.Controls.Add(this.label6);
			this.groupBox1.Controls.Add(this.m_LoginLbl);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.m_VersionLbl);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.m_SessionID_lbl);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Dock = System.Windows.Forms.DockStyle.Top;
			this.groupBox1.Location = new System.Drawing.Point(0, 0);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(663, 110);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			// 
			// m_AccountsButton
			// 
			this.m_AccountsButton.Location = new System.Drawing.Point(585, 76);
			this.m_AccountsButton.Name = "m_AccountsButton";
			this.m_AccountsButton.Size = new System.Drawing.Size(75, 23);
			this.m_AccountsButton.TabIndex = 13;
			this.m_AccountsButton.Text = "Accounts...";
			this.m_AccountsButton.UseVisualStyleBackColor = true;
			this.m_AccountsButton.Click += new System.EventHandler(this.m_AccountsButton_Click);
			// 
			// m_DisconnectBtn
			// 
			this.m_DisconnectBtn.BackColor = System.Drawing.Color.WhiteSmoke;
			this.m_DisconnectBtn.ForeColor = System.Drawing.SystemColors.ControlText;
			this.m_DisconnectBtn.Location = new System.Drawing.Point(494, 76);
			this.m_DisconnectBtn.Name = "m_DisconnectBtn";
			this.m_DisconnectBtn.Size = new System.Drawing.Size(77, 23);
			this.m_DisconnectBtn.TabIndex = 12;
			this.m_DisconnectBtn.Text = "Disconnect";
			this.m_DisconnectBtn.UseVisualStyleBackColor = true;
			this.m_DisconnectBtn.Click += new System.EventHandler(this.m_DisconnectBtn_Click);
			// 
			// m_SoftwareLbl
			// 
			this.m_SoftwareLbl.AutoSize = true;
			this.m_SoftwareLbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_SoftwareLbl.Location = new System.Drawing.Point(273, 23);
			this.m_SoftwareLbl.Name = "m_SoftwareLbl";
			this.m_SoftwareLbl.Size = new System.Drawing.Size(35, 13);
			this.m_SoftwareLbl.TabIndex = 11;
			this.m_SoftwareLbl.Text = "label2";
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.ForeColor = System.Drawing.Color.Black;
			this.label8.Location = new System.Drawing.Point(221, 23);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(52, 13);
			this.label8.TabIndex = 10;
			this.label8.Text = "Software:";
			// 
			// m_MachineLbl
			// 
			this.m_MachineLbl.AutoSize = true;
			this.m_MachineLbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_MachineLbl.Location = new System.Drawing.Point(273, 50);
			this.m_MachineLbl.Name = "m_MachineLbl";
			this.m_MachineLbl.Size = new System.Drawing.Size(35, 13);
			this.m_MachineLbl.TabIndex = 9;
			this.m_MachineLbl.Text = "label2";
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.ForeColor = System.Drawing.Color.Black;
			this.label7.Location = new System.Drawing.Point(221, 50);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(51, 13);
			this.label7.TabIndex = 8;
			this.label7.Text = "Machine:";
			// 
			// m_IPlbl
			// 
			this.m_IPlbl.AutoSize = true;
			this.m_IPlbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_IPlbl.Location = new System.Drawing.Point(97, 76);
			this.m_IPlbl.Name = "m_IPlbl";
			this.m_IPlbl.Size = new System.Drawing.Size(35, 13);
			this.m_IPlbl.TabIndex = 7;
			this.m_IPlbl.Text = "label2";
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.ForeColor = System.Drawing.Color.Black;
			this.label6.Location = new System.Drawing.Point(37, 76);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(20, 13);
			this.label6.TabIndex = 6;
			this.label6.Text = "IP:";
			// 
			// m_LoginLbl
			// 
			this.m_LoginLbl.AutoSize = true;
			this.m_LoginLbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_LoginLbl.Location = new System.Drawing.Point(97, 50);
			this.m_LoginLbl.Name = "m_LoginLbl";
			this.m_LoginLbl.Size = new System.Drawing.Size(35, 13);
			this.m_LoginLbl.TabIndex = 5;
			this.m_LoginLbl.Text = "label2";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.ForeColor = System.Drawing.Color.Black;
			this.label4.Location = new System.Drawing.Point(37, 50);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(47, 13);
			this.label4.TabIndex = 4;
			this.label4.Text = "Created:";
			// 
			// m_VersionLbl
			// 
			this.m_VersionLbl.AutoSize = true;
			this.m_VersionLbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_VersionLbl.Location = new System.Drawing.Point(491, 23);
			this.m_VersionLbl.Name = "m_VersionLbl";
			this.m_VersionLbl.Size = new System.Drawing.Size(35, 13);
			this.m_VersionLbl.TabIndex = 3;
			this.m_VersionLbl.Text = "label2";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.ForeColor = System.Drawing.Color.Black;
			this.label3.Location = new System.Drawing.Point(439, 23);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(45, 13);
			this.label3.TabIndex = 2;
			this.label3.Text = "Version:";
			// 
			// m_SessionID_lbl
			// 
			this.m_SessionID_lbl.AutoSize = true;
			this.m_SessionID_lbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_SessionID_lbl.Location = new System.Drawing.Point(97, 23);
			this.m_SessionID_lbl.Name = "m_SessionID_lbl";
			this.m_SessionID_lbl.Size = new System.Drawing.Size(35, 13);
			this.m_SessionID_lbl.TabIndex = 1;
			this.m_SessionID_lbl.Text = "label2";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.ForeColor = System.Drawing.Color.Black;
			this.label1.Location = new System.Drawing.Point(37, 23);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(58, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "SessionID:";
			// 
			// m_DataPanel
			// 
			this.m_DataPanel.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.m_DataPanel.BackColor = System.Drawing.Color.Gray;
			this.m_DataPanel.Location = new System.Drawing.Point(0, 155);
			this.m_DataPanel.Name = "m_DataPanel";
			this.m_DataPanel.Size = new System.Drawing.Size(663, 259);
			this.m_DataPanel.TabIndex = 1;
			// 
			// m_UserPanel
			// 
			this.m_UserPanel.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.m_UserPanel.BackColor = System.Drawing.Color.Gray;
			this.m_UserPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.m_UserPanel.Location = new System.Drawing.Point(0, 420);
			this.m_UserPanel.Name = "m_UserPanel";
			this.m_UserPanel.Size = new System.Drawing.Size(663, 237);
			this.m_UserPanel.TabIndex = 2;
			// 
			// m_ClusterIdLbl
			// 
			this.m_ClusterIdLbl.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.m_ClusterIdLbl.AutoSize = true;
			this.m_ClusterIdLbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_ClusterIdLbl.Location = new System.Drawing.Point(255, 661);
			this.m_ClusterIdLbl.Name = "m_ClusterIdLbl";
			this.m_ClusterIdLbl.Size = new System.Drawing.Size(33, 13);
			this.m_ClusterIdLbl.TabIndex = 10;
			this.m_ClusterIdLbl.Text = "None";
			// 
			// label11
			// 
			this.label11.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.label11.AutoSize = true;
			this.label11.ForeColor = System.Drawing.Color.Black;
			this.label11.Location = new System.Drawing.Point(158, 661);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(87, 13);
			this.label11.TabIndex = 9;
			this.label11.Text = "String for Cluster:";
			// 
			// m_ClusterStringTb
			// 
			this.m_ClusterStringTb.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.m_ClusterStringTb.Location = new System.Drawing.Point(0, 676);
			this.m_ClusterStringTb.Multiline = true;
			this.m_ClusterStringTb.Name = "m_ClusterStringTb";
			this.m_ClusterStringTb.ReadOnly = true;
			this.m_ClusterStringTb.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.m_ClusterStringTb.Size = new System.Drawing.Size(663, 62);
			this.m_ClusterStringTb.TabIndex = 11;
			// 
			// m_Permslbl
			// 
			this.m_Permslbl.AutoSize = true;
			this.m_Permslbl.ForeColor = System.Drawing.Color.SaddleBrown;
			this.m_Permslbl.Location = new System.Drawing.Point(273, 76);
			this.m_Permslbl.Name = "m_Permslbl";
			this.m_Permslbl.Size = new System.Drawing.Size(35, 13);
			this.m_Permslbl.TabIndex = 15;
			this.m_Permslbl.Text = "label2";
			// 
			// m_PermsText
			// 
			this.m_PermsText.AutoSize = true;
			this.m_PermsText.ForeColor = System.Drawing.Color.Black;
			this.m_PermsText.Location = new System.Drawing.Point(221, 76);
			this.m_PermsText.Name = "m_PermsText";
			this.m_PermsText.Size = new System.Drawing.Size(39, 13);
			this.m_PermsText.TabIndex = 14;
			this.m_PermsText.Text = "Perms:";
			// 
			// UserInfoPopup
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(663, 738);
			this.Controls.Add(this.m_ClusterStringTb);
			this.Controls.Add(this.m_ClusterIdLbl);
			this.Controls.Add(this.label11);
			this.Controls.Add(this.m_UserPanel);
			this.Controls.Add(this.m_DataPanel);
			this.Controls.Add(this.panel1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(300, 300);
			this.Name = "UserInfoPopup";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "User Info";
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
