using System;
using System.Collections.Generic;
using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Represents a collection of ticker elements (caused by AceControls library attached to the application).
	/// </summary>
	public class TickerList : List<TickerItemBase>
	{
		/// <summary>
		/// Static, so the limit is shared by every TickerList in the process.
		/// </summary>
		static int m_MaxItems = 25;			/// Represents the maximum count of items is possible to hold in the list. When the limit is reached, some items will be omitted when adding a new.
		int m_CurrentItemId;				/// A current item id.

		/// <summary>
		/// Gets or sets the maximum count of items to hold in the list. When the limit is reached, some items will be omitted when adding a new.
		/// </summary>
		public static int MaxItems
		{
			get { return m_MaxItems; }
			set { m_MaxItems = value; }
		}

		internal int LastItemId
		{
			get
			{
				// Returns 0 for an empty list or when all Ids are negative.
				int id = 0;

				foreach (TickerItemBase item in this)
					if (id < item.Id) id = item.Id;

				return id;
			}
		}
		internal bool ReplaceExistingItems
		{
			get;set;			
		}

		/// <summary>
		/// Removes all <see cref="TickerItem"/>'s for the specified <see cref="Item"/>.
		/// </summary>
		/// <param name="item">The <see cref="Item"/> to remove.</param>
		public void DeleteItem(Item item)
		{
			List<TickerItem> itemsToRemove = new List<TickerItem>();

			lock (this)
			{
				foreach (TickerItemBase it in this)
				{
					TickerItem tickitem = it as TickerItem;
					if (tickitem == null) continue;

					if (tickitem.Item.Equals(item)) itemsToRemove.Add(tickitem);
				}

				foreach (TickerItem it in itemsToRemove)
					this.Remove(it);
			}
		}

		TickerItem GetTickerItem(Item item)
		{
			TickerItem rez = null;

			foreach (TickerItemBase it in this)
			{
				TickerItem tickitem = it as TickerItem;

				if (tickitem != null && tickitem.Item != null && tickitem.Item.Equals(item))
				{
					if (rez == null)
					{
						rez = tickitem;
					}
					else
					{
						// Merges later duplicates into the first one found, so the first keeps its
						// position but takes the latest values, Id and time.
						rez.UpdateFrom(tickitem);
						rez.Id = tickitem.Id;
						rez.UpdTime = tickitem.UpdTime;
					}
				}
			}

			return rez;
		}
		void CompactList()
		{
			List<Item> items = new List<Item>();
			List<TickerItemBase> newlist = new List<TickerItemBase>();

			bool compact = false;

			foreach (TickerItemBase item in this)
			{
				TickerItem tickitem = item as TickerItem;
				if (tickitem == null)
					newlist.Add(item);
				else
				{
					if (!items.Contains(tickitem.Item))
						items.Add(tickitem.Item);
					else
						compact = true;
				}
			}

			// Without duplicates there is nothing to merge, so the list is left as is.
			if (!compact) return;

			foreach (Item it in items)
			{
				TickerItem item = GetTickerItem(it);

				if (item == null)
				{
					AceLogger.WriteError("Cant add item to Ticker. Item={0}", it != null ? it.FullSymbol : "null");

					if(System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
				}
				// Text items are moved ahead of all ticker items in the rebuilt list; each
				// distinct Item then appears once.
				if (item != null) newlist.Add(item);
			}

			this.Clear();
			foreach (TickerItemBase item in newlist)
				this.Add(item);
		}

		//internal methods
		internal void AddTextItem(TextTickerItem it)
		{
			lock (this)
			{
				// Contains uses Equals, so a text item with the same From and Title as one already
				// held is dropped.
				if (this.Contains(it)) return;

				// Text items simply evict the oldest entry, whatever its kind.
				if (this.Count >= MaxItems)
					this.RemoveAt(0);

				it.Id = m_CurrentItemId++;
				this.Add(it);
			}
		}
		internal void AddTickerItem(TickerItem it)
		{
			lock (this)
			{
				if (ReplaceExistingItems)
				{
					// With replacement on, the new item takes the old one's slot and Id, so its
					// screen order is kept and the counter does not advance.
					for (int i = 0; i < this.Count; i++) 
					{
						TickerItem existing = this[i] as TickerItem;
						if (existing != null && existing.Item != null && existing.Item.Equals(it.Item))
						{
							it.Id = existing.Id;
							it.UpdTime = DateTime.Now;
							this[i] = it;

							return;
						}
					}
				}

				// First try to free room by merging duplicates; only if still full is the oldest
				// ticker item dropped, and text items are never evicted here.
				if (this.Count >= MaxItems) CompactList();

				if (this.Count >= MaxItems)
					for (int i = 0; i < this.Count; i++)
						if (this[i] is TickerItem)
						{
							this.RemoveAt(i);
							break;
						}

				it.Id = m_CurrentItemId++;
				it.UpdTime = DateTime.Now;
				this.Add(it);
			}
		}

		internal int GetCountFrom(int id)
		{
			int rez = 0;
			lock (this)
			{
				foreach (TickerItemBase val in this)
					if (val.Id >= id) rez++;
			}
			return rez;
		}
		internal TimeSpan GetDelayFrom(int id)
		{
			lock (this)
			{
				foreach (TickerItemBase val in this)
					if (val.Id >= id) return DateTime.Now - val.UpdTime;
			}

			return new TimeSpan(0);
		}
		internal List<TickerItemBase> GetListFrom(int id)
		{
			List<TickerItemBase> rez = new List<TickerItemBase>();

			lock (this)
			{
				foreach (TickerItemBase val in this)
					if (val.Id >= id) rez.Add(val);
				// The whole list is cleared, including items below id, so each call hands over and
				// empties the contents.
				this.Clear();
			}

			return rez;
		}

		internal void ClearTickerItems()
		{
			List<TickerItemBase> itemsToRemove = new List<TickerItemBase>();
			
			lock(this)
			{
				foreach (TickerItemBase it in this)
					if (it is TickerItem)
						itemsToRemove.Add(it);

				foreach (TickerItemBase it in itemsToRemove)
					this.Remove(it);
			}
		}
		internal void DeleteDelayedItems(int delay)
		{
			List<TickerItemBase> itemsToRemove = new List<TickerItemBase>();
			DateTime now = DateTime.Now;

			lock (this)
			{
				foreach (TickerItemBase it in this)
					if (it is TickerItem)
						if ((now - it.UpdTime).TotalSeconds > delay)
							itemsToRemove.Add(it);

				foreach (TickerItemBase item in itemsToRemove)
					this.Remove(item);
			}
		}
	}
}
