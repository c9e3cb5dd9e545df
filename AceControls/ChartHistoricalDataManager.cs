/*
 * Keeps historical chart data for a set of items by holding one subscription ("user") from the
 * core client per item and data kind. There are three maps: main-kind data per item, dividend data
 * per item, and extra kinds that base studies ask for, keyed by synthetic dummy items. Updates
 * come back through OnDataUpdate, because CreateUser sets this object as each user's listener. The
 * update's points are copied into EasyChartDataManager under the item or its dummy, then passed on
 * to the outer listener. All three maps are guarded by locking m_SqlList. Dummy items are built
 * once per item and id in static caches and can be mapped back with DummyToRealItem.
 */
using System;
using System.Collections.Generic;
using Lanralin;


using Lanralin.Core;
using Lanralin.CoreClient;
using Solvelin.Ace;
using FML;


namespace Solvelin.Ace.UI
{
	public class ChartHistoricalDataManager : IChartDataManager, ILanralinHistUpdatee
	{
		protected EasyChartDataManager m_DataManager;

		/// <summary>
		/// Main-kind subscriptions, one per item. This map is also the lock object for all three
		/// maps.
		/// </summary>
		private Dictionary<ItemInfo, ILanralinHistUser> m_SqlList;
		/// <summary>
		/// Dividend subscriptions, keyed by the same items as m_SqlList. One is added for each main
		/// item in PerformAddingItem.
		/// </summary>
		private Dictionary<ItemInfo, ILanralinHistUser> m_DivList;
		private Dictionary<ItemInfo, ILanralinHistUser> m_ExtraList;	// for more historical data, key: item(dummy), value: user

		private HistSqlDataKind m_DataKind = HistSqlDataKind.RealTime;

		/// <summary>
		/// 決定目前有沒有在運作，當啟動時才會真的發出網路要求。
		/// </summary>
		public bool Active
		{
			get { return m_Active; }
			// Pushes the new state to every existing subscription. CreateUser copies it onto later
			// ones.
			set
			{
				using (TimedLock.Lock(m_SqlList))
				{
					m_Active = value;

					foreach (ILanralinHistUser user in m_SqlList.Values)
					{
						user.Active = m_Active;
					}
					foreach (ILanralinHistUser user in m_DivList.Values)
					{
						user.Active = m_Active;
					}
					foreach (ILanralinHistUser user in m_ExtraList.Values)
					{
						user.Active = m_Active;
					}
				}
			}
		}
		/// <summary>
		/// 取得目前的主資料類型
		/// </summary>
		public HistSqlDataKind DataKind
		{
			get
			{
				return m_DataKind;
			}
			// Changing the kind re-subscribes every item. The item list is captured before
			// ClearMainItems empties it, and AddItem then creates new main and dividend users
			// under the new DataKind.
			set
			{
				if (m_DataKind == value)
					return;

				m_DataKind = value;

				ItemInfoList itemList = ItemsList;

				ClearMainItems();

				for (int i = 0; i < itemList.Count; i++)
				{
					AddItem(itemList[i]);
				}
			}
		}

		/// <summary>
		/// Under RealTime, the item's own subscription can report a different effective kind in
		/// RealDataKind, and that kind is returned. In every other case, and when the item has no
		/// RealTime user, the manager's DataKind is returned.
		/// </summary>
		public HistSqlDataKind GetItemRealDataKind(ItemInfo item)
		{
			HistSqlDataKind dk = DataKind;

			// 「即時」是其中一個特例。
			if (dk == HistSqlDataKind.RealTime)
			{
				using (TimedLock.Lock(m_SqlList))
				{
					ILanralinHistUser user;
					if (m_SqlList.TryGetValue(item, out user))
					{
						if (user.DataKind == HistSqlDataKind.RealTime)
						{
							return user.RealDataKind;
						}
					}
				}
			}

			return dk;
		}

		/// <summary>
		/// 填入 Base Study （第二類 Studies）資料類型的管理員。
		/// </summary>
		public BaseStudyHelper BaseStudyHelper
		{
			get { return m_BaseStudyHelper; }
			set
			{
				if (m_BaseStudyHelper == value)
					return;

				if (m_BaseStudyHelper != null)
				{
					m_BaseStudyHelper.AddStudy -= new StudyHelperEventHandler(BaseStudyHelper_AddStudy);
					m_BaseStudyHelper.RemoveStudy -= new StudyHelperEventHandler(BaseStudyHelper_RemoveStudy);
					m_BaseStudyHelper.TotalRefresh -= new EventHandler(m_BaseStudyHelper_TotalRefresh);
				}

				m_BaseStudyHelper = value;

				if (m_BaseStudyHelper != null)
				{
					m_BaseStudyHelper.AddStudy += new StudyHelperEventHandler(BaseStudyHelper_AddStudy);
					m_BaseStudyHelper.RemoveStudy += new StudyHelperEventHandler(BaseStudyHelper_RemoveStudy);
					m_BaseStudyHelper.TotalRefresh += new EventHandler(m_BaseStudyHelper_TotalRefresh);
				}
			}
		}


		private BaseStudyHelper m_BaseStudyHelper;


		ICoreClient m_CoreClient;
		ILanralinHistUpdatee m_Listener;


		/// <summary>
		/// These caches are static, so dummy items are shared by every instance and survive
		/// Dispose.
		/// </summary>
		static Dictionary<ItemInfo, Dictionary<string, ItemInfo>> m_DummyItemsList = new Dictionary<ItemInfo, Dictionary<string, ItemInfo>>();
		static Dictionary<ItemInfo, ItemInfo> m_DummyToItem = new Dictionary<ItemInfo, ItemInfo>();


		public ChartHistoricalDataManager(ICoreClient client, ILanralinHistUpdatee listener)
		{
			m_CoreClient = client;
			m_Listener = listener;
			// The helper is assigned before InitFirst. Its setter only hooks events, so it does
			// not touch the maps that InitFirst creates.
			this.BaseStudyHelper = new BaseStudyHelper();

			InitFirst();
		}

		/// <summary>
		/// 取得某檔股票於特定日期區間的股息。若該日期區間內沒有任何可用的資料（也包括系統不支援的日期局間在內）
		/// 、引數中的日期為空值，則回傳 null。
		/// 若要取得任何日期的股息，可以把 <paramref name="end"/> 設為 DateTime.MinValue。
		/// 若只有取得某天記錄的股息，那個日期可以填入為 <paramref name="start"/> 而 <paramref name="end"/> 為 DateTime.MinValue
		/// ， 或把兩者同時設為那個日期。
		/// </summary>
		/// <returns></returns>
		public ChartPointInfo GetItemRangeDateDividendInfo(ItemInfo item, DateTime start, DateTime end)
		{
			// A missing start date always returns null, even when end is set.
			if (start == DateTime.MinValue)
			{
				return null;
			}

			ChartPointInfoList dataList;
			using (TimedLock.Lock(m_SqlList))
			{
				ILanralinHistUser user;
				if (!m_DivList.TryGetValue(item, out user))
				{
					return null;
				}

				dataList = user.List;
			}

			if (dataList == null)
				return null;

			// end == MinValue selects the single-day mode: only a point exactly at start counts.
			bool oneDay = (end == DateTime.MinValue);
			double ret = double.NaN;
			DateTime retDate = DateTime.MinValue;

			for (int i = 0; i < dataList.Count; i++)
			{
				ChartPointInfo cpi = dataList[i];

				if (oneDay)
				{
					// Both modes stop early once a point passes the target date, so the scan
					// treats the list as sorted by ascending time.
					if (cpi.Time > start)
					{
						return null;
					}

					if (cpi.Time == start)
					{
						ret = cpi.Close;
						retDate = start;

						break;
					}
				}
				else
				{
					if (cpi.Time > end)
					{
						break;
					}

					// In range mode, non-NaN dividends inside [start, end] are summed and retDate
					// is the first match. For example, 0.5 at t1 and 0.7 at t2 give 1.2 dated t1.
					if (cpi.Time >= start && cpi.Time <= end && !double.IsNaN(cpi.Close))
					{
						if (double.IsNaN(ret))
						{
							ret = 0;
							retDate = cpi.Time;
						}

						ret += cpi.Close;
					}
				}
			}

			if (double.IsNaN(ret))
			{
				return null;
			}

			// The total fills all four price slots, with 0 as the last argument.
			return new ChartPointInfo(retDate, ret, ret, ret, ret, 0);
		}

		void BaseStudyHelper_AddStudy(object sender, StudyHelperArgs e)
		{
			if (e.DataKind == HistSqlDataKind.None)	// None 的情況不需回報給 Server 取得資料，因為這是「所有不同小區間」的意思。
				return;

			ItemInfo item = m_CoreClient.GetItemInfo(e.Symbol, "");

			if (item == null)
			{
				return;
			}

			// The symbol's name is registered with ItemC before the extra-data subscription is
			// created.
			ItemC.AddSymbolName(item.Symbol, item.Name);

			AddItemExtraData(item, e.DataKind);
		}


		void AddItemExtraData(ItemInfo item, HistSqlDataKind dk)
		{
			if (dk == HistSqlDataKind.None)
				return;
			if (item == null)
			{
				return;
			}
			string id = BaseStudyHelper.HistoricDataKindToId(dk);

			// The dummy for this item and kind is both the m_ExtraList key and the key under which
			// the points are stored. Because of the check below, each item and kind has at most
			// one extra subscription.
			ItemInfo dummy = GetDummyItem(item, id);

			using (TimedLock.Lock(m_SqlList))
			{
				// 判斷這個類型的資料，是否被相同類型的持續使用。
				if (m_ExtraList.ContainsKey(dummy))
				{
					return;
				}

				ILanralinHistUser user = CreateUser(item, dk);

				m_ExtraList.Add(dummy, user);
			}
		}


		void BaseStudyHelper_RemoveStudy(object sender, StudyHelperArgs e)
		{
			if (e.DataKind == HistSqlDataKind.None)
				return;

			ItemInfo item = m_CoreClient.GetItemInfo(e.Symbol, "");
			if (item == null)
				return;

			string id = BaseStudyHelper.HistoricDataKindToId(e.DataKind);
			RemoveExtraDataItem(GetDummyItem(item, id));
		}


		/// <summary>
		/// Unregisters the user, drops the map entry and clears the dummy's chart points. Returns
		/// false when the dummy is null or not subscribed.
		/// </summary>
		bool RemoveExtraDataItem(ItemInfo dummy)
		{
			if (dummy == null)
				return false;

			using (TimedLock.Lock(m_SqlList))
			{
				ILanralinHistUser user;
				if (m_ExtraList.TryGetValue(dummy, out user))
				{
					m_CoreClient.UnRegisterLanralinHistUser(user);
					m_ExtraList.Remove(dummy);
					m_DataManager.RemoveItem(dummy);
					return true;
				}
			}

			return false;
		}

		void RemoveExtraDataItems()
		{
			using (TimedLock.Lock(m_SqlList))
			{
				// The keys are copied first because RemoveExtraDataItem removes entries, and
				// changing a Dictionary while enumerating it throws.
				ItemInfo[] allItems = new ItemInfo[m_ExtraList.Keys.Count];
				m_ExtraList.Keys.CopyTo(allItems, 0);

				for (int i = 0; i < allItems.Length; i++)
				{
					RemoveExtraDataItem(allItems[i]);
				}
			}
		}


		void m_BaseStudyHelper_TotalRefresh(object sender, EventArgs e)
		{
			// A total refresh throws away every extra subscription and rebuilds them from the
			// helper's current symbols and required kinds. Unknown symbols and symbols with no
			// kind list are skipped.
			RemoveExtraDataItems();

			List<string> symbols = m_BaseStudyHelper.GetRequiredSymbols();

			for (int i = 0; i < symbols.Count; i++)
			{
				string symbol = symbols[i];
				ItemInfo item = m_CoreClient.GetItemInfo(symbol, "");
				if (item == null)
				{
					continue;
				}


				List<HistSqlDataKind> types = m_BaseStudyHelper.GetSymbolRequiredTypes(symbol);
				if (types == null)
				{
					continue;
				}

				for (int j = 0; j < types.Count; j++)
				{
					AddItemExtraData(item, types[j]);
				}
			}
		}


		void ProcessExtraDataChanged(ILanralinHistUser user, ItemInfo item, bool totalUpdate)
		{
			HistSqlDataKind dk = user.RealDataKind;
			
			using (TimedLock.Lock(m_SqlList))
			{
				string id = BaseStudyHelper.HistoricDataKindToId(user.DataKind);
				ItemInfo dummy = GetDummyItem(item, id);
				if (!m_ExtraList.ContainsKey(dummy))
				{
					return;
				}
				
				// The entry is replaced with the user that reported the change unless that user is a
				// main or dividend subscription, and that user's full list is loaded into the
				// dummy's points.
				if (!m_SqlList.ContainsValue(user) && !m_DivList.ContainsValue(user))
					m_ExtraList[dummy] = user;

				// The dummy's points are replaced wholesale with the user's full list rather than
				// merged.
				m_DataManager.ClearItemPoints(dummy);
				m_DataManager.AddPointsList(dummy, user.List);
			}

			// The outer listener is called after the lock is released.
			if (m_Listener != null)
				m_Listener.OnDataUpdate(user, totalUpdate);
		}


		private void InitFirst()
		{
			m_DataManager = new EasyChartDataManager();
			m_SqlList = new Dictionary<ItemInfo, ILanralinHistUser>();
			m_DivList = new Dictionary<ItemInfo, ILanralinHistUser>();
			m_ExtraList = new Dictionary<ItemInfo, ILanralinHistUser>();
		}


		public EasyChartDataManager DataManager
		{
			get { return m_DataManager; }
		}


		public ItemInfoList ItemsList
		{
			get
			{
				using (TimedLock.Lock(m_SqlList))
				{
					ItemInfoList ret = new ItemInfoList();
					foreach (var info in m_SqlList.Keys)
					{
						ret.Add(info);
					}

					return ret;
				}
			}
		}


		bool m_Active;



		public void AddItem(ItemInfo item)
		{
			using (TimedLock.Lock(m_SqlList))
			{
				if (m_SqlList.ContainsKey(item))
					return;

				PerformAddingItem(item);
			}
		}

		public bool RemoveItem(ItemInfo item)
		{
			using (TimedLock.Lock(m_SqlList))
			{
				if (!m_SqlList.ContainsKey(item))
				{
					return false;
				}

				// Removing an item also drops its dividend subscription and the dividend dummy's
				// points. Extra-kind subscriptions for the item stay; they are handled through the
				// study helper events.
				m_CoreClient.UnRegisterLanralinHistUser(m_SqlList[item]);
				m_SqlList.Remove(item);
				m_DataManager.RemoveItem(item);
					
				if (m_DivList.ContainsKey(item))
				{
					m_CoreClient.UnRegisterLanralinHistUser(m_DivList[item]);
					m_DivList.Remove(item);
				}

				ItemInfo dummy = GetDummyItem(item, StudiesManager.DividendStudyName);
				m_DataManager.RemoveItem(dummy);


				return true;
			}
		}

		public void ClearItems()
		{
			using (TimedLock.Lock(m_SqlList))
			{
				ClearMainItems();

				ClearKindItems(m_ExtraList);
			}
		}


		private void ClearMainItems()
		{
			using (TimedLock.Lock(m_SqlList))
			{
				// The keys are snapshotted because RemoveItem removes from m_SqlList during the
				// loop.
				ItemInfo[] all = new ItemInfo[m_SqlList.Count];

				m_SqlList.Keys.CopyTo(all, 0);

				for (int i = 0; i < all.Length; i++)
					RemoveItem(all[i]);
			}
		}

		private void ClearKindItems(Dictionary<ItemInfo, ILanralinHistUser> list)
		{
			using (TimedLock.Lock(m_SqlList))
			{
				// 最後清掉所有資料類型之 Item 資料。
				foreach (ItemInfo i in list.Keys)
				{
					// Entries are removed from the map only after the loop, with Clear, so
					// enumeration is not disturbed.
					m_DataManager.RemoveItem(i);
					m_CoreClient.UnRegisterLanralinHistUser(list[i]);
				}

				list.Clear();
			}
		}


		public void Dispose()
		{
			if (m_BaseStudyHelper != null)
			{
				m_BaseStudyHelper.AddStudy -= new StudyHelperEventHandler(BaseStudyHelper_AddStudy);
				m_BaseStudyHelper.RemoveStudy -= new StudyHelperEventHandler(BaseStudyHelper_RemoveStudy);
				m_BaseStudyHelper.TotalRefresh -= new EventHandler(m_BaseStudyHelper_TotalRefresh);
			}

			// The events are unhooked before data is cleared, so a late study change cannot add
			// new subscriptions.
			m_DataManager.ClearAllItemsPoints();
			ClearItems();
			m_DataManager = null;
		}
		public event EventHandler DataChanged = null;

		#region Helper
		private void PerformAddingItem(ItemInfo item)
		{
			using (TimedLock.Lock(m_SqlList))
			{
				// The main user takes the current DataKind, and a dividend subscription is added
				// for the same item.
				ILanralinHistUser history = CreateUser(item, DataKind);
				m_SqlList.Add(item, history);

				GetDividend(item);
			}
		}

		private ILanralinHistUser CreateUser(Item item, HistSqlDataKind dk)
		{
			// The user is created with an empty string, the Normal trade stage and MinValue for
			// both dates. It reports back to this object, takes the current Active state and is
			// registered with the core client.
			ILanralinHistUser user = m_CoreClient.CreateLanralinHistUser(item, dk, "", TradeStage.Normal, DateTime.MinValue, DateTime.MinValue);
			user.m_Listener = this;
			user.Active = this.Active;
			m_CoreClient.RegisterLanralinHistUser(user);

			return user;
		}

		private void GetDividend(ItemInfo item)
		{
			using (TimedLock.Lock(m_SqlList))
			{
				if (m_DivList.ContainsKey(item))
				{
					return;
				}

				ILanralinHistUser user = CreateUser(item, HistSqlDataKind.Dividend);

				m_DivList.Add(item, user);
			}
		}


		public void OnDataUpdate(ILanralinHistUser user, bool totalUpdate)
		{
			ItemInfo item = m_CoreClient.GetItemInfo(user.Item.Symbol, "");
			if (item == null)
			{
				return;
			}
			bool contains = false;


			// Dividend updates are processed only while the item is still tracked. Other updates
			// are processed only when they match the current DataKind, so updates from users of a
			// previous kind are ignored.
			if (user.DataKind == HistSqlDataKind.Dividend)
			{
				using (TimedLock.Lock(m_SqlList))
				{
					contains = m_DivList.ContainsKey(item);
				}

				if (contains)
				{
					ProcessDividendDataChanged(user, item, totalUpdate);
				}
			}
			else
			{
				using (TimedLock.Lock(m_SqlList))
				{
					contains = m_SqlList.ContainsKey(item);
				}

				if (contains && user.DataKind == DataKind)
				{
					ProcessItemDataChanged(user, item, totalUpdate);
				}
			}

			// The same update is also checked against the extra subscriptions. An update can
			// therefore go through both paths, and the outer listener is then called once per
			// path.
			using (TimedLock.Lock(m_SqlList))
			{
				string id = BaseStudyHelper.HistoricDataKindToId(user.DataKind);
				ItemInfo dummy = GetDummyItem(item, id);
				contains = m_ExtraList.ContainsKey(dummy);
			}

			if (contains)
			{
				ProcessExtraDataChanged(user, item, totalUpdate);
			}
		}


		public void OnDataTimeOut(ILanralinHistUser user)
		{
			using (TimedLock.Lock(m_SqlList))
			{
				ItemInfo item = m_CoreClient.GetItemInfo(user.Item.Symbol, "");

				// A timeout is passed on only when the user's item is still tracked as a main,
				// dividend or extra-kind subscription.
				bool contains = m_SqlList.ContainsKey(item) || m_DivList.ContainsKey(item);

				if (!contains)
				{
					string id = BaseStudyHelper.HistoricDataKindToId(user.DataKind);
					ItemInfo dummy = GetDummyItem(item, id);
					contains = m_ExtraList.ContainsKey(dummy);
				}

				if (!contains)
				{
					return;
				}
			}


			if (m_Listener != null)
				m_Listener.OnDataTimeOut(user);
		}


		private void ProcessItemDataChanged(ILanralinHistUser user, ItemInfo item, bool totalUpdate)
		{
			using (TimedLock.Lock(m_SqlList))
			{
				if (!m_SqlList.ContainsKey(item))
				{
					return;
				}

				// Main-item points are replaced with the user's complete list on every update.
				m_DataManager.ClearItemPoints(item);
				m_DataManager.AddPointsList(item, user.List);
			}

			if (m_Listener != null)
				m_Listener.OnDataUpdate(user, totalUpdate);
		}

		private void ProcessDividendDataChanged(ILanralinHistUser user, ItemInfo item, bool totalUpdate)
		{
			if (user == null)
				return;

			if (user.DataKind != HistSqlDataKind.Dividend || user.List == null)
				return;
			ChartPointInfoList sqlList = null;
			using (TimedLock.Lock(m_SqlList))
			{
				// Dividends are aligned to main bars, so they are processed only when both
				// subscriptions exist. The reporting user replaces the stored dividend user.
				if (!m_DivList.ContainsKey(item) || !m_SqlList.ContainsKey(item))
				{
					return;
				}
				m_DivList[item] = user;
				sqlList = m_SqlList[item].List;
			}

			// Without main bars nothing can be aligned, so the dividend user's list and date range
			// are emptied and nothing is stored.
			if (sqlList == null || sqlList.Count == 0)
			{
				// 清空資料。
				user.List.Clear();
				user.StartDate = DateTime.MinValue;
				user.EndDate = DateTime.MinValue;
				return;
			}

			ChartPointInfoList divList = user.List;

			ChartPointInfoList modified = new ChartPointInfoList();
			// Builds exactly one point per main bar by matching each bar's Time against every
			// dividend point. For 3 bars with a dividend of 0.5 at bar 2's time, the result is
			// all-NaN, then that bar's time with its High and 0.5 in the next three slots, then
			// all-NaN.
			for (int i = 0; i < sqlList.Count; i++)
			{
				ChartPointInfo sqlInfo = sqlList[i];
				ChartPointInfo divInfo = null;
				for (int j = 0; j < divList.Count; j++)
				{
					ChartPointInfo cpi = divList[j];
					// Low 不能用，會發生怪事。
					if (sqlInfo.Time == cpi.Time && !double.IsNaN(cpi.Close))
					{
						divInfo = new ChartPointInfo(sqlInfo.Time, sqlInfo.High, cpi.Close, cpi.Close, cpi.Close, double.NaN);
						break;
					}
				}
				if (divInfo == null)
				{
					// A bar with no non-NaN dividend at its time gets an all-NaN point, which
					// keeps the series the same length as the main bars.
					divInfo = new ChartPointInfo(sqlInfo.Time, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
				}
				modified.Add(divInfo);
			}

			ItemInfo dummy = GetDummyItem(item, StudiesManager.DividendStudyName);
			using (TimedLock.Lock(m_SqlList))
			{
				m_DataManager.ClearItemPoints(dummy);
				m_DataManager.AddPointsList(dummy, modified);
			}

			if (m_Listener != null)
				m_Listener.OnDataUpdate(user, totalUpdate);
		}


		static ItemInfo CreateDummyItem(string symbol, string caption, ItemInfo baseItem)
		{
			return new ItemInfo(symbol, caption, baseItem.ItemType);
		}


		private static ItemInfo GetDummyItem(ItemInfo item, string id)
		{
			// The id is lowercased, so ids that differ only in case share one dummy.
			id = id.ToLower();
			Dictionary<string, ItemInfo> list;
			if (!m_DummyItemsList.TryGetValue(item, out list))
			{
				list = new Dictionary<string, ItemInfo>();
				m_DummyItemsList.Add(item, list);
			}

			ItemInfo ret;
			if (list.TryGetValue(id, out ret))
			{
				return ret;
			}

			// The dummy's symbol and caption are built by ItemC.GetInternalFormulaCode from the
			// real item's symbol and name plus the id, and it keeps the real item's type. It is
			// cached per item and id and entered in the reverse map.
			ret = CreateDummyItem(ItemC.GetInternalFormulaCode(item.Symbol, id), ItemC.GetInternalFormulaCode(item.Name, id), item);
			list.Add(id, ret);
			if (!m_DummyToItem.ContainsKey(ret))
			{
				m_DummyToItem.Add(ret, item);
			}


			return ret;
		}

		static public ItemInfo DummyToRealItem(ItemInfo dummy)
		{
			ItemInfo ret;
			
			// Returns null for a null dummy or for an item that was never produced by
			// GetDummyItem.
			return dummy != null && m_DummyToItem.TryGetValue(dummy, out ret) ? ret : null;
		}
		#endregion
	}
}
