using System;
using System.Drawing;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Provides the base class for the <see cref="TickerItem"/> and <see cref="TextTickerItem"/> classes.
	/// </summary>
	public class TickerItemBase
	{
		/// <summary>
		/// Location and Size are screen placement data set by the ticker display; Id orders items
		/// for the GetXxxFrom queries in TickerList.
		/// </summary>
		Point m_Location;
		Size m_Size;
		int m_Id;
		DateTime m_UpdTime;

		/// <summary>
		/// For internal use. Contains current location on the ticker at which the item is displayed.
		/// </summary>
		public virtual Point Location
		{
			get { return m_Location; }
			set { m_Location = value; }
		}
		/// <summary>
		/// For internal use. Contains current size on the ticker at which the item is displayed.
		/// </summary>
		public virtual Size Size
		{
			get { return m_Size; }
			set { m_Size = value; }
		}
		/// <summary>
		/// Gets or sets the unique <i>Id</i> of the item to be displayed on the ticker.
		/// </summary>
		public int Id
		{
			// TickerList assigns Id from its own running counter on add, overwriting any value set
			// by the caller.
			get { return m_Id; }
			set { m_Id = value; }
		}
		/// <summary>
		/// Gets or sets the last update time.
		/// </summary>
		public DateTime UpdTime
		{
			get { return m_UpdTime; }
			set { m_UpdTime = value; }
		}
	}
}
