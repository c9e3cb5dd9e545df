/************************************************************
 * The MGM class handle the connection to the M2k server
 * ************************************************************/
#define TRACE
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;

using System.Diagnostics;
using System.IO;
using System.Xml;

using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.M2k
{
	/// <summary>
	/// This class handles the connectivity with the M2k server.
	/// </summary>
	public class Mgm
	{
		#region Members
		/// <summary>
		/// The client and its stream are created together in Connect and both set to null by
		/// Disconnect. Every request writes one frame to m_netStream and then reads its reply from
		/// the same stream, so one request and its reply must not be interleaved with another.
		/// </summary>
		private TcpClient m_tcpClient;
		private NetworkStream m_netStream;

		private Dictionary<int, int> m_SeccodeLocation = new Dictionary<int, int>();
		private Dictionary<int, int> m_FieldLocation = new Dictionary<int, int>();

		/// <summary>
		/// Poll timestamps start at DateTime.MinValue so the first elapsed-time check against them
		/// passes at once; Connect resets them for each new connection.
		/// </summary>
		private DateTime m_LastKeepAlive = DateTime.MinValue;
		private DateTime m_LastM2kMessages = DateTime.MinValue;
		private DateTime m_LastInfoPages = DateTime.MinValue;
		private DateTime m_LastSecsHeaderTime = DateTime.MinValue;
		/// <summary>
		/// m_TaseTime and m_IntlTime are filled from the two parts of the GETBURSATIME reply in
		/// GetSecsHeaderTime.
		/// </summary>
		private DateTime m_TaseTime = DateTime.MinValue;
		private DateTime m_IntlTime = DateTime.MinValue;
		/// <summary>
		/// Latest time of day seen in field 3 values. LastUpdateTime prefers it over m_TaseTime
		/// once set, and OnNewTradeDay resets it.
		/// </summary>
		private DateTime m_LastReceivedUpdateTime = DateTime.MinValue;
		private const int m_UpdateTimeFieldNumber = 3;

		/// <summary>
		/// The only instance, since the constructor is private.
		/// </summary>
		public static readonly Mgm Instance = new Mgm();
		private bool m_Connected = false;

		private M2kRTProvider m_Provider = null;

		/// <summary>
		/// Every frame in both directions begins with this ushort. GetResponse checks it and drops
		/// the connection on a mismatch; BinaryWriter and BinaryReader write and read it
		/// little-endian.
		/// </summary>
		private const ushort MGM_MAGIC = 0xACE3;
		private const ushort MGMCMD_KEEPALIVE = 1;
		private const ushort MGMCMD_GETFLDVAL = 2;
		private const ushort MGMCMD_GETUPDSECS = 3;
		private const ushort MGMCMD_GETTRADES = 4;
		private const ushort MGMCMD_GETUPDTRADES = 5;
		private const ushort MGMCMD_SHOWDIALOG = 6;   // param = MSGDLG_YESNO/MSGDLG_ERROR/MSGDLG_WARNING/MSGDLG_INFORMATION/MSGDLG_CONFIRM
		private const ushort MGMCMD_GETMANYFIELDS = 7;
		private const ushort MGMCMD_GETMESSAGES = 8;
		private const ushort MGMCMD_GETALLNEWS = 9;
		private const ushort MGMCMD_GETUPDNEWSCODES = 10;
		private const ushort MGMCMD_GETNEWSUPDATES = 11;
		private const ushort MGMCMD_GETMSGSFORCODE = 13;
		private const ushort MGMCMD_GETBURSATIME = 14;

		/// <summary>
		/// Used by ProcessM2kMessages only when a poll returns no messages; it is handled once
		/// through DoM2kMessage and then cleared.
		/// </summary>
		internal string m_PushMessage; // this is used to simulate m2k message processing for debug proposes...
		#endregion
		#region Statistics Properties

		/// <summary>
		/// Start of the current statistics window. ProcessUpdates logs and resets the counters once
		/// more than m_UpdLogReportsInterval minutes have passed since it.
		/// </summary>
		private DateTime m_LastLogForUpdates = DateTime.Now;
		private int m_UpdatedCodes = 0;
		private int m_NumDoWorkCalls = 0;
		private int m_CntMessages = 0;
		private int m_UpdTrades = 0;
		private int m_CntInfoPagesUpd = 0;
		private int m_CntGetAllNews = 0;
		private int m_CntTradesData = 0;
		private double m_M2kThreadTime = 0;
		private const int m_UpdLogReportsInterval = 5; // in minutes

		/// <summary>
		/// Times each GetManyFields call in ProcessUpdates; the elapsed milliseconds feed
		/// AddTopFive.
		/// </summary>
		Stopwatch m_StopWatch = new Stopwatch();
		/// <summary>
		/// Maps a seccode to its slowest GetManyFields time in milliseconds, capped at five entries
		/// by AddTopFive. It is locked on itself because GetTop5_UpdTimes copies it out.
		/// </summary>
		private Dictionary<int, long> m_TopFive = new Dictionary<int, long>();
		#endregion
		#region prefetch
		/// <summary>
		/// Seccodes queued by DoPrefetch for later fetching. DoSlowPrefetch takes them from the
		/// front and removes what it handled; access is locked on the list itself.
		/// </summary>
		private List<int> m_SlowPrefetchItems = new List<int>();
		/// <summary>
		/// Seccodes that DoSlowPrefetch skips; DoPrefetch clears it.
		/// </summary>
		private HashSet<int> m_NoNeedToPrefetch = new HashSet<int>();
		#endregion

		#region trades
		/// <summary>
		/// Seccode to item for each item whose trades were asked for through GetTrades. GetResponse
		/// keeps only trade records whose code is here and OnTradesUpdate ignores the rest.
		/// ResendTradesRequest refetches all of them after a reconnect, since this dictionary
		/// outlives the connection.
		/// </summary>
		Dictionary<int, ItemInfo> m_RequiredItemsTrade = new Dictionary<int, ItemInfo>();
		#endregion

		internal List<string> DebugM2kMesgs = new List<string>();

		private Mgm()
		{ }
		public M2kRTProvider Provider { set { m_Provider = value; } }

		/// <summary>
		/// Attempts to connect to the MGM server
		/// </summary>
		public bool Connect(string addr, int port)
		{
			// Closing any earlier connection first means a reconnect starts from a fresh socket
			// with m_Connected false.
			Disconnect();
			try
			{
				m_tcpClient = new TcpClient(addr, port);
				// Three minutes in milliseconds. A read or write that stalls longer throws, and
				// the request methods turn that into a Disconnect.
				m_tcpClient.ReceiveTimeout = 3 * 60 * 1000; // Currently it good enough
				m_tcpClient.SendTimeout = 3 * 60 * 1000;
				m_netStream = m_tcpClient.GetStream();
				m_LastKeepAlive = DateTime.Now;
				// MinValue makes the ten-second check in ProcessM2kMessages pass at once, so the
				// poll below runs right away. m_LastInfoPages is set to now, so info pages wait
				// the usual 500 ms.
				m_LastM2kMessages = DateTime.MinValue;
				m_TaseTime = m_IntlTime = m_LastSecsHeaderTime = DateTime.MinValue;
				m_LastReceivedUpdateTime = DateTime.MinValue;
				m_LastInfoPages = DateTime.Now;

				if (m_netStream.CanRead && m_netStream.CanWrite)
				{
					Logger.WriteInfo($"Connected to MGM server ({addr}:{port}) OK");
					// m_Connected must be true before the poll below, because every request method
					// returns at once while it is false.
					m_Connected = true;
					// Get the initial M2K version and intl/tase time
					ProcessM2kMessages();
					Logger.WriteInfo("M2k Version: {0}", M2kVersion);
					// Refetches trades for items registered on an earlier connection, so the
					// provider gets full lists again.
					ResendTradesRequest();
				}
			}
			catch (Exception e)
			{
				Logger.WriteInfo("Failed to connect to MGM server ({0}:{1}), {2}", addr, port, e.Message);
				AceLogger.WriteException(e);
			}

			// m_Connected stays false if the stream could not both read and write, or if an
			// exception came before it was set. In both cases the partly opened socket is closed
			// again before returning false.
			if (m_Connected)
			{
				return true;
			}

			Disconnect();
			return false;
		}

		private string m_M2kVersion = string.Empty;
		/// <summary>
		/// Until a version message arrives the version reads as "0.00". That sorts below "3.47i"
		/// and so keeps ProcessSecsHeaderTime idle.
		/// </summary>
		public string M2kVersion { get { return string.IsNullOrEmpty(m_M2kVersion) ? "0.00" : m_M2kVersion; } }

		private void ProcessSecsHeaderTime()
		{
			// A culture-aware text comparison on the lower-cased version from DoM2kMessage; for
			// example "3.48" passes and "3.46" returns here.
			if (string.Compare(this.M2kVersion, "3.47i") < 0)
			{
				return;
			}

			// Polls the exchange times at most once every 100 ms.
			if ((DateTime.Now - m_LastSecsHeaderTime).TotalMilliseconds < 100)
			{
				// not time yet
				return;
			}

			// The stamp is set before the request, so a failing request still waits the full
			// interval.
			m_LastSecsHeaderTime = DateTime.Now;
			if (m_Connected)
			{
				GetSecsHeaderTime();
			}
		}

		private void ProcessM2kMessages()
		{
			// Polled every ten seconds. The stamp is set before the connection check, so while
			// disconnected the check also repeats only every ten seconds.
			TimeSpan tsl = DateTime.Now - m_LastM2kMessages;
			if (tsl.TotalSeconds < 10)
			{
				// not time yet
				return;
			}

			m_LastM2kMessages = DateTime.Now;

			if (!m_Connected)
			{
				return;
			}

			string[] m2kMessages = GetM2kMessages();
			// Any reply that is not a string array, including null after a failed read, is treated
			// like no messages.
			if (m2kMessages == null || m2kMessages.Length == 0)
			{
				if (m_PushMessage != null)
				{
					Logger.WriteVerbose("******* M2K Simulated Message *******");
					DoM2kMessage(m_PushMessage);
					Logger.WriteVerbose("******* Done M2K Simulated Message *******");
					m_PushMessage = null;
				}
				return;
			}

			Logger.WriteVerbose("******* M2K Messages *******");
			foreach (string s in m2kMessages)
			{
				DoM2kMessage(s);
			}
			Logger.WriteVerbose("**** Done M2K Messages *****");
		}

		/// <summary>
		/// Matches the lower-cased text against fixed server notices and hands each one to the
		/// provider or to the connection-status handlers. Unknown text is only logged and counted.
		/// Because of ToLower, the version stored below is also lower case.
		/// </summary>
		private void DoM2kMessage(string s)
		{
			Logger.WriteInfo("Message from M2K: {0}", s);
			m_CntMessages++;
			s = s.ToLower();
			if (s.StartsWith("m2k: version="))
			{
				// For "M2K: Version=3.47i Date=x" the lower-cased text gives ver "3.47i"; the
				// greedy group stops at the last whitespace followed by "date=". A version line
				// that does not match still marks the data connection up.
				Match ms = Regex.Match(s, @"m2k: version=(?<ver>.*)\sdate=(?<date>.*)");
				if (ms.Success)
				{
					m_M2kVersion = ms.Groups["ver"].Value;
				}

				OnMgmDataConnectionStatus(true);
				return;
			}
			else if (s == "m2k: newtaseday" || s == "m2k: newintlday")
			{
				OnNewTradeDay();
				return;
			}
			else if (s == "m2k: brancheschanged")
			{
				// The flag is false for the server notice and true for the push variant below; it
				// is passed through unchanged.
				m_Provider.OnBranchesChanged(false);
				return;
			}
			else if (s == "push: brancheschanged")
			{
				m_Provider.OnBranchesChanged(true);
				return;
			}
			else if (s == "m2k: daily" || s == "m2k: donow")
			{
				m_Provider.OnM2kDaily();
				return;
			}
			else if (s == "m2k: data server is not connected")
			{
				OnMgmDataConnectionStatus(false);
				return;
			}
			else if (s.StartsWith("m2k: perms"))
			{
				// Everything after "perms=" is passed on, in lower case.
				Match ms = Regex.Match(s, @"m2k: perms=(.*)");
				if (ms.Success)
				{
					OnM2kPerms(ms.Groups[1].Value);
				}
				return;
			}
			else if (s == "m2k: data server reconnected ok")
			{
				// This branch and the next fall through to the end instead of returning; nothing
				// follows them, so the effect is the same.
				OnMgmDataConnectionStatus(true);
			}
			else if (s == "m2k: data server connection changed")
			{
				OnMgmDataConnectionChanged();
			}
		}

		/// <summary>
		/// Sends a keep-alive at most every ten seconds and reads its reply. GetResponse returns
		/// true for result 0, while a null reply (bad magic, read error or timeout) drops the
		/// connection. The stamp moves only on success, so after a reconnect the ten seconds count
		/// from Connect.
		/// </summary>
		private void DoKeepAlive()
		{
			TimeSpan ts = DateTime.Now - m_LastKeepAlive;
			if (ts.TotalSeconds >= 10)
			{
				SendCommand(MGMCMD_KEEPALIVE);
				object response = this.GetResponse();
				if (response == null)
				{
					this.Disconnect();
					return;
				}

				m_LastKeepAlive = DateTime.Now;
			}
		}
		public DateTime LastKeepAlive { get { return m_LastKeepAlive; } }

		#region Statistics Public Properties

		public DateTime LastLogForUpdates { get { return m_LastLogForUpdates; } }
		public int UpdatedCodes { get { return m_UpdatedCodes; } }
		public int NumDoWorkCalls { get { return m_NumDoWorkCalls; } }
		public int CntMessages { get { return m_CntMessages; } }
		public int UpdTrades { get { return m_UpdTrades; } }
		public int CntInfoPagesUpd { get { return m_CntInfoPagesUpd; } }
		public int CntGetAllNews { get { return m_CntGetAllNews; } }
		public int CntTradesData { get { return m_CntTradesData; } }
		public double M2kThreadTime { get { return m_M2kThreadTime; } set { m_M2kThreadTime = value; } }

		#region Top 5
		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while AddTopFive keeps
		/// changing the original.
		/// </summary>
		internal Dictionary<int, long> GetTop5_UpdTimes()
		{
			Dictionary<int, long> dict = new Dictionary<int, long>();
			lock (m_TopFive)
			{
				foreach (int seccode in m_TopFive.Keys)
				{
					dict.Add(seccode, this.m_TopFive[seccode]);
				}
			}
			return dict;
		}

		/// <summary>
		/// Called only from AddTopFive with m_TopFive already locked. It scans linearly, and on a
		/// tie it keeps the first key it met.
		/// </summary>
		private void top5_remove_smallest()
		{
			// find the smallest and remove it
			long smallestValue = long.MaxValue;
			int smallestKey = 0;
			foreach (int key in m_TopFive.Keys)
			{
				long val = m_TopFive[key];
				if (val < smallestValue)
				{
					smallestKey = key;
					smallestValue = val;
				}
			}

			if (smallestKey != 0)
			{
				m_TopFive.Remove(smallestKey);
			}
		}

		/// <summary>
		/// Example: with 10, 20, 30, 40 and 50 ms stored, adding a new seccode at 15 ms makes six
		/// entries and the 10 ms one is dropped. Adding an existing seccode at 25 ms over its
		/// stored 20 just raises it to 25.
		/// </summary>
		private void AddTopFive(int seccode, long time)
		{
			// insert if not exists to the top 5 or update time only if the value is larger from the 
			// previously saved value
			lock (m_TopFive)
			{
				if (m_TopFive.ContainsKey(seccode))
				{
					if (m_TopFive[seccode] < time)
					{
						// only update if new value is higher than the one saved
						m_TopFive[seccode] = time;
					}

					return;
				}

				// add item
				m_TopFive.Add(seccode, time);
				if (m_TopFive.Count > 5)
				{
					// take out the lowest value
					top5_remove_smallest();
				}
			}
		}
		#endregion

		#endregion


		/// <summary>
		/// Asks the server which seccodes changed, refreshes them, and returns how many were
		/// reported (0 when the request failed). DoWork uses that count to size the slow-prefetch
		/// batch.
		/// </summary>
		private int ProcessUpdates()
		{
			List<int> updatedSeccodes = this.GetUpdatedSecs();
			ProcessUpdates(updatedSeccodes);
			return updatedSeccodes != null ? updatedSeccodes.Count : 0;
		}
		private void ProcessUpdates(List<int> updatedSeccodes)
		{
			if (updatedSeccodes != null)
			{
				m_UpdatedCodes += updatedSeccodes.Count;
				this.m_StopWatch.Reset(); // just in case
				foreach (int seccode in updatedSeccodes)
				{
					// Only the fields the provider currently needs for this seccode are requested.
					// A seccode with none is skipped and is not timed.
					List<int> fields = m_Provider.FieldsManager.GetFieldsForSeccode(seccode);
					if (fields.Count == 0)
					{
						continue;
					}

					this.m_StopWatch.Restart();
					object o = this.GetManyFields(seccode, fields);
					m_StopWatch.Stop();
					AddTopFive(seccode, m_StopWatch.ElapsedMilliseconds);

					// GetManyFields hands back whatever GetResponse parsed. Only an ArrayList,
					// built for result code 5, carries field values, one per requested field in
					// order.
					ArrayList values = o as ArrayList;
					if (values == null)
					{
						// this is a problem that should be checked. sometimes, for things that does not exists
						// in the M2k, GetManyFields() might return null, or something else, without crushing
						if (o == null)
						{
							Logger.WriteWarning("Strange. m_Mgm.GetManyFields returned null. Should be checked");
						}
						else
						{
							Logger.WriteWarning("Strange. m_Mgm.GetManyFields returned an object of type {0}. Should be checked", o.GetType().FullName);
						}
					}
					else if (values.Count != fields.Count)
					{
						AceLogger.WriteError("GetManyFields for {0} returned {1} values. Should be {2} ", seccode, values.Count, fields.Count);
					}
					else for (int i = 0; i < fields.Count; i++)
						{
							int fld = fields[i];
							object newVal = values[i];
							// special: keep track on time...
							if (fld == m_UpdateTimeFieldNumber)
							{
								// Field 3 values also move the latest received update time
								// forward.
								UpdateLastDateTimeValue(fld, newVal);
							}

							// Values are written in the order they were requested, so values[i]
							// belongs to fields[i].
							m_Provider.SolvelinTable.SetData(seccode, fld, newVal);
						}
				}
			}

			// This runs on every call, even when the update poll returned null, so the periodic
			// report and counter reset still happen.
			TimeSpan tsl = DateTime.Now - m_LastLogForUpdates;
			if (tsl.TotalMinutes > m_UpdLogReportsInterval)
			{
				Logger.WriteInfo($"M2kProvider updated {m_UpdatedCodes} items for the past {m_UpdLogReportsInterval} minutes");
				m_LastLogForUpdates = DateTime.Now;
				ClearCounters();
			}
		}

		/// <summary>
		/// Resets every statistics counter and the top-five table for the next window.
		/// </summary>
		private void ClearCounters()
		{
			m_UpdatedCodes = 0;
			m_M2kThreadTime = 0;
			m_NumDoWorkCalls = 0;
			m_CntMessages = 0;
			m_CntTradesData = 0;
			m_UpdTrades = 0;
			m_CntInfoPagesUpd = 0;
			m_CntGetAllNews = 0;
			m_TopFive.Clear();
		}

		/// <summary>
		/// Handles a slice of the provider's queued single-value requests per call: one eighth of
		/// the queue, or the whole queue when it holds fewer than eight. Example: 20 queued gives
		/// 2, 5 queued gives 5, and 8 to 15 queued gives 1.
		/// </summary>
		private void ProcessRequests()
		{
			int requests = m_Provider.RequestsInQueue();
			if (requests == 0)
			{
				return;
			}

			int burst = requests / 8;
			if (burst == 0)
			{
				burst = requests;
			}

			for (int i = 0; i < burst; i++)
			{
				SimpleRequest nextRequest = m_Provider.GetSimpleRequest();
				if (nextRequest == null)
				{
					break;
				}

				// We need to go to the M2k
				object o;
				// Info-page requests fetch the full news list for the seccode and push it as a
				// total refresh; an empty or missing list pushes nothing.
				if (nextRequest is M2kRTProvider.InfoPageRequest)
				{
					// special
					M2kRTProvider.InfoPageRequest ipr = nextRequest as M2kRTProvider.InfoPageRequest;
					string[] allNews = this.GetAllNews(ipr.SecCode) as string[];
					if (allNews != null && allNews.Length > 0)
					{
						List<MsgGroupItem> mgis = new List<MsgGroupItem>();
						for (int z = 0; z < allNews.Length; z++)
						{
							mgis.Add(StringToMsgItem(allNews[z]));
						}
						MsgGroup mg = new MsgGroup(ipr.SecCode.ToString(), mgis.ToArray());
						OnInfoPageUpdate(mg, true);
					}
				}
				else
				{
					// regular request
					o = this.GetFieldValue(nextRequest.SecCode, nextRequest.FieldNum);
					// A null reply (not connected, send or read failure, or unknown result code)
					// leaves the table unchanged.
					if (o != null)
					{
						// Acts only when FieldNum is 3; for other fields it returns at once.
						UpdateLastDateTimeValue(nextRequest.FieldNum, o);
						m_Provider.SolvelinTable.SetData(nextRequest.SecCode, nextRequest.FieldNum, o);
					}
				}
			}
		}

		/// <summary>
		/// Takes one command per call. The daily-file notice is handled locally as a branch change;
		/// any other text is sent to the server as a SHOWDIALOG frame with the text as its string
		/// parameter.
		/// </summary>
		private void ProcessCommands()
		{
			string nextCommand = m_Provider.GetM2kCommand();
			if (string.IsNullOrEmpty(nextCommand))
			{
				return;
			}

			if (nextCommand == CoreResult.coredailyFileNotify.ToString())
			{
				m_Provider.OnBranchesChanged(false);
				return;
			}

			this.SendCommand(MGMCMD_SHOWDIALOG, nextCommand);
		}

		/// <summary>
		/// Loads field values for all known items in two phases. On the first run, stock, future,
		/// option and covered items are selected and fetched here at once. Everything else with a
		/// numeric symbol is queued for DoSlowPrefetch. Each fetch asks for the seccode's provider
		/// fields plus the M2k day fields.
		/// </summary>
		public void DoPrefetch(bool firstTime)
		{
			List<int> m2kDayFields = this.m_Provider.FieldsManager.GetM2kDayFields();

			ItemInfo[] items = null;
			// Copies the items under the items-manager lock, so the loops below run on a snapshot.
			lock (M2kItemsManager.Instance.ItemsDictionary)
			{
				int count = M2kItemsManager.Instance.ItemsDictionary.Values.Count;
				items = new ItemInfo[count];
				M2kItemsManager.Instance.ItemsDictionary.Values.CopyTo(items, 0);
			}
			if (items == null || items.Length == 0)
			{
				return;
			}

			// because some items are no longer relevant we should remove them from the table
			int removed = m_Provider.SolvelinTable.RemoveOldItems(new HashSet<string>(items.Select(x => x.Symbol)));


			List<ItemInfo> firstItems = new List<ItemInfo>(items.Length);
			List<ItemInfo> postponedItems = new List<ItemInfo>(items.Length);
			List<ItemInfo> webTradesItems = new List<ItemInfo>();

			// separate all items to 2: firstItems and PostponedItems
			foreach (ItemInfo item in items)
			{
				switch (item.ItemType)
				{
					case ItemType.Stock:
					case ItemType.future:
					case ItemType.Option:
					case ItemType.covered:
						// from static item file (stock.m2k, Am*.m2k, future.m2k, fwd.m2k)
						// first time - symbols for our companies
						if (firstTime && item.Symbol != (rx)@"^70\d{6}$")
						{
							// Taken now only on the first run and only when the != comparison
							// against the pattern on the line above holds; all other items of
							// these types are postponed.
							firstItems.Add(item);
						}
						else
						{
							postponedItems.Add(item);
						}
						break;

					// Webtrades items are appended after all other postponed items, so the slow
					// prefetch reaches them last.
					case ItemType.webtrades:
						// at the end of the slowpretch
						webTradesItems.Add(item);
						break;
					default:
						postponedItems.Add(item);
						break;
				}
			}

			postponedItems.AddRange(webTradesItems);

			Logger.WriteInfo("M2kProvider starting DoPrefetch. {0} items now , {1} items later (removed {2} old items)", firstItems.Count, postponedItems.Count, removed);

			int k = 1;
			foreach (ItemInfo item in firstItems)
			{
				string symbol = item.Symbol;
				int seccode = 0;
				// Items whose symbol is not an integer are skipped but still counted for the
				// progress log.
				if (int.TryParse(symbol, out seccode))
				{
					List<int> fields = new List<int>(m_Provider.FieldsManager.GetFieldsForSeccode(seccode));
					// Day fields are appended after the seccode's own fields, so the values line
					// up with this combined list. A field that is in both lists is requested
					// twice.
					fields.AddRange(m2kDayFields);
					if (fields == null || fields.Count == 0)
					{
						continue;
					}

					object o = this.GetManyFields(seccode, fields);
					ArrayList values = o as ArrayList;
					// Null or non-ArrayList replies and count mismatches skip the item without
					// writing partial values.
					if (values == null)
					{
						continue;
					}
					else if (values.Count != fields.Count)
					{
						AceLogger.WriteError("DoPrefetch problem with {0}. {1} fields expected but {2} received", seccode, fields.Count, values.Count);
						continue;
					}
					else
					{
						int i = 0;
						foreach (int f in fields)
						{
							object val = values[i];
							// special: keep track on time...
							if (f == m_UpdateTimeFieldNumber)
							{
								UpdateLastDateTimeValue(f, val);
							}
							m_Provider.SolvelinTable.SetData(seccode, f, val);
							i++;
						}
					}
				}

				// Progress is logged every 500 items, for example at 500 and 1000 of 1200.
				if (k % 500 == 0)
				{
					Logger.WriteInfo("DoPrefetch {0}/{1} done", k, firstItems.Count);
				}
				k++;
			}

			// everything that not done now should be fetched later in DoSlowPrefetch() function
			lock (m_SlowPrefetchItems)
			{
				// Replaces any queue left from an earlier prefetch.
				m_SlowPrefetchItems.Clear();
			}

			foreach (ItemInfo item in postponedItems)
			{
				string symbol = item.Symbol;
				int seccode = 0;
				if (int.TryParse(symbol, out seccode))
				{
					lock (m_SlowPrefetchItems)
					{
						this.m_SlowPrefetchItems.Add(seccode);
					}
				}
			}

			lock (m_NoNeedToPrefetch)
			{
				m_NoNeedToPrefetch.Clear();
			}

			Logger.WriteInfo("DoPrefetch now all done.");

			// save prefetched data to file
			m_Provider.SolvelinTable.SaveToFile();
		}

		/// <summary>
		/// Returns, in their original order, the items whose symbol is not in currItems, compared
		/// case-insensitively; duplicates in allItems are all returned.
		/// </summary>
		private List<ItemInfo> GetNewItems(ItemInfo[] allItems, List<string> currItems)
		{
			List<ItemInfo> newItems = new List<ItemInfo>();
			HashSet<string> currHash = new HashSet<string>(currItems, StringComparer.InvariantCultureIgnoreCase);
			for (int i = 0; i < allItems.Length; i++)
			{
				ItemInfo item = allItems[i];
				if (!currHash.Contains(item.Symbol))
				{
					newItems.Add(item);
				}
			}

			return newItems;
		}

		/// <summary>
		/// Works through up to count seccodes from the front of the queue, using the same field
		/// list as DoPrefetch, then removes exactly that many from the front. Seccodes found in
		/// m_NoNeedToPrefetch are skipped but still removed.
		/// </summary>
		private void DoSlowPrefetch(int count)
		{
			if (count <= 0)
			{
				return;
			}

			// first retrieve 
			List<int> seccodes;
			lock (m_SlowPrefetchItems)
			{
				// A copy is taken under the lock, so the fetches below run without holding it.
				seccodes = new List<int>(this.m_SlowPrefetchItems.Take(count));
			}
			if (seccodes.Count == 0)
			{
				return;
			}

			List<int> m2kDayFields = this.m_Provider.FieldsManager.GetM2kDayFields();

			foreach (int s in seccodes)
			{
				lock (m_NoNeedToPrefetch)
				{
					if (m_NoNeedToPrefetch.Contains(s))
					{
						// continue leaves the lock and moves on to the next seccode.
						continue;
					}
				}

				List<int> fields = new List<int>(m_Provider.FieldsManager.GetFieldsForSeccode(s));
				fields.AddRange(m2kDayFields);
				if (fields != null && fields.Count > 0)
				{
					object o = this.GetManyFields(s, fields);
					ArrayList values = o as ArrayList;
					if (values != null)
					{
						if (values.Count != fields.Count)
						{
							AceLogger.WriteError("DoSlowPrefetch problem with {0}. {1} fields expected but {2} received", s, fields.Count, values.Count);
							continue;
						}
						else
						{
							int i = 0;
							foreach (int f in fields)
							{
								object val = values[i];
								// special: keep track on time...
								if (f == m_UpdateTimeFieldNumber)
								{
									UpdateLastDateTimeValue(f, val);
								}
								m_Provider.SolvelinTable.SetData(s, f, val);
								i++;
							}
						}
					}
				}
			}

			lock (m_SlowPrefetchItems)
			{
				// Removes the processed prefix by count, which requires the front of the list to
				// still hold the same seccodes that were copied above.
				m_SlowPrefetchItems.RemoveRange(0, seccodes.Count);
			}
			if (m_SlowPrefetchItems.Count == 0)
			{
				Logger.WriteInfo("Slow Prefetch all done.");
			}
		}

		/// <summary>
		/// Serves at most three queued trade requests per call, fewer when the queue is shorter.
		/// Each one fetches the full trade list for its seccode and replaces the provider's trades
		/// for the item.
		/// </summary>
		private void ProcessTradesRequests()
		{
			int reqCount = m_Provider.RequestsTradesInQueue();
			if (reqCount == 0)
			{
				return;
			}

			int burst = 3; // way too slow when dealing with alot of trades request on one time
			if (reqCount < burst)
			{
				burst = reqCount;
			}

			for (int i = 0; i < burst; i++)
			{
				SimpleTradeRequest nextRequest = m_Provider.GetSimpleTradeRequest();
				if (nextRequest == null)
				{
					break;
				}

				// We need to go to the M2k
				List<TradesData> tdl = this.GetTrades(nextRequest.Item, nextRequest.SecCode);
				// GetTrades turns a null result into an empty list, so a failed fetch still sets
				// an empty trade list for the item.
				if (tdl != null)
				{
					this.m_Provider.SetTrades(nextRequest.Item, GetTradesFromTradesData(nextRequest.Item, tdl));
				}
			}
		}


		/// <summary>
		/// Parses a field 3 value and keeps it when its time of day is later than the stored one;
		/// the date part is ignored. Example: with 10:15 stored, 10:14 is ignored and 10:20
		/// replaces it. Null or unparsable values change nothing, and OnNewTradeDay resets the
		/// stored value so the next day starts over.
		/// </summary>
		private void UpdateLastDateTimeValue(int fld, object o)
		{
			if (fld != m_UpdateTimeFieldNumber)
			{
				return;
			}
			if (o == null)
			{
				return;
			}

			string s = o.ToString();
			DateTime dt;
			if (!DateTimeParser.TryParseExact(s, out dt))
			{
				return;
			}

			// new dt is valid. We need to see if this is the most updated time
			if (dt.TimeOfDay > m_LastReceivedUpdateTime.TimeOfDay)
			{
				m_LastReceivedUpdateTime = dt;
			}
		}

		/// <summary>
		/// One pass of the polling loop. Keep-alive runs first so a dead link is dropped before the
		/// other requests, and each later step returns quickly when disconnected. The slow-prefetch
		/// batch shrinks as updates grow: 50 updated seccodes give 150 items, while 250 give the
		/// floor of 10. Returns true while queued prefetch items remain.
		/// </summary>
		public bool DoWork()
		{
			DoKeepAlive();

			ProcessM2kMessages();

			ReadFromM2K();
			int updatedItems = ProcessUpdates();
			ProcessRequests();

			ProcessTradesRequests();

			ProcessCommands();

			ProcessSecsHeaderTime();

			DoSlowPrefetch(Math.Max(10, 200 - updatedItems));

			m_NumDoWorkCalls++;

			return (m_SlowPrefetchItems.Count > 0);
		}

		#region Notifications From MGM

		/// <summary>
		/// The stored update time is reset after the provider has been told.
		/// </summary>
		internal void OnNewTradeDay()
		{
			m_Provider.OnNewTradeDay();
			this.m_LastReceivedUpdateTime = DateTime.MinValue;
		}


		public void OnMgmDataConnectionStatus(bool connected)
		{
			m_Provider.IsDataConnected = connected;
		}

		public void OnMgmDataConnectionChanged()
		{
			m_Provider.OnMgmDataConnectionChanged();
		}

		public void OnM2kPerms(string perms)
		{
			m_Provider.OnM2kPerms(perms);
		}
		#endregion
		#region helpers

		/// <summary>
		/// Maps wire values 1 to 7 to trade stages; any other value yields the enum's zero value.
		/// </summary>
		TradeStage UInt2TradeStage(uint v)
		{
			TradeStage ts = 0;
			switch (v)
			{
				case 1: return TradeStage.Ranger;
				case 2: return TradeStage.RangerMiss;
				case 3: return TradeStage.RangerLevel;
				case 4: return TradeStage.RangerMissLevel;
				case 5: return TradeStage.NextLevel;
				case 6: return TradeStage.NearLevel;
				case 7: return TradeStage.Normal;
			}
			return ts;
		}

		/// <summary>
		/// Reads up to 5001 leftover bytes after a bad magic and logs them as hex, 64 bytes per
		/// line, with byte 10 written as "0A,". ReadByte returns -1 only at end of stream. When no
		/// data comes it waits out the 3 s timeout and throws, which ends the read through the
		/// catch.
		/// </summary>
		private void DumpTcpError(NetworkStream stream)
		{
			stream.ReadTimeout = 3 * 1000; // everything in TCP should be faster than 3 seconds...
			List<byte> bytes = new List<byte>();
			try
			{
				while (true)
				{
					if (bytes.Count > 5000)
					{
						break;
					}

					int b = stream.ReadByte();

					if (b == -1) // -1 stands for no data available. so break;
					{
						break;
					}

					bytes.Add((byte)b);
				}
			}
			catch (Exception e)
			{
				AceLogger.WriteException(e);
			}

			AceLogger.WriteError("MGM magic failed, total remained: {0}", bytes.Count);
			if (bytes.Count > 0)
			{
				AceLogger.WriteError("MGM tcp dump:");
				StringWriter sw = new StringWriter();
				for (int i = 0; i < bytes.Count; i++)
				{
					if (i % 64 == 0)
					{
						sw.WriteLine();
					}

					sw.Write(string.Format("{0:X2},", bytes[i]));
				}

				AceLogger.WriteError("\r\n {0}", sw.ToString());
			}
		}
		/// <summary>
		/// Internal method!! (do not use this directly)
		/// </summary>
		/// <returns>Depends on the command!. </returns>
		private object GetResponse()
		{
			// Reads one reply frame: the magic, then a ushort result code that picks the payload
			// layout. The layout follows the code the server sends back, not the command just
			// written. Strings are a ushort byte length followed by the bytes in Encoding.Default.
			// A bad magic or any read error disconnects and returns null; an unlisted result code
			// returns null without reading further.
			if (!m_Connected)
			{
				return null;
			}

			try
			{
				// Not disposed, since disposing a BinaryReader also closes the stream under it.
				BinaryReader sr = new BinaryReader(m_netStream);
				ushort magic = sr.ReadUInt16();
				if (magic != MGM_MAGIC)
				{
					AceLogger.WriteError("MGM bad magic {0:X}. M2K<=>AceServer protocol mismatch.", magic);
					this.DumpTcpError(m_netStream);
					AceLogger.WriteError("MGM will now exit - bad magic");
					this.Disconnect();
					return null;
				}

				ushort result = sr.ReadUInt16();
				// Result 0 is the keep-alive reply and has no payload.
				if (result == 0)
				{
					return true; // keep alive command
				}
				else if (result == 1)
				{
					// Result 1 carries a single double.
					return sr.ReadDouble();
				}
				else if (result == MGMCMD_GETFLDVAL)
				{
					// A length of 0 gives an empty string, not null.
					ushort resType = sr.ReadUInt16();
					if (resType == 0)
					{
						return string.Empty;
					}

					byte[] bytes = sr.ReadBytes(resType);
					return Encoding.Default.GetString(bytes);
				}
				else if (result == MGMCMD_GETUPDSECS)
				{
					ushort resType = sr.ReadUInt16();
					// Duplicate seccodes are dropped while reading, so 5, 7, 5 becomes [5, 7].
					List<int> updatedSeccodes = new List<int>(resType);
					for (int i = 0; i < resType; i++)
					{
						uint seccode = sr.ReadUInt32();
						if (!updatedSeccodes.Contains((int)seccode))
						{
							updatedSeccodes.Add((int)seccode);
						}
					}
					return updatedSeccodes;
				}
				else if (result == MGMCMD_GETTRADES)
				{
					List<TradesData> tdl = new List<TradesData>();
					uint c = sr.ReadUInt32();
					// Each record is 76 bytes: five uints (time, code, deals, jumbo, stage) and
					// seven doubles. Every record is read in full so the stream stays aligned,
					// even when it is dropped below.
					for (int i = 0; i < c; i++)
					{
						uint time = sr.ReadUInt32();
						uint code = sr.ReadUInt32();
						double rate = sr.ReadDouble();
						double bid = sr.ReadDouble();
						double ask = sr.ReadDouble();
						uint deals = sr.ReadUInt32();
						double dealVol = sr.ReadDouble();
						double dealExVol = sr.ReadDouble();
						double rateChange = sr.ReadDouble();
						double prvRateChange = sr.ReadDouble();
						uint jumbo = sr.ReadUInt32();
						uint tradeStage = sr.ReadUInt32();
						ItemInfo item = null;

						// Records for seccodes never passed to GetTrades are discarded.
						if (m_RequiredItemsTrade.TryGetValue((int)code, out item))
						{
							// Time = 1/1/1970 + time (seconds)
							DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(time);
							// time counts seconds from the Unix epoch, with no time zone set; for
							// example, 3600 gives one hour past it.
							TradesData td = new TradesData() { Seccode = (int)code, Time = dt, Rate = rate, DealVol = dealVol, DealExVol = dealExVol, RateChange = rateChange, PrevRateChange = prvRateChange, Deals = (int)deals, Jumbo = (int)jumbo, TradeStage = (int)tradeStage, Bid = bid, Ask = ask };
							tdl.Add(td);
						}
					}
					return tdl;
				}
				else if (result == MGMCMD_GETUPDTRADES)
				{
					ArrayList ret = new ArrayList();
					// Each value is tagged: 1 is a double and 2 a length-prefixed string. Any
					// other tag logs an error and adds null in its place, so the list keeps one
					// entry per counted value.
					ushort c = sr.ReadUInt16();
					for (int i = 0; i < c; i++)
					{
						ushort dataType = sr.ReadUInt16();
						if (dataType == 1)
						{
							double dd = sr.ReadDouble();
							ret.Add(dd);
						}
						else if (dataType == 2)
						{
							string str = string.Empty;
							ushort resType = sr.ReadUInt16();
							if (resType != 0)
							{
								byte[] bytes = sr.ReadBytes(resType);
								str = Encoding.Default.GetString(bytes);
							}
							ret.Add(str);
						}
						else
						{
							AceLogger.WriteError("M2K: GetResponse() unknown datatype " + dataType);
							ret.Add(null);
						}
					}

					return ret;
				}
				else if (result == MGMCMD_SHOWDIALOG)
				{
					ushort resType = sr.ReadUInt16();
					string[] nonStrArrays = new string[resType];
					if (resType != 0)
					{
						for (int i = 0; i < resType; i++)
						{

							string str = string.Empty;
							ushort resTypeStr = sr.ReadUInt16();
							if (resTypeStr != 0)
							{
								byte[] bytes = sr.ReadBytes(resTypeStr);
								str = Encoding.Default.GetString(bytes);
							}
							nonStrArrays[i] = str;
						}
					}
					return nonStrArrays;
				}
				else if (result == MGMCMD_GETMANYFIELDS)
				{
					// This result code carries pairs of sender and text strings, returned as
					// SMMessage objects.
					ushort values = sr.ReadUInt16();
					List<SMMessage> sms = new List<SMMessage>();
					for (int z = 0; z < values; z++)
					{
						string from = string.Empty;
						ushort resType = sr.ReadUInt16();
						if (resType != 0)
						{
							byte[] bytes = sr.ReadBytes(resType);
							from = Encoding.Default.GetString(bytes);
						}

						string message = string.Empty;
						resType = sr.ReadUInt16();
						if (resType != 0)
						{
							byte[] bytes = sr.ReadBytes(resType);
							message = Encoding.Default.GetString(bytes);
						}
						sms.Add(new SMMessage(from, message));
					}
					return sms;
				}
				else if (result == MGMCMD_GETMESSAGES)
				{
					ushort resType = sr.ReadUInt16();
					if (resType == 0)
					{
						return string.Empty;
					}

					byte[] bytes = sr.ReadBytes(resType);
					return Encoding.Default.GetString(bytes);
				}
			}
			catch (Exception e)
			{
				AceLogger.WriteException(e, "MGM: GetResponse() error.");
				Disconnect();
				return null;
			}

			// Reached for result codes not handled above.
			return null;
		}

		/// <summary>
		/// Pushes incremental trades and changed info pages to the provider. GetUpdatedInfoPages
		/// returns null when called within 500 ms of its last pass.
		/// </summary>
		private void ReadFromM2K()
		{
			if (!m_Connected)
			{
				return;
			}

			// send update messages
			List<TradesData> allTrades = this.GetUpdatedTrades();
			if (allTrades != null)
			{
				foreach (TradesData tdn in allTrades)
				{
					OnTradesUpdate(tdn);
				}
			}

			List<MsgGroup> msgGroups = this.GetUpdatedInfoPages();
			if (msgGroups != null)
			{
				foreach (MsgGroup msgGroup in msgGroups)
				{
					OnInfoPageUpdate(msgGroup, true);
				}
			}
		}

		public void Disconnect(Exception ex)
		{
			AceLogger.WriteException(ex);
			Disconnect();
		}
		/// <summary>
		/// Null members are skipped, so repeated calls just leave m_Connected false.
		/// </summary>
		public void Disconnect()
		{
			lock (this)
			{
				m_Connected = false;
				if (m_tcpClient != null)
				{
					Logger.WriteInfo("Disconnecting from MGM server");
					m_tcpClient.Close();
				}
				m_tcpClient = null;

				if (m_netStream != null)
				{
					m_netStream.Close();
				}
				m_netStream = null;
			}
		}

		private object SendCommand(int command)
		{
			return SendCommand(command, null);
		}
		/// <summary>
		/// Writes one request frame: the magic, the command and, only for a string param, a ushort
		/// byte length and the bytes in Encoding.Default. Other param types are ignored. It does
		/// not read the reply and returns null in every case; a write failure disconnects.
		/// </summary>
		public object SendCommand(int command, object param)
		{
			ushort realCommand = (ushort)command;

			if (!m_Connected)
			{
				return null;
			}

			try
			{
				MemoryStream ms = new MemoryStream();
				BinaryWriter bw = new BinaryWriter(ms);

				bw.Write(MGM_MAGIC);
				bw.Write(realCommand);
				// GetBuffer returns the MemoryStream's whole internal buffer, which is usually
				// larger than the data, so only the counted bytes are sent. Example: param "ab"
				// gives 4 + 2 + 2 = 8 bytes.
				int bytesToWrite = 4;


				if (param is string)
				{
					byte[] bytes = Encoding.Default.GetBytes((string)param);
					bw.Write((ushort)bytes.Length);
					bytesToWrite += 2;
					bw.Write(bytes, 0, bytes.Length);
					bytesToWrite += bytes.Length;
				}

				byte[] buf = ms.GetBuffer();

				if (m_netStream != null) m_netStream.Write(buf, 0, bytesToWrite);

				bw.Close();
			}
			catch (Exception e)
			{
				this.Disconnect(e);
				return null;
			}

			return null;
		}

		/// <summary>
		/// The request is 12 bytes: magic, command, then seccode and field number as uints.
		/// </summary>
		public object GetFieldValue(int code, int field)
		{
			if (!m_Connected)
			{
				return null;
			}

			uint secCode = (uint)code;
			uint fld = (uint)field;

			// Field 2 is answered locally with the seccode itself as an int, with no round trip.
			if (field == 2)
			{
				// ID Code
				return code;
			}

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			bw.Write(MGM_MAGIC);
			bw.Write(MGMCMD_GETFLDVAL);
			bw.Write(secCode);
			bw.Write(fld);

			byte[] buf = ms.GetBuffer();
			if (m_netStream != null)
			{
				try
				{
					m_netStream.Write(buf, 0, 12);
				}
				catch (Exception e)
				{
					this.Disconnect(e);
					return null;
				}
			}
			bw.Close();
			// When m_netStream is null, the read inside GetResponse throws, which disconnects and
			// returns null.
			return GetResponse();
		}

		/// <summary>
		/// The request is 8 header bytes plus a ushort count and a uint per field, so 3 fields give
		/// 8 + 2 + 12 = 22 bytes. An empty list returns null before anything is sent.
		/// </summary>
		public object GetManyFields(int code, List<int> flist)
		{
			if (!m_Connected)
			{
				return null;
			}

			uint secCode = (uint)code;

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			bw.Write(MGM_MAGIC);
			bw.Write(MGMCMD_GETMANYFIELDS);
			bw.Write(secCode);
			int bytesToWrite = 8;

			ushort numOfFields = (ushort)flist.Count;
			if (numOfFields == 0)
			{
				return null;
			}

			bw.Write(numOfFields);
			bytesToWrite += 2;
			foreach (int f in flist)
			{
				bw.Write((uint)f);
				bytesToWrite += 4;
			}

			byte[] buf = ms.GetBuffer();
			if (m_netStream != null)
			{
				try
				{
					m_netStream.Write(buf, 0, bytesToWrite);
				}
				catch (Exception e)
				{
					this.Disconnect(e);
					return null;
				}
			}
			bw.Close();

			object o = GetResponse();
			ArrayList values = o as ArrayList;
			if (values != null)
			{
				// Only the first field 2 in the list has its value replaced by the seccode as
				// text; the loop stops there.
				for (int i = 0; i < flist.Count; i++)
				{
					if (flist[i] == 2)
					{
						if (i < values.Count)
						{
							// with ID we are interested in the Seccode. 
							values[i] = code.ToString();
						}
						break;
					}
				}
			}

			return o;
		}

		/// <summary>
		/// A four-byte request. Any reply that is not a List&lt;int&gt; yields null, as does a
		/// write failure, which also disconnects.
		/// </summary>
		public List<int> GetUpdatedSecs()
		{
			if (!m_Connected)
			{
				return null;
			}

			try
			{
				MemoryStream ms = new MemoryStream();
				BinaryWriter bw = new BinaryWriter(ms);

				bw.Write(MGM_MAGIC);
				bw.Write(MGMCMD_GETUPDSECS);

				byte[] buf = ms.GetBuffer();
				if (m_netStream != null) m_netStream.Write(buf, 0, 4);
				bw.Close();

				return GetResponse() as List<int>;
			}
			catch (Exception e)
			{
				Disconnect(e);
			}
			return null;
		}

		public DateTime LastTaseTime { get { return m_TaseTime; } }
		public DateTime LastIntlTime { get { return m_IntlTime; } }
		/// <summary>
		/// Before any field 3 time arrives, and after a new trade day, this falls back to the time
		/// taken from GetSecsHeaderTime.
		/// </summary>
		public DateTime LastUpdateTime
		{
			get
			{
				if (m_LastReceivedUpdateTime > DateTime.MinValue)
				{
					return m_LastReceivedUpdateTime;
				}
				return m_TaseTime;
			}
		}

		/// <summary>
		/// Asks for the exchange times and expects a string reply. When it passes the rx check
		/// against ";", rx.Pre is trimmed and parsed into m_TaseTime and rx.Post into m_IntlTime.
		/// Each is set only if it parses, so one bad part leaves the other time updated.
		/// </summary>
		private void GetSecsHeaderTime()
		{
			if (!m_Connected)
			{
				return;
			}

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			bw.Write(MGM_MAGIC);
			bw.Write(MGMCMD_GETBURSATIME);

			byte[] buf = ms.GetBuffer();
			if (m_netStream != null)
			{
				try
				{
					m_netStream.Write(buf, 0, 4);
				}
				catch (Exception e)
				{
					this.Disconnect(e);
					return;
				}
			}
			bw.Close();

			string str = GetResponse() as string;
			if (str == null)
			{
				return;
			}

			if (str != (rx)@";")
			{
				// problem
				return;
			}

			string preStr = rx.Pre;
			string postStr = rx.Post;

			DateTime dt;
			if (DateTimeParser.TryParseExact(preStr.Trim(), out dt))
			{
				m_TaseTime = dt;
			}

			if (DateTimeParser.TryParseExact(postStr.Trim(), out dt))
			{
				m_IntlTime = dt;
			}
		}

		/// <summary>
		/// A four-byte message poll; only a string array reply is returned, and anything else gives
		/// null.
		/// </summary>
		private string[] GetM2kMessages()
		{
			if (!m_Connected)
			{
				return null;
			}

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			bw.Write(MGM_MAGIC);
			bw.Write(MGMCMD_GETMESSAGES);

			byte[] buf = ms.GetBuffer();
			if (m_netStream != null)
			{
				try
				{
					m_netStream.Write(buf, 0, 4);
				}
				catch (Exception e)
				{
					this.Disconnect(e);
					return null;
				}
			}
			bw.Close();

			return GetResponse() as string[];
		}

		private string GetBursaTime()
		{
			if (!m_Connected)
			{
				return null;
			}

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			bw.Write(MGM_MAGIC);
			bw.Write(MGMCMD_GETMESSAGES);

			byte[] buf = ms.GetBuffer();
			if (m_netStream != null)
			{
				try
				{
					m_netStream.Write(buf, 0, 4);
				}
				catch (Exception e)
				{
					this.Disconnect(e);
					return null;
				}
			}
			bw.Close();

			return GetResponse() as string;
		}

		#region Trades
		/// <summary>
		/// Registers the item first, so the GETTRADES reply parser keeps its records and later
		/// incremental trades reach OnTradesUpdate. Nothing in this class removes registrations.
		/// </summary>
		public List<TradesData> GetTrades(ItemInfo item, int seccode)
		{
			if (!m_RequiredItemsTrade.ContainsKey(seccode))
			{
				m_RequiredItemsTrade.Add(seccode, item);
			}

			List<TradesData> tdl = GetTradesData(seccode);
			if (tdl == null)
			{
				tdl = new List<TradesData>();
			}

			return tdl;
		}

		private void ResendTradesRequest()
		{
			if (m_RequiredItemsTrade == null)
			{
				return;
			}

			foreach (int scode in m_RequiredItemsTrade.Keys)
			{
				ItemInfo item = m_RequiredItemsTrade[scode];
				List<TradesData> tdl = GetTradesData(scode);
				if (tdl != null)
				{
					this.m_Provider.SetTrades(item, GetTradesFromTradesData(item, tdl));
				}
			}
		}
		/// <summary>
		/// Builds a Trades list whose entries carry the list and their index in it; Jumbo is true
		/// for any nonzero value.
		/// </summary>
		private Trades GetTradesFromTradesData(Item item, List<TradesData> tdl)
		{
			// get the trades from the TradesData (which is used only in M2kProvider);

			Trades tl = new Trades(item);
			foreach (TradesData td in tdl)
			{
				tl.Add(new CoreTradeInfo(tl, tl.Count, td.Time, td.Rate, td.DealVol, td.DealExVol, td.Deals, (td.Jumbo != 0) ? true : false, false, UInt2TradeStage((uint)td.TradeStage), td.Bid, td.Ask));
			}
			return tl;
		}
		/// <summary>
		/// Each call is counted for statistics, even when nothing comes back. A write failure
		/// disconnects, after which GetResponse returns null and an empty list is returned.
		/// </summary>
		public List<TradesData> GetTradesData(int code)
		{
			if (!m_Connected)
			{
				return null;
			}

			m_CntTradesData++;

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			bw.Write(MGM_MAGIC);
			bw.Write(MGMCMD_GETTRADES);
			uint code_ = (uint)code;
			bw.Write(code_);

			byte[] buf = ms.GetBuffer();
			if (m_netStream != null)
			{
				try
				{
					m_netStream.Write(buf, 0, 8);
				}
				catch (Exception e)
				{
					this.Disconnect(e);
				}
			}
			bw.Close();

			List<TradesData> tdl = GetResponse() as List<TradesData>;

			return tdl == null ? new List<TradesData>() : tdl;
		}

		/// <summary>
		/// Returns null only when disconnected or on a write failure. With trade fetching off it
		/// returns an empty list without contacting the server. A reply that is not a
		/// List&lt;TradesData&gt; also becomes an empty list.
		/// </summary>
		public List<TradesData> GetUpdatedTrades()
		{
			if (!m_Connected)
			{
				return null;
			}

			if (!m_Provider.FetchM2KTrades)
			{
				return new List<TradesData>();
			}

			try
			{
				MemoryStream ms = new MemoryStream();
				BinaryWriter bw = new BinaryWriter(ms);

				bw.Write(MGM_MAGIC);
				bw.Write(MGMCMD_GETUPDTRADES);

				byte[] buf = ms.GetBuffer();
				if (m_netStream != null) m_netStream.Write(buf, 0, 4);
				bw.Close();

				// return empty list instead of null
				List<TradesData> tds = GetResponse() as List<TradesData>;
				return tds == null ? new List<TradesData>() : tds;
			}
			catch (Exception e)
			{
				Disconnect(e);
				return null;
			}

		}

		/// <summary>
		/// Trades for unregistered seccodes are dropped without being counted. Unlike the entries
		/// from GetTradesFromTradesData, this entry has no owning list and index 0.
		/// </summary>
		private void OnTradesUpdate(TradesData td)
		{
			ItemInfo item = null;
			if (!m_RequiredItemsTrade.TryGetValue(td.Seccode, out item))
			{
				return;
			}
			m_UpdTrades++;
			m_Provider.AddTrade(item, new CoreTradeInfo(null, 0, td.Time, td.Rate, td.DealVol, td.DealExVol, td.Deals, (td.Jumbo != 0) ? true : false, false, UInt2TradeStage((uint)td.TradeStage), td.Bid, td.Ask));
		}
		#endregion

		#region News (info pages)
		/// <summary>
		/// An eight-byte request: magic, command and seccode. The parsed reply is returned as is,
		/// and callers use it only when it is a string array. With news fetching off it returns an
		/// empty array without a round trip.
		/// </summary>
		private object GetAllNews(int secCode)
		{
			if (!m_Connected)
			{
				return null;
			}

			if (!m_Provider.FetchM2KNews)
			{
				return new string[0];
			}

			m_CntGetAllNews++;

			uint secCodeUInt32 = (uint)secCode;

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			bw.Write(MGM_MAGIC);
			bw.Write(MGMCMD_GETALLNEWS);
			bw.Write(secCodeUInt32);
			int bytesToWrite = 8;

			byte[] buf = ms.GetBuffer();
			if (m_netStream != null)
			{
				try
				{
					m_netStream.Write(buf, 0, bytesToWrite);
				}
				catch (Exception e)
				{
					this.Disconnect(e);
					return null;
				}
			}
			bw.Close();

			object o = GetResponse();

			return o;
		}

		/// <summary>
		/// Throttled to once every 500 ms. The stamp moves only after a completed pass, so while
		/// news fetching is off the check passes each time and an empty list is returned. Each
		/// changed code gets its full news list, in a group named by the seccode as text.
		/// </summary>
		private List<MsgGroup> GetUpdatedInfoPages()
		{
			TimeSpan ts = DateTime.Now - m_LastInfoPages;
			if (ts.TotalMilliseconds < 500)
			{
				return null;
			}

			List<MsgGroup> msgGroups = new List<MsgGroup>();

			if (!m_Provider.FetchM2KNews)
			{
				return msgGroups;
			}

			List<int> updInfoPageCodes = this.GetUpdatedInfoPageCodes();
			if (updInfoPageCodes != null && updInfoPageCodes.Count > 0)
			{
				foreach (int u in updInfoPageCodes)
				{
					string[] allNews = this.GetAllNews(u) as string[];
					if (allNews != null)
					{
						List<MsgGroupItem> mgis = new List<MsgGroupItem>();
						for (int z = 0; z < allNews.Length; z++)
						{
							mgis.Add(StringToMsgItem(allNews[z]));
						}
						MsgGroup mg = new MsgGroup(u.ToString(), mgis.ToArray());
						msgGroups.Add(mg);
					}
				}
			}

			m_LastInfoPages = DateTime.Now;
			return msgGroups;
		}

		/// <summary>
		/// Empty input gives an item with empty text. Text that fails the rx check against the msg
		/// pattern is kept whole as the message.
		/// </summary>
		public static MsgGroupItem StringToMsgItem(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return new MsgGroupItem(string.Empty);
			}
			else if (s != (rx)@"<msg>.*</msg>")
			{
				return new MsgGroupItem(s);
			}

			MsgGroupItem mgi = new MsgGroupItem();
			try
			{
				XmlDocument xml = new XmlDocument();
				// With no resolver, external DTDs and entities are not fetched while loading.
				xml.XmlResolver = null;
				xml.LoadXml(s);
				// Reads the text, link and time children of the root. Other elements are ignored,
				// and an unparsable time leaves Time unset.
				foreach (XmlNode cn in xml.DocumentElement.ChildNodes)
				{
					// parent node is msg
					XmlElement xe = cn as XmlElement;
					if (xe != null)
					{
						if (xe.Name == "text")
						{
							mgi.Msg = xe.InnerText;
						}
						if (xe.Name == "link")
						{
							mgi.Link = xe.InnerText;
						}
						DateTime dt;
						if (xe.Name == "time" && DateTimeParser.TryParseExact(xe.InnerText, out dt))
						{
							mgi.Time = dt;
						}
					}
				}
			}
			catch
			{
				// Malformed XML falls back to the raw string as the message.
				return new MsgGroupItem(s);
			}


			return mgi;
		}
		/// <summary>
		/// The same four-byte poll as GetUpdatedSecs, with the news-codes command. It returns null
		/// on disconnect, on a write failure, or for a reply that is not a List&lt;int&gt;.
		/// </summary>
		public List<int> GetUpdatedInfoPageCodes()
		{
			if (!m_Connected)
			{
				return null;
			}

			try
			{
				MemoryStream ms = new MemoryStream();
				BinaryWriter bw = new BinaryWriter(ms);

				bw.Write(MGM_MAGIC);
				bw.Write(MGMCMD_GETUPDNEWSCODES);

				byte[] buf = ms.GetBuffer();
				if (m_netStream != null) m_netStream.Write(buf, 0, 4);
				bw.Close();

				return GetResponse() as List<int>;
			}
			catch (Exception e)
			{
				Disconnect(e);
			}
			return null;
		}

		/// <summary>
		/// Counted even when no provider is set.
		/// </summary>
		private void OnInfoPageUpdate(MsgGroup ip, bool totalRefresh)
		{
			m_CntInfoPagesUpd++;
			if (m_Provider != null)
			{
				m_Provider.AddInfoPage(ip, totalRefresh);
			}
		}
		#endregion



		#endregion
		#region accessors
		/// <summary>
		/// The setter changes only the flag; it neither opens nor closes the socket.
		/// </summary>
		public bool Connected
		{
			get { return m_Connected; }
			set { m_Connected = value; }
		}
		#endregion
	}
}
