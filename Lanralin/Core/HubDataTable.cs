using System;
using System.Collections.Generic;
using System.IO;

namespace Lanralin.Core
{
	/// <summary>
	/// Holds one shared table as a byte image plus a numbered list of the updates made since.
	/// Client instances only advance the counter. Server instances also keep each update so a
	/// caller can fetch just the updates it missed.
	/// </summary>
	public class HubDataTable
	{
		protected string m_Name;
		protected bool m_IsClient;
		private ExternalProvider m_Owner;

		/// <summary>
		/// Guards the image, the counters, the update list and the counter-to-index dictionary. All
		/// of these must change together.
		/// </summary>
		private object m_SyncObj = new object();
		private byte[] m_TableImage = new byte[0];
		private DateTime m_ImageTime = DateTime.MinValue;
		protected int m_ImageUpdateCounter = -1;
		private int m_LastUpdate = -1;

		/// <summary>
		/// Kept in ascending Counter order, because AddUpdate only appends a higher counter. The
		/// range checks and the scans below depend on that order.
		/// </summary>
		private List<HubUpdate> m_CurrUpdates = new List<HubUpdate>();
		/// <summary>
		/// Maps an update counter to its index in m_CurrUpdates. It must be rebuilt whenever items
		/// are removed from the front of the list.
		/// </summary>
		private Dictionary<int, int> m_UpdatesCounterDictionary = new Dictionary<int, int>();

		protected string m_DataTableAsString;
		public const int MaxUpdates = 80000;
		private const int RemoveUpdatesNum = 5000;

		public HubDataTable(string name, ExternalProvider provider, MemoryStream stream, DateTime update, int counter)
		{
			m_Name = name;
			m_Owner = provider;
			m_TableImage = ReadFully(stream);
			m_ImageTime = update;
			m_ImageUpdateCounter = counter;
			// A client starts counting from the counter its image was taken at, so the next
			// AddUpdate produces counter + 1.
			m_LastUpdate = m_ImageUpdateCounter;
			m_IsClient = true;
			Logger.WriteInfo("new (client) HubDataTable {0}:{1} created ok with time {2} and counter {3}", m_Owner.GetName(), name, update, counter);
		}

		public HubDataTable(string name, ExternalProvider provider)
		{
			m_Name = name;
			m_Owner = provider;
			m_IsClient = false;
			Logger.WriteInfo("new (server) HubDataTable {0}:{1} created ok", m_Owner.GetName(), name);
		}

		public string Name { get { return m_Name; } }
		public int LastUpdate { get { return m_LastUpdate; } }
		public DateTime LastUpdateTime { get; private set; }
		public int ImageUpdateCounter { get { return m_ImageUpdateCounter; } }
		public DateTime ImageTime { get { return m_ImageTime; } }
		public long ImageLength { get { return m_TableImage != null ? m_TableImage.Length : -1; } }

		public int CurrUpdatesCount { get { return m_CurrUpdates.Count; } }

		/// <summary>
		/// Returns DateTime.MinValue when the counter is not held in the list.
		/// </summary>
		public DateTime GetUpdateTime(int upd)
		{
			lock (m_SyncObj)
			{
				int idx = -1;
				if (m_UpdatesCounterDictionary.TryGetValue(upd, out idx))
				{
					return m_CurrUpdates[idx].Time;
				}
				else
				{
					// The slow path scans from the newest update backwards. It stops as soon as it
					// passes below upd, because the list is ascending.
					for (int i = m_CurrUpdates.Count - 1; i >= 0; --i)
					{
						HubUpdate hu = m_CurrUpdates[i];
						if (hu.Counter == upd)
							return hu.Time;
						else if (hu.Counter < upd)
							break;
					}
				}
			}
			return DateTime.MinValue;
		}

		/// <summary>called by server handler</summary>
		public bool SetUpdateEvent()
		{
			// this is ok for re other hub
			bool ret = m_Owner.CoreServer.SetHubUpdateEvent();
			// this is for his tables events
			return m_Owner.HubTables.SetEvent(m_Name);
		}

		/// <summary>by client handler - to register/unregister for this hub/{table}</summary>
		public bool RegisterUpdateEvent(string client)
		{
			return m_Owner.HubTables.RegisterEvent(m_Name, client);
		}

		/// <summary>by client handler - to register/unregister for this hub/{table}</summary>
		public bool UnRegisterUpdateEvent(string client)
		{
			return m_Owner.HubTables.UnRegisterEvent(m_Name, client);
		}

		/// <summary>Wait for update event for ms milliseconds</summary>
		public bool WaitUpdateEvent(string client, int ms)
		{
			return m_Owner.HubTables.WaitEvent(m_Name, client, ms);
		}

		#region Get Data Stream and Update Tickers Stream

		/// <summary>
		/// Local use/((re)create image if need)
		///      
		///  SERVER: hubclient - need it after get updates overflow (resetUpdates -> from handler)
		///  CLIENT: hubclient - new image or provide - or update 
		/// 
		/// In CLIENT may called from the hub client updater (resetUpdates true - to clear the updates 
		/// from the time the image is provided)
		/// 
		/// Will always provide a coherent image! could be as different as counter and provided updates
		/// for example: image is taken, 500 updates since - now will reset updates (because requested)
		/// if something added (or not) during the provission - at the end, will reset (if need) to image time - i.e. +-t
		/// </summary>
		public byte[] GetTableImage(bool resetUpdates = false)
		{
			int lastUpdate = -1;
			lock (m_SyncObj)
			{
				// The early exit applies only when this core is not running in Server mode. There
				// it hands back the stored image as is, without refreshing it.
				if (resetUpdates && m_TableImage != null && ((m_Owner.CoreServer.HubMode & CoreHubMode.Server) == 0))
					return m_TableImage;

				// The cached image is reused only while it is under 5 minutes old and the retained
				// updates still reach back to the image counter (the oldest is not newer than it), so
				// the updates after the image can follow it.
				if (m_TableImage != null && m_ImageTime.AddMinutes(5) > DateTime.Now)
				{
					if (m_CurrUpdates.Count == 0 || (m_CurrUpdates.Count > 0 && m_CurrUpdates[0].Counter <= m_ImageUpdateCounter))
					{
						return m_TableImage;
					}
				}
				// The counter is captured before the new image is read. The image may therefore
				// already contain some updates above this counter. A client replaying from this
				// counter might apply those again, but it will never skip one.
				lastUpdate = m_LastUpdate;
			}

			DateTime dt = DateTime.Now;
			byte[] hubImage = null;
			try
			{
				// The read runs outside the lock, so AddUpdate is not blocked while the data
				// stream is copied.
				MemoryStream ms = m_Owner.GetDataMemory(m_Name);
				if (ms == null)
				{
					AceLogger.WriteError("HubDataTable.GetTableImage - null stream");
					return null;
				}
				hubImage = ReadFully(ms);
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, "exception in HubDataTable.GetTableImage in GetDataMemory");
				hubImage = null;
			}

			if (hubImage == null)
			{
				AceLogger.WriteError("HubDataTable.GetTableImage - null image");
				return null;
			}

			lock (m_SyncObj)
			{
				m_TableImage = hubImage;
				m_ImageTime = dt;
				m_ImageUpdateCounter = lastUpdate;

				// check if we should reset updates - not ok (because we provided image from bg, and updates already happened
				// so reset the updates and reset the update counter - else we will got old updates by GetUpdatesCount
				// (i.e. start the update counter correctly) 
				if (m_CurrUpdates.Count > 0)
				{
					// If the retained updates no longer join up with the captured counter, they
					// are cleared. Otherwise GetUpdatesCount would report counts from a sequence
					// that has a gap.
					if (m_CurrUpdates[0].Counter > lastUpdate + 1 || m_CurrUpdates[m_CurrUpdates.Count - 1].Counter < lastUpdate)
					{
						resetUpdates = true;
					}
				}
				if (resetUpdates)
				{
					Logger.WriteVerbose("HubDataTable {0}.{1} - GetDataTableStream: clearing updates for hubclient", m_Owner.GetName(), m_Name);
					m_CurrUpdates.Clear();
					m_UpdatesCounterDictionary.Clear();
				}
			}
			return hubImage;
		}

		/// <summary>
		/// CLIENT & SERVER (updater) (handler also, but by then should be 0)
		/// returns/((re)create image if need) 
		/// -1 if there is a problem - this is usually (only!?) for counter set to -1 (on client)
		///    which means we need to re-create the image (by client). this is a normal case.
		/// also could return -1 is counter still in the image already (but we should be
		///    checking the status before) - also could mean something is wrong 
		///    
		/// this is more suitable for client (or else need images+updates splitted. in image also the lastUpdate)
		/// </summary>
		public int GetUpdatesCount(int counter, DateTime time, string extInfo = "")
		{
			// This check runs without taking the lock. A counter of -1 means the caller has no
			// image. It returns 0 only when the image was never numbered, nothing is retained, and
			// the dates match. Otherwise -1 asks the caller to fetch a fresh image.
			if (counter == -1)
			{
				if (time.Date == m_ImageTime.Date && (m_CurrUpdates.Count == 0) && m_ImageUpdateCounter == -1)
					return 0;

				Logger.WriteVerbose("HubDataTable {0}:{1} - GetUpdatesCount: counter is reset ({2} date {3} vs {4}) {5}", m_Owner.GetName(), m_Name, counter, time, m_ImageTime, extInfo);
				return -1;
			}
			lock (m_SyncObj)
			{
				if (m_CurrUpdates.Count == 0)
					return 0;
				// The caller's counter must lie within the retained range, or sit just before the
				// first retained update. Example: retained 101..200. A counter of 100 gives 100. A
				// counter of 99 gives -1, because update 100 is gone. A counter of 250 also gives
				// -1.
				if (m_CurrUpdates[0].Counter > counter + 1 || m_CurrUpdates[m_CurrUpdates.Count - 1].Counter < counter)
				{
					Logger.WriteVerbose("HubDataTable {0}:{1} - GetUpdatesCount: bad counter ({2} and {3} vs {4} total {5}) {6}", m_Owner.GetName(), m_Name,
						m_CurrUpdates[0].Counter, m_CurrUpdates[m_CurrUpdates.Count - 1].Counter, counter, m_CurrUpdates.Count, extInfo);
					return -1;
				}
				return m_CurrUpdates[m_CurrUpdates.Count - 1].Counter - counter;
			}
		}

		/// <summary>
		/// used by hub, let know if update is needed
		/// since the dictionary is used this will work fine
		/// </summary>
		public bool GetUpdatesStatus(int counter, out int left, out DateTime counterTime, out DateTime lastTime)
		{
			left = 0;
			counterTime = DateTime.MinValue;
			lastTime = DateTime.MinValue;
			lock (m_SyncObj)
			{
				// With no updates retained, it reports in sync and leaves left at 0.
				if (m_CurrUpdates.Count == 0)
					return true;

				if (m_CurrUpdates[0].Counter > counter + 1 || m_CurrUpdates[m_CurrUpdates.Count - 1].Counter < counter)
				{
					Logger.WriteVerbose("HubDataTable {0}:{1} - GetUpdatesStatus: bad counter ({2} and {3} vs {4} total {5})", m_Owner.GetName(), m_Name,
						m_CurrUpdates[0].Counter, m_CurrUpdates[m_CurrUpdates.Count - 1].Counter, counter, m_CurrUpdates.Count);
					return false;
				}

				// fast way is when we are provided exact update - the usual case
				int idx = -1;
				if (m_UpdatesCounterDictionary.TryGetValue(counter, out idx))
				{
					// Found by exact counter, so the next update to send sits at the following
					// index; when counter is the last one, nothing is left and the last update
					// gives both times.
					idx = Math.Min(idx + 1, m_CurrUpdates.Count - 1);
				}
				else
				{
					// The fallback picks the first retained update whose counter is above counter.
					for (int i = 0; i < m_CurrUpdates.Count; ++i)
					{
						if (m_CurrUpdates[i].Counter > counter)
						{
							idx = i;
							break;
						}
					}
				}
				if (idx < 0)
				{
					Logger.WriteVerbose("HubDataTable {0}:{1} - GetUpdatesStatus: cant find counter ({2} and {3} vs {4} total {5})", m_Owner.GetName(), m_Name,
						m_CurrUpdates[0].Counter, m_CurrUpdates[m_CurrUpdates.Count - 1].Counter, counter, m_CurrUpdates.Count);
					return false;
				}

				// Example: 10 retained updates and idx 3 give left 6, which counts the updates
				// after idx.
				left = m_CurrUpdates.Count - 1 - idx;
				counterTime = m_CurrUpdates[idx].Time;
				lastTime = m_CurrUpdates[m_CurrUpdates.Count - 1].Time;
				return true;
			}
		}

		/// <summary>
		/// 
		/// In the 'usual' way there must be one prior to the 'first' updated counter
		/// to make sure we are in sync, and also for updates count. But because this is
		/// done by the client, it is safe since client will always provide the right counter
		/// (or different, except the first one, because could be that client is bad ?)
		/// 
		/// maybe send error so the client will restart client. (from xxxxx.hubClient side)
		/// 
		/// [maybe make sure TotalLength (by reset) is not enough - not in use ?]
		/// 
		/// </summary>
		public List<HubUpdate> GetUpdates(int counter, int maxUpdates = 1000)
		{
			// GetUpdatesCount locks m_SyncObj again. This works because Monitor locks can be
			// re-entered by the same thread.
			lock (m_SyncObj)
			{
				int num = GetUpdatesCount(counter, DateTime.Now);
				if (num == 0)
					return new List<HubUpdate>();
				// Null means the caller must take a new image. An empty list means nothing is
				// pending.
				if (num < 0)
				{
					if (m_CurrUpdates.Count > 0)
						Logger.WriteVerbose("HubDataTable {0}.{1} - GetUpdates: bad counter ({2} and {3} vs {4} total {5})", m_Owner.GetName(), m_Name,
							m_CurrUpdates[0].Counter, m_CurrUpdates[m_CurrUpdates.Count - 1].Counter, counter, m_CurrUpdates.Count);
					return null;
				}

				// usually faster stamp
				int idx = -1;
				if (m_UpdatesCounterDictionary.TryGetValue(counter, out idx))
				{
					idx++;
				}
				else
				{
					for (int i = 0; i < m_CurrUpdates.Count; ++i)
					{
						if (m_CurrUpdates[i].Counter > counter)
						{
							idx = i;
							break;
						}
					}
				}

				// Returns at most maxUpdates updates. The caller continues from the last returned
				// counter.
				return m_CurrUpdates.GetRange(idx, Math.Min(m_CurrUpdates.Count - idx, maxUpdates));
			}
		}

		#endregion

		/// <summary>
		/// Every call advances the counter, but only a Server-mode core stores the update bytes.
		/// </summary>
		public void AddUpdate(byte[] upd)
		{
			lock (m_SyncObj)
			{
				++m_LastUpdate;
				// If the counter has not moved past the last stored update, it is pushed forward
				// so counters stay strictly increasing and the dictionary keys stay unique.
				if (m_CurrUpdates.Count > 0 && m_CurrUpdates[m_CurrUpdates.Count - 1].Counter >= m_LastUpdate)
				{
					AceLogger.WriteError("HubDataTable {0}.{1} - AddUpdate: counter moved back?! ({2} vs {3})", m_Owner.GetName(), m_Name,
						m_CurrUpdates[m_CurrUpdates.Count - 1].Counter, m_LastUpdate);
					m_LastUpdate = m_CurrUpdates[m_CurrUpdates.Count - 1].Counter + 1;
				}

				// if we are at server save also in memory ! (!!)
				LastUpdateTime = DateTime.Now;
				if ((CoreBase.CoreServer.HubMode & CoreHubMode.Server) == 0)
					return;

				m_CurrUpdates.Add(new HubUpdate(upd, m_LastUpdate));
				m_UpdatesCounterDictionary.Add(m_LastUpdate, m_CurrUpdates.Count - 1);
				// if server and updates to much need to clear some updates (1000 instead 5000 maybe)
				if (m_CurrUpdates.Count > MaxUpdates)
				{
					Logger.WriteVerbose("HubDataTable {0}.{1} - AddUpdate: too many updates ({2}) removing {3} - from {4} to {5}", m_Owner.GetName(), m_Name,
						m_CurrUpdates.Count, RemoveUpdatesNum, m_CurrUpdates[0].Counter, m_CurrUpdates[RemoveUpdatesNum].Counter);
					m_CurrUpdates.RemoveRange(0, RemoveUpdatesNum);
					// also fix the dictionary
					Dictionary<int, int> newDict = new Dictionary<int, int>();
					// Indexes shift down by RemoveUpdatesNum. Entries that become negative were
					// the removed updates and are dropped.
					foreach (int cnt in m_UpdatesCounterDictionary.Keys)
					{
						int idx = m_UpdatesCounterDictionary[cnt];
						idx -= RemoveUpdatesNum;
						if (idx >= 0)
							newDict[cnt] = idx;
					}
					m_UpdatesCounterDictionary = newDict;
				}
			}
		}

		/// <summary>
		/// Overwrites the counter even on mismatch. The mismatch is only logged.
		/// </summary>
		public void SetLastUpdate(int counter)
		{
			if (m_LastUpdate != counter)
				AceLogger.WriteError("HubDataTable {0}.{1} - SetLastUpdate counter mismatch ({2} vs {3})", m_Owner.GetName(), m_Name, m_LastUpdate, counter);
			m_LastUpdate = counter;
		}

		/// <summary>
		/// Rewinds the stream and copies all of it, so the stream must be seekable. Returns null
		/// for a null stream.
		/// </summary>
		public static byte[] ReadFully(Stream input)
		{
			if (input == null)
				return null;

			byte[] buffer = new byte[16 * 1024];
			lock (input) //(!!! nothing to do with the input but the provider (data)
			{
				input.Seek(0, SeekOrigin.Begin);
				using (MemoryStream ms = new MemoryStream())
				{
					int read;
					while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
					{
						ms.Write(buffer, 0, read);
					}
					return ms.ToArray();
				}
			}
		}
	}

	public class HubUpdate
	{
		public byte[] Update;
		public DateTime Time;
		public int Counter;
		public HubUpdate(byte[] bytes, DateTime time, int counter)
		{
			Update = bytes;
			Time = time;
			Counter = counter;
		}

		/// <summary>
		/// Stamps the update with the current UTC time.
		/// </summary>
		public HubUpdate(byte[] bytes, int counter) : this(bytes, DateTime.UtcNow, counter)
		{
		}
	}
}
