/*
 * A window that lists timestamped messages and can appear with an animation. AddMessage and
 * ClearAll change m_Messages, and Redraw then rebuilds the list box from that list. ShowAnimated
 * starts a 20 ms timer that moves and grows a borderless black AnimForm from a given point toward
 * this form's location. When the AnimForm reaches that location, it closes and the console itself
 * is shown.
 */
using System;
using System.Text;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Solvelin.Ace;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
	[AceObjectImage("Solvelin.Ace.UI.Resources.errorconsole.png;Mzi")]
	public class ErrorConsole : Form
	{
		/// <summary>
		/// Messages are stored already prefixed with their timestamp. This list, not the list box,
		/// is the source of truth.
		/// </summary>
		private List<string> m_Messages;
		private System.Windows.Forms.Timer m_AnimTimer;
		private AnimForm m_AnimForm;
		private Point m_EndPoint, m_StartPoint;
		/// <summary>
		/// Offset per tick, equal to (end - start) / NumberOfSteps.
		/// </summary>
		private float m_SpeedX, m_SpeedY;
		private int m_CurrTick;
		/// <summary>
		/// The console's width divided by its height. AnimForm uses it so the preview keeps the
		/// console's proportions.
		/// </summary>
		private float m_Aspect;

		private const int NumberOfSteps = 3;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ListBox m_ListBox;
		private System.Windows.Forms.ToolStripButton m_btnClearAll;
		private System.Windows.Forms.ToolStrip toolStrip1;

		public ErrorConsole()
		{
			InitializeComponent();

			Rectangle wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
			this.StartPosition = FormStartPosition.Manual;
			// Centres the form in the primary screen's working area. ShowAnimated later uses this
			// location as the animation's end point.
			Location = new Point(wa.Left + (wa.Width - this.Width) / 2, wa.Top + (wa.Height - this.Height) / 2);
			m_Messages = new List<string>();
		}

		public void AddMessage(string msg)
		{
			// For example, "05-03-24 14:07:09 :: " followed by the message.
			string dtimestamp = DateTime.Now.ToString("dd-MM-yy HH:mm:ss :: ");
			m_Messages.Add(dtimestamp + msg);
			m_btnClearAll.Enabled = true;
			Redraw();
		}

		public void ClearAll()
		{
			m_btnClearAll.Enabled = false;
			m_Messages.Clear();
			Redraw();
		}

		private void Redraw()
		{
			m_ListBox.Items.Clear();
			foreach (string msg in m_Messages)
				m_ListBox.Items.Add(msg);

			// Selects the newest entry so it scrolls into view. On an empty list this sets -1,
			// which means no selection.
			m_ListBox.SelectedIndex = m_ListBox.Items.Count - 1;
		}

		public override string ToString()
		{
			return Locale.GetString("חלון שגיאות");
		}

		private void m_btnClearAll_Click(object sender, EventArgs e)
		{
			MziGui.Application.ErrorMessage(null);
		}

		public void ShowAnimated(Point from)
		{
			// If the console is already visible, it is only raised, with no animation.
			if (Visible)
			{
				this.BringToFront();
				this.TopMost = true;
				return;
			}

			StartAnimation(from, Location);
		}

		private void StartAnimation(Point start, Point end)
		{
			// While an animation is running, further calls are ignored, so there is only ever one
			// timer and one AnimForm.
			if (m_AnimTimer != null)
				return;

			m_AnimTimer = new System.Windows.Forms.Timer();
			m_StartPoint = start;
			m_EndPoint = end;
			// For example, a start X of 100 and an end X of 400 give 100 per tick, so the X
			// positions are 100, 200, 300 and 400.
			m_SpeedX = (m_EndPoint.X - m_StartPoint.X) / (float)NumberOfSteps;
			m_SpeedY = (m_EndPoint.Y - m_StartPoint.Y) / (float)NumberOfSteps;
			m_CurrTick = 0;
			m_AnimForm = new AnimForm(start);
			m_Aspect = this.Width / (float)this.Height;

			m_AnimForm.Show();
			m_AnimForm.SetSize(m_Aspect);

			m_AnimTimer.Interval = 20;
			m_AnimTimer.Tick += new EventHandler(AnimTimer_Tick);
			m_AnimTimer.Start();
		}

		void AnimTimer_Tick(object sender, EventArgs e)
		{
			int curX = (int)(m_SpeedX * m_CurrTick + m_StartPoint.X);
			int curY = (int)(m_SpeedY * m_CurrTick + m_StartPoint.Y);
			// Positions within 4 px of the end snap to it. Float rounding could otherwise miss the
			// exact-equality stop test below.
			if (Math.Abs(m_EndPoint.X - curX) < 4)
				curX = m_EndPoint.X;
			if (Math.Abs(m_EndPoint.Y - curY) < 4)
				curY = m_EndPoint.Y;

			m_AnimForm.Location = new Point(curX, curY);

			if (m_EndPoint.Equals(m_AnimForm.Location))
			{
				m_AnimTimer.Stop();
				m_AnimTimer.Dispose();
				// The timer is set to null so StartAnimation can run again.
				m_AnimTimer = null;
				m_AnimForm.Close();
				Show();
				this.TopMost = true;
				return;
			}

			// Each tick the preview grows by a third of the console's size, capped at the full
			// size.
			int xstep = this.Width / NumberOfSteps;
			int ystep = this.Height / NumberOfSteps;

			Size sz = m_AnimForm.Size;
			sz.Width += xstep;
			sz.Height += ystep;

			if (sz.Width > this.Width)
				sz.Width = this.Width;
			if (sz.Height > this.Height)
				sz.Height = this.Height;

			m_AnimForm.Size = sz;
			m_AnimForm.SetSize(m_Aspect);

			m_CurrTick++;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ErrorConsole));
			this.m_ListBox = new System.Windows.Forms.ListBox();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.m_btnClearAll = new System.Windows.Forms.ToolStripButton();
			this.toolStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_ListBox
			// 
			this.m_ListBox.BackColor = System.Drawing.Color.Black;
			this.m_ListBox.ColumnWidth = 50;
			this.m_ListBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_ListBox.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
			this.m_ListBox.ForeColor = System.Drawing.Color.White;
			this.m_ListBox.FormattingEnabled = true;
			this.m_ListBox.HorizontalScrollbar = true;
			this.m_ListBox.IntegralHeight = false;
			this.m_ListBox.ItemHeight = 16;
			this.m_ListBox.Items.AddRange(new object[] {
            "first line",
            "second line"});
			this.m_ListBox.Location = new System.Drawing.Point(0, 0);
			this.m_ListBox.Name = "m_ListBox";
			this.m_ListBox.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_ListBox.Size = new System.Drawing.Size(459, 224);
			this.m_ListBox.TabIndex = 0;
			// 
			// toolStrip1
			// 
			this.toolStrip1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.m_btnClearAll});
			this.toolStrip1.Location = new System.Drawing.Point(0, 199);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(459, 25);
			this.toolStrip1.TabIndex = 1;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// m_btnClearAll
			// 
			this.m_btnClearAll.Enabled = false;
			this.m_btnClearAll.Image = ((System.Drawing.Image)(resources.GetObject("m_btnClearAll.Image")));
			this.m_btnClearAll.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.m_btnClearAll.Name = "m_btnClearAll";
			this.m_btnClearAll.Size = new System.Drawing.Size(84, 22);
			this.m_btnClearAll.Text = "מחק הכל";
			this.m_btnClearAll.ToolTipText = "מחק הכול";
			this.m_btnClearAll.Click += new System.EventHandler(this.m_btnClearAll_Click);
			// 
			// ErrorConsole
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(459, 249);
			this.Controls.Add(this.m_ListBox);
			this.Controls.Add(this.toolStrip1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "ErrorConsole";
			this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "חלון שגיאות";
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ResumeLayout(false);

		}

		private class AnimForm : Form
		{
			public AnimForm(Point start)
			{
				this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

				StartPosition = FormStartPosition.Manual;
				ShowInTaskbar = false;
				Location = start;
				Size = new Size(5, 5);
				BackColor = Color.Black;
				FormBorderStyle = FormBorderStyle.FixedSingle;
				TopMost = true;
			}

			/// <summary>
			/// SetSize keeps one side and derives the other from asp. For example, with asp 2 and a
			/// Height of 30, the Width becomes 60.
			/// </summary>
			public void SetSize(float asp)
			{
				float newH, newW;

				if (asp > 1) {
					newH = Height;
					newW = (float)(newH * asp);
				} else if (Width > Height) {
					newH = Height;
					newW = (float)(newH * asp);
				} else {
					newW = Width;
					newH = (float)(newW / asp);
				}
				Size = new Size((int)newW, (int)newH);
			}
		}
	}
}
