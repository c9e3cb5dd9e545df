/*
 * A fixed-size, right-to-left dialog collects a message text and an optional link. When Send is
 * clicked, it checks both and passes them to the k300 provider's AddBreakingMessage, then closes.
 */
using Lanralin.Core;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lanralin.Core
{
    public class SendMessageDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private Label label1;
        private TextBox m_Text;
        private TextBox m_Link;
        private Label label2;
        private Button m_Send;
        private Button m_Cancel;

        public SendMessageDialog()
        {
            InitializeComponent();
        }

        private void m_Cancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Checks run in order, and each failure shows a message and returns with the dialog still
        /// open: the trimmed text must be non-empty, a non-empty link must begin with http in any
        /// letter case (so https passes too), and the k300 provider must resolve as a K300Provider.
        /// </summary>
        private void m_Send_Click(object sender, EventArgs e)
        {
            var text = m_Text.Text.Trim();
            if(text.Length == 0)
            {
                MessageBox.Show("אנא הקלד הודעה");
                return;
            }

            var link = m_Link.Text.Trim();
            if(link.Length > 0 && !link.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
            {
                MessageBox.Show("לינק לא תקין");
                return;
            }

            var tbcbuf = NorvaNoServer.Instance.GetProviderByName("k300") as K300Provider;
            if(tbcbuf == null)
            {
                AceLogger.WriteError("Could not find k300 provider !?");
                MessageBox.Show("שגיאה פנימית");
                return;
            }

            tbcbuf.AddBreakingMessage(text, link);

            MessageBox.Show("ההודעה נשלחה");
            this.Close();
        }

        private void m_Text_TextChanged(object sender, EventArgs e)
        {
            // Send is enabled only while the trimmed text is non-empty, so typing only spaces
            // disables it.
            m_Send.Enabled = m_Text.Text.Trim().Length > 0;
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.m_Text = new TextBox();
            this.m_Link = new TextBox();
            this.label2 = new Label();
            this.m_Send = new Button();
            this.m_Cancel = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 21);
            this.label1.Name = "label1";
            this.label1.Size = new Size(119, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "הקלד את ההודעה כאן";
            // 
            // m_Text
            // 
            this.m_Text.Location = new Point(15, 46);
            this.m_Text.MaxLength = 100;
            this.m_Text.Name = "m_Text";
            this.m_Text.Size = new Size(609, 20);
            this.m_Text.TabIndex = 1;
            this.m_Text.TextChanged += new EventHandler(this.m_Text_TextChanged);
            // 
            // m_Link
            // 
            this.m_Link.Location = new Point(15, 115);
            this.m_Link.MaxLength = 256;
            this.m_Link.Name = "m_Link";
            this.m_Link.RightToLeft = RightToLeft.No;
            this.m_Link.Size = new Size(609, 20);
            this.m_Link.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 90);
            this.label2.Name = "label2";
            this.label2.Size = new Size(170, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "לינק אופציונלי להודעה המלאה";
            // 
            // m_Send
            // 
            this.m_Send.Location = new Point(15, 165);
            this.m_Send.Name = "m_Send";
            this.m_Send.Size = new Size(75, 23);
            this.m_Send.TabIndex = 4;
            this.m_Send.Text = "שלח הודעה";
            this.m_Send.UseVisualStyleBackColor = true;
            this.m_Send.Click += new EventHandler(this.m_Send_Click);
            // 
            // m_Cancel
            // 
            this.m_Cancel.Location = new Point(107, 165);
            this.m_Cancel.Name = "m_Cancel";
            this.m_Cancel.Size = new Size(75, 23);
            this.m_Cancel.TabIndex = 5;
            this.m_Cancel.Text = "בטל";
            this.m_Cancel.UseVisualStyleBackColor = true;
            this.m_Cancel.Click += new EventHandler(this.m_Cancel_Click);
            // 
            // SendMessageDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(639, 203);
            this.Controls.Add(this.m_Cancel);
            this.Controls.Add(this.m_Send);
            this.Controls.Add(this.m_Link);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.m_Text);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SendMessageDialog";
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "שליחת הודעה מתפרצת";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
