using System;
using System.Collections.Generic;
using Lanralin;
using Lanralin.Core;
using Lanralin.FinMath.Bond;

namespace Solvelin.Ace.UI
{
	/// <summary>The chart's source of one kind of data (history or intraday) for its items.</summary>
	public interface IChartDataManager : IDisposable
	{
		bool Active { get; set; }
		EasyChartDataManager DataManager { get; }
		void AddItem(ItemInfo item);
		bool RemoveItem(ItemInfo item);
		void ClearItems();
	}

	public delegate void StudyEventHandler(object sender, StudyEventArgs e);

	public delegate void StudyParamEventHandler(object sender, StudyParamEventArgs e);

	/// <summary>Told when the exchange's holidays change.</summary>
	public interface IHolidaysListener
	{
		void OnHolidaysUpdate();
	}

	/// <summary>
	/// The exchange's trading calendar for charts: the trade days ("ISR_TRADE") of the holidays file
	/// tlhol.xml, the one the core's bond manager reads, when the client's folders hold it.
	/// </summary>
	public class HolidaysManager
	{
		public static readonly HolidaysManager Instance = new HolidaysManager();

		private readonly List<IHolidaysListener> m_Listeners = new List<IHolidaysListener>();
		private BizDays m_TradeDays;

		public void Initialize()
		{
			string file = AceFile.Instance.GetFile(null, "tlhol.xml");
			if (file == null)
				return;
			var holidays = new BizDaysDictionary();
			holidays.LoadFromFile(file);
			m_TradeDays = holidays.GetDefaultTradeDays();
			IHolidaysListener[] listeners;
			lock (m_Listeners)
				listeners = m_Listeners.ToArray();
			foreach (IHolidaysListener listener in listeners)
				listener.OnHolidaysUpdate();
		}

		public bool IsHoliday(DateTime date)
		{
			return m_TradeDays != null && !m_TradeDays.IsBizDay(date);
		}

		public void RegisterListener(IHolidaysListener listener)
		{
			lock (m_Listeners)
				if (!m_Listeners.Contains(listener))
					m_Listeners.Add(listener);
		}

		public void UnRegisterListener(IHolidaysListener listener)
		{
			lock (m_Listeners)
				m_Listeners.Remove(listener);
		}
	}
}
