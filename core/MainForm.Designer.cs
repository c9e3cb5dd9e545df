namespace Lanralin.Core
{
	partial class MainForm
	{
		private System.ComponentModel.IContainer components;

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
				if (toastTimer != null)
				{
					toastTimer.Stop();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.restoreToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.openContainingFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripContainer1 = new System.Windows.Forms.ToolStripContainer();
			this.m_ListBox = new System.Windows.Forms.ListBox();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.toolStripDropDownButton1 = new System.Windows.Forms.ToolStripDropDownButton();
			this.infoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.usersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.allUsersMonitorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.clustersFilteringToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.coresToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.hubTablesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.systemServicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.logToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.verboseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.informationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.warningToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.errorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripDropDownButtonDebug = new System.Windows.Forms.ToolStripDropDownButton();
			this.spiderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.setCurrSeqToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.yahooConfigToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.reloadXDataToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.clearCacheToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.clearUDFCacheToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.clearCalcCacheToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.clearParamsCacheToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.clearHistCacheToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.cacheInfoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.clearMemToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.fieldsStatsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.dailyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.branchesChangedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.getDataToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.startRecordingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.getDataInfoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.setDataToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.rebuildHierarchyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.permissionsChangedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.clusterValuesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.clustersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.showUnknownItemsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.clusterValuesToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.hubClientToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.HubClientCounterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.hubClientPauseForToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.secondToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.secondsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.secondsToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.secondsToolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
			this.secondsToolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
			this.secondsToolStripMenuItem4 = new System.Windows.Forms.ToolStripMenuItem();
			this.resetHubTablesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.hubServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.resetTableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.uDFQueueToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.saveDataToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.downloadDBToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripDropDownButton2 = new System.Windows.Forms.ToolStripDropDownButton();
			this.connectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripDropDownButtonSnapshot = new System.Windows.Forms.ToolStripDropDownButton();
			this.saveSnapshotToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.loadSnapshotToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.resumeRealtimeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.ExitButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this.memToolStrip = new System.Windows.Forms.ToolStripLabel();
			this.readFromINToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.basicConfigToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.loggerSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparatorTools = new System.Windows.Forms.ToolStripSeparator();
			this.contextMenuStrip1.SuspendLayout();
			this.toolStripContainer1.ContentPanel.SuspendLayout();
			this.toolStripContainer1.TopToolStripPanel.SuspendLayout();
			this.toolStripContainer1.SuspendLayout();
			this.toolStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.restoreToolStripMenuItem,
			this.toolStripSeparator1,
			this.openContainingFolderToolStripMenuItem,
			this.toolStripSeparator3,
			this.exitToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(202, 82);
			// 
			// restoreToolStripMenuItem
			// 
			this.restoreToolStripMenuItem.Name = "restoreToolStripMenuItem";
			this.restoreToolStripMenuItem.Size = new System.Drawing.Size(201, 22);
			this.restoreToolStripMenuItem.Text = "Show";
			this.restoreToolStripMenuItem.Click += new System.EventHandler(this.restoreToolStripMenuItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(198, 6);
			// 
			// openContainingFolderToolStripMenuItem
			// 
			this.openContainingFolderToolStripMenuItem.Name = "openContainingFolderToolStripMenuItem";
			this.openContainingFolderToolStripMenuItem.Size = new System.Drawing.Size(201, 22);
			this.openContainingFolderToolStripMenuItem.Text = "Open Containing Folder";
			this.openContainingFolderToolStripMenuItem.Click += new System.EventHandler(this.openContainingFolderToolStripMenuItem_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(198, 6);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(201, 22);
			this.exitToolStripMenuItem.Text = "Exit";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// toolStripContainer1
			// 
			this.toolStripContainer1.ContentPanel.Controls.Add(this.m_ListBox);
			this.toolStripContainer1.ContentPanel.Size = new System.Drawing.Size(814, 515);
			this.toolStripContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.toolStripContainer1.Location = new System.Drawing.Point(0, 0);
			this.toolStripContainer1.Name = "toolStripContainer1";
			this.toolStripContainer1.Size = new System.Drawing.Size(814, 540);
			this.toolStripContainer1.TabIndex = 2;
			this.toolStripContainer1.Text = "toolStripContainer1";
			this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.toolStrip1);
			// 
			// m_ListBox
			// 
			this.m_ListBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_ListBox.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.m_ListBox.FormattingEnabled = true;
			this.m_ListBox.ItemHeight = 15;
			this.m_ListBox.Location = new System.Drawing.Point(0, 0);
			this.m_ListBox.Name = "m_ListBox";
			this.m_ListBox.Size = new System.Drawing.Size(814, 515);
			this.m_ListBox.TabIndex = 2;
			// 
			// toolStrip1
			// 
			this.toolStrip1.Dock = System.Windows.Forms.DockStyle.None;
			this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripDropDownButton1,
			this.toolStripDropDownButtonDebug,
			this.toolStripDropDownButton2,
			this.toolStripDropDownButtonSnapshot,
			this.toolStripButton1,
			this.toolStripSeparator4,
			this.ExitButton,
			this.toolStripSeparator5,
			this.memToolStrip});
			this.toolStrip1.Location = new System.Drawing.Point(3, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
			this.toolStrip1.Size = new System.Drawing.Size(366, 25);
			this.toolStrip1.TabIndex = 0;
			// 
			// toolStripDropDownButton1
			// 
			this.toolStripDropDownButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.toolStripDropDownButton1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.infoToolStripMenuItem,
			this.usersToolStripMenuItem,
			this.allUsersMonitorToolStripMenuItem,
			this.clustersFilteringToolStripMenuItem,
			this.coresToolStripMenuItem,
			this.hubTablesToolStripMenuItem,
			this.systemServicesToolStripMenuItem,
			this.logToolStripMenuItem});
			this.toolStripDropDownButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripDropDownButton1.Image")));
			this.toolStripDropDownButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripDropDownButton1.Name = "toolStripDropDownButton1";
			this.toolStripDropDownButton1.Size = new System.Drawing.Size(41, 22);
			this.toolStripDropDownButton1.Text = "Info";
			this.toolStripDropDownButton1.DropDownOpened += new System.EventHandler(this.toolStripDropDownButton1_DropDownOpened);
			// 
			// infoToolStripMenuItem
			// 
			this.infoToolStripMenuItem.Name = "infoToolStripMenuItem";
			this.infoToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.infoToolStripMenuItem.Text = "CoreInfo";
			this.infoToolStripMenuItem.Click += new System.EventHandler(this.infoToolStripMenuItem_Click);
			// 
			// usersToolStripMenuItem
			// 
			this.usersToolStripMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.usersToolStripMenuItem.Name = "usersToolStripMenuItem";
			this.usersToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.usersToolStripMenuItem.Text = "User";
			// 
			// allUsersMonitorToolStripMenuItem
			// 
			this.allUsersMonitorToolStripMenuItem.Name = "allUsersMonitorToolStripMenuItem";
			this.allUsersMonitorToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.allUsersMonitorToolStripMenuItem.Text = "Users Monitor";
			this.allUsersMonitorToolStripMenuItem.Click += new System.EventHandler(this.allUsersMonitorToolStripMenuItem_Click);
			// 
			// clustersFilteringToolStripMenuItem
			// 
			this.clustersFilteringToolStripMenuItem.Name = "clustersFilteringToolStripMenuItem";
			this.clustersFilteringToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.clustersFilteringToolStripMenuItem.Text = "Clusters Filtering";
			this.clustersFilteringToolStripMenuItem.Click += new System.EventHandler(this.clustersFilteringToolStripMenuItem_Click);
			// 
			// coresToolStripMenuItem
			// 
			this.coresToolStripMenuItem.Name = "coresToolStripMenuItem";
			this.coresToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.coresToolStripMenuItem.Text = "Cores";
			this.coresToolStripMenuItem.Click += new System.EventHandler(this.coresToolStripMenuItem_Click);
			// 
			// hubTablesToolStripMenuItem
			// 
			this.hubTablesToolStripMenuItem.Name = "hubTablesToolStripMenuItem";
			this.hubTablesToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.hubTablesToolStripMenuItem.Text = "Hub Tables";
			this.hubTablesToolStripMenuItem.Click += new System.EventHandler(this.hubTablesToolStripMenuItem_Click);
			// 
			// systemServicesToolStripMenuItem
			// 
			this.systemServicesToolStripMenuItem.Name = "systemServicesToolStripMenuItem";
			this.systemServicesToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.systemServicesToolStripMenuItem.Text = "System Services";
			this.systemServicesToolStripMenuItem.Click += new System.EventHandler(this.systemServicesToolStripMenuItem_Click);
			// 
			// logToolStripMenuItem
			// 
			this.logToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.verboseToolStripMenuItem,
			this.informationToolStripMenuItem,
			this.warningToolStripMenuItem,
			this.errorToolStripMenuItem});
			this.logToolStripMenuItem.Name = "logToolStripMenuItem";
			this.logToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.logToolStripMenuItem.Text = "Log";
			this.logToolStripMenuItem.DropDownOpening += new System.EventHandler(this.logToolStripMenuItem_DropDownOpening);
			// 
			// verboseToolStripMenuItem
			// 
			this.verboseToolStripMenuItem.Name = "verboseToolStripMenuItem";
			this.verboseToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
			this.verboseToolStripMenuItem.Text = "Verbose";
			this.verboseToolStripMenuItem.Click += new System.EventHandler(this.verboseToolStripMenuItem_Click);
			// 
			// informationToolStripMenuItem
			// 
			this.informationToolStripMenuItem.Name = "informationToolStripMenuItem";
			this.informationToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
			this.informationToolStripMenuItem.Text = "Information";
			this.informationToolStripMenuItem.Click += new System.EventHandler(this.informationToolStripMenuItem_Click);
			// 
			// warningToolStripMenuItem
			// 
			this.warningToolStripMenuItem.Name = "warningToolStripMenuItem";
			this.warningToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
			this.warningToolStripMenuItem.Text = "Warning";
			this.warningToolStripMenuItem.Click += new System.EventHandler(this.warningToolStripMenuItem_Click);
			// 
			// errorToolStripMenuItem
			// 
			this.errorToolStripMenuItem.Name = "errorToolStripMenuItem";
			this.errorToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
			this.errorToolStripMenuItem.Text = "Error";
			this.errorToolStripMenuItem.Click += new System.EventHandler(this.errorToolStripMenuItem_Click);
			// 
			// loggerSettingsToolStripMenuItem
			// 
			this.loggerSettingsToolStripMenuItem.Name = "loggerSettingsToolStripMenuItem";
			this.loggerSettingsToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.loggerSettingsToolStripMenuItem.Text = "Log Settings...";
			this.loggerSettingsToolStripMenuItem.Click += new System.EventHandler(this.loggerSettingsToolStripMenuItem_Click);
			// 
			// toolStripSeparatorTools
			// 
			this.toolStripSeparatorTools.Name = "toolStripSeparatorTools";
			this.toolStripSeparatorTools.Size = new System.Drawing.Size(177, 6);
			// 
			// toolStripDropDownButtonDebug
			// 
			this.toolStripDropDownButtonDebug.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.toolStripDropDownButtonDebug.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.spiderToolStripMenuItem,
			this.yahooConfigToolStripMenuItem,
			this.reloadXDataToolStripMenuItem,
			this.clearCacheToolStripMenuItem,
			this.clearMemToolStripMenuItem,
			this.fieldsStatsToolStripMenuItem,
			this.dailyToolStripMenuItem,
			this.branchesChangedToolStripMenuItem,
			this.getDataToolStripMenuItem,
			this.rebuildHierarchyToolStripMenuItem,
			this.permissionsChangedToolStripMenuItem,
			this.clusterValuesToolStripMenuItem,
			this.clustersToolStripMenuItem,
			this.hubClientToolStripMenuItem,
			this.hubServerToolStripMenuItem,
			this.uDFQueueToolStripMenuItem,
			this.saveDataToolStripMenuItem,
			this.downloadDBToolStripMenuItem});
			this.toolStripDropDownButtonDebug.Image = ((System.Drawing.Image)(resources.GetObject("toolStripDropDownButtonDebug.Image")));
			this.toolStripDropDownButtonDebug.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.toolStripDropDownButtonDebug.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripDropDownButtonDebug.Name = "toolStripDropDownButtonDebug";
			this.toolStripDropDownButtonDebug.Size = new System.Drawing.Size(55, 22);
			this.toolStripDropDownButtonDebug.Text = "Debug";
			this.toolStripDropDownButtonDebug.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
			this.toolStripDropDownButtonDebug.DropDownOpening += new System.EventHandler(this.toolStripDropDownButtonDebug_DropDownOpening);
			this.toolStripDropDownButtonDebug.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.toolStripDropDownButtonDebug_DropDownItemClicked);
			// 
			// spiderToolStripMenuItem
			// 
			this.spiderToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.setCurrSeqToolStripMenuItem});
			this.spiderToolStripMenuItem.Name = "spiderToolStripMenuItem";
			this.spiderToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.spiderToolStripMenuItem.Text = "Provider";
			this.spiderToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.toolStripDropDownButtonDebug_DropDownItemClicked);
			// 
			// setCurrSeqToolStripMenuItem
			// 
			this.setCurrSeqToolStripMenuItem.Name = "setCurrSeqToolStripMenuItem";
			this.setCurrSeqToolStripMenuItem.Size = new System.Drawing.Size(145, 22);
			this.setCurrSeqToolStripMenuItem.Text = "Set Position...";
			this.setCurrSeqToolStripMenuItem.Click += new System.EventHandler(this.setCurrSeqToolStripMenuItem_Click);
			// 
			// yahooConfigToolStripMenuItem
			// 
			this.yahooConfigToolStripMenuItem.Enabled = false;
			this.yahooConfigToolStripMenuItem.Name = "yahooConfigToolStripMenuItem";
			this.yahooConfigToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.yahooConfigToolStripMenuItem.Text = "Yahoo Config";
			// 
			// reloadXDataToolStripMenuItem
			// 
			this.reloadXDataToolStripMenuItem.Name = "reloadXDataToolStripMenuItem";
			this.reloadXDataToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.reloadXDataToolStripMenuItem.Text = "Reload XData";
			// 
			// clearCacheToolStripMenuItem
			// 
			this.clearCacheToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.clearUDFCacheToolStripMenuItem1,
			this.clearCalcCacheToolStripMenuItem1,
			this.clearParamsCacheToolStripMenuItem,
			this.clearHistCacheToolStripMenuItem,
			this.cacheInfoToolStripMenuItem});
			this.clearCacheToolStripMenuItem.Name = "clearCacheToolStripMenuItem";
			this.clearCacheToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.clearCacheToolStripMenuItem.Text = "Cache";
			this.clearCacheToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.clearCacheToolStripMenuItem_DropDownItemClicked);
			// 
			// clearUDFCacheToolStripMenuItem1
			// 
			this.clearUDFCacheToolStripMenuItem1.Name = "clearUDFCacheToolStripMenuItem1";
			this.clearUDFCacheToolStripMenuItem1.Size = new System.Drawing.Size(179, 22);
			this.clearUDFCacheToolStripMenuItem1.Text = "Clear UDF Cache";
			// 
			// clearCalcCacheToolStripMenuItem1
			// 
			this.clearCalcCacheToolStripMenuItem1.Name = "clearCalcCacheToolStripMenuItem1";
			this.clearCalcCacheToolStripMenuItem1.Size = new System.Drawing.Size(179, 22);
			this.clearCalcCacheToolStripMenuItem1.Text = "Clear Calc Cache";
			// 
			// clearParamsCacheToolStripMenuItem
			// 
			this.clearParamsCacheToolStripMenuItem.Name = "clearParamsCacheToolStripMenuItem";
			this.clearParamsCacheToolStripMenuItem.Size = new System.Drawing.Size(179, 22);
			this.clearParamsCacheToolStripMenuItem.Text = "Clear Params Cache";
			// 
			// clearHistCacheToolStripMenuItem
			// 
			this.clearHistCacheToolStripMenuItem.Name = "clearHistCacheToolStripMenuItem";
			this.clearHistCacheToolStripMenuItem.Size = new System.Drawing.Size(179, 22);
			this.clearHistCacheToolStripMenuItem.Text = "Clear Hist Cache";
			// 
			// cacheInfoToolStripMenuItem
			// 
			this.cacheInfoToolStripMenuItem.Name = "cacheInfoToolStripMenuItem";
			this.cacheInfoToolStripMenuItem.Size = new System.Drawing.Size(179, 22);
			this.cacheInfoToolStripMenuItem.Text = "Cache Info";
			this.cacheInfoToolStripMenuItem.Click += new System.EventHandler(this.cacheInfoToolStripMenuItem_Click);
			// 
			// clearMemToolStripMenuItem
			// 
			this.clearMemToolStripMenuItem.Name = "clearMemToolStripMenuItem";
			this.clearMemToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.clearMemToolStripMenuItem.Text = "Clear Mem";
			// 
			// fieldsStatsToolStripMenuItem
			// 
			this.fieldsStatsToolStripMenuItem.Name = "fieldsStatsToolStripMenuItem";
			this.fieldsStatsToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.fieldsStatsToolStripMenuItem.Text = "Fields Stats";
			// 
			// dailyToolStripMenuItem
			// 
			this.dailyToolStripMenuItem.Name = "dailyToolStripMenuItem";
			this.dailyToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.dailyToolStripMenuItem.Text = "Daily";
			// 
			// branchesChangedToolStripMenuItem
			// 
			this.branchesChangedToolStripMenuItem.Name = "branchesChangedToolStripMenuItem";
			this.branchesChangedToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.branchesChangedToolStripMenuItem.Text = "BranchesChanged";
			// 
			// getDataToolStripMenuItem
			// 
			this.getDataToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.startRecordingToolStripMenuItem,
			this.toolStripMenuItem1,
			this.getDataInfoToolStripMenuItem,
			this.setDataToolStripMenuItem});
			this.getDataToolStripMenuItem.Name = "getDataToolStripMenuItem";
			this.getDataToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.getDataToolStripMenuItem.Text = "GetData";
			this.getDataToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.toolStripDropDownButtonDebug_DropDownItemClicked);
			// 
			// startRecordingToolStripMenuItem
			// 
			this.startRecordingToolStripMenuItem.Name = "startRecordingToolStripMenuItem";
			this.startRecordingToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
			this.startRecordingToolStripMenuItem.Text = "Start Recording";
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Size = new System.Drawing.Size(155, 22);
			this.toolStripMenuItem1.Text = "Playback";
			// 
			// getDataInfoToolStripMenuItem
			// 
			this.getDataInfoToolStripMenuItem.Name = "getDataInfoToolStripMenuItem";
			this.getDataInfoToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
			this.getDataInfoToolStripMenuItem.Text = "GetData Info...";
			// 
			// setDataToolStripMenuItem
			// 
			this.setDataToolStripMenuItem.Name = "setDataToolStripMenuItem";
			this.setDataToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
			this.setDataToolStripMenuItem.Text = "SetData";
			// 
			// rebuildHierarchyToolStripMenuItem
			// 
			this.rebuildHierarchyToolStripMenuItem.Name = "rebuildHierarchyToolStripMenuItem";
			this.rebuildHierarchyToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.rebuildHierarchyToolStripMenuItem.Text = "Rebuild Hierarchy";
			// 
			// permissionsChangedToolStripMenuItem
			// 
			this.permissionsChangedToolStripMenuItem.Name = "permissionsChangedToolStripMenuItem";
			this.permissionsChangedToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.permissionsChangedToolStripMenuItem.Text = "Permissions Changed";
			// 
			// clusterValuesToolStripMenuItem
			// 
			this.clusterValuesToolStripMenuItem.Name = "clusterValuesToolStripMenuItem";
			this.clusterValuesToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.clusterValuesToolStripMenuItem.Text = "Cluster Values...";
			// 
			// clustersToolStripMenuItem
			// 
			this.clustersToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.showUnknownItemsToolStripMenuItem,
			this.clusterValuesToolStripMenuItem1});
			this.clustersToolStripMenuItem.Name = "clustersToolStripMenuItem";
			this.clustersToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.clustersToolStripMenuItem.Text = "Clusters";
			this.clustersToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.clustersToolStripMenuItem_DropDownItemClicked);
			// 
			// showUnknownItemsToolStripMenuItem
			// 
			this.showUnknownItemsToolStripMenuItem.Name = "showUnknownItemsToolStripMenuItem";
			this.showUnknownItemsToolStripMenuItem.Size = new System.Drawing.Size(189, 22);
			this.showUnknownItemsToolStripMenuItem.Text = "Show Unknown Items";
			// 
			// clusterValuesToolStripMenuItem1
			// 
			this.clusterValuesToolStripMenuItem1.Name = "clusterValuesToolStripMenuItem1";
			this.clusterValuesToolStripMenuItem1.Size = new System.Drawing.Size(189, 22);
			this.clusterValuesToolStripMenuItem1.Text = "Cluster Values...";
			// 
			// hubClientToolStripMenuItem
			// 
			this.hubClientToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.HubClientCounterToolStripMenuItem,
			this.hubClientPauseForToolStripMenuItem,
			this.resetHubTablesToolStripMenuItem});
			this.hubClientToolStripMenuItem.Name = "hubClientToolStripMenuItem";
			this.hubClientToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.hubClientToolStripMenuItem.Text = "HubClient";
			this.hubClientToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.toolStripDropDownButtonDebug_DropDownItemClicked);
			// 
			// HubClientCounterToolStripMenuItem
			// 
			this.HubClientCounterToolStripMenuItem.Name = "HubClientCounterToolStripMenuItem";
			this.HubClientCounterToolStripMenuItem.Size = new System.Drawing.Size(182, 22);
			this.HubClientCounterToolStripMenuItem.Text = "HubClient Counter";
			// 
			// hubClientPauseForToolStripMenuItem
			// 
			this.hubClientPauseForToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.secondToolStripMenuItem,
			this.secondsToolStripMenuItem,
			this.secondsToolStripMenuItem1,
			this.secondsToolStripMenuItem2,
			this.secondsToolStripMenuItem3,
			this.secondsToolStripMenuItem4});
			this.hubClientPauseForToolStripMenuItem.Name = "hubClientPauseForToolStripMenuItem";
			this.hubClientPauseForToolStripMenuItem.Size = new System.Drawing.Size(182, 22);
			this.hubClientPauseForToolStripMenuItem.Text = "HubClient Pause For";
			// 
			// secondToolStripMenuItem
			// 
			this.secondToolStripMenuItem.Name = "secondToolStripMenuItem";
			this.secondToolStripMenuItem.Size = new System.Drawing.Size(133, 22);
			this.secondToolStripMenuItem.Text = "1 Second";
			this.secondToolStripMenuItem.Click += new System.EventHandler(this.hubPauseToolStripMenuItem_Click);
			// 
			// secondsToolStripMenuItem
			// 
			this.secondsToolStripMenuItem.Name = "secondsToolStripMenuItem";
			this.secondsToolStripMenuItem.Size = new System.Drawing.Size(133, 22);
			this.secondsToolStripMenuItem.Text = "2 Seconds";
			this.secondsToolStripMenuItem.Click += new System.EventHandler(this.hubPauseToolStripMenuItem_Click);
			// 
			// secondsToolStripMenuItem1
			// 
			this.secondsToolStripMenuItem1.Name = "secondsToolStripMenuItem1";
			this.secondsToolStripMenuItem1.Size = new System.Drawing.Size(133, 22);
			this.secondsToolStripMenuItem1.Text = "3 Seconds";
			this.secondsToolStripMenuItem1.Click += new System.EventHandler(this.hubPauseToolStripMenuItem_Click);
			// 
			// secondsToolStripMenuItem2
			// 
			this.secondsToolStripMenuItem2.Name = "secondsToolStripMenuItem2";
			this.secondsToolStripMenuItem2.Size = new System.Drawing.Size(133, 22);
			this.secondsToolStripMenuItem2.Text = "5 Seconds";
			this.secondsToolStripMenuItem2.Click += new System.EventHandler(this.hubPauseToolStripMenuItem_Click);
			// 
			// secondsToolStripMenuItem3
			// 
			this.secondsToolStripMenuItem3.Name = "secondsToolStripMenuItem3";
			this.secondsToolStripMenuItem3.Size = new System.Drawing.Size(133, 22);
			this.secondsToolStripMenuItem3.Text = "10 Seconds";
			this.secondsToolStripMenuItem3.Click += new System.EventHandler(this.hubPauseToolStripMenuItem_Click);
			// 
			// secondsToolStripMenuItem4
			// 
			this.secondsToolStripMenuItem4.Name = "secondsToolStripMenuItem4";
			this.secondsToolStripMenuItem4.Size = new System.Drawing.Size(133, 22);
			this.secondsToolStripMenuItem4.Text = "30 Seconds";
			this.secondsToolStripMenuItem4.Click += new System.EventHandler(this.hubPauseToolStripMenuItem_Click);
			// 
			// resetHubTablesToolStripMenuItem
			// 
			this.resetHubTablesToolStripMenuItem.Name = "resetHubTablesToolStripMenuItem";
			this.resetHubTablesToolStripMenuItem.Size = new System.Drawing.Size(182, 22);
			this.resetHubTablesToolStripMenuItem.Text = "Reset Hub Tables";
			// 
			// hubServerToolStripMenuItem
			// 
			this.hubServerToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.resetTableToolStripMenuItem});
			this.hubServerToolStripMenuItem.Name = "hubServerToolStripMenuItem";
			this.hubServerToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.hubServerToolStripMenuItem.Text = "HubServer";
			// 
			// resetTableToolStripMenuItem
			// 
			this.resetTableToolStripMenuItem.Name = "resetTableToolStripMenuItem";
			this.resetTableToolStripMenuItem.Size = new System.Drawing.Size(141, 22);
			this.resetTableToolStripMenuItem.Text = "Reset Table...";
			this.resetTableToolStripMenuItem.Click += new System.EventHandler(this.resetTableToolStripMenuItem_Click);
			// 
			// uDFQueueToolStripMenuItem
			// 
			this.uDFQueueToolStripMenuItem.Name = "uDFQueueToolStripMenuItem";
			this.uDFQueueToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.uDFQueueToolStripMenuItem.Text = "UDF Queue...";
			// 
			// saveDataToolStripMenuItem
			// 
			this.saveDataToolStripMenuItem.Name = "saveDataToolStripMenuItem";
			this.saveDataToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.saveDataToolStripMenuItem.Text = "Save Data";
			// 
			// downloadDBToolStripMenuItem
			// 
			this.downloadDBToolStripMenuItem.Name = "downloadDBToolStripMenuItem";
			this.downloadDBToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.downloadDBToolStripMenuItem.Text = "Download DB";
			// 
			// toolStripDropDownButton2
			// 
			this.toolStripDropDownButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.toolStripDropDownButton2.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.connectionToolStripMenuItem,
			this.basicConfigToolStripMenuItem,
			this.loggerSettingsToolStripMenuItem,
			this.toolStripSeparatorTools,
			this.toolStripMenuItem2});
			this.toolStripDropDownButton2.Image = ((System.Drawing.Image)(resources.GetObject("toolStripDropDownButton2.Image")));
			this.toolStripDropDownButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripDropDownButton2.Name = "toolStripDropDownButton2";
			this.toolStripDropDownButton2.Size = new System.Drawing.Size(47, 22);
			this.toolStripDropDownButton2.Text = "Tools";
			this.toolStripDropDownButton2.DropDownOpening += new System.EventHandler(this.ToolStripDropDownButton2_DropDownOpening);
			// 
			// connectionToolStripMenuItem
			// 
			this.connectionToolStripMenuItem.Name = "connectionToolStripMenuItem";
			this.connectionToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
			this.connectionToolStripMenuItem.Text = "Connection...";
			this.connectionToolStripMenuItem.Click += new System.EventHandler(this.connectionToolStripMenuItem_Click);
			// 
			// toolStripMenuItem2
			// 
			this.toolStripMenuItem2.Name = "toolStripMenuItem2";
			this.toolStripMenuItem2.Size = new System.Drawing.Size(180, 22);
			this.toolStripMenuItem2.Text = "Send Message...";
			this.toolStripMenuItem2.Click += new System.EventHandler(this.toolStripMenuItem2_Click);
			// 
			// toolStripDropDownButtonSnapshot
			// 
			this.toolStripDropDownButtonSnapshot.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.toolStripDropDownButtonSnapshot.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.saveSnapshotToolStripMenuItem,
			this.loadSnapshotToolStripMenuItem,
			this.resumeRealtimeToolStripMenuItem});
			this.toolStripDropDownButtonSnapshot.Image = ((System.Drawing.Image)(resources.GetObject("toolStripDropDownButtonSnapshot.Image")));
			this.toolStripDropDownButtonSnapshot.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripDropDownButtonSnapshot.Name = "toolStripDropDownButtonSnapshot";
			this.toolStripDropDownButtonSnapshot.Size = new System.Drawing.Size(69, 22);
			this.toolStripDropDownButtonSnapshot.Text = "Snapshot";
			this.toolStripDropDownButtonSnapshot.DropDownOpening += new System.EventHandler(this.toolStripDropDownButtonSnapshot_DropDownOpening);
			// 
			// saveSnapshotToolStripMenuItem
			// 
			this.saveSnapshotToolStripMenuItem.Name = "saveSnapshotToolStripMenuItem";
			this.saveSnapshotToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.saveSnapshotToolStripMenuItem.Text = "SaveSnapshot";
			this.saveSnapshotToolStripMenuItem.Click += new System.EventHandler(this.saveSnapshotToolStripMenuItem_Click);
			// 
			// loadSnapshotToolStripMenuItem
			// 
			this.loadSnapshotToolStripMenuItem.Name = "loadSnapshotToolStripMenuItem";
			this.loadSnapshotToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.loadSnapshotToolStripMenuItem.Text = "LoadSnapshot";
			this.loadSnapshotToolStripMenuItem.Click += new System.EventHandler(this.loadSnapshotToolStripMenuItem_Click);
			// 
			// resumeRealtimeToolStripMenuItem
			// 
			this.resumeRealtimeToolStripMenuItem.Name = "resumeRealtimeToolStripMenuItem";
			this.resumeRealtimeToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
			this.resumeRealtimeToolStripMenuItem.Text = "ResumeRealtime";
			this.resumeRealtimeToolStripMenuItem.Click += new System.EventHandler(this.resumeRealtimeToolStripMenuItem_Click);
			// 
			// toolStripButton1
			// 
			this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
			this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripButton1.Name = "toolStripButton1";
			this.toolStripButton1.Size = new System.Drawing.Size(59, 22);
			this.toolStripButton1.Text = "Counters";
			this.toolStripButton1.Click += new System.EventHandler(this.toolStripButton1_Click);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
			// 
			// ExitButton
			// 
			this.ExitButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.ExitButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.ExitButton.Name = "ExitButton";
			this.ExitButton.Size = new System.Drawing.Size(30, 22);
			this.ExitButton.Text = "Exit";
			this.ExitButton.Click += new System.EventHandler(this.ExitButton_Click);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(6, 25);
			// 
			// memToolStrip
			// 
			this.memToolStrip.Name = "memToolStrip";
			this.memToolStrip.Size = new System.Drawing.Size(19, 22);
			this.memToolStrip.Text = "    ";
			// 
			// readFromINToolStripMenuItem
			// 
			this.readFromINToolStripMenuItem.Name = "readFromINToolStripMenuItem";
			this.readFromINToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			this.readFromINToolStripMenuItem.Text = "Read From IN";
			// 
			// basicConfigToolStripMenuItem
			// 
			this.basicConfigToolStripMenuItem.Name = "basicConfigToolStripMenuItem";
			this.basicConfigToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
			this.basicConfigToolStripMenuItem.Text = "Basic Config...";
			this.basicConfigToolStripMenuItem.Click += new System.EventHandler(this.basicConfigToolStripMenuItem_Click);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(814, 540);
			this.Controls.Add(this.toolStripContainer1);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Margin = new System.Windows.Forms.Padding(4);
			this.Name = "MainForm";
			this.ShowInTaskbar = false;
			this.Text = "Ace DataServer";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.m_MainForm_FormClosing);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.Resize += new System.EventHandler(this.m_MainForm_Resize);
			this.contextMenuStrip1.ResumeLayout(false);
			this.toolStripContainer1.ContentPanel.ResumeLayout(false);
			this.toolStripContainer1.TopToolStripPanel.ResumeLayout(false);
			this.toolStripContainer1.TopToolStripPanel.PerformLayout();
			this.toolStripContainer1.ResumeLayout(false);
			this.toolStripContainer1.PerformLayout();
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ResumeLayout(false);
		}

		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem restoreToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.ToolStripContainer toolStripContainer1;
		private System.Windows.Forms.ListBox m_ListBox;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripButton ExitButton;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripButton toolStripButton1;
		private System.Windows.Forms.ToolStripDropDownButton toolStripDropDownButtonDebug;
		private System.Windows.Forms.ToolStripMenuItem yahooConfigToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem reloadXDataToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem clearMemToolStripMenuItem;
		private System.Windows.Forms.ToolStripLabel memToolStrip;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
		private System.Windows.Forms.ToolStripMenuItem fieldsStatsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem dailyToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem clearCacheToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem clearUDFCacheToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem clearCalcCacheToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem clearParamsCacheToolStripMenuItem;
		private System.Windows.Forms.ToolStripDropDownButton toolStripDropDownButton1;
		private System.Windows.Forms.ToolStripMenuItem infoToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem usersToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem allUsersMonitorToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem getDataToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem startRecordingToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem rebuildHierarchyToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem branchesChangedToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem clustersFilteringToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem openContainingFolderToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem logToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem verboseToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem informationToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem warningToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem errorToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem clusterValuesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem clearHistCacheToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem cacheInfoToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem uDFQueueToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem permissionsChangedToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem getDataInfoToolStripMenuItem;
		private System.Windows.Forms.ToolStripDropDownButton toolStripDropDownButtonSnapshot;
		private System.Windows.Forms.ToolStripMenuItem saveSnapshotToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem clustersToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem showUnknownItemsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem clusterValuesToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem loadSnapshotToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem resumeRealtimeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem setDataToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveDataToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem downloadDBToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem coresToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem spiderToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem systemServicesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem readFromINToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem setCurrSeqToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem hubClientToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem HubClientCounterToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem hubClientPauseForToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem secondToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem secondsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem secondsToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem secondsToolStripMenuItem2;
		private System.Windows.Forms.ToolStripMenuItem secondsToolStripMenuItem3;
		private System.Windows.Forms.ToolStripMenuItem secondsToolStripMenuItem4;
		private System.Windows.Forms.ToolStripMenuItem resetHubTablesToolStripMenuItem;
		private System.Windows.Forms.ToolStripDropDownButton toolStripDropDownButton2;
		private System.Windows.Forms.ToolStripMenuItem connectionToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem hubServerToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem resetTableToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem2;
		private System.Windows.Forms.ToolStripMenuItem hubTablesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem basicConfigToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem loggerSettingsToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparatorTools;
	}
}
