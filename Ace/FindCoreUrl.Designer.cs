using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	partial class FindCoreUrl
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private const int CP_NOCLOSE_BUTTON = 0x200;
		private Button m_OkBtn;
		private TextBox m_UserTxt;
		private Label m_UserLabel;
		private Label m_PassLabel;
		private TextBox m_PasswsTxt;
		private GroupBox groupBox1;
		private Panel m_AdvancedPanel;
		private TextBox m_CoreUrlTxt;
		private CheckBox m_AdvancedCheck;
		private TextBox m_IISUrlTxt;
		private Label m_IISLabel;
		private Button m_CancelBtn;
		private Label m_CoreLabel;
		private Label m_ProxyLbl;
		private TextBox m_ProxyUrlTxt;
		private LinkLabel m_DealerLink;
		private RadioButton m_CustomConn;
		private RadioButton m_LocalComm;
		private RadioButton m_InternetConn;
		private RadioButton m_AutoConn;
		private Label label2;
		private Label m_CoreDnsLbl;
		private TextBox m_CoreDnsTxt;
		private Label label1;
		private Label label4;
		private LinkLabel m_ChangePassLnk;
		private RadioButton m_LiteConn;
		private LinkLabel m_ForgotPassLnk;
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.m_OkBtn = new System.Windows.Forms.Button();
			this.m_UserTxt = new System.Windows.Forms.TextBox();
			this.m_UserLabel = new System.Windows.Forms.Label();
			this.m_PassLabel = new System.Windows.Forms.Label();
			this.m_PasswsTxt = new System.Windows.Forms.TextBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.m_ChangePassLnk = new System.Windows.Forms.LinkLabel();
			this.label4 = new System.Windows.Forms.Label();
			this.m_CoreDnsLbl = new System.Windows.Forms.Label();
			this.m_CoreDnsTxt = new System.Windows.Forms.TextBox();
			this.m_DealerLink = new System.Windows.Forms.LinkLabel();
			this.m_AdvancedCheck = new System.Windows.Forms.CheckBox();
			this.m_AdvancedPanel = new System.Windows.Forms.Panel();
			this.m_LiteConn = new System.Windows.Forms.RadioButton();
			this.m_CustomConn = new System.Windows.Forms.RadioButton();
			this.m_LocalComm = new System.Windows.Forms.RadioButton();
			this.m_InternetConn = new System.Windows.Forms.RadioButton();
			this.m_AutoConn = new System.Windows.Forms.RadioButton();
			this.label2 = new System.Windows.Forms.Label();
			this.m_ProxyLbl = new System.Windows.Forms.Label();
			this.m_ProxyUrlTxt = new System.Windows.Forms.TextBox();
			this.m_CoreLabel = new System.Windows.Forms.Label();
			this.m_IISLabel = new System.Windows.Forms.Label();
			this.m_IISUrlTxt = new System.Windows.Forms.TextBox();
			this.m_CoreUrlTxt = new System.Windows.Forms.TextBox();
			this.m_CancelBtn = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.m_ForgotPassLnk = new System.Windows.Forms.LinkLabel();
			this.groupBox1.SuspendLayout();
			this.m_AdvancedPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_OkBtn
			// 
			this.m_OkBtn.Location = new System.Drawing.Point(446, 253);
			this.m_OkBtn.Name = "m_OkBtn";
			this.m_OkBtn.Size = new System.Drawing.Size(70, 25);
			this.m_OkBtn.TabIndex = 4;
			this.m_OkBtn.Text = "אשר";
			this.m_OkBtn.UseVisualStyleBackColor = true;
			this.m_OkBtn.Click += new System.EventHandler(this.m_OkBtn_Click);
			// 
			// m_UserTxt
			// 
			this.m_UserTxt.Location = new System.Drawing.Point(314, 17);
			this.m_UserTxt.Name = "m_UserTxt";
			this.m_UserTxt.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_UserTxt.Size = new System.Drawing.Size(126, 22);
			this.m_UserTxt.TabIndex = 5;
			this.m_UserTxt.TextChanged += new System.EventHandler(this.m_UserTxt_TextChanged);
			// 
			// m_UserLabel
			// 
			this.m_UserLabel.AutoSize = true;
			this.m_UserLabel.Location = new System.Drawing.Point(446, 20);
			this.m_UserLabel.Name = "m_UserLabel";
			this.m_UserLabel.Size = new System.Drawing.Size(53, 14);
			this.m_UserLabel.TabIndex = 6;
			this.m_UserLabel.Text = "משתמש";
			// 
			// m_PassLabel
			// 
			this.m_PassLabel.AutoSize = true;
			this.m_PassLabel.Location = new System.Drawing.Point(453, 49);
			this.m_PassLabel.Name = "m_PassLabel";
			this.m_PassLabel.Size = new System.Drawing.Size(44, 14);
			this.m_PassLabel.TabIndex = 8;
			this.m_PassLabel.Text = "סיסמה";
			// 
			// m_PasswsTxt
			// 
			this.m_PasswsTxt.Location = new System.Drawing.Point(314, 46);
			this.m_PasswsTxt.Name = "m_PasswsTxt";
			this.m_PasswsTxt.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_PasswsTxt.Size = new System.Drawing.Size(126, 22);
			this.m_PasswsTxt.TabIndex = 7;
			this.m_PasswsTxt.UseSystemPasswordChar = true;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.m_ForgotPassLnk);
			this.groupBox1.Controls.Add(this.m_ChangePassLnk);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.m_CoreDnsLbl);
			this.groupBox1.Controls.Add(this.m_CoreDnsTxt);
			this.groupBox1.Controls.Add(this.m_DealerLink);
			this.groupBox1.Controls.Add(this.m_AdvancedCheck);
			this.groupBox1.Controls.Add(this.m_AdvancedPanel);
			this.groupBox1.Controls.Add(this.m_PassLabel);
			this.groupBox1.Controls.Add(this.m_UserLabel);
			this.groupBox1.Controls.Add(this.m_PasswsTxt);
			this.groupBox1.Controls.Add(this.m_UserTxt);
			this.groupBox1.Location = new System.Drawing.Point(5, 13);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(517, 234);
			this.groupBox1.TabIndex = 12;
			this.groupBox1.TabStop = false;
			// 
			// m_ChangePassLnk
			// 
			this.m_ChangePassLnk.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.m_ChangePassLnk.Location = new System.Drawing.Point(104, 19);
			this.m_ChangePassLnk.Name = "m_ChangePassLnk";
			this.m_ChangePassLnk.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.m_ChangePassLnk.Size = new System.Drawing.Size(101, 24);
			this.m_ChangePassLnk.TabIndex = 21;
			this.m_ChangePassLnk.TabStop = true;
			this.m_ChangePassLnk.Text = "שינוי סיסמה";
			this.m_ChangePassLnk.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.m_ChangePassLnk_LinkClicked);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.label4.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.label4.Location = new System.Drawing.Point(82, 70);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(225, 10);
			this.label4.TabIndex = 20;
			this.label4.Text = "הזן סרבר פנים רק בארגון עם סרבר במחשב שאינו COREHUB";
			this.label4.Visible = false;
			// 
			// m_CoreDnsLbl
			// 
			this.m_CoreDnsLbl.AutoSize = true;
			this.m_CoreDnsLbl.Location = new System.Drawing.Point(238, 48);
			this.m_CoreDnsLbl.Name = "m_CoreDnsLbl";
			this.m_CoreDnsLbl.Size = new System.Drawing.Size(70, 14);
			this.m_CoreDnsLbl.TabIndex = 19;
			this.m_CoreDnsLbl.Text = "סרבר פנימי";
			// 
			// m_CoreDnsTxt
			// 
			this.m_CoreDnsTxt.Location = new System.Drawing.Point(17, 46);
			this.m_CoreDnsTxt.Name = "m_CoreDnsTxt";
			this.m_CoreDnsTxt.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_CoreDnsTxt.Size = new System.Drawing.Size(215, 22);
			this.m_CoreDnsTxt.TabIndex = 18;
			this.m_CoreDnsTxt.Text = "corehub:133";
			this.m_CoreDnsTxt.TextChanged += new System.EventHandler(this.m_CoreDnsTxt_TextChanged);
			// 
			// m_DealerLink
			// 
			this.m_DealerLink.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.m_DealerLink.Location = new System.Drawing.Point(207, 19);
			this.m_DealerLink.Name = "m_DealerLink";
			this.m_DealerLink.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.m_DealerLink.Size = new System.Drawing.Size(101, 24);
			this.m_DealerLink.TabIndex = 15;
			this.m_DealerLink.TabStop = true;
			this.m_DealerLink.Text = "משתמש חדש? להרשמה לחץ כאן";
			this.m_DealerLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.m_DealerLink_LinkClicked);
			// 
			// m_AdvancedCheck
			// 
			this.m_AdvancedCheck.AutoSize = true;
			this.m_AdvancedCheck.Location = new System.Drawing.Point(428, 83);
			this.m_AdvancedCheck.Name = "m_AdvancedCheck";
			this.m_AdvancedCheck.Size = new System.Drawing.Size(68, 18);
			this.m_AdvancedCheck.TabIndex = 1;
			this.m_AdvancedCheck.Text = "מתקדם";
			this.m_AdvancedCheck.UseVisualStyleBackColor = true;
			this.m_AdvancedCheck.CheckedChanged += new System.EventHandler(this.m_Advanced_CheckedChanged);
			// 
			// m_AdvancedPanel
			// 
			this.m_AdvancedPanel.Controls.Add(this.m_LiteConn);
			this.m_AdvancedPanel.Controls.Add(this.m_CustomConn);
			this.m_AdvancedPanel.Controls.Add(this.m_LocalComm);
			this.m_AdvancedPanel.Controls.Add(this.m_InternetConn);
			this.m_AdvancedPanel.Controls.Add(this.m_AutoConn);
			this.m_AdvancedPanel.Controls.Add(this.label2);
			this.m_AdvancedPanel.Controls.Add(this.m_ProxyLbl);
			this.m_AdvancedPanel.Controls.Add(this.m_ProxyUrlTxt);
			this.m_AdvancedPanel.Controls.Add(this.m_CoreLabel);
			this.m_AdvancedPanel.Controls.Add(this.m_IISLabel);
			this.m_AdvancedPanel.Controls.Add(this.m_IISUrlTxt);
			this.m_AdvancedPanel.Controls.Add(this.m_CoreUrlTxt);
			this.m_AdvancedPanel.Location = new System.Drawing.Point(8, 107);
			this.m_AdvancedPanel.Name = "m_AdvancedPanel";
			this.m_AdvancedPanel.Size = new System.Drawing.Size(503, 121);
			this.m_AdvancedPanel.TabIndex = 13;
			// 
			// m_LiteConn
			// 
			this.m_LiteConn.AutoSize = true;
			this.m_LiteConn.Location = new System.Drawing.Point(166, 10);
			this.m_LiteConn.Name = "m_LiteConn";
			this.m_LiteConn.Size = new System.Drawing.Size(46, 18);
			this.m_LiteConn.TabIndex = 14;
			this.m_LiteConn.Text = "לייט";
			this.m_LiteConn.UseVisualStyleBackColor = true;
			this.m_LiteConn.CheckedChanged += new System.EventHandler(this.m_TerminalConn_CheckedChanged);
			// 
			// m_CustomConn
			// 
			this.m_CustomConn.AutoSize = true;
			this.m_CustomConn.Location = new System.Drawing.Point(116, 10);
			this.m_CustomConn.Name = "m_CustomConn";
			this.m_CustomConn.Size = new System.Drawing.Size(44, 18);
			this.m_CustomConn.TabIndex = 13;
			this.m_CustomConn.Text = "ידני";
			this.m_CustomConn.UseVisualStyleBackColor = true;
			this.m_CustomConn.CheckedChanged += new System.EventHandler(this.m_CustomConn_CheckedChanged);
			// 
			// m_LocalComm
			// 
			this.m_LocalComm.AutoSize = true;
			this.m_LocalComm.Location = new System.Drawing.Point(218, 10);
			this.m_LocalComm.Name = "m_LocalComm";
			this.m_LocalComm.Size = new System.Drawing.Size(52, 18);
			this.m_LocalComm.TabIndex = 12;
			this.m_LocalComm.Text = "פנימי";
			this.m_LocalComm.UseVisualStyleBackColor = true;
			this.m_LocalComm.CheckedChanged += new System.EventHandler(this.m_LocalComm_CheckedChanged);
			// 
			// m_InternetConn
			// 
			this.m_InternetConn.AutoSize = true;
			this.m_InternetConn.Location = new System.Drawing.Point(276, 10);
			this.m_InternetConn.Name = "m_InternetConn";
			this.m_InternetConn.Size = new System.Drawing.Size(69, 18);
			this.m_InternetConn.TabIndex = 11;
			this.m_InternetConn.Text = "אינטרנט";
			this.m_InternetConn.UseVisualStyleBackColor = true;
			this.m_InternetConn.CheckedChanged += new System.EventHandler(this.m_InternetConn_CheckedChanged);
			// 
			// m_AutoConn
			// 
			this.m_AutoConn.AutoSize = true;
			this.m_AutoConn.Location = new System.Drawing.Point(351, 10);
			this.m_AutoConn.Name = "m_AutoConn";
			this.m_AutoConn.Size = new System.Drawing.Size(66, 18);
			this.m_AutoConn.TabIndex = 10;
			this.m_AutoConn.TabStop = true;
			this.m_AutoConn.Text = "אוטומטי";
			this.m_AutoConn.UseVisualStyleBackColor = true;
			this.m_AutoConn.CheckedChanged += new System.EventHandler(this.m_AutoConn_CheckedChanged);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(453, 12);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(37, 14);
			this.label2.TabIndex = 9;
			this.label2.Text = "חיבור";
			// 
			// m_ProxyLbl
			// 
			this.m_ProxyLbl.AutoSize = true;
			this.m_ProxyLbl.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.m_ProxyLbl.Location = new System.Drawing.Point(445, 92);
			this.m_ProxyLbl.Name = "m_ProxyLbl";
			this.m_ProxyLbl.Size = new System.Drawing.Size(45, 14);
			this.m_ProxyLbl.TabIndex = 8;
			this.m_ProxyLbl.Text = "פרוקסי";
			// 
			// m_ProxyUrlTxt
			// 
			this.m_ProxyUrlTxt.Location = new System.Drawing.Point(9, 90);
			this.m_ProxyUrlTxt.Name = "m_ProxyUrlTxt";
			this.m_ProxyUrlTxt.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_ProxyUrlTxt.Size = new System.Drawing.Size(411, 22);
			this.m_ProxyUrlTxt.TabIndex = 7;
			// 
			// m_CoreLabel
			// 
			this.m_CoreLabel.AutoSize = true;
			this.m_CoreLabel.Location = new System.Drawing.Point(446, 67);
			this.m_CoreLabel.Name = "m_CoreLabel";
			this.m_CoreLabel.Size = new System.Drawing.Size(45, 14);
			this.m_CoreLabel.TabIndex = 6;
			this.m_CoreLabel.Text = "שרתים";
			// 
			// m_IISLabel
			// 
			this.m_IISLabel.AutoSize = true;
			this.m_IISLabel.Location = new System.Drawing.Point(459, 42);
			this.m_IISLabel.Name = "m_IISLabel";
			this.m_IISLabel.Size = new System.Drawing.Size(32, 14);
			this.m_IISLabel.TabIndex = 4;
			this.m_IISLabel.Text = "דילר";
			// 
			// m_IISUrlTxt
			// 
			this.m_IISUrlTxt.Location = new System.Drawing.Point(9, 34);
			this.m_IISUrlTxt.Name = "m_IISUrlTxt";
			this.m_IISUrlTxt.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_IISUrlTxt.Size = new System.Drawing.Size(411, 22);
			this.m_IISUrlTxt.TabIndex = 3;
			this.m_IISUrlTxt.TextChanged += new System.EventHandler(this.m_IISUrlTxt_TextChanged);
			// 
			// m_CoreUrlTxt
			// 
			this.m_CoreUrlTxt.Location = new System.Drawing.Point(9, 62);
			this.m_CoreUrlTxt.Name = "m_CoreUrlTxt";
			this.m_CoreUrlTxt.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_CoreUrlTxt.Size = new System.Drawing.Size(411, 22);
			this.m_CoreUrlTxt.TabIndex = 2;
			this.m_CoreUrlTxt.TextChanged += new System.EventHandler(this.m_CoreUrlTxt_TextChanged);
			// 
			// m_CancelBtn
			// 
			this.m_CancelBtn.Location = new System.Drawing.Point(363, 253);
			this.m_CancelBtn.Name = "m_CancelBtn";
			this.m_CancelBtn.Size = new System.Drawing.Size(70, 25);
			this.m_CancelBtn.TabIndex = 13;
			this.m_CancelBtn.Text = "בטל";
			this.m_CancelBtn.UseVisualStyleBackColor = true;
			this.m_CancelBtn.Click += new System.EventHandler(this.m_CancelBtn_Click);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.label1.Location = new System.Drawing.Point(13, 257);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(178, 25);
			this.label1.TabIndex = 16;
			this.label1.Text = "לתמיכה התקשר 035550100";
			// 
			// m_ForgotPassLnk
			// 
			this.m_ForgotPassLnk.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.m_ForgotPassLnk.Location = new System.Drawing.Point(6, 19);
			this.m_ForgotPassLnk.Name = "m_ForgotPassLnk";
			this.m_ForgotPassLnk.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.m_ForgotPassLnk.Size = new System.Drawing.Size(102, 24);
			this.m_ForgotPassLnk.TabIndex = 22;
			this.m_ForgotPassLnk.TabStop = true;
			this.m_ForgotPassLnk.Text = "שכחתי סיסמה";
			this.m_ForgotPassLnk.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.m_ForgotPassLnk_LinkClicked);
			// 
			// FindCoreUrl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(528, 281);
			this.Controls.Add(this.m_CancelBtn);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.m_OkBtn);
			this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FindCoreUrl";
			this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "התחברות";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.FindCoreUrl_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.m_AdvancedPanel.ResumeLayout(false);
			this.m_AdvancedPanel.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
