using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    partial class OrderTypeEditControl
    {
        private System.ComponentModel.IContainer components;
        private GroupBox buySellGroupBox;
        private RadioButton m_BuyRadio;
        private RadioButton m_SellRadio;
        private GroupBox orderTypeGroupBox;
        private RadioButton m_LimitOpenRadio;
        private RadioButton m_LimitRadio;
        private RadioButton m_MarketRadio;
        private Label label1;
        private Label label2;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.buySellGroupBox = new GroupBox();
            this.m_BuyRadio = new RadioButton();
            this.label2 = new Label();
            this.m_SellRadio = new RadioButton();
            this.label1 = new Label();
            this.orderTypeGroupBox = new GroupBox();
            this.m_LimitOpenRadio = new RadioButton();
            this.m_LimitRadio = new RadioButton();
            this.m_MarketRadio = new RadioButton();
            this.buySellGroupBox.SuspendLayout();
            this.orderTypeGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // buySellGroupBox
            // 
            this.buySellGroupBox.Controls.Add(this.m_BuyRadio);
            this.buySellGroupBox.Controls.Add(this.label2);
            this.buySellGroupBox.Controls.Add(this.m_SellRadio);
            this.buySellGroupBox.Controls.Add(this.label1);
            this.buySellGroupBox.Location = new Point(171, -4);
            this.buySellGroupBox.Name = "buySellGroupBox";
            this.buySellGroupBox.Size = new Size(79, 32);
            this.buySellGroupBox.TabIndex = 14;
            this.buySellGroupBox.TabStop = false;
            // 
            // m_BuyRadio
            // 
            this.m_BuyRadio.AutoSize = true;
            this.m_BuyRadio.Location = new Point(51, 17);
            this.m_BuyRadio.Name = "m_BuyRadio";
            this.m_BuyRadio.Size = new Size(14, 13);
            this.m_BuyRadio.TabIndex = 10;
            this.m_BuyRadio.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(43, 6);
            this.label2.Name = "label2";
            this.label2.Size = new Size(31, 13);
            this.label2.TabIndex = 12;
            this.label2.Text = "קניה";
            // 
            // m_SellRadio
            // 
            this.m_SellRadio.AutoSize = true;
            this.m_SellRadio.FlatAppearance.BorderColor = Color.Black;
            this.m_SellRadio.Font = new Font("Microsoft Sans Serif", 8.25F);
            this.m_SellRadio.Location = new Point(14, 17);
            this.m_SellRadio.Name = "m_SellRadio";
            this.m_SellRadio.Size = new Size(14, 13);
            this.m_SellRadio.TabIndex = 9;
            this.m_SellRadio.TabStop = true;
            this.m_SellRadio.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(2, 6);
            this.label1.Name = "label1";
            this.label1.Size = new Size(39, 13);
            this.label1.TabIndex = 11;
            this.label1.Text = "מכירה";
            // 
            // orderTypeGroupBox
            // 
            this.orderTypeGroupBox.Controls.Add(this.m_LimitOpenRadio);
            this.orderTypeGroupBox.Controls.Add(this.m_LimitRadio);
            this.orderTypeGroupBox.Controls.Add(this.m_MarketRadio);
            this.orderTypeGroupBox.Location = new Point(0, -4);
            this.orderTypeGroupBox.Name = "orderTypeGroupBox";
            this.orderTypeGroupBox.Size = new Size(168, 32);
            this.orderTypeGroupBox.TabIndex = 13;
            this.orderTypeGroupBox.TabStop = false;
            // 
            // m_LimitOpenRadio
            // 
            this.m_LimitOpenRadio.BackColor = SystemColors.Control;
            this.m_LimitOpenRadio.Location = new Point(109, 8);
            this.m_LimitOpenRadio.Margin = new Padding(0);
            this.m_LimitOpenRadio.Name = "m_LimitOpenRadio";
            this.m_LimitOpenRadio.Size = new Size(45, 17);
            this.m_LimitOpenRadio.TabIndex = 12;
            this.m_LimitOpenRadio.TabStop = true;
            this.m_LimitOpenRadio.Text = "Lmo";
            this.m_LimitOpenRadio.UseVisualStyleBackColor = false;
            // 
            // m_LimitRadio
            // 
            this.m_LimitRadio.AutoSize = true;
            this.m_LimitRadio.Location = new Point(59, 8);
            this.m_LimitRadio.Name = "m_LimitRadio";
            this.m_LimitRadio.Size = new Size(42, 17);
            this.m_LimitRadio.TabIndex = 10;
            this.m_LimitRadio.TabStop = true;
            this.m_LimitRadio.Text = "Lmt";
            this.m_LimitRadio.UseVisualStyleBackColor = true;
            // 
            // m_MarketRadio
            // 
            this.m_MarketRadio.AutoSize = true;
            this.m_MarketRadio.FlatAppearance.BorderColor = Color.Black;
            this.m_MarketRadio.Location = new Point(9, 8);
            this.m_MarketRadio.Name = "m_MarketRadio";
            this.m_MarketRadio.Size = new Size(43, 17);
            this.m_MarketRadio.TabIndex = 9;
            this.m_MarketRadio.TabStop = true;
            this.m_MarketRadio.Text = "Mkt";
            this.m_MarketRadio.UseVisualStyleBackColor = true;
            // 
            // OrderTypeEditControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.buySellGroupBox);
            this.Controls.Add(this.orderTypeGroupBox);
            this.Name = "OrderTypeEditControl";
            this.Size = new Size(253, 30);
            this.buySellGroupBox.ResumeLayout(false);
            this.buySellGroupBox.PerformLayout();
            this.orderTypeGroupBox.ResumeLayout(false);
            this.orderTypeGroupBox.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
