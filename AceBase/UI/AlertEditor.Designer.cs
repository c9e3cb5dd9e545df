namespace Solvelin.Ace.UI
{
	partial class AlertEditor
	{
		private System.ComponentModel.IContainer components = null;

		#region Component Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.m_ButtonSave = new System.Windows.Forms.Button();
			this.m_ButtonCancel = new System.Windows.Forms.Button();
			this.m_MainPanel = new PanelForTabs();
			this.m_TabControl = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.m_BtnReset = new System.Windows.Forms.Button();
			this.m_RepeatChecksPanel = new System.Windows.Forms.Panel();
			this.m_ChkBoxImmidate = new System.Windows.Forms.CheckBox();
			this.m_LabelRepeat = new System.Windows.Forms.Label();
			this.m_ComboBoxRepeatChecks = new System.Windows.Forms.ComboBox();
			this.m_LabelCaption = new System.Windows.Forms.Label();
			this.m_ButtonAnd = new System.Windows.Forms.Button();
			this.m_ButtonDel = new System.Windows.Forms.Button();
			this.m_labelDescp = new System.Windows.Forms.Label();
			this.m_ParamPanel = new System.Windows.Forms.Panel();
			this.m_ButtonAction = new System.Windows.Forms.Button();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.m_MainPanel.SuspendLayout();
			this.m_TabControl.SuspendLayout();
			this.m_RepeatChecksPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_ButtonSave
			// 
			this.m_ButtonSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_ButtonSave.Location = new System.Drawing.Point(291, 6);
			this.m_ButtonSave.Name = "m_ButtonSave";
			this.m_ButtonSave.Size = new System.Drawing.Size(105, 27);
			this.m_ButtonSave.TabIndex = 6;
			this.m_ButtonSave.Text = "החל שינויים";
			this.m_ButtonSave.UseVisualStyleBackColor = true;
			this.m_ButtonSave.Click += new System.EventHandler(this.buttonSave_Click);
			// 
			// m_ButtonCancel
			// 
			this.m_ButtonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.m_ButtonCancel.Location = new System.Drawing.Point(121, 6);
			this.m_ButtonCancel.Name = "m_ButtonCancel";
			this.m_ButtonCancel.Size = new System.Drawing.Size(164, 27);
			this.m_ButtonCancel.TabIndex = 7;
			this.m_ButtonCancel.Text = "צא בלי לשמור שינויים";
			this.m_ButtonCancel.UseVisualStyleBackColor = true;
			this.m_ButtonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// m_MainPanel
			// 
			this.m_MainPanel.BackColor = System.Drawing.SystemColors.Control;
			this.m_MainPanel.BorderColor = System.Drawing.SystemColors.ControlDark;
			this.m_MainPanel.Controls.Add(this.m_TabControl);
			this.m_MainPanel.Controls.Add(this.m_BtnReset);
			this.m_MainPanel.Controls.Add(this.m_RepeatChecksPanel);
			this.m_MainPanel.Controls.Add(this.m_LabelCaption);
			this.m_MainPanel.Controls.Add(this.m_ButtonAnd);
			this.m_MainPanel.Controls.Add(this.m_ButtonDel);
			this.m_MainPanel.Controls.Add(this.m_labelDescp);
			this.m_MainPanel.Controls.Add(this.m_ParamPanel);
			this.m_MainPanel.Controls.Add(this.m_ButtonAction);
			this.m_MainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_MainPanel.Location = new System.Drawing.Point(0, 0);
			this.m_MainPanel.Name = "m_MainPanel";
			this.m_MainPanel.Size = new System.Drawing.Size(410, 485);
			this.m_MainPanel.TabIndex = 11;
			// 
			// m_TabControl
			// 
			this.m_TabControl.Controls.Add(this.tabPage1);
			this.m_TabControl.Dock = System.Windows.Forms.DockStyle.Top;
			this.m_TabControl.ItemSize = new System.Drawing.Size(25, 18);
			this.m_TabControl.Location = new System.Drawing.Point(0, 0);
			this.m_TabControl.Name = "m_TabControl";
			this.m_TabControl.RightToLeftLayout = true;
			this.m_TabControl.SelectedIndex = 0;
			this.m_TabControl.Size = new System.Drawing.Size(410, 22);
			this.m_TabControl.TabIndex = 32;
			this.m_TabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
			// 
			// tabPage1
			// 
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(402, 0);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "tabPage1";
			this.tabPage1.UseVisualStyleBackColor = true;
			// 
			// m_BtnReset
			// 
			this.m_BtnReset.Location = new System.Drawing.Point(15, 78);
			this.m_BtnReset.Name = "m_BtnReset";
			this.m_BtnReset.Size = new System.Drawing.Size(51, 27);
			this.m_BtnReset.TabIndex = 29;
			this.m_BtnReset.Text = "אפס";
			this.m_BtnReset.UseVisualStyleBackColor = true;
			this.m_BtnReset.Click += new System.EventHandler(this.buttonReset_Click);
			// 
			// m_RepeatChecksPanel
			// 
			this.m_RepeatChecksPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.m_RepeatChecksPanel.CausesValidation = false;
			this.m_RepeatChecksPanel.Controls.Add(this.m_ChkBoxImmidate);
			this.m_RepeatChecksPanel.Controls.Add(this.m_LabelRepeat);
			this.m_RepeatChecksPanel.Controls.Add(this.m_ComboBoxRepeatChecks);
			this.m_RepeatChecksPanel.Location = new System.Drawing.Point(90, 406);
			this.m_RepeatChecksPanel.Name = "m_RepeatChecksPanel";
			this.m_RepeatChecksPanel.Size = new System.Drawing.Size(305, 70);
			this.m_RepeatChecksPanel.TabIndex = 28;
			// 
			// m_ChkBoxImmidate
			// 
			this.m_ChkBoxImmidate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.m_ChkBoxImmidate.AutoSize = true;
			this.m_ChkBoxImmidate.Location = new System.Drawing.Point(134, 44);
			this.m_ChkBoxImmidate.Name = "m_ChkBoxImmidate";
			this.m_ChkBoxImmidate.Size = new System.Drawing.Size(156, 19);
			this.m_ChkBoxImmidate.TabIndex = 22;
			this.m_ChkBoxImmidate.Text = "התראה מיידית במופע חזור";
			this.m_ChkBoxImmidate.UseVisualStyleBackColor = true;
			this.m_ChkBoxImmidate.CheckedChanged += new System.EventHandler(this.m_ChkBoxImmidate_CheckedChanged);
			// 
			// m_LabelRepeat
			// 
			this.m_LabelRepeat.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_LabelRepeat.Location = new System.Drawing.Point(194, 10);
			this.m_LabelRepeat.Name = "m_LabelRepeat";
			this.m_LabelRepeat.Size = new System.Drawing.Size(99, 23);
			this.m_LabelRepeat.TabIndex = 21;
			this.m_LabelRepeat.Text = "התראה חוזרת ";
			this.m_LabelRepeat.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// m_ComboBoxRepeatChecks
			// 
			this.m_ComboBoxRepeatChecks.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_ComboBoxRepeatChecks.FormattingEnabled = true;
			this.m_ComboBoxRepeatChecks.Location = new System.Drawing.Point(134, 10);
			this.m_ComboBoxRepeatChecks.Name = "m_ComboBoxRepeatChecks";
			this.m_ComboBoxRepeatChecks.Size = new System.Drawing.Size(54, 23);
			this.m_ComboBoxRepeatChecks.TabIndex = 20;
			this.m_ComboBoxRepeatChecks.SelectionChangeCommitted += new System.EventHandler(this.m_ComboBoxRepeatChecks_SelectionChangeCommitted);
			// 
			// m_LabelCaption
			// 
			this.m_LabelCaption.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.m_LabelCaption.ForeColor = System.Drawing.Color.Firebrick;
			this.m_LabelCaption.Location = new System.Drawing.Point(90, 74);
			this.m_LabelCaption.Name = "m_LabelCaption";
			this.m_LabelCaption.Size = new System.Drawing.Size(308, 32);
			this.m_LabelCaption.TabIndex = 27;
			this.m_LabelCaption.Text = "כותרת: 'מחזור' לטבע גדול מ 12,340 ומחוץ לתחן השיפוט העירוני";
			// 
			// m_ButtonAnd
			// 
			this.m_ButtonAnd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.m_ButtonAnd.Location = new System.Drawing.Point(15, 441);
			this.m_ButtonAnd.Name = "m_ButtonAnd";
			this.m_ButtonAnd.Size = new System.Drawing.Size(69, 27);
			this.m_ButtonAnd.TabIndex = 26;
			this.m_ButtonAnd.Text = "תנאי וגם: ";
			this.m_ButtonAnd.UseVisualStyleBackColor = true;
			this.m_ButtonAnd.Visible = false;
			this.m_ButtonAnd.Click += new System.EventHandler(this.buttonAnd_Click);
			// 
			// m_ButtonDel
			// 
			this.m_ButtonDel.Location = new System.Drawing.Point(15, 42);
			this.m_ButtonDel.Name = "m_ButtonDel";
			this.m_ButtonDel.Size = new System.Drawing.Size(52, 27);
			this.m_ButtonDel.TabIndex = 24;
			this.m_ButtonDel.Text = "מחק";
			this.m_ButtonDel.UseVisualStyleBackColor = true;
			this.m_ButtonDel.Click += new System.EventHandler(this.buttonDel_Click);
			// 
			// m_labelDescp
			// 
			this.m_labelDescp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.m_labelDescp.Location = new System.Drawing.Point(90, 37);
			this.m_labelDescp.Name = "m_labelDescp";
			this.m_labelDescp.Size = new System.Drawing.Size(308, 30);
			this.m_labelDescp.TabIndex = 22;
			this.m_labelDescp.Text = "התראה זאת מתרחשת כאשר\r\nהמחזור גדול מערך שנתן המשתמש";
			// 
			// m_ParamPanel
			// 
			this.m_ParamPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.m_ParamPanel.Location = new System.Drawing.Point(14, 111);
			this.m_ParamPanel.Name = "m_ParamPanel";
			this.m_ParamPanel.Size = new System.Drawing.Size(382, 288);
			this.m_ParamPanel.TabIndex = 25;
			// 
			// m_ButtonAction
			// 
			this.m_ButtonAction.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.m_ButtonAction.Location = new System.Drawing.Point(15, 406);
			this.m_ButtonAction.Name = "m_ButtonAction";
			this.m_ButtonAction.Size = new System.Drawing.Size(51, 27);
			this.m_ButtonAction.TabIndex = 14;
			this.m_ButtonAction.Text = "אקשן";
			this.m_ButtonAction.UseVisualStyleBackColor = true;
			this.m_ButtonAction.Visible = false;
			this.m_ButtonAction.Click += new System.EventHandler(this.buttonAction_Click);
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.m_MainPanel);
			this.splitContainer1.Panel1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.m_ButtonCancel);
			this.splitContainer1.Panel2.Controls.Add(this.m_ButtonSave);
			this.splitContainer1.Panel2.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.splitContainer1.Size = new System.Drawing.Size(410, 530);
			this.splitContainer1.SplitterDistance = 485;
			this.splitContainer1.TabIndex = 12;
			// 
			// AlertEditor
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.splitContainer1);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.Name = "AlertEditor";
			this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.Size = new System.Drawing.Size(410, 530);
			this.m_MainPanel.ResumeLayout(false);
			this.m_TabControl.ResumeLayout(false);
			this.m_RepeatChecksPanel.ResumeLayout(false);
			this.m_RepeatChecksPanel.PerformLayout();
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Button m_ButtonSave;
		private System.Windows.Forms.Button m_ButtonCancel;
		private PanelForTabs m_MainPanel;
		private System.Windows.Forms.TabControl m_TabControl;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.Button m_BtnReset;
		private System.Windows.Forms.Panel m_RepeatChecksPanel;
		private System.Windows.Forms.CheckBox m_ChkBoxImmidate;
		private System.Windows.Forms.Label m_LabelRepeat;
		private System.Windows.Forms.ComboBox m_ComboBoxRepeatChecks;
		private System.Windows.Forms.Label m_LabelCaption;
		private System.Windows.Forms.Button m_ButtonAnd;
		private System.Windows.Forms.Button m_ButtonDel;
		private System.Windows.Forms.Label m_labelDescp;
		private System.Windows.Forms.Panel m_ParamPanel;
		private System.Windows.Forms.Button m_ButtonAction;
		private System.Windows.Forms.SplitContainer splitContainer1;
	}
}
