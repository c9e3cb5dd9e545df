/*
 * Fetches spreadsheet function results from the core on a background thread and serves them from a
 * cache. Registered suppliers add pending calls through FillRequest, and the loop sends them in
 * one batch. Parsed answers are stored in m_DataCache and handed back through OnDataReceived.
 * GetData only reads that cache, so a caller sees "#NotArrived" until a later cycle fills it, and
 * WakeupGettingData cuts the wait between cycles short.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Lanralin.Core;
using System.Threading;
using FensaVio;

namespace Lanralin.CoreClient
{
	public class GetSpreadDataHelper
	{
		private Thread m_Thread;
		private AutoResetEvent m_GetDataEvent = new AutoResetEvent(false);
		/// <summary>
		/// Keyed by function, arguments and cell context; LastAccess is stamped when a result
		/// arrives, not when GetData reads it.
		/// </summary>
		private ConcurrentDictionary<SpreadFuncInfo, SpreadResult> m_DataCache = new ConcurrentDictionary<SpreadFuncInfo, SpreadResult>();
		private HashSet<ISpreadDataSupplier> m_DataSpreads = new HashSet<ISpreadDataSupplier>();
		private int m_ReqFromCoreCount = 1000;
		private int m_Idle = 500;
		private DateTime m_LastCleanTime;

		internal GetSpreadDataHelper()
		{
			m_Thread = new Thread(dowork);
			m_Thread.IsBackground = true;
			m_Thread.Name = "GetSpreadDataThread";
			m_Thread.Start();
		}

		public void RegisterDataUser(ISpreadDataSupplier user)
		{
			lock (m_DataSpreads)
				m_DataSpreads.Add(user);
		}

		public void UnRegisterDataUser(ISpreadDataSupplier user)
		{
			lock (m_DataSpreads)
				m_DataSpreads.Remove(user);
		}

		internal object GetData(string func, string cellContext, string[] args)
		{
			var key = new SpreadFuncInfo(func, args, cellContext);
			SpreadResult res;
			// Entries older than 30 seconds read as missing, even before CleanDataCache removes
			// them.
			if (!m_DataCache.TryGetValue(key, out res)
				|| (DateTime.Now-res.LastAccess).TotalSeconds > 30)
			{
				
				return "#NotArrived";
			}
			return res.Result; 
		}

		class SpreadFillInfo
		{
			public SpreadFillInfo(ISpreadDataSupplier spread, IDataIndexRange idxRange)
			{
				Spread = spread;
				IdxRange = idxRange;
			}

			public ISpreadDataSupplier Spread { get; private set; }
			public IDataIndexRange IdxRange { get; private set; }
		}

		/// <summary>
		/// Clamped to at least 100: setting 40 stores 100.
		/// </summary>
		public int ReqFromCoreCount { get { return m_ReqFromCoreCount; } set { m_ReqFromCoreCount = Math.Max(100, value); } }
		private void dowork()
		{
			// Read once when the thread starts, so later changes to ReqFromCoreCount do not affect
			// this loop.
			var reqFromCoreCount = ReqFromCoreCount;
			var sw = Stopwatch.StartNew();
			m_LastCleanTime = DateTime.Now;
			for (; ;)
			{
				sw.Restart();
				
				var spreads = new List<ISpreadDataSupplier>();
				lock (m_DataSpreads)
				{
					// Oldest LastFullReqTime comes first, which decides who gets room when the
					// batch limit below is reached.
					spreads.AddRange(m_DataSpreads.Where(x => x.IsActive).OrderBy(x => x.LastFullReqTime));
				}

				var reqFuncs = new List<SpreadFuncInfo>();
				var tmpSpreadsByReq = new List<SpreadFillInfo>();
				bool reqPartFill = false;
				for (int i = 0; i < spreads.Count; i++)
				{
					var missingIdxRange = spreads[i].FillRequest(reqFuncs, reqFromCoreCount);
					reqPartFill |= spreads[i].ReqDataPartFill;
					if (!missingIdxRange.IsEmpty)
						tmpSpreadsByReq.Add(new SpreadFillInfo(spreads[i], missingIdxRange));
					// The limit is checked only after a whole supplier has filled, so how far the
					// batch can pass it depends on FillRequest.
					if (reqFuncs.Count >= reqFromCoreCount)
						break;
				}
				try
				{
					SpreadFuncInfo[] reqFuncArr = reqFuncs.ToArray();
					string[] reqResults = CoreClient.Instance.GetSpreadSheetDataInternal(reqFuncArr);
					if (reqResults != null && reqResults.Length == reqFuncArr.Length)
					{
						var notInCache = CoreResult.NotInCache.ToString();

						object[] resArr = new object[reqResults.Length];
						for (int r_i = 0; r_i < reqResults.Length; r_i++)
						{
							// NotInCache answers leave a null slot in resArr and leave the cache
							// untouched.
							if (reqResults[r_i] == notInCache)
								continue;
							object parsedValue = null;
							// Text that TryParseBlind cannot parse is kept as the raw string.
							if (!FensaVio.Misc.TryParseBlind(reqResults[r_i], out parsedValue))
								parsedValue = reqResults[r_i];
							resArr[r_i] = parsedValue;
							SpreadFuncInfo funcinfo = reqFuncArr[r_i];
							SpreadResult res;
							if (!m_DataCache.TryGetValue(funcinfo, out res))
							{
								res = new SpreadResult();
								m_DataCache[funcinfo] = res;
							}
							res.Result = parsedValue;
							res.LastAccess = DateTime.Now;
						}
						for (int spreadInd = 0; spreadInd < tmpSpreadsByReq.Count; spreadInd++)
						{
							tmpSpreadsByReq[spreadInd].Spread.OnDataReceived(reqFuncArr, resArr, tmpSpreadsByReq[spreadInd].IdxRange);
						}
					}
				}
				catch { }
				if ((DateTime.Now - m_LastCleanTime).TotalSeconds >= 20)
				{
					CleanDataCache();
					m_LastCleanTime = DateTime.Now;
				}
				// With m_Idle 500 and a cycle of 120 ms, the thread waits 380 ms; a 480 ms cycle
				// or a partial-fill request gives 50 ms.
				int idle = m_Idle - (int)sw.ElapsedMilliseconds;
				if (idle < 50 || reqPartFill)
					idle = 50;
				m_GetDataEvent.WaitOne(idle);
				
			}
		}

		private void CleanDataCache()
		{
			SpreadResult res;
			m_DataCache.Keys.Where(k => (DateTime.Now - m_DataCache[k].LastAccess).TotalSeconds >= 30).ToList().ForEach(k => m_DataCache.TryRemove(k, out res));
		}

		public void WakeupGettingData()
		{
			try
			{
				if (m_GetDataEvent != null)
				{
					m_GetDataEvent.Set();
				}
			}
			catch
			{; }
		}
	}

	public class SpreadValue
	{
		public SpreadValue()
		{
			Value = "#NotArrived";
			RecalcNum = 0;
		}

		public object Value { get; set; }
		public int RecalcNum { get; set; }
	}
}
