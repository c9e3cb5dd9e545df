using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lanralin.Windows;
using Lanralin.Core;
using Tools = Lanralin.Windows.Win32;

namespace Solvelin.Ace.UI
{
	public enum ScrollerDirection
	{
		Left,
		Right
	}

	/// <summary>
	/// Handles the drawing of a BarTicker's items.
	/// </summary>
	internal class BarTickerGraphics 
	{
		private BarTicker m_Parent;

		private BufferedGraphicsContext m_BufferedContext;

		private BufferedGraphics m_BufferedGraphics;
		
		private const int MaxStringWidth = 400;

		private const int SpeedX = 1;

		private const int SRCCOPY = 0x00CC0020;
		
		private System.Windows.Forms.Timer m_ScrollTimer;

		private PointF m_StartPoint;

		private bool m_ScrollNeeded;

		private ScrollerDirection m_ScrollerDirection = ScrollerDirection.Right;

		private Font m_Font;

		private Point m_StartingPoint = new Point(0,0);

		private List<BarDispElement> m_RenderList = new List<BarDispElement>();

		private DrawStyle m_TitleDrawStyle;

		private bool m_DataChanged;

		private bool m_Suspended;

		private int m_StartIndex;


		internal BarTickerGraphics(BarTicker parentControl, System.Windows.Forms.Timer scrollTimer)
		{
			m_Parent = parentControl;
			m_ScrollTimer = scrollTimer;
			m_BufferedContext = new BufferedGraphicsContext();
			// listen to the SizeChanged event of the parent, so we can keep the graphic buffer size in sync.
			m_Parent.SizeChanged += new EventHandler(OnSizeChanged);

			CreateBuffer();
		}

		/// <summary>
		/// Gets or sets the buffered graphics.
		/// </summary>
		public BufferedGraphics BufferedGraphics
		{
			get
			{
				return m_BufferedGraphics;
			}
			set
			{
				m_BufferedGraphics = value;
			}
		}

		internal ScrollerDirection ScrollerDirection
		{
			get
			{
				return m_ScrollerDirection;
			}
			set
			{
				// The buffer origin depends on the direction, so it is rebuilt and everything
				// redrawn.
				if (m_ScrollerDirection == value) return;
				
				m_ScrollerDirection = value;

				CreateBuffer();
				Redraw();
			}
		}

		private void OnSizeChanged(object sender, EventArgs e)
		{
			// A minimized or collapsed control would give a zero-sized buffer.
			if( m_Parent.Width == 0 || m_Parent.Height == 0) return;
			CreateBuffer();
			Redraw();
		}

		public bool ScrollNeeded
		{
			get
			{
				return m_ScrollNeeded;
			}
			set
			{
				if( m_ScrollNeeded == value) return;

				m_ScrollNeeded = value;
				// The scroll timer runs only while the items do not fit.
				m_ScrollTimer.Enabled = m_ScrollNeeded;
			}
		}

		private void CreateBuffer()
		{
			if( m_BufferedGraphics != null) m_BufferedGraphics.Dispose();
			
			try
			{
				// MaximumBuffer must cover the allocation, otherwise the context may allocate
				// outside its reused buffer.
				m_BufferedContext.MaximumBuffer = new Size(m_Parent.Width + MaxStringWidth, m_Parent.Height);
				int startX = 0;

				if( m_ScrollerDirection == ScrollerDirection.Right) startX = -MaxStringWidth;

				// The buffer is MaxStringWidth wider than the control so an item up to that width
				// can be drawn off screen before it scrolls in; for Right the extra strip lies
				// left of the origin.
				m_BufferedGraphics = m_BufferedContext.Allocate(m_Parent.CreateGraphics(), new Rectangle(startX, 0, m_Parent.Width+MaxStringWidth, m_Parent.Height));
				m_BufferedGraphics.Graphics.ResetTransform();
			}
			catch( Exception)
			{
				// If allocation fails the old buffer is already disposed and m_BufferedGraphics
				// still refers to it; EraseBuffer is skipped.
				return;
			}

			EraseBuffer();
		}
		
		private  void EraseBuffer()
		{
			if( m_BufferedGraphics == null) return;
			
			Color back = m_Parent.GetDrawStyle().BackColor;

			m_BufferedGraphics.Graphics.Clear(back);
		}

		internal void Redraw()
		{
			EraseBuffer();

			ResetLocationsFrom(0);
			
			// Text is centred vertically by the parent font height.
			int startY = (m_Parent.Height - m_Parent.Font.Height)/2;

			m_StartPoint = new Point(0,startY);

			ScrollNeeded = false;
			
			m_StartIndex = DoRender(0,0);

			m_Parent.Invalidate();
		}

		internal Font Font
		{
			get
			{
				if( m_Font == null)
				{
					DrawStyle style = m_Parent.GetDrawStyle();
					m_Font = style.Font;
				}
				return m_Font;
			}
		}

		private string GetValueString(FieldInfo f, TickerItem t, out Object val)
		{
			if( f == null) 
			{
				val = null;
				return t.Name;	
			}
			
			val = t.Value(f.FullSymbol);
			if( val == null) return string.Empty;

			if( f.Formatter == null) return val.ToString();

			// "N/A" values skip the formatter and are shown as is.
			if( val.ToString() == "N/A") return val.ToString();

			return f.Formatter.ToString(val, val.GetType(), 20);
		}

		internal void OnSkinChanged()
		{
			// Cleared so the next read picks up the new skin style.
			m_TitleDrawStyle = null;
			Redraw();
		}

		internal DrawStyle TitleDrawStyle
		{
			get
			{
				if( m_TitleDrawStyle == null)
				{
					m_TitleDrawStyle = m_Parent.GetDrawStyle();
				}
				return m_TitleDrawStyle;
			}
			set
			{
				m_TitleDrawStyle = value;
			}
		}

		/// <summary>
		/// Measures the size of a ticker item with its title and all fields.
		/// </summary>
		/// <param name="g"></param>
		/// <param name="ti"></param>
		private SizeF MeasureItem(Graphics g, TickerItem ti)
		{
			// Each part adds 8 pixels of padding, and the item starts with 8 pixels too; the title
			// height gets 3 extra pixels.
			float length = 8;
			float titleHeight = 0;

			StringFormat format = StringFormat.GenericTypographic;
			format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

			Object val;

			string itemText = GetValueString(null, ti, out val);
			
			SizeF size = g.MeasureString(itemText, TitleDrawStyle.Font, MaxStringWidth, format);
			length += size.Width + 8;
			titleHeight = size.Height + 3;

			foreach( FieldInfo field in m_Parent.FieldInfoList)
			{
				string s = GetValueString(field, ti, out val);
				size = g.MeasureString(s, Font, MaxStringWidth, format);
				length += size.Width + 8;

				if( titleHeight < size.Height) titleHeight = size.Height;
			}
			
			return new SizeF(length, titleHeight);
		}

		/// <summary>
		/// Draws one item into the buffer.
		/// </summary>
		/// <param name="item"></param>
		private SizeF DrawItem(BarDispElement item)
		{
			Graphics g = m_BufferedGraphics.Graphics;
			
			SizeF s = MeasureItem(g, item.TickerItem);
			item.Size = s;
			
			int dir;
			float moveX = 0;
			switch( m_ScrollerDirection)
			{
				case ScrollerDirection.Left:
				{
					g.TranslateTransform(0,0);
					dir = 1;
					break;
				}
				default:
				{
					// For Right the origin moves past the client width plus MaxStringWidth and x
					// values are negated, so items are laid out from the right edge toward the
					// left.
					g.TranslateTransform(m_Parent.ClientRectangle.Width + MaxStringWidth, 0);
				
					// Scroll to the end of the item names.
					dir = -1;
					// Shifting by the item width makes the negated location mark the item's left
					// end rather than its right end.
					moveX = item.Size.Width;
					break;
				}
			}

			float x = dir * item.Location.X - moveX;

			// erase the old item.
			using( Brush eraser = new SolidBrush(m_Parent.GetDrawStyle().BackColor))
			{
				Rectangle r = Rectangle.Ceiling(new RectangleF(x, item.Location.Y, item.Size.Width, item.Size.Height));
				g.FillRectangle(eraser, r);
			}

			// draw the item, from back to front.
			List<FieldInfo> l = m_Parent.FieldInfoList;
			// One extra slot holds null, which GetValueString and the style lookup treat as the
			// title.
			FieldInfo[] fields =new FieldInfo[l.Count+1];
			l.CopyTo(fields, 0);
			fields[fields.Length-1] = null; // the header.
			
			PointF p = new PointF(dir * item.Location.X , item.Location.Y);
			// Drawing runs from the last entry, the title, to the first field; each string
			// advances p by its measured width plus 4 pixels in the scroll direction.
			for( int n = fields.Length - 1; n >= 0; n--)
			{
				FieldInfo f = fields[n];
				// ticker item.
				object val;
				string s1 = GetValueString(f, item.TickerItem, out val);

				DrawStyle style = null;
				StringAlignment align = StringAlignment.Far;
				RightToLeft rtol = RightToLeft.No;

				if( f == null)
				{
					style = TitleDrawStyle;
				}
				else
				{
					string stance = item.TickerItem.Stance(f.FullSymbol);
					style = m_Parent.GetDrawStyle("", f, stance);
				}
				
				if( style != null)
				{
					if( m_ScrollerDirection == ScrollerDirection.Left)
					{
						align = StringAlignment.Near;
						rtol = RightToLeft.No;
					}

					StringFormat format = new StringFormat();
					format.Alignment = align;
					if( rtol == RightToLeft.Yes)
						format.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
					else
						format.FormatFlags &= ~StringFormatFlags.DirectionRightToLeft;

					AceSkinManager.DrawTextWithStyle(g, s1, p, style, format);
					SizeF t = g.MeasureString(s1, style.Font);
					
					int moveInX = 4 + (int)Math.Ceiling(t.Width);
					p.X += dir * moveInX;
				}
			}
			g.ResetTransform();

			return item.Size;
		}

		/// <summary>
		/// Renders one item.
		/// </summary>
		/// <returns></returns>
		private int RenderItem(BarDispElement item)
		{
			ScrollNeeded = false;

			Rectangle rect = m_Parent.ClientRectangle;
			// Once the write position is past the right edge no more items fit; the item is not
			// drawn and 0 is returned so the caller knows to scroll.
			if( m_StartPoint.X > rect.Right)
			{
				ScrollNeeded = true;
				return 0;
			}

			item.Location = m_StartPoint;
			SizeF s = DrawItem(item);
			item.Changed = false;
			
			m_StartPoint.X += s.Width;

			if( m_StartPoint.X > rect.Right)
			{
				ScrollNeeded = true;
			}
			return 1;
		}

		/// <summary>
		/// renders each item, starting at startidx, until the widget is full
		/// or the rendered items plus count cover the whole list.
		/// </summary>
		/// <param name="startidx"></param>
		/// <param name="count"></param>
		/// <returns>the number of items rendered.</returns>
		private int DoRender( int startidx, int count)
		{
			if( m_RenderList.Count == 0) return 0;

			int itemCount = 0;
			int index = startidx;
			
			if( index >= m_RenderList.Count) index = 0;
				
			while( true)
			{
				BarDispElement item  = m_RenderList[index];
				int rendered = RenderItem(item);
				itemCount += rendered;
				
				if( ScrollNeeded) 
				{
					// The item that did not fit, or the one after the last drawn, becomes the next
					// to render while scrolling.
					m_StartIndex = index + rendered;
					break;
				}

				// count is the number already shown, so the loop stops once every item has been
				// drawn once and never wraps forever.
				if(( itemCount + count) >= m_RenderList.Count) break;

				index++;
				if( index >= m_RenderList.Count) index = 0;
			}
			if( itemCount > 0) m_Parent.Invalidate();
			return itemCount; 
		}

		/// <summary>
		/// scrolls the bitmap one pixel. Updates the visible dangling end. The caller is responsible for fixing the 
		/// disappearing end, if any.
		/// </summary>
		/// <param name="delta"></param>
		private void StepScroll( int delta)
		{
			IntPtr hdc = m_BufferedGraphics.Graphics.GetHdc();
			int w = m_Parent.ClientRectangle.Width + delta;
			int h = m_Parent.ClientRectangle.Height;
			
			if( m_ScrollerDirection == ScrollerDirection.Left)
				Tools.BitBlt(hdc, 0, 0, w, h, hdc, 1, 0, SRCCOPY);
			else
				Tools.BitBlt(hdc, MaxStringWidth - delta + 1, 0, w, h, hdc, MaxStringWidth - delta, 0, SRCCOPY);

			m_BufferedGraphics.Graphics.ReleaseHdc(hdc);
			m_Parent.Invalidate();
		}

		internal void DoScroll()
		{
			if( ScrollNeeded == false) return;

			// delta is how far the rendered text runs past the right edge; e.g. m_StartPoint.X
			// 512.3 with Right 500 gives 13. Below zero there is no hidden text left, so one more
			// item is drawn before scrolling resumes.
			int delta = (int) Math.Ceiling(m_StartPoint.X) - m_Parent.ClientRectangle.Right;
			if( delta < 0)
			{
				// We will need to scroll, but there is no room yet for more text. Add it.
				if( m_StartIndex >= m_RenderList.Count) m_StartIndex = 0;
				BarDispElement item = m_RenderList[m_StartIndex];
				RenderItem(item);
				m_Parent.Invalidate();
				m_StartIndex++; // the item to render next.
				DoDataChanged();
				return;
			}

			StepScroll(delta);
			// Each step moves the write position and every item location by one pixel, matching
			// the one-pixel blit.
			m_StartPoint.X -= 1; // next item.
			UpdateItemListLocations(1,0);
		}

		/// <summary>
		/// Returns whether the item lies within the client area.
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		private bool IsVisible( BarDispElement item)
		{
			Rectangle intersect = Rectangle.Intersect(m_Parent.ClientRectangle, item.Bounds);
			return ( !intersect.IsEmpty);
		}

		/// <summary>
		/// Returns the element in the render list which corresponds to the given ticker item ti.
		/// </summary>
		private BarDispElement GetBTickerItem( TickerItem ti) 
		{
			foreach( BarDispElement item in m_RenderList) 
			{
				if( item.TickerItem.Equals(ti)) return item;
			}
			
			return null;
		}

		/// <summary>
		/// Marks the element of the given ticker item as changed and redraws it when possible.
		/// </summary>
		/// <param name="ti"></param>
		internal void ItemDataChanged(TickerItem ti)
		{
			// Find the DisplayItem corresponding to this TickerItem.
			BarDispElement item = GetBTickerItem(ti);
			// .if null, the TickerItem was not added to the BarTicker.
			if( item == null) return;
			
			item.Changed = true;
			m_DataChanged = true;

			// If we are scrolling, the item will not be rendered here. It will be done later.
			if( ScrollNeeded && (m_Suspended == false)) return;
			
			DoDataChanged();
		}

		private void ResetLocationsFrom(int x)
		{
			foreach( BarDispElement item in m_RenderList)
			{
				if( item.Location.X >= x)
				{
					// Items are parked left of zero, outside the client area, so IsVisible and
					// GetHitItem ignore them until drawn again.
					item.Location = new PointF(-item.Size.Width - 2, 0);
				}
			}
		}

		private void DoDataChanged()
		{
			if( m_DataChanged == false) return;
			
			m_DataChanged = false;
			
			int endOfRenderedSegment = 0;
			int minNumber = 0;
			for( int n = 0; n < m_RenderList.Count; n++)
			{
				BarDispElement item = m_RenderList[n];
				if( IsVisible(item))
				{
					minNumber++;
					if( item.Changed)
					{
						endOfRenderedSegment = n;
						
						SizeF oldsize = item.Size;
						SizeF newsize = DrawItem(item);
						item.Changed = false;

						endOfRenderedSegment++; // the element rendered last.
						// When every item is visible there is nothing past this one to move.
						if( minNumber == m_RenderList.Count) break; // there is only one elemnt; stop.
						
						// A wider item would overlap its neighbour, so every item from its right
						// end on is moved off screen and drawn again from there.
						if( newsize.Width > oldsize.Width)
						{
							//reset all items following this one at location 0... so they will disappear.
							int endx = (int) (item.Location.X + item.Size.Width );
							
							// Reset to the first item...
							int nextIndex = n+1;
							if( nextIndex >= m_RenderList.Count) nextIndex = 0;
							
							item = m_RenderList[nextIndex];
							ResetLocationsFrom(endx);

							m_StartPoint.X = endx;

							DoRender(nextIndex, minNumber);
							return;
						} 
					} 
				}
				else
				{
					// An item that is not visible means the list does not fit on screen; after the
					// visible run has begun, the rest cannot be visible either.
					ScrollNeeded = true;
					if( minNumber > 0) break;
				}
			}
			if( endOfRenderedSegment > 0) m_Parent.Invalidate();
		}

		private void UpdateItemListLocations(int offsX, int offsY)
		{
			foreach( BarDispElement item in m_RenderList)
			{
				item.Offset(offsX,offsY);
			}

		}

		internal bool Suspended
		{
			get
			{
				return m_Suspended;
			}
			set
			{
				m_Suspended = value;
			}
		}

		/// <summary>
		/// Replaces the rendered items with the given ticker items and redraws.
		/// </summary>
		/// <param name="itemlist"></param>
		public void StartRendering(List<TickerItem> itemlist)
		{
			m_RenderList.Clear();
			
			foreach( TickerItem t in itemlist)
			{
				BarDispElement item = new BarDispElement(t);
				m_RenderList.Add(item);
			}
			
			Redraw();
		}

		/// <summary>
		/// Returns the ticker item at the given point, or null.
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		internal TickerItem GetHitItem(Point p)
		{
			if( m_ScrollerDirection == ScrollerDirection.Right)
			{
				// For Right the item locations are measured from the right edge, so the point is
				// mirrored before the test.
				p.X = m_Parent.Width - p.X;
			}

			foreach( BarDispElement item in m_RenderList)
			{
				if( item.Bounds.Contains(p)) return item.TickerItem;
			}

			return null;
		}
	}
}
