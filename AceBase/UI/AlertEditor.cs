/*
 * Lets the user edit the alerts attached to one item, one tab per alert. On first activation it
 * fetches the item's alerts from CoreClient and builds their tabs, an optional tab for a new alert
 * from a template, and a trailing "+" tab. Selecting a tab makes the Alert in its Tag the current
 * alert, and ShowAlert builds one parameter control per alert parameter. Each edit changes that
 * same Alert object, which is also held in m_Alerts, and marks it Modified unless it already has a
 * status. A timer re-fetches the current alert's message from the server, and saving sends every
 * alert with a status to the server in list order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.ComponentModel;
using System.Diagnostics;
using Lanralin.CoreClient;
using System.Text;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	[ToolboxItem(false)]
	[TypeConverter(typeof(MziControlTypeConverter))]
	[ObjectBrowserUsage(ObjectBrowserUsage.OnClauseOnly)]
	[MziControl("עורך התראות", "עורך התראות", "__Alert.png", MziControlUsage.Default)]
	[NeededTool("Solvelin.Ace.UI.ItemChooser")]
	public partial class AlertEditor : AceControlBase
	{
		#region members

		/// <summary>
		/// Empty or null means no item: BuildPages fetches no alerts and the caption falls back to
		/// fixed text.
		/// </summary>
		string m_ItemId = null;
		/// <summary>
		/// Id of the alert whose tab BuildPages selects first; 0 selects none.
		/// </summary>
		int m_LoadAlertId = 0;
		/// <summary>
		/// When set, BuildPages adds a tab for a new alert made from this template and selects it
		/// in preference to m_LoadAlertId.
		/// </summary>
		string m_TemplateName = null;

		/// <summary>
		/// The same object as the selected tab's Tag and as an entry of m_Alerts, so edits made
		/// here are the ones SaveChanges sends; null while no alert is shown or after an Added
		/// alert is deleted.
		/// </summary>
		Alert m_CurrentAlert = null;
		/// <summary>
		/// Every alert SaveChanges considers, including alerts marked Deleted; alerts marked Added
		/// are removed from it outright when deleted.
		/// </summary>
		List<Alert> m_Alerts = null;
		readonly Timer m_Timer = new Timer();
		#endregion

		/// <summary>
		/// Leaves the timer without an interval or Tick handler; ItemId, LoadAlertId and
		/// TemplateName must be set before first activation for BuildPages to use them.
		/// </summary>
		public AlertEditor()
		{
			InitializeComponent();
		}

		
		public AlertEditor(string itemId, int selectedAlert, string templateName)
		{
			InitializeComponent();
			m_ButtonAction.Enabled = m_ButtonAnd.Enabled = false;

			m_ItemId = itemId;
			m_LoadAlertId = selectedAlert;
			m_TemplateName = templateName;

			// The refresh timer only runs between activation and deactivation, and
			// buttonDel_Click, Cancel and Save also stop it.
			m_Timer.Interval = 1000;
			m_Timer.Tick += new EventHandler(m_Timer_Tick);
		}

		#region when load without item - needed
		void Instance_CurrentSkinChanged(object sender, SkinEventArgs e)
		{
			OnSkinChanged();
		}

		/// <summary>
		/// Read only by BuildPages and GetAlertCaption, so a change after first activation does not
		/// rebuild the tabs.
		/// </summary>
		[Saveable]
		public string ItemId
		{
			get { return m_ItemId; }
			set { m_ItemId = value; }
		}
		#endregion

		[Saveable]
		public int LoadAlertId
		{
			get { return m_LoadAlertId; }
			set { m_LoadAlertId = value; }
		}

		#region when load without item - NEEDED

		[Saveable]
		public string TemplateName
		{
			get { return m_TemplateName; }
			set { m_TemplateName = value; }
		}
		#endregion

		/// <summary>
		/// Prefixes the result of GetAlertCaption with "- "; for example, a cluster alert with no
		/// ItemCaption and item id X gives "- X".
		/// </summary>
		public override string Caption
		{
			get
			{
				

				string caption = GetAlertCaption();

				return string.Format("- {0}", caption); ;
			}
		}

		/// <summary>
		/// Tries, in order: the current alert's ItemCaption, fixed text when there is no item id,
		/// the raw id for cluster alerts, the item name from CoreClient, and finally the id itself.
		/// </summary>
		private string GetAlertCaption()
		{
			if (m_CurrentAlert is not null && !string.IsNullOrEmpty(m_CurrentAlert.ItemCaption))
			{
				return m_CurrentAlert.ItemCaption;
			}
			if (string.IsNullOrEmpty(m_ItemId))
			{
				return "ללא נייר";
			}
			if (m_CurrentAlert is not null && m_CurrentAlert.IsClusterAlert)
			{
				return m_ItemId;
			}
			string str = CoreClient.Instance.GetItemName(m_ItemId);
			if (!string.IsNullOrEmpty(str))
			{
				return str;
			}			
			return m_ItemId;
		}

		/// <summary>
		/// The skin subscription made here is removed in Dispose. The designer's placeholder tab is
		/// cleared before BuildPages so only alert tabs and "+" remain.
		/// </summary>
		protected override void OnControlActivate(bool firstTime)
		{
			base.OnControlActivate(firstTime);
			if (firstTime)
			{
				AceSkinManager.Instance.CurrentSkinChanged += new SkinEventHandler(Instance_CurrentSkinChanged);
				
				MziFrameWin frame = MziFrameWin.GetAceFrameWin(this);
				if (frame is not null)
				{
					frame.PlsCloseAll = true;
				}

				m_TabControl.TabPages.Clear();
				// Tabs are built on the first activation, when the alert list is fetched from the
				// server.
				BuildPages();
			}

			m_Timer.Start();
		}

		protected override void OnControlDeactivated()
		{
			m_Timer.Stop();

			base.OnControlDeactivated();
		}
		/// <summary>
		/// Stores the parameter styles in fields so ShowAlert can style controls it creates later,
		/// then restyles the parameter controls already shown. The cast relies on ShowAlert adding
		/// only AceParamCtrlBase controls to m_ParamPanel.
		/// </summary>
		protected override void OnSkinChanged()
		{
			DrawStyle ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this);
			
			ApplyDrawStyle(this, ds);

			ApplyDrawStyle(m_MainPanel, ds);
			m_MainPanel.TabHeight = m_TabControl.Height;
			m_MainPanel.BorderColor = ds.ForeColor;
			
			ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "Buttons");
			
			ApplyDrawStyle(m_ButtonSave, ds);
			ApplyDrawStyle(m_ButtonCancel, ds);

			ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "PageButtons");

			ApplyDrawStyle(m_ButtonAction, ds);
			ApplyDrawStyle(m_ButtonAnd, ds);
			ApplyDrawStyle(m_ButtonDel, ds);
			ApplyDrawStyle(m_BtnReset, ds);


			ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "Description");
			m_labelDescp.ForeColor = ds.ForeColor;
			m_labelDescp.Font = ds.Font;
			
			ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "Message");
			m_LabelCaption.ForeColor = ds.ForeColor;
			m_LabelCaption.Font = ds.Font;

			m_ParamStyle  = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "Parameter");
			m_BorderColor = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "BorderColor").ForeColor;
			m_ParamLinkStyle = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "LinkParameter");

			if (m_CurrentAlert is not null)
			{
				for (int i = 0; i < m_ParamPanel.Controls.Count; i++)
				{
					AceParamCtrlBase ctrl = m_ParamPanel.Controls[i] as AceParamCtrlBase;

					ctrl.SetDrawStyle(m_ParamStyle, m_BorderColor);
					
					if (ctrl is AceParamLinkCtrl)
					{
						((AceParamLinkCtrl)ctrl).SetLinkDrawStyle(m_ParamLinkStyle);
					}
				}
			}
		}

		#region build /add pages, first time

		void ApplyDrawStyle(Control c, DrawStyle ds)
		{
			c.BackColor = ds.BackColor;
			c.ForeColor = ds.ForeColor;
			c.Font = ds.Font;
		}

		/// <summary>
		/// Tab order is existing alerts at indexes 0..n-1, then the optional template tab, then "+"
		/// last. Selection prefers the template tab, then the tab whose alert id matches
		/// m_LoadAlertId, then "+", which opens the template dialog. Example: two existing alerts,
		/// the second's id equal to m_LoadAlertId and no template, gives tabs [A0, A1, +] with A1
		/// selected.
		/// </summary>
		void BuildPages()
		{
			Alert[] exAlerts = null;
			if (!string.IsNullOrEmpty(m_ItemId))
			{
				exAlerts = CoreClient.Instance.GetAlertsToEdit(m_ItemId);
			}

			// Under Mono adding the first page selects it and raises SelectedIndexChanged: the
			// selection below is the one that loads the alert.
			m_TabControl.SelectedIndexChanged -= tabControl1_SelectedIndexChanged;
			int tabIndex = 0;
			TabPage newTab = null;
			TabPage selectedTab = null;
			if (exAlerts is not null)
			{
				m_Alerts = exAlerts.ToList<Alert>();
				foreach (Alert alert in m_Alerts)
				{
					
					newTab = AddAlertTabPage(alert.TemplateInfo.Caption, alert, tabIndex++);

					if (m_LoadAlertId != 0 && m_LoadAlertId == alert.Id)
					{
						selectedTab = newTab;
					}
				}
			}
			else
			{
				m_Alerts = new List<Alert>();
			}
			if (!string.IsNullOrEmpty(m_TemplateName))
			{
				// If CreateAlert returns null this assigns null, so even a tab matched by
				// m_LoadAlertId is not selected and "+" is chosen instead.
				selectedTab = AddPageForTemaplate(m_TemplateName, tabIndex++, null);
			}
			
			TabPage addtab = AddNewTabPage();
			m_TabControl.SelectedIndexChanged += tabControl1_SelectedIndexChanged;

			// Clearing the selection first makes the next assignment a real change, so
			// SelectedIndexChanged fires even when the target is the first tab, which adding pages
			// may already have selected.
			m_TabControl.SelectedIndex = -1;
			if (selectedTab is null)
			{
				m_TabControl.SelectedTab = addtab;
			}
			else
			{
				m_TabControl.SelectedTab = selectedTab;
			}
		}

		/// <summary>
		/// Stops the timer while the server call runs so ticks cannot pile up, ignores any
		/// exception, and restarts the timer in finally; the early return also passes through
		/// finally, so the timer keeps running while no alert is shown.
		/// </summary>
		void m_Timer_Tick(object sender, EventArgs e)
		{
			try
			{
				m_Timer.Stop();
				if (m_CurrentAlert is null)
				{
					return;
				}
				UpdCurrentAlertData(false);
				m_LabelCaption.Text = m_CurrentAlert.Message;
			}
			catch
			{
			}
			finally
			{
				m_Timer.Start();
			}

		}

		/// <summary>
		/// Sends the current alert as XML and copies the reply into the existing object rather than
		/// replacing it, so the tab Tag and m_Alerts entry stay the same instance. A null reply
		/// leaves the alert unchanged and raises no caption change.
		/// </summary>
		private void UpdCurrentAlertData(bool refreshParams)
		{
			if (m_CurrentAlert is null)
			{
				return;
			}
			XmlDocument doc = new XmlDocument();
			string alertXml = m_CurrentAlert.GetAsXmlElement(doc).OuterXml;

			Alert refreshedAlert = CoreClient.Instance.RefreshAlertToEdit(alertXml, refreshParams);
			if (refreshedAlert is null)
			{
				return;
			}

			refreshedAlert.CopyTo(m_CurrentAlert, true);
			m_CurrentAlert.ItemCaption = refreshedAlert.ItemCaption;
			OnCaptionChanged();
		}
		

		/// <summary>
		/// Creates a new alert for m_ItemId from the template, marks it Added, appends "*" to its
		/// tab text and adds it to m_Alerts. When a page is passed (the "+" page) that page is
		/// turned into the alert's page and index is unused; on a null alert the passed page is
		/// returned as it is.
		/// </summary>
		TabPage AddPageForTemaplate(string templateId, int tabIndex, TabPage tabPage)
		{
			Alert alert = CoreClient.Instance.CreateAlert(templateId, m_ItemId);
			if (alert is null)
			{
				return tabPage;
			}

			alert.UpdStatus = UpdStatus.Added;
		
			string tabPageCaption = alert.TemplateInfo.Caption + "*";

			m_Alerts.Add(alert);
			if (tabPage is null)
			{
				tabPage = AddAlertTabPage(tabPageCaption, alert, tabIndex);
			}
			else
			{
				tabPage.Text = tabPageCaption;
				tabPage.Tag = alert;
			}

			return tabPage;
		}

		/// <summary>
		/// Other code recognises this page by its Text "+", not by its Name.
		/// </summary>
		TabPage AddNewTabPage()
		{
			TabPage page = new TabPage("+");
			page.Size = new Size(100, 0);
			page.Name = "TabPageAdd";
			
			m_TabControl.Controls.Add(page);
			return page;
		}

		TabPage AddAlertTabPage(string caption, Alert alert, int index)
		{
			TabPage page = new TabPage(caption);
			page.Size = new Size(224, 0);
			page.Name = "TabPage_" + index.ToString();
			page.TabIndex = index;

			if (alert is not null)
				page.Tag = alert;

			m_TabControl.Controls.Add(page);

			return page;
		}


		
		#endregion


		void Close()
		{
			MziArticle.GetArticle(this).Close();
		}

		/// <summary>
		/// Choosing "+" opens the template dialog. On cancel the editor closes if "+" is the only
		/// tab; otherwise the previous tab is selected, which re-enters this handler and shows that
		/// alert. On OK the "+" page becomes the new alert's page and a fresh "+" is appended at
		/// the end.
		/// </summary>
		void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (m_TabControl.SelectedTab is null)
			{
				return;
			}
			
			TabPage page = m_TabControl.SelectedTab;
			if(page.Text == "+")
			{
				AlertTemplatesDialog dlg = new AlertTemplatesDialog(m_ItemId);

				if (dlg.ShowDialog(this) != DialogResult.OK)
				{
					if (m_TabControl.TabCount == 1)
						Close();
					else
						m_TabControl.SelectedIndex = m_TabControl.SelectedIndex - 1;
					return;
				}

				page = AddPageForTemaplate(dlg.Selected, m_TabControl.TabCount, page);
				AddNewTabPage();
			}

			Alert alert = page.Tag as Alert;
			m_CurrentAlert = alert;
			ShowAlert(m_CurrentAlert);
		}

		/// <summary>
		/// Layout is suspended so adding controls one by one does not relayout each time. A null
		/// alert clears both labels and the parameter panel and hides the repeat panel.
		/// </summary>
		void ShowAlert(Alert alert)
		{
			m_ParamPanel.SuspendLayout();
			m_MainPanel.SuspendLayout();
			m_TabControl.SuspendLayout();
			this.SuspendLayout();

			m_LabelCaption.Text = alert == null?null:alert.Message;
			m_labelDescp.Text = alert == null ? null : alert.TemplateInfo.Description;

			SetPauseCheckPanel(alert);

			m_ParamPanel.Controls.Clear();

			if (alert is not null)
			{
				int par_w = m_ParamPanel.Width;
				Point param_pos = new Point(0, 4);;
				
				// Controls are stacked from y = 4 with a 4-pixel gap: heights 24 and 30 put them
				// at 4 and 32. Each control's child index equals its parameter's index in
				// ParamsList, which ParamValueChanged and buttonReset_Click rely on.
				foreach (AlertParameter param in alert.ParamsList)
				{
					AceParamCtrlBase ctrl = GetControl(param);

					m_ParamPanel.Controls.Add(ctrl);

					ctrl.Width = par_w;
					ctrl.Location = param_pos;

					param_pos.Y += ctrl.Size.Height + 4;

					ctrl.ValueChanged += new EventHandler(ParamValueChanged);
					ctrl.SetDrawStyle(m_ParamStyle, m_BorderColor);
					if (ctrl is AceParamLinkCtrl)
						((AceParamLinkCtrl)ctrl).SetLinkDrawStyle(m_ParamLinkStyle);

					ctrl.Anchor = AnchorStyles.Left | AnchorStyles.Right;
				}
			}

			m_ParamPanel.ResumeLayout(true);
			m_MainPanel.ResumeLayout(true);
			m_TabControl.ResumeLayout(true);
			this.ResumeLayout(true);
		}

		#region check panel

		/// <summary>
		/// Hidden for a null alert or a template in ChangeMode. An interval of 0 or less leaves the
		/// combo with no selection. Because m_CurrentAlert is assigned before ShowAlert runs, the
		/// CheckedChanged raised when setting Checked finds equal values and leaves UpdStatus
		/// unchanged.
		/// </summary>
		void SetPauseCheckPanel(Alert alert)
		{
			if (alert is null || alert.TemplateInfo.ChangeMode)
			{
				m_RepeatChecksPanel.Visible = false;
				return;
			}
			
			m_ComboBoxRepeatChecks.ValueMember = "Minutes";
			m_ComboBoxRepeatChecks.DisplayMember = "Caption";
			AlertIntervals[] intervals = AlertIntervals.PauseChecksList();
			m_ComboBoxRepeatChecks.DataSource = intervals;

			if (alert.ChecksInterval > 0)
			{
				m_ComboBoxRepeatChecks.SelectedValue = alert.ChecksInterval;
			}
			else
			{
				m_ComboBoxRepeatChecks.SelectedIndex = -1;
			}
			m_ChkBoxImmidate.Visible = true;
			m_ChkBoxImmidate.Checked = alert.AlertImmediate;

			m_RepeatChecksPanel.Visible = true;
		}

		#endregion
		#region param handle

		DrawStyle m_ParamStyle;
		DrawStyle m_ParamLinkStyle;
		Color m_BorderColor;

		/// <summary>
		/// Marks the parameter ValueReadOnly and the alert Modified (Added and Deleted are kept). A
		/// plain refresh only updates the message. A parameter refresh happens when an Item or
		/// Field change has a parameter with DependentProps at its own index or later.
		/// </summary>
		void ParamValueChanged(object sender, EventArgs e)
		{
			AceParamCtrlBase ctrl = sender as AceParamCtrlBase;
			if (ctrl is null)
			{
				return;
			}

			AlertParameter param = ctrl.AlertParam;

			param.ValueReadOnly = true;
			if (m_CurrentAlert.UpdStatus == UpdStatus.None)
			{
				m_CurrentAlert.UpdStatus = UpdStatus.Modified;
			}

			bool	refreshParams = false;

			if (param.ParameterKind == AlertParamKind.Item // field changed -> change price rows, etc
			||  param.ParameterKind == AlertParamKind.Field )
			{
				// Example: a Field control at child index 1 of four parameters checks parameters
				// 1, 2 and 3 and stops at the first with DependentProps.
				for (int index = m_ParamPanel.Controls.GetChildIndex(ctrl, true); index < m_CurrentAlert.ParamsList.Count; ++index)
				{
					if (m_CurrentAlert.ParamsList[index].DependentProps)
					{
						refreshParams = true;
						break;
					}
				}
			}
			if (!refreshParams)
			{
				UpdCurrentAlertData(false);
				m_LabelCaption.Text = m_CurrentAlert.Message;
				return;
			}

			UpdCurrentAlertData(refreshParams);

			m_LabelCaption.Text = m_CurrentAlert.Message;

			bool repaintNeeded = false;

			// Only List parameters are checked: dependent ones get their new values pushed into
			// the existing control. If GetControl would now pick a different control type, for
			// example because a format string appeared and the parameter moved from text to
			// numeric, the whole panel is rebuilt.
			for (int index = 0; index < m_CurrentAlert.ParamsList.Count; ++index)
			{
				AlertParameter currentAlertParam = m_CurrentAlert.ParamsList[index];

				if (currentAlertParam.ParameterKind != AlertParamKind.List)
				{//if only list changed refresh ctrl all the rest - repaint all
					continue;
				}

				AceParamCtrlBase currentCtrl = m_ParamPanel.Controls[index] as AceParamCtrlBase;
				Trace.Assert(currentCtrl is not null && currentAlertParam is not null && currentCtrl.AlertParam.Id == currentAlertParam.Id);

				if (currentAlertParam.DependentProps)
				{
					currentCtrl.SetAlertParam(currentAlertParam);
				}
				// This control is built only to compare its type and is never added to the panel.
				AceParamCtrlBase ctrlNotNeeded = GetControl(currentAlertParam);
				if (ctrlNotNeeded is not null)
				{
					if (ctrlNotNeeded.GetType() != currentCtrl.GetType())
					{
						repaintNeeded = true;
					}
				}
			}
			if (repaintNeeded)
			{
				ShowAlert(m_CurrentAlert);
			}
		}
		#endregion

		#region buttons
		/// <summary>
		/// Asks the server for the alert's reset values, keeping the alert's own Id and UpdStatus
		/// across the copy. The refreshed parameters are pushed into the controls by index, which
		/// relies on the reset alert having the same parameter order and count as the panel.
		/// </summary>
		private void buttonReset_Click(object sender, EventArgs e)
		{
			if (m_CurrentAlert is null)
			{
				return;
			}
			XmlDocument doc = new XmlDocument();
			string alertXml = m_CurrentAlert.GetAsXmlElement(doc).OuterXml;

			Alert resetedAlert = CoreClient.Instance.ResetAlertData(alertXml);

			int savedId = m_CurrentAlert.Id;
			UpdStatus oldStatus = m_CurrentAlert.UpdStatus;

			if (m_CurrentAlert.Equals(resetedAlert))
			{
				return;
			}

			resetedAlert.CopyTo(m_CurrentAlert, false);
			m_CurrentAlert.Id = savedId;
			m_CurrentAlert.UpdStatus = oldStatus;

			m_LabelCaption.Text = m_CurrentAlert.Message;
			for (int i = 0; i < m_CurrentAlert.ParamsList.Count; ++i)
			{
				AceParamCtrlBase currentCtrl = m_ParamPanel.Controls[i] as AceParamCtrlBase;
				AlertParameter currentAlertParam = m_CurrentAlert.ParamsList[i];

				currentCtrl.SetAlertParam(currentAlertParam);
			}

			if (m_CurrentAlert.UpdStatus == UpdStatus.None)
			{
				m_CurrentAlert.UpdStatus = UpdStatus.Modified;
			}
		}

		/// <summary>
		/// Stores the alert ids chosen in the dialog and marks the alert Modified; a canceled
		/// dialog changes nothing.
		/// </summary>
		void buttonAnd_Click(object sender, EventArgs e)
		{
			if (m_CurrentAlert is null)
			{
				return;
			}
			AlertAndAlert dlg = new AlertAndAlert(m_CurrentAlert);
			if (dlg.ShowDialog() != DialogResult.OK)
			{
				return;
			}
			List<int> selected = dlg.GetSelectedAlerts();
			if (m_CurrentAlert.AndAlertsIds.Equals(selected))
				return;
			
			m_CurrentAlert.AndAlertsIds = selected;
			if (m_CurrentAlert.UpdStatus == UpdStatus.None)
			{
				m_CurrentAlert.UpdStatus = UpdStatus.Modified;
			}
		}

		/// <summary>
		/// Stores the action list edited in the dialog and marks the alert Modified; a canceled
		/// dialog changes nothing.
		/// </summary>
		void buttonAction_Click(object sender, EventArgs e)
		{
			if (m_CurrentAlert is null)
			{
				return;
			}
			AlertActionsPanel actionPanel = new AlertActionsPanel(m_CurrentAlert.Message, m_CurrentAlert.ActionsList);
			if (actionPanel.ShowDialog() != DialogResult.OK)
			{
				return;
			}
			List<AlertActionInfo> actions = actionPanel.GetActionsList();
			if (m_CurrentAlert.ActionsList.Equals(actions))
				return;

			m_CurrentAlert.ActionsList = actions;
			if (m_CurrentAlert.UpdStatus == UpdStatus.None)
			{
				m_CurrentAlert.UpdStatus = UpdStatus.Modified;
			}
		}

		/// <summary>
		/// The timer is stopped so no refresh runs during the prompt. Two tabs means this alert
		/// plus "+", so the user is asked whether to exit. An Added alert is dropped from m_Alerts
		/// because the server never had it; any other alert is marked Deleted so SaveChanges sends
		/// it. When the user chooses to exit, the changes are saved and the editor closes.
		/// </summary>
		void buttonDel_Click(object sender, EventArgs e)
		{
			if (m_CurrentAlert is null)
			{
				return;
			}

			m_Timer.Stop();
			bool	lastDeleted = false;
			if (m_TabControl.TabCount == 2) //last alert for delete
			{
				ShowAlert(null);
				if (AceMessageBox.Show(this, AceMessageBoxButtons.YesNo, new String[] { "צא", "צור התראה" }, AceMessageBoxResult.No, "אין התראות", "כל ההתראות נמחקו.האם לצאת או ליצור התראה חדשה? ") == AceMessageBoxResult.Yes)
				{
					lastDeleted = true;
				}
			}

			if (m_CurrentAlert.UpdStatus == UpdStatus.Added)
			{
				m_Alerts.Remove(m_CurrentAlert);
				m_CurrentAlert = null;
			}
			else
			{
				m_CurrentAlert.UpdStatus = UpdStatus.Deleted;
			}

			if (lastDeleted)
			{
				SaveChanges();
				Close();
				return;
			}

			m_Timer.Start();

			m_TabControl.TabPages.Remove(m_TabControl.SelectedTab);
			
		}

		/// <summary>
		/// Returns null for the "+" page and throws when a page's Tag is not an Alert.
		/// </summary>
		private Alert GetAlertByPageTag(TabPage page)
		{
			if (page.Text == "+")
				return null;

			object tag = page.Tag;

			if (tag is not Alert)
				throw (new Exception("Unknown tag in page " + page.Name));

			return tag as Alert;
		}
		#endregion

		#region get ctrl

		/// <summary>
		/// A List parameter is first resolved to String (no format string) or Numeric (with one).
		/// Numeric parameters whose formatter reports DateTime get a time or date control; any
		/// other Numeric, including one with no formatter, gets a decimal control. UIComponent,
		/// Color and unlisted kinds throw.
		/// </summary>
		AceParamCtrlBase GetControl(AlertParameter param)
		{
			AceParamCtrlBase ctrl = null;

			AlertParamKind kind = param.ParameterKind;
			if (kind == AlertParamKind.List)
			{
				if (param.Formatter is null || string.IsNullOrEmpty(param.Formatter.FormatString))
				{
					kind = AlertParamKind.String;
				}
				else
				{
					kind = AlertParamKind.Numeric;
				}
			}

			switch (kind)
			{
				case AlertParamKind.Enum:
					ctrl = new AceParamCombokBox(param);
					break;
				case AlertParamKind.Numeric:
				{
					Type dataType = null;
					if (param.Formatter is not null)
					{
						dataType = param.Formatter.GetDataType();
					}

					if (dataType == typeof(DateTime))
					{
						// A time control is chosen when the formatter's string form equals this
						// value; any other DateTime formatter gets a date control.
						if (param.Formatter.ToString() == (Lanralin.rx)"[hHms]")
						{
							ctrl = new AceParamTimeCtrl(param);
						}
						else
						{
							ctrl = new AceParamDateCtrl(param);
						}
					}
					else
					{
						ctrl = new AceParamDecimalCtrl(param);
					}
					break;
				}
				case AlertParamKind.String:
					ctrl = new AceParamTextBox(param);
					break;
				case AlertParamKind.Field:
					ctrl = new AceParamFieldCtrl(param);
					break;
				case AlertParamKind.Item:
					ctrl = new AceParamItemCtrl(param);
					break;
				case AlertParamKind.Operator:
					ctrl = new AceParamOperatorCtrl(param);
					break;
				case AlertParamKind.UIComponent:
				case AlertParamKind.Color:
				default:
					throw new Exception("AceParamCtrl - un handel/known AlertParamKind : " + param.ParameterKind.ToString());
			}

			return ctrl;
		}



		#endregion
		#region buttons and checks

		/// <summary>
		/// Marks the alert Modified only when the box actually differs from the stored flag.
		/// </summary>
		private void m_ChkBoxImmidate_CheckedChanged(object sender, EventArgs e)
		{
			if (m_CurrentAlert is null)
			{
				return;
			}

			if (m_CurrentAlert.AlertImmediate != m_ChkBoxImmidate.Checked)
			{
				m_CurrentAlert.AlertImmediate = m_ChkBoxImmidate.Checked;
				if (m_CurrentAlert.UpdStatus == UpdStatus.None)
				{
					m_CurrentAlert.UpdStatus = UpdStatus.Modified;
				}
			}
		}

		/// <summary>
		/// Raised only for user selections. A null selection or a value of 0 is ignored, so an
		/// interval cannot be cleared here. Example: stored 15, user picks 30, so ChecksInterval
		/// becomes 30 and None turns to Modified.
		/// </summary>
		private void m_ComboBoxRepeatChecks_SelectionChangeCommitted(object sender, EventArgs e)
		{
			if (m_ComboBoxRepeatChecks.SelectedValue is null)
			{
				return;
			}

			if (m_CurrentAlert is null)
			{
				return;
			}

			int value = (int)m_ComboBoxRepeatChecks.SelectedValue;
			if (value != m_CurrentAlert.ChecksInterval
			&&	value != 0
			)
			{
				m_CurrentAlert.ChecksInterval = value;
				if (m_CurrentAlert.UpdStatus == UpdStatus.None)
				{
					m_CurrentAlert.UpdStatus = UpdStatus.Modified;
				}
			}
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			m_Timer.Stop();
			Close();
		}

		/// <summary>
		/// Closes after SaveChanges whether or not saving reported a failure.
		/// </summary>
		private void buttonSave_Click(object sender, EventArgs e)
		{
			m_Timer.Stop();
			SaveChanges();
			Close();
		}


		/// <summary>
		/// Alert actions are suspended for the whole save and restored in finally. A non-empty
		/// reply from ModifyAlert is an error: the loop stops, later alerts are not sent, and both
		/// the summary of the alerts already saved and the failure message are shown. Example: two
		/// Modified alerts saved, then a failure, gives a two-line summary and then the error.
		/// </summary>
		private void SaveChanges()
		{
			string result = null;
			StringBuilder sb = new StringBuilder();

			AlertActionPerformer.Instance.SuspendActoins = true;
			try
			{
				foreach (Alert curAlert in m_Alerts)
				{
					if (curAlert.UpdStatus != UpdStatus.None)
					{
						XmlDocument doc = new XmlDocument();
						string alertXml = curAlert.GetAsXmlElement(doc).OuterXml;

						result = CoreClient.Instance.ModifyAlert(alertXml);
						if (!string.IsNullOrEmpty(result))
						{
							break;
						}
						if (curAlert.UpdStatus == UpdStatus.Deleted)
						{
							sb.AppendFormat("התראה נמחקה: {0}\n", curAlert.Message);
						}
						else if (curAlert.UpdStatus == UpdStatus.Added)
						{
							sb.AppendFormat("התראה חדשה: {0}\n", curAlert.Message);
						}
						else if (curAlert.UpdStatus == UpdStatus.Modified)
						{
							sb.AppendFormat("התראה התעדכנה: {0}\n", curAlert.Message);
						}
					}
				}

				if (sb.Length > 0)
				{
					// Drops the newline after the last summary line.
					sb.Remove(sb.Length - 1, 1);
					AceMessageBox.Show(this, "שמירת התראות", sb.ToString());
				}
				if (!string.IsNullOrEmpty(result))
				{
					AceMessageBox.Show(this, "שמירת התראות", result + " : נכשל");
				}
			}
			catch (Exception ex)
			{
				AceMessageBox.Show(this, "שמירת התראות", ex.Message + " : נכשל");
			}
			finally
			{
				AlertActionPerformer.Instance.SuspendActoins = false;
			}
		}
		#endregion

		#region dispose

		/// <summary>
		/// Stops and disposes the refresh timer and removes the skin handler added on first
		/// activation.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (m_Timer is not null))
			{
				m_Timer.Stop();
				m_Timer.Dispose();
			}

			if (disposing && (components is not null))
			{
				components.Dispose();
			}

			if (disposing)
			{
				AceSkinManager.Instance.CurrentSkinChanged -= new SkinEventHandler(Instance_CurrentSkinChanged);
			}

			base.Dispose(disposing);
		}

		#endregion
	}
}
