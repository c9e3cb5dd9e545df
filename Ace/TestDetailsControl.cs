/*
 * A test control that paints its background in FillColor and keeps a large caption label centred.
 * Outside design mode, a 200 ms timer reads the "Name" and "lasttrade" fields of the item named by
 * Item and shows them in two small labels. Setting Item rewrites the caption, which resizes the
 * label and triggers recentring. Each click on the caption steps FillColor to a new colour and
 * repaints.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Simple Details Control for testing. 
	/// </summary>
	[MziControlAttribute("TestDetailsControl", "Simple Details control for testing", "", MziControlUsage.All, "כלים")]
	[System.ComponentModel.TypeConverterAttribute(typeof(MziControlTypeConverter))]
	public class TestDetailsControl : AceRTControlBase
	{
		#region members
		private System.Windows.Forms.Label m_Label;
		private System.Windows.Forms.Label m_LabelName;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label m_LabelLast;
		private System.Windows.Forms.Timer m_Timer;
		string m_Item = string.Empty;
		Color m_BackColor = Color.Blue;
		#endregion

		#region ctor
		public TestDetailsControl()
		{
			InitializeComponent();
			// In design mode no timer is created, so nothing is polled inside the designer.
			if (InDesignMode)
				return;
			m_Timer = new Timer();
			m_Timer.Interval = 200;
			m_Timer.Enabled = true;
			m_Timer.Tick += new EventHandler(HandleGuiTimer);
		}

		private void InitializeComponent()
		{
			this.m_Label = new System.Windows.Forms.Label();
			this.m_LabelName = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.m_LabelLast = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// m_Label
			// 
			this.m_Label.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.m_Label.AutoSize = true;
			this.m_Label.BackColor = System.Drawing.Color.WhiteSmoke;
			this.m_Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 177);
			this.m_Label.ForeColor = System.Drawing.Color.Black;
			this.m_Label.Location = new System.Drawing.Point(3, 63);
			this.m_Label.Name = "m_Label";
			this.m_Label.Padding = new System.Windows.Forms.Padding(10);
			this.m_Label.Size = new System.Drawing.Size(445, 49);
			this.m_Label.TabIndex = 0;
			this.m_Label.Text = "Dummy control for testing purposes";
			this.m_Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.m_Label.SizeChanged += new System.EventHandler(this.m_Label_SizeChanged);
			this.m_Label.Click += new System.EventHandler(this.Label_Click);
			// 
			// m_LabelName
			// 
			this.m_LabelName.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.m_LabelName.Location = new System.Drawing.Point(345, 15);
			this.m_LabelName.Name = "m_LabelName";
			this.m_LabelName.Size = new System.Drawing.Size(66, 23);
			this.m_LabelName.TabIndex = 1;
			this.m_LabelName.Text = "Name";
			// 
			// label1
			// 
			this.label1.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.label1.Location = new System.Drawing.Point(279, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(36, 23);
			this.label1.TabIndex = 2;
			this.label1.Text = "שער";
			// 
			// m_LabelLast
			// 
			this.m_LabelLast.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.m_LabelLast.Location = new System.Drawing.Point(183, 14);
			this.m_LabelLast.Name = "m_LabelLast";
			this.m_LabelLast.Size = new System.Drawing.Size(66, 24);
			this.m_LabelLast.TabIndex = 3;
			this.m_LabelLast.Text = "Rate";
			// 
			// TestDetailsControl
			// 
			this.Controls.Add(this.m_LabelLast);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.m_Label);
			this.Controls.Add(this.m_LabelName);
			this.Name = "TestDetailsControl";
			this.Size = new System.Drawing.Size(424, 150);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		#region event handlers
		string GetValue(string field)
		{
			// This is polled every 200 ms for the current Item. A missing value shows the literal
			// text "Null" rather than an empty label.
			var val = CoreClient.GetData(CoreClient.GetItem(Item), CoreClient.GetField(field));
			if (val == null)
				return "Null";
			return val.ToString();
		}
		private void HandleGuiTimer(System.Object sender, System.EventArgs e)
		{
			// Only the name and rate labels are refreshed on each tick; label1 keeps its fixed
			// text.
			m_LabelName.Text = GetValue("Name");
			m_LabelLast.Text = GetValue("lasttrade");
		}
		#endregion

		#region new properties
		[MziPropertyAttribute]
		[Solvelin.Ace.SaveableAttribute]
		[Solvelin.Ace.GlobalizedDisplayNameAttribute("Item")]
		[Solvelin.Ace.GlobalizedCategoryAttribute("Properties")]
		public string Item
		{
			get
			{
				return m_Item;
			}
			set
			{
				// Assigning the current value returns early, so the caption is not rewritten and
				// no property-change notification is raised.
				if (m_Item == value)
					return;
				m_Item = value;
				// The label's text change resizes it, and its SizeChanged handler recentres it.
				SetLabelText("Item " + m_Item);
				OnPropertyChanged();
				return;
			}
		}

		/// <summary>
		/// The backcolor property
		/// </summary>
		[MziPropertyAttribute]
		[Solvelin.Ace.SaveableAttribute]
		[Solvelin.Ace.GlobalizedDisplayNameAttribute("Background Color")]
		[Solvelin.Ace.GlobalizedCategoryAttribute("Properties")]
		public Color FillColor
		{
			get
			{
				return m_BackColor;
			}
			set
			{
				// Color.Equals also compares whether a colour is a named one, so Color.Blue and an
				// equal FromArgb value count as different and still cause a repaint.
				if (m_BackColor.Equals(value))
					return;
				m_BackColor = value;
				// Only Invalidate is needed because OnPaintBackground reads m_BackColor directly.
				Invalidate();
				OnPropertyChanged();
			}
		}
		#endregion

		#region UI events

		private void m_Label_SizeChanged(object sender, EventArgs e)
		{
			// Integer division centres to the nearest lower pixel, so an odd leftover pixel goes
			// to the right side.
			m_Label.Left = (Width - m_Label.Width) / 2;
			// The extra 30 pixels shift the label up, clear of the name and rate labels along the
			// top.
			m_Label.Top = (Height - m_Label.Height - 30) / 2;
		}

		private void Label_Click(object sender, EventArgs e)
		{
			OnLabelClick();
		}
		protected virtual void OnLabelClick()
		{
			var c = FillColor;
			// Each click shifts every channel by a different step, wrapping at 256. For example,
			// blue (0,0,255) becomes (31,61,96).
			FillColor = Color.FromArgb((c.R + 31) % 256, (c.G + 61) % 256, (c.B + 97) % 256);
		}
		#endregion

		#region private functions
		public override string ToString()
		{
			return "פרטי נייר";
		}
		protected virtual void SetLabelText(string text)
		{
			m_Label.Text = text;
		}
		#endregion

		#region overrides
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			// A fresh brush is built on each paint and disposed right after the fill, so a
			// FillColor change shows on the next paint.
			using (var backgroundBrush = new SolidBrush(m_BackColor))
			{
				g.FillRectangle(backgroundBrush, this.ClientRectangle);
			}
		}

		protected override void OnResize(EventArgs e)
		{
			// This repeats the SizeChanged formula, so the label stays centred whether the control
			// or the label changes size.
			m_Label.Left = (Width - m_Label.Width) / 2;
			m_Label.Top = (Height - m_Label.Height - 30) / 2;
			// The label is recentred before the base resize runs, so the new Width and Height are
			// already in place.
			base.OnResize(e);
		}
		#endregion

		#region MziControlBase members

		public override string Caption
		{
			get
			{
				return "חלון פרטי נייר לבדיקה";
			}
		}
		public override Object Clone()
		{

			TestDetailsControl c = base.Clone() as TestDetailsControl;
			// The setter runs on the clone, so it invalidates the clone and raises its
			// property-change notification.
			c.FillColor = this.FillColor;
			return c;
		}
		#endregion
	}
}
