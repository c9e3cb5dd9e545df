/*
 * Shows one queued pop-up message in a top-most dialog and reports the user's choice to
 * AcePopupManager when the dialog closes. On load, the message item is shown either as plain text
 * or as a clickable link. The window width is fitted to the text, and a one-second timer keeps the
 * queued-count label current. Button and link clicks combine with the two check boxes into one
 * DialogResult before the dialog closes. Colors and fonts come from the current skin and are
 * applied again whenever the application raises its skin-changed event.
 */
namespace Solvelin.Ace.UI {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Solvelin.Ace;
    using Solvelin.Ace.Util;
    using Lanralin;
    using FensaVio;
    using Lanralin.Core;

    /// <summary>
    /// Holds the message item to show in MsgItem, which must be set before the form loads for
    /// anything but the placeholder text to appear.
    /// </summary>
    public class AceMsgPopupDialog : Form {
        private System.ComponentModel.IContainer components;
        private LinkLabel m_MsgLink;
        private Button m_Ok;
        private CheckBox m_OkAllChk;
        private Label m_MsgLabel;
        private CheckBox m_NoShowPopupMsgsChk;
        private Label m_HelpLabel;
        private Label m_MsgCountInfoLbl;
        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// Computed on first read from the runtime type name and then cached; this ID selects the
        /// dialog's entries in the skin.
        /// </summary>
        string m_styleID ; 
        string StyleID {
            get {
                if ( m_styleID == null )
                    m_styleID = GetType().ToString() - (rx)@".*\." / "" ;
                    return m_styleID ;
            }
        }

        /// <summary>
        /// Looks up the named element, such as "General" or "MsgText", for this dialog's style ID
        /// in whichever skin is current at the time of the call.
        /// </summary>
        public DrawStyle GetDrawStyle( string elementsPath  ) {
            return AceSkinManager
                .Instance
                .CurrentSkin
                .GetDrawStyle( StyleID, null,
                    elementsPath, null, null ) ;
        }

        /// <summary>
        /// Only the background color, foreground color and font are copied; other style values are
        /// not used here.
        /// </summary>
        void ApplyDrawStyle( Control c, DrawStyle ds ){
            c.BackColor = ds.BackColor ;
            c.ForeColor = ds.ForeColor ;
            c.Font = ds.Font ;
        }

        /// <summary>
        /// Wired to the OK button, so OK reports No unless a checked box overrides it in
        /// SetResultValue.
        /// </summary>
        private void m_Close_Click(object sender, EventArgs e) {
            SetResultValue( DialogResult.No ) ;
            Close() ;
        }

        internal MsgGroupItem MsgItem { get; set ; }

        /// <summary>
        /// AfterLoad runs before the timer starts, so the count label is already set when the first
        /// tick refreshes it.
        /// </summary>
        private void AceMsgPopupDialog_Load(object sender, EventArgs e) {
            AfterLoad();
            timer1.Start();
        }

        /// <summary>
        /// Resets the dialog for the current MsgItem each time the form loads; a null item is
        /// replaced by a fixed placeholder message, so the rest of the method can dereference it.
        /// </summary>
        private void AfterLoad() {
            DialogResult = DialogResult.None;
            if ( MsgItem == null)
                MsgItem = new MsgGroupItem("אין הודעה להציג");
            string msg = MsgItem.Msg.Trim();
            // A time of exactly midnight counts as no time: 14:05:09 gives "14:05:09 text", while
            // 00:00:00 leaves the text bare.
            if ( MsgItem.Time.TimeOfDay.TotalSeconds != 0 )
                msg = string.Format("{0} {1}", MsgItem.Time.ToString("HH:mm:ss"), msg);
            m_MsgLink.Text = msg ;
            m_MsgLabel.Text = msg;
            // The link and the plain label share the same bounds, so exactly one is visible; the
            // link's data carries the target that m_MsgLink_LinkClicked reads later.
            bool linkMsg = !string.IsNullOrEmpty(MsgItem.Link);
            m_MsgLink.Visible = linkMsg;
            m_MsgLabel.Visible = !linkMsg;
            m_MsgLink.Links.Clear();
            if ( linkMsg ){
                LinkLabel.Link l = new LinkLabel.Link();
                l.LinkData = MsgItem.Link;
                m_MsgLink.Links.Add( l );
            }

            SetMsgNoControlsVisible();
            m_OkAllChk.Checked = false;
            m_NoShowPopupMsgsChk.Checked = false;
            SetWindowSize();
        }

        /// <summary>
        /// MegsInQueue counts messages waiting behind this one, so the total shown is c + 1: with 2
        /// queued, the label shows 3; with none queued, the label and the accept-all box are
        /// hidden.
        /// </summary>
        private void SetMsgNoControlsVisible() {
            int c = AcePopupManager.Instance.MegsInQueue;
            m_MsgCountInfoLbl.Visible = m_OkAllChk.Visible = c > 0 ;
            m_MsgCountInfoLbl.Text = string.Format("1 מתוך {0} הודעות", (c + 1));
        }

        /// <summary>
        /// The hidden help label, styled with the message font, measures the text. A preferred
        /// width of 500 pixels gives a width of 540, and anything under 260 gives 300.
        /// </summary>
        private void SetWindowSize() {
            m_HelpLabel.Text = m_MsgLink.Text;
            Width = Math.Max(m_HelpLabel.PreferredWidth + 40, 300);
        }

        /// <summary>
        /// An empty link does nothing and leaves the dialog open; otherwise the target is run and
        /// the result starts as Yes before the check boxes are applied.
        /// </summary>
        private void m_MsgLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            string link = e.Link.LinkData as string;
            if (!string.IsNullOrEmpty(link)) {
                Misc.RunProcess(link, false);
                SetResultValue(DialogResult.Yes);
                Close() ;

            }
        }

        /// <summary>
        /// Runs on every close path, so the manager is told even when the window is closed without
        /// a button.
        /// </summary>
        private void AceMsgPopupDialog_FormClosing(object sender, FormClosingEventArgs e) {
            timer1.Stop();
            AcePopupManager.Instance.OnPopupDialogResult(this);
        }

        /// <summary>
        /// The check boxes override res: both checked gives Abort, only accept-all gives OK, only
        /// no-show gives Ignore, and neither leaves res as passed.
        /// </summary>
        private void SetResultValue(DialogResult res) {
            DialogResult = res;
            if ((m_OkAllChk.Checked && m_NoShowPopupMsgsChk.Checked)) {
                DialogResult = DialogResult.Abort ;
                return;
            }
            if ( m_OkAllChk.Checked ) {
                DialogResult = DialogResult.OK;
            }
            if ( m_NoShowPopupMsgsChk.Checked ) {
                DialogResult = DialogResult.Ignore;
            }
        }

        private void AceMsgPopupDialog_Shown(object sender, EventArgs e) {
        }

        private void timer1_Tick(object sender, EventArgs e) {
            SetMsgNoControlsVisible();
        }

        /// <summary>
        /// Removing the skin handler keeps the application-level event from holding on to this
        /// dialog after it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
                if ( timer1 != null )
                    timer1.Stop();
                timer1 = null;

                MziGui.Application.CurrentSkinChanged -= new SkinEventHandler(HandleCurrentSkinChanged);
            }
            base.Dispose(disposing);
        }

        public AceMsgPopupDialog() {
            // The controls must exist before OnSkinChanged styles them.
            InitializeComponent();

            OnSkinChanged();

            MziGui.Application.CurrentSkinChanged += new SkinEventHandler( HandleCurrentSkinChanged );

            ContextMenuStrip = new ContextMenuStrip();
            ContextMenuStrip.RightToLeft = RightToLeft.Yes;
            ToolStripMenuItem mi = new ToolStripMenuItem( "סגנון", Solvelin.Ace.Util.ImageLoader.Load("Solvelin.Ace.UI.Resources.skin.png;Mzi"));
                
            ContextMenuStrip.Items.Add( mi);
            mi.Click += new EventHandler(HandleStyleMIClick);
        }

        private void HandleStyleMIClick(object sender, EventArgs e) {
            ICommand scmd = new ShowStyleEditorCommand( this);
            scmd.Execute();
        }
        private void HandleCurrentSkinChanged(object sender, EventArgs e) {
            OnSkinChanged();
            SetWindowSize();
        }

        /// <summary>
        /// The General style goes to the form and each direct child first; the message controls are
        /// then overwritten with MsgText, so this order matters. The help label gets the same font,
        /// so its measurement matches the visible text.
        /// </summary>
        private void OnSkinChanged() {
            DrawStyle ds = GetDrawStyle("General");
            ApplyDrawStyle(this, ds);

            foreach (Control c in Controls){
                ApplyDrawStyle(c, ds);
            }

            DrawStyle dsMsg = GetDrawStyle( "MsgText" ); 
            ApplyDrawStyle(m_MsgLabel, dsMsg);
            ApplyDrawStyle(m_MsgLink, dsMsg);
            ApplyDrawStyle(m_HelpLabel, dsMsg);
            m_MsgLink.LinkColor = ds.ForeColor;
            m_MsgLink.ActiveLinkColor = ds.ForeColor;
        }

        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            m_MsgLink = new LinkLabel();
            m_Ok = new Button();
            m_OkAllChk = new CheckBox();
            m_MsgLabel = new Label();
            m_NoShowPopupMsgsChk = new CheckBox();
            m_HelpLabel = new Label();
            m_MsgCountInfoLbl = new Label();
            timer1 = new System.Windows.Forms.Timer(components);
            SuspendLayout();
            // 
            // m_MsgLink
            // 
            m_MsgLink.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            m_MsgLink.Location = new Point(12, 4);
            m_MsgLink.Name = "m_MsgLink";
            m_MsgLink.Size = new Size(425, 63);
            m_MsgLink.TabIndex = 0;
            m_MsgLink.TabStop = true;
            m_MsgLink.Text = "Link msg";
            m_MsgLink.TextAlign = ContentAlignment.MiddleCenter;
            m_MsgLink.LinkClicked += new LinkLabelLinkClickedEventHandler(m_MsgLink_LinkClicked);
            // 
            // m_Ok
            // 
            m_Ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_Ok.Location = new Point(362, 92);
            m_Ok.Name = "m_Ok";
            m_Ok.Size = new Size(75, 23);
            m_Ok.TabIndex = 1;
            m_Ok.Text = "אישור";
            m_Ok.UseVisualStyleBackColor = true;
            m_Ok.Click += new EventHandler(m_Close_Click);
            // 
            // m_OkAllChk
            // 
            m_OkAllChk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_OkAllChk.AutoSize = true;
            m_OkAllChk.Location = new Point(364, 72);
            m_OkAllChk.Name = "m_OkAllChk";
            m_OkAllChk.Size = new Size(73, 17);
            m_OkAllChk.TabIndex = 2;
            m_OkAllChk.Text = "אשר הכל";
            m_OkAllChk.UseVisualStyleBackColor = true;
            // 
            // m_MsgLabel
            // 
            m_MsgLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            m_MsgLabel.Location = new Point(12, 4);
            m_MsgLabel.Name = "m_MsgLabel";
            m_MsgLabel.Size = new Size(425, 63);
            m_MsgLabel.TabIndex = 3;
            m_MsgLabel.Text = "Label msg";
            m_MsgLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // m_NoShowPopupMsgsChk
            // 
            m_NoShowPopupMsgsChk.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_NoShowPopupMsgsChk.AutoSize = true;
            m_NoShowPopupMsgsChk.Location = new Point(12, 96);
            m_NoShowPopupMsgsChk.Name = "m_NoShowPopupMsgsChk";
            m_NoShowPopupMsgsChk.Size = new Size(159, 17);
            m_NoShowPopupMsgsChk.TabIndex = 4;
            m_NoShowPopupMsgsChk.Text = "אל תציג הודעות מתפרצות";
            m_NoShowPopupMsgsChk.UseVisualStyleBackColor = true;
            // 
            // m_HelpLabel
            // 
            m_HelpLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_HelpLabel.Location = new Point(177, 95);
            m_HelpLabel.Name = "m_HelpLabel";
            m_HelpLabel.Size = new Size(58, 17);
            m_HelpLabel.TabIndex = 5;
            m_HelpLabel.Text = "Help Label";
            m_HelpLabel.TextAlign = ContentAlignment.MiddleRight;
            m_HelpLabel.Visible = false;
            // 
            // m_MsgCountInfoLbl
            // 
            m_MsgCountInfoLbl.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_MsgCountInfoLbl.AutoSize = true;
            m_MsgCountInfoLbl.Location = new Point(12, 73);
            m_MsgCountInfoLbl.Margin = new Padding(3);
            m_MsgCountInfoLbl.Name = "m_MsgCountInfoLbl";
            m_MsgCountInfoLbl.Size = new Size(93, 13);
            m_MsgCountInfoLbl.TabIndex = 6;
            m_MsgCountInfoLbl.Text = "1 מתוך X הודעות";
            m_MsgCountInfoLbl.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // timer1
            // 
            timer1.Interval = 1000;
            timer1.Tick += new EventHandler(timer1_Tick);
            // 
            // AceMsgPopupDialog
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(449, 119);
            Controls.Add(m_MsgCountInfoLbl);
            Controls.Add(m_HelpLabel);
            Controls.Add(m_NoShowPopupMsgsChk);
            Controls.Add(m_MsgLabel);
            Controls.Add(m_OkAllChk);
            Controls.Add(m_Ok);
            Controls.Add(m_MsgLink);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(350, 158);
            Name = "AceMsgPopupDialog";
            RightToLeft = RightToLeft.Yes;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "הודעה מתפרצת";
            TopMost = true;
            FormClosing += new FormClosingEventHandler(AceMsgPopupDialog_FormClosing);
            Load += new EventHandler(AceMsgPopupDialog_Load);
            Shown += new EventHandler(AceMsgPopupDialog_Shown);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
