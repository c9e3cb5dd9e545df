namespace Solvelin.Ace.UI
{
    partial class AddSimulationForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label m_AmountBefore;
        private System.Windows.Forms.Label m_RateBefore;
        private System.Windows.Forms.Label m_ValueBefore;
        private System.Windows.Forms.TextBox m_Amount;
        private System.Windows.Forms.TextBox m_Rate;
        private System.Windows.Forms.Label m_Value;
        private System.Windows.Forms.Label m_ValueAfter;
        private System.Windows.Forms.Label m_Rateafter;
        private System.Windows.Forms.Label m_AmountAfter;
        private System.Windows.Forms.Button m_ButtonSend;
        private System.Windows.Forms.Button m_ButtonCancel;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.m_AmountBefore = new System.Windows.Forms.Label();
            this.m_RateBefore = new System.Windows.Forms.Label();
            this.m_ValueBefore = new System.Windows.Forms.Label();
            this.m_Amount = new System.Windows.Forms.TextBox();
            this.m_Rate = new System.Windows.Forms.TextBox();
            this.m_Value = new System.Windows.Forms.Label();
            this.m_ValueAfter = new System.Windows.Forms.Label();
            this.m_Rateafter = new System.Windows.Forms.Label();
            this.m_AmountAfter = new System.Windows.Forms.Label();
            this.m_ButtonSend = new System.Windows.Forms.Button();
            this.m_ButtonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(157, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "לפני";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(81, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(70, 20);
            this.label2.TabIndex = 1;
            this.label2.Text = "הזנה";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(15, 9);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(60, 20);
            this.label3.TabIndex = 2;
            this.label3.Text = "אחרי";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(240, 32);
            this.label4.Name = "label4";
            this.label4.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.label4.Size = new System.Drawing.Size(40, 20);
            this.label4.TabIndex = 3;
            this.label4.Text = "כמות";
            this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(239, 62);
            this.label5.Name = "label5";
            this.label5.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.label5.Size = new System.Drawing.Size(40, 20);
            this.label5.TabIndex = 4;
            this.label5.Text = "שער";
            this.label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(240, 92);
            this.label6.Name = "label6";
            this.label6.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.label6.Size = new System.Drawing.Size(40, 20);
            this.label6.TabIndex = 5;
            this.label6.Text = "שווי בש\"ח";
            this.label6.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // m_AmountBefore
            // 
            this.m_AmountBefore.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_AmountBefore.Location = new System.Drawing.Point(163, 31);
            this.m_AmountBefore.Name = "m_AmountBefore";
            this.m_AmountBefore.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_AmountBefore.Size = new System.Drawing.Size(70, 20);
            this.m_AmountBefore.TabIndex = 6;
            this.m_AmountBefore.Text = "    ";
            // 
            // m_RateBefore
            // 
            this.m_RateBefore.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_RateBefore.Location = new System.Drawing.Point(163, 61);
            this.m_RateBefore.Name = "m_RateBefore";
            this.m_RateBefore.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_RateBefore.Size = new System.Drawing.Size(70, 20);
            this.m_RateBefore.TabIndex = 7;
            this.m_RateBefore.Text = "    ";
            // 
            // m_ValueBefore
            // 
            this.m_ValueBefore.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_ValueBefore.Location = new System.Drawing.Point(164, 91);
            this.m_ValueBefore.Name = "m_ValueBefore";
            this.m_ValueBefore.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_ValueBefore.Size = new System.Drawing.Size(70, 20);
            this.m_ValueBefore.TabIndex = 8;
            this.m_ValueBefore.Text = "    ";
            // 
            // m_Amount
            // 
            this.m_Amount.Location = new System.Drawing.Point(88, 31);
            this.m_Amount.Name = "m_Amount";
            this.m_Amount.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_Amount.Size = new System.Drawing.Size(69, 20);
            this.m_Amount.TabIndex = 1;
            this.m_Amount.KeyUp += new System.Windows.Forms.KeyEventHandler(this.m_Amount_KeyUp);
            // 
            // m_Rate
            // 
            this.m_Rate.Location = new System.Drawing.Point(88, 61);
            this.m_Rate.Name = "m_Rate";
            this.m_Rate.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_Rate.Size = new System.Drawing.Size(69, 20);
            this.m_Rate.TabIndex = 2;
            this.m_Rate.KeyUp += new System.Windows.Forms.KeyEventHandler(this.m_Rate_KeyUp);
            // 
            // m_Value
            // 
            this.m_Value.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_Value.Location = new System.Drawing.Point(88, 91);
            this.m_Value.Name = "m_Value";
            this.m_Value.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_Value.Size = new System.Drawing.Size(70, 20);
            this.m_Value.TabIndex = 11;
            this.m_Value.Text = "    ";
            // 
            // m_ValueAfter
            // 
            this.m_ValueAfter.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_ValueAfter.Location = new System.Drawing.Point(12, 91);
            this.m_ValueAfter.Name = "m_ValueAfter";
            this.m_ValueAfter.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_ValueAfter.Size = new System.Drawing.Size(70, 20);
            this.m_ValueAfter.TabIndex = 14;
            this.m_ValueAfter.Text = "    ";
            // 
            // m_Rateafter
            // 
            this.m_Rateafter.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_Rateafter.Location = new System.Drawing.Point(12, 61);
            this.m_Rateafter.Name = "m_Rateafter";
            this.m_Rateafter.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_Rateafter.Size = new System.Drawing.Size(70, 20);
            this.m_Rateafter.TabIndex = 13;
            this.m_Rateafter.Text = "    ";
            // 
            // m_AmountAfter
            // 
            this.m_AmountAfter.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_AmountAfter.Location = new System.Drawing.Point(12, 31);
            this.m_AmountAfter.Name = "m_AmountAfter";
            this.m_AmountAfter.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_AmountAfter.Size = new System.Drawing.Size(70, 20);
            this.m_AmountAfter.TabIndex = 12;
            this.m_AmountAfter.Text = "    ";
            // 
            // m_ButtonSend
            // 
            this.m_ButtonSend.Location = new System.Drawing.Point(164, 119);
            this.m_ButtonSend.Name = "m_ButtonSend";
            this.m_ButtonSend.Size = new System.Drawing.Size(70, 23);
            this.m_ButtonSend.TabIndex = 3;
            this.m_ButtonSend.Text = "שלח";
            this.m_ButtonSend.UseVisualStyleBackColor = true;
            this.m_ButtonSend.Click += new System.EventHandler(this.m_ButtonSend_Click);
            // 
            // m_ButtonCancel
            // 
            this.m_ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_ButtonCancel.Location = new System.Drawing.Point(88, 119);
            this.m_ButtonCancel.Name = "m_ButtonCancel";
            this.m_ButtonCancel.Size = new System.Drawing.Size(70, 23);
            this.m_ButtonCancel.TabIndex = 4;
            this.m_ButtonCancel.Text = "בטל";
            this.m_ButtonCancel.UseVisualStyleBackColor = true;
            this.m_ButtonCancel.Click += new System.EventHandler(this.m_ButtonCancel_Click);
            // 
            // AddSimulationForm
            // 
            this.AcceptButton = this.m_ButtonSend;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_ButtonCancel;
            this.ClientSize = new System.Drawing.Size(288, 149);
            this.Controls.Add(this.m_ButtonCancel);
            this.Controls.Add(this.m_ButtonSend);
            this.Controls.Add(this.m_ValueAfter);
            this.Controls.Add(this.m_Rateafter);
            this.Controls.Add(this.m_AmountAfter);
            this.Controls.Add(this.m_Value);
            this.Controls.Add(this.m_Rate);
            this.Controls.Add(this.m_Amount);
            this.Controls.Add(this.m_ValueBefore);
            this.Controls.Add(this.m_RateBefore);
            this.Controls.Add(this.m_AmountBefore);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddSimulationForm";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "הזנת הוראת סימולציה";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.AddSimulationForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
