/*
 * Tracks where one ticker item is drawn: a floating-point location and size, an integer Bounds
 * rectangle built from them, and a Changed flag that starts true.
 */
using System;
using System.Drawing;

namespace Solvelin.Ace.UI
{
	class BarDispElement
	{
		TickerItem m_TickerItem;
		PointF m_Location = new PointF(0, 0);
		SizeF m_Size = new SizeF(0, 0);
		bool m_Changed = true;

		internal BarDispElement(TickerItem item)
		{
			m_TickerItem = item;
		}

		internal TickerItem TickerItem { get { return m_TickerItem; } }
		public PointF Location
		{
			get { return m_Location; }
			set { m_Location = value; }
		}
		public SizeF Size
		{
			get { return m_Size; }
			set
			{
				// Width only grows: a value no wider than the current one is ignored, height
				// included.
				if (m_Size.Width >= value.Width) return;
				m_Size = value;
			}
		}
		public Rectangle Bounds
		{
			get { return new Rectangle((int)m_Location.X, (int)m_Location.Y, 
				(int)Math.Ceiling(m_Size.Width), (int)Math.Ceiling(m_Size.Height)); }
		}

		/// <summary>
		/// Subtracts the deltas, so Offset(5, 0) moves X from 20 to 15.
		/// </summary>
		public void Offset(int dx, int dy)
		{
			m_Location.X -= dx;
			m_Location.Y -= dy;
		}

		/// <summary>
		/// Содержит true, если элемент был передвинут или изменен.
		/// </summary>
		public bool Changed { get { return m_Changed; } set { m_Changed = value; } }
	}
}
