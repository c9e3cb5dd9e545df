/*
 * Plain data holders: CoreObject pairs a symbol with its core client, and ClusterUpdates carries a
 * row count plus the changed cells. Each cell has its row, column, item, field, new and previous
 * value, and stance.
 */
using System.Collections.Generic;
using ac = Lanralin.Core;
using Lanralin.Core;

namespace Lanralin.CoreClient
{
	public class CoreObject
	{
		#region Fields
		#region m_Core
		protected ICoreClient m_Core;
		#endregion // m_Core
		#endregion // Fields

		#region Constructors
		internal CoreObject(string symbol, ICoreClient core)
		{
			this.m_Core = core;
			this.Symbol = symbol;
		}
		#endregion // Constructors

		#region Public Properties
		public string Symbol { get; internal set; }
		#endregion // Public Properties
	}

	public class ClusterCellUpdate
	{
		public int RowIndex;
		public ac.Item Item;
		public int ColumnIndex;
		public ac.Field Field;
		public string Value;
		public string PrevValue;
		public StanceValue Stance;
	}

	public class ClusterUpdates
	{
		public List<ClusterCellUpdate> Cells;
		public int RowsCount;
	}
}
