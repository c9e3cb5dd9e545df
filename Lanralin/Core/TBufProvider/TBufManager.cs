using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using Solvelin;
using Solvelin.CSL;
using Lanralin;
using Lanralin.Core.Base;


namespace Lanralin.Core.TBufProvider
{
	public class TBufManager
	{
		/// <summary>
		/// Stays null until SetupBuffer (master path, via LoadConfig) or StartSlave (slave path)
		/// assigns it. GetData, SetData, End and the memory and file helpers dereference it, so
		/// none of them may run before one of those two paths.
		/// </summary>
		internal TBufFile m_BufFile = null;
		private Thread m_Thread = null;
		/// <summary>
		/// Written by End on the caller's thread and read by both loops in TBufThread. Volatile
		/// makes the worker see the change instead of a cached value.
		/// </summary>
		private volatile bool m_Stop;

		/// <summary>
		/// Outer key is the seccode and inner key is the field symbol, compared ignoring case.
		/// Seccode 0 holds the global rows that every seccode falls back to.
		/// </summary>
		internal class BvkTable : Dictionary<int, Dictionary<string, BvkField>>
		{
			/// <summary>
			/// Creates the per-seccode map on first use. A repeated symbol for the same seccode,
			/// including one differing only in case such as "Bid" and "BID", logs a warning and the
			/// later row replaces the earlier.
			/// </summary>
			internal void AddSymbol(int seccode, BrValKind bvk, string symbol, double mult)
			{
				var ht = this;
				Dictionary<string, BvkField> fldmap = null;
				if (!ht.TryGetValue(seccode, out fldmap))
				{
					fldmap = new Dictionary<string, BvkField>(StringComparer.OrdinalIgnoreCase);
					Add(seccode, fldmap);
				}

				if (fldmap.ContainsKey(symbol))
				{
					Logger.WriteWarning("TBufManager: BvkTable already contains {0} with {1}. Will overwrite with {2}", symbol, fldmap[symbol], bvk);
				}

				fldmap[symbol] = new BvkField
				{
					Symbol=symbol,
					Bvk=bvk,
					Mult=mult
				};
			}

			// do not call directly - only through GetBvField
			private BvkField GetBVFieldInternal(int seccode, string symbol)
			{
				// A missing seccode map and a missing symbol both give null, so callers cannot
				// tell the two apart.
				var ht = this;
				Dictionary<string, BvkField> fldmap = null;
				if (!ht.TryGetValue(seccode, out fldmap))
				{
					return null;
				}

				BvkField fld;
				if (!fldmap.TryGetValue(symbol, out fld))
				{
					return null;
				}
				return fld;
			}

			/// <summary>
			/// A specific seccode wins over the global row. Example: seccode 5 with "last" defined
			/// only under 0 gives a null first lookup and then the seccode-0 entry. A seccode of 0
			/// or below skips the first lookup entirely.
			/// </summary>
			internal BvkField GetBVField(int seccode, string symbol)
			{
				if (seccode > 0)
				{
					var fld = GetBVFieldInternal(seccode, symbol);
					if (fld != null)
					{
						return fld;
					}
				}
				// always try to default global seccode = 0 (release price, originalunits, tradingunits, etc)
				return GetBVFieldInternal(0, symbol);
			}

			/// <summary>
			/// Sums entries across all seccodes, so one symbol defined under seccodes 0 and 7
			/// counts twice. LoadConfig uses it only for its log line.
			/// </summary>
			internal int BvkCount
			{
				get
				{
					int cnt = 0;
					foreach (Dictionary<string, BvkField> smap in Values)
					{
						cnt += smap.Values.Count;
					}
					return cnt;
				}
			}

			/// <summary>
			/// Returns only the requested seccode's own symbols, not merged with the global ones.
			/// The seccode-0 keys are used only when the seccode has no map at all, and an empty
			/// list when neither exists. The &amp;&amp; stops at the first successful lookup.
			/// </summary>
			internal IEnumerable<string> GetFields(int seccode)
			{
				Dictionary<string,BvkField> flds = null;
				if (!TryGetValue(seccode, out flds) && !TryGetValue(0, out flds))
				{
					return new List<string>();
				}
				return flds.Keys;
			}
		}
		internal class BvkField
		{
			internal string Symbol;
			internal BrValKind Bvk;
			/// <summary>
			/// LoadConfig also supplies 1 when the Multiplier attribute is missing or does not
			/// parse.
			/// </summary>
			internal double Mult = 1;
		}

		internal BvkTable m_BvkTable = new BvkTable();

		/// <summary>
		/// The cache is locked on every access because getFieldInfoInternal can be reached from
		/// callers of GetData and SetData on other threads. m_TbufFields is filled in LoadConfig
		/// before the worker thread starts and is read without a lock.
		/// </summary>
		private Dictionary<string, FieldInfo> m_FieldInfoCache = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<string, FieldInfo> m_TbufFields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);

		private ProviderTrades m_Trades;
		private TbcBufProvider m_Provider;
		private HubTablesManager m_HubTables;
		internal HubTablesManager HubTables { get { return m_HubTables; } }


		/// <summary>
		/// Starting at construction time puts the first periodic image save about 300 seconds after
		/// the manager is created.
		/// </summary>
		private DateTime	m_LastImageSave = DateTime.Now;

		/// <summary>
		/// -1 and MinValue mean no image has been loaded. The file loaders set them, and Start
		/// passes the data time and both counters to InitializeHubTables.
		/// </summary>
		internal int		m_DataImageCounter = -1;
		internal int		m_TradesImageCounter = -1;
		internal DateTime	m_DataImageTime = DateTime.MinValue;
		internal DateTime	m_TradesImageTime = DateTime.MinValue;

		/// <summary>
		/// Marker for a completely written image. The savers put 0 in its place first and write
		/// this value only after the whole body is out, so a file left by an interrupted save fails
		/// the loaders' check.
		/// </summary>
		private const UInt16 cFileDoneOK = 0x71D0;

		public TBufManager(TbcBufProvider provider)
		{
			m_Provider = provider;
			m_HubTables = new HubTablesManager(m_Provider);
			m_Trades = new ProviderTrades(m_Provider);
		}

		/// <summary>
		/// Order matters: LoadConfig builds m_BufFile, the image load then fills its DataTable, and
		/// only then does the worker thread start. Slave mode returns false here and uses
		/// StartSlave instead. A failed image load is not fatal; reading starts at whatever CurrPos
		/// the new buffer file has.
		/// </summary>
		public bool Start(String configFile)
		{
			if (m_Provider.CoreServer.HubMode.HasFlag(HubMode.slave))
			{
				return false;
			}

			if (!LoadConfig(configFile))
			{
				AceLogger.WriteError("TbcBufProvider: Failed to load config file {0}", configFile);
				return false;
			}

			// The trades image is read only when the data image loaded, because the parameterless
			// LoadFromFile short-circuits.
			if (LoadFromFile())
			{
				m_Provider.InitializeHubTables(m_DataImageTime, m_DataImageCounter, m_TradesImageCounter);
				Logger.WriteInfo("TBcBufProvider - loaded data & trades from files {0} & {1}. start pos = {2}", GetImageFileName(), GetTradesFileName(), m_BufFile.CurrPos);
			}
			else
			{
				Logger.WriteInfo("TBcBufProvider - cant load data and/or trades from files {0} & {1}. start new (pos = {2})", GetImageFileName(), GetTradesFileName(), m_BufFile.CurrPos);
			}

			m_Stop = false;
			m_Thread = new Thread(TBufThread);
			m_Thread.Name = "TbcBufThread";
			m_Thread.Start();

			return true;
		}

		/// <summary>
		/// The thread is not joined, so TBufThread ends when its loop next checks m_Stop. That can
		/// be after a pending Thread.Sleep finishes.
		/// </summary>
		public void End()
		{
			if (m_Provider.CoreServer.HubMode.HasFlag(HubMode.slave))
			{
				return;
			}
			m_Stop = true;
			m_BufFile.Close();
		}

		/// <summary>
		/// In slave mode Start returns before LoadConfig, so this is where m_BufFile is set. It
		/// gets an empty file name, null trading times and a default auto-values config.
		/// </summary>
		public void StartSlave()
		{
			if (!m_Provider.CoreServer.HubMode.HasFlag(HubMode.slave))
			{
				return;
			}

			Logger.WriteVerbose("TBufManager.StartSlaveMode() - setting buf file with empty initial args");
			m_BufFile = new TBufFile(m_Provider, "", 0, true, 0, 0, null, new TBufFile.TBufAutoValsConfig(), m_HubTables, m_Trades);
			m_HubTables.StartSlaveMode();
		}

		internal Dictionary<string, FieldInfo> TBufFields
		{
			get { return m_TbufFields; }
		}

		/// <summary>
		/// Looks in three places in turn: config-defined fields, then the shared cache, then the
		/// core server. An id the core server does not know gets a placeholder FieldInfo(fieldid,
		/// fieldid), which is cached so the server is asked once per id. Two threads missing
		/// together may both query, and the later store wins.
		/// </summary>
		internal FieldInfo getFieldInfoInternal(string fieldid)
		{
			FieldInfo fi = null;
			m_TbufFields.TryGetValue(fieldid, out fi);

			if (fi == null)
			{
				lock (m_FieldInfoCache)
				{
					m_FieldInfoCache.TryGetValue(fieldid, out fi);
				}
			}

			if (fi == null)
			{
				fi = CoreBase.CoreServer.GetFieldInfo(fieldid, "");
				if (fi == null) // didnt load - create a dummy nonexist field
				{
					fi = new FieldInfo(fieldid, fieldid);
				}
				lock (m_FieldInfoCache)
				{
					m_FieldInfoCache[fieldid] = fi;
				}
			}
			return fi;
		}

		#region get/set
		/// <summary>
		/// An Invalid row under a specific seccode is returned by GetBVField ahead of the global
		/// row. That hides any valid seccode-0 mapping and yields NotFound. The field's DataType
		/// tells the buffer file how to read the value.
		/// </summary>
		public object GetData(int seccode, string fieldid)
		{
			var fld = m_BvkTable.GetBVField(seccode, fieldid);
			if (fld == null || fld.Bvk == BrValKind.Invalid)
			{
				return CoreResult.NotFound;
			}

			var fi = getFieldInfoInternal(fieldid);

			return m_BufFile.GetValue(fi.DataType, seccode, fld);
		}

		/// <summary>
		/// Unmapped or Invalid fields are dropped without any result or log, mirroring the NotFound
		/// cases of GetData.
		/// </summary>
		internal void SetData(int seccode, string fieldid, Object value)
		{
			var fld = m_BvkTable.GetBVField(seccode, fieldid);
			if (fld == null || fld.Bvk==BrValKind.Invalid)
			{
				return;
			}

			var fi = getFieldInfoInternal(fieldid);
			m_BufFile.SetValue(fi.DataType, seccode, fld, value);
		}

		internal Boolean RemoveItem(System.Int32 seccode)
		{
			return m_BufFile.DataTable.RemoveItem(seccode);
		}

		internal void ClearDataTable()
		{
			m_BufFile.DataTable.ClearTable();
		}
		#endregion

		#region trades
		public object GetTrades(string item)
		{
			return m_Trades.GetTrades(item);
		}

		public int TradesCount
		{
			get { return m_Trades.Count; }
		}

		public int TradesTotalCount
		{
			get { return m_Trades.TotalCount; }
		}

		/// <summary>
		/// Resets the buffer file and the data hub table first, then the trades and their hub
		/// table. Only after that does it notify listeners of the new trade day and cancel the hub
		/// HTTP threads of both tables.
		/// </summary>
		internal void OnNewDay()
		{
			m_BufFile.ResetNewDay();

			m_HubTables.ResetTable("data");
			m_Trades.ResetAllTrades();

			m_HubTables.ResetTable("trades");

			m_Provider.CoreServer.NotifyListeners(m_Provider, CoreResult.newTradeDayNotify.ToString());
			m_Provider.CoreServer.CancelHubHttpThreads(m_Provider.GetName(), "data");
			m_Provider.CoreServer.CancelHubHttpThreads(m_Provider.GetName(), "trades");
		}

		internal void ClearTrades()
		{
			m_Trades.ClearAllTrades();
		}

		internal void SetTrades(Item item, Trades trades)
		{
			if (item == null || trades == null)
			{
				return;
			}

			m_Trades.SetTrades(item.Symbol, trades);
		}
		#endregion

		#region load/save files
		/// <summary>
		/// Writes only the table body, without the marker, counter and position that SaveToFile
		/// adds. The writer is not disposed, so the caller's stream stays open.
		/// </summary>
		internal void SaveToMemory(MemoryStream ms)
		{
			if (m_BufFile == null)
			{
				throw new AceException("TBufManager.SaveToMemory() - buf file is null");
			}

			BinaryWriter writer = new BinaryWriter(ms, System.Text.Encoding.UTF8);
			m_BufFile.DataTable.Write(writer);
		}

		internal void LoadFromMemory(MemoryStream ms)
		{
			if (m_BufFile == null)
			{
				throw new AceException("TBufManager.LoadFromMemory() - buf file is null");
			}

			BinaryReader reader = new BinaryReader(ms, System.Text.Encoding.UTF8);
			m_BufFile.DataTable.Read(reader);
		}

		internal void UpdateFromMemory(MemoryStream ms)
		{
			if (m_BufFile == null)
			{
				throw new AceException("TBufManager.UpdateFromMemory() - buf file is null");
			}

			BinaryReader reader = new BinaryReader(ms, System.Text.Encoding.UTF8);
			m_BufFile.DataTable.Update(reader);
		}

		internal void SaveTradesToMemory(MemoryStream ms)
		{
			m_Trades.SaveToMemory(ms);
		}

		internal void LoadTradesFromMemory(MemoryStream ms)
		{
			m_Trades.LoadFromMemory(ms);
		}


		/// <summary>
		/// The trade info is read only when an item was read, and it is added only when both are
		/// non-null. Closing the reader also closes the caller's MemoryStream.
		/// </summary>
		internal void UpdateTradesFromMemory(MemoryStream ms)
		{
			BinaryReader reader = new BinaryReader(ms, System.Text.Encoding.UTF8);
			Item item = m_Trades.ReadItem(reader);
		
			CoreBaseTradeInfo tradeInfo = null;
			if (item!=null)
			{
				tradeInfo = m_Trades.ReadTradeInfo(m_Provider, reader);
			}
			reader.Close();
		
			if (tradeInfo!=null)
			{
				m_Trades.AddTradeInfo(item, tradeInfo);
			}
		}


		/// <summary>
		/// Layout: UInt16 marker, Int32 hub counter, the current position (read back as Int32 by
		/// LoadFromFile), then the table. File.Create truncates any existing image first.
		/// Exceptions are logged rather than thrown, so callers cannot see whether the save
		/// succeeded.
		/// </summary>
		internal void SaveToFile(string fileName, int hubCounter)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				AceLogger.WriteError("TBufManager SaveToFile - empty filename");
				return;
			}

			Stream stream = null;

			try
			{
				string dir = Path.GetDirectoryName(fileName);
				if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}

				stream = File.Create(fileName);
				BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8);
				// write dummy ushort
				writer.Write((UInt16)0);
				writer.Write(hubCounter);
				writer.Write(m_BufFile.CurrPos);
				m_BufFile.DataTable.Write(writer);

				// overwrite ushort with "Done OK"
				writer.Seek(0, SeekOrigin.Begin);
				writer.Write(cFileDoneOK);
				writer.Flush();
			}
			catch (Exception err)
			{
				AceLogger.WriteException(err);
			}
			finally
			{
				// always
				if (stream != null)
				{
					stream.Flush();
					stream.Close();
				}
			}
		}

		/// <summary>
		/// Same marker-first layout as SaveToFile, but with no position field: marker, counter,
		/// then the trades body.
		/// </summary>
		internal void SaveTradesToFile(string fileName, int hubCounter)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				AceLogger.WriteError("TBufManager SaveTradesToFile - empty filename");
				return;
			}

			Stream stream = null;

			try
			{
				string dir = Path.GetDirectoryName(fileName);
				if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}

				stream = File.Create(fileName);
				BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8);
				// write dummy ushort
				writer.Write((UInt16)0);
				writer.Write(hubCounter);
				m_Trades.Write(writer);
				// overwrite ushort with "Done OK"
				writer.Seek(0, SeekOrigin.Begin);
				writer.Write(cFileDoneOK);
				writer.Flush();
			}
			catch (Exception err)
			{
				AceLogger.WriteException(err);
			}
			finally
			{
				// always
				if (stream != null)
				{
					stream.Flush();
					stream.Close();
				}
			}
		}

		/// <summary>
		/// Returns false without throwing for a file the provider rejects, a missing marker, or any
		/// read error. CurrPos is assigned only after DataTable.Read returns, so an exception in
		/// the table read leaves the position unchanged. The file's last-write time is taken as the
		/// image time.
		/// </summary>
		internal bool LoadFromFile(string fileName)
		{
			String why;
			if (!m_Provider.IsValidForLoad(fileName, out why))
			{
				Logger.WriteInfo("ignore dump file: {0}", why);
				return false;
			}


			Stream stream = null;

			try
			{
				stream = File.OpenRead(fileName);
				BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.UTF8);
				UInt16 ok = reader.ReadUInt16();
				if (ok != cFileDoneOK)
				{
					AceLogger.WriteError("TBufManager LoadFromFile file {0} was not properly saved", fileName);
					return false;
				}
				m_DataImageCounter = reader.ReadInt32();
				m_DataImageTime = File.GetLastWriteTime(fileName);
				int currPos = reader.ReadInt32();
				m_BufFile.DataTable.Read(reader);
				m_BufFile.CurrPos = currPos;
				Logger.WriteVerbose("TBufManager - loaded data from file {0}. start pos = {1} counter={2} time={3}", fileName, currPos, m_DataImageCounter, m_DataImageTime);
				return true;
			
			}
			catch (Exception err)
			{
				AceLogger.WriteException(err, "TBufManager LoadFromFile - error loading from " + fileName);
				return false;
			}
			finally
			{
				// always
				if (stream != null)
				{
					stream.Close();
				}
			}
		}

		/// <summary>
		/// Mirrors LoadFromFile for the trades image, which has no position field after the
		/// counter.
		/// </summary>
		internal bool LoadTradesFromFile(string fileName)
		{
			String why;
			if (!m_Provider.IsValidForLoad(fileName, out why))
			{
				Logger.WriteInfo("ignore dump file: {0}", why);
				return false;
			}

			Stream stream = null;

			try
			{
				stream = File.OpenRead(fileName);
				BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.UTF8);
				UInt16 ok = reader.ReadUInt16();
				if (ok != cFileDoneOK)
				{
					AceLogger.WriteError("TBufManager LoadTradesFromFile file {0} was not properly saved", fileName);
					return false;
				}
				m_TradesImageCounter = reader.ReadInt32();
				m_TradesImageTime = File.GetLastWriteTime(fileName);
				m_Trades.Load(reader);
				Logger.WriteVerbose("TBufManager - loaded trades from file {0}. counter={1} time={2}", fileName, m_TradesImageCounter, m_TradesImageTime);
				return true;
			}
			catch (Exception err)
			{
				AceLogger.WriteException(err, "TBufManager LoadTradesFromFile - error loading from " + fileName);
				return false;
			}
			finally
			{
				// always
				if (stream != null)
				{
					stream.Close();
				}
			}
		}

		/// <summary>
		/// For a provider named "tbc" this is UserAppData\TBuf\tbc.dmp. GetTradesFileName gives
		/// tbc.trades.dmp in the same folder.
		/// </summary>
		internal string GetImageFileName()
		{
			return Path.Combine(AceFile.Instance.UserAppData, "TBuf", this.m_Provider.GetName() + ".dmp");
		}

		internal string GetTradesFileName()
		{
			return Path.Combine(AceFile.Instance.UserAppData, "TBuf", this.m_Provider.GetName() + ".trades.dmp");
		}

		/// <summary>
		/// Both savers catch their own exceptions, so m_LastImageSave advances even when a save
		/// only logged an error. The periodic save in TBufThread then waits another 300 seconds
		/// either way.
		/// </summary>
		internal void SaveToFile()
		{
			SaveToFile(GetImageFileName(), GetUpdatesCounter("data"));
			SaveTradesToFile(GetTradesFileName(), GetUpdatesCounter("trades"));
			m_LastImageSave = DateTime.Now;
			Logger.WriteInfo("TBufManager - Saved data & trades from files {0} & {1}", GetImageFileName(), GetTradesFileName());
		}

		internal bool LoadFromFile()
		{
			return LoadFromFile(GetImageFileName()) && LoadTradesFromFile(GetTradesFileName());
		}

		/// <summary>
		/// The hub table's LastUpdate is saved as the image counter, or -1 when the table does not
		/// exist.
		/// </summary>
		private Int32 GetUpdatesCounter(String tableName)
		{
			HubDataTable ht = HubTables.GetHubTable(tableName);
			if (ht == null)
			{
				return -1;
			}
			return ht.LastUpdate;
		}

		#endregion

		/// <summary>
		/// Polls every 10 ms until the core reports fine and the "aocdb" provider is loaded, or
		/// until stop is requested. Then it alternates reads with idle work.
		/// </summary>
		private void TBufThread()
		{
			m_HubTables.SetupTables();

			// wait the core to completely start and also the provider to be loaded
			while (!m_Stop && (m_Provider.CoreServer.CoreStatus() != LanralinCoreStatus.fine || !CoreBase.IsProviderLoaded("aocdb")))
			{
				Thread.Sleep(10);
			}

			System.DateTime lastTime = DateTime.Now;
			while (!m_Stop)
			{
				m_BufFile.DoRead();
				DateTime curTime = DateTime.Now;
				// Milliseconds until the buffer file's next read. Example: NextReadTime 250 ms
				// ahead gives 250, so housekeeping runs and the thread sleeps 250 ms on top of it.
				// A value of 0 or below loops straight into another DoRead with no idle work.
				int sleepfor = (int)(m_BufFile.NextReadTime - curTime).TotalMilliseconds;
				if (sleepfor > 0)
				{
					m_HubTables.SetupTables();
					m_Provider.OnIdle();

					// Measured from m_LastImageSave, which SaveToFile() resets, including the
					// first save after construction.
					if ((curTime - m_LastImageSave).TotalSeconds > 300)
					{
						// save every 5 minutes to avoid conflict on buf recalc save when core is shut down
						SaveToFile();
					}

					// checking for new day *only fires when the core is running* so config -- reset => clean can load images
					bool isNewDay = CheckNewDay(curTime, lastTime);

					if (isNewDay)
					{
						m_Provider.OnFileReset(true);
					}
					// lastTime advances only on idle passes. A reset time crossed during a busy
					// stretch of reads is therefore still caught on the next idle pass.
					lastTime = curTime;

					Thread.Sleep(sleepfor);
				}
			}
		}

		/// <summary>
		/// A zero ResetTime turns the check off, so a reset at exactly midnight cannot be
		/// configured. Example: ResetTime 06:00, prevNow 05:59:50 and now 06:00:00.1 give a newDay
		/// of today at 06:00 and return true once. The next pass has prevNow past 06:00 and returns
		/// false.
		/// </summary>
		private Boolean CheckNewDay(DateTime now, DateTime prevNow)
		{
			if (m_BufFile == null)
			{
				return false;
			}

			if (m_BufFile.m_Auto.ResetTime == TimeSpan.Zero)
			{
				return false;
			}

			// new day - trading time
			var newDay = now.Date.Add(m_BufFile.m_Auto.ResetTime);
			if (prevNow < newDay && now >= newDay)
			{
				// New Day!
				return true;
			}

			return false;
		}

		/// <summary>
		/// SetupBuffer must run before the Auto and Ignore items, because both read m_BufFile and
		/// its buffer-level defaults. A missing root, Buffer or BvkTable element returns false. The
		/// Fields section is optional.
		/// </summary>
		private bool LoadConfig(string configname)
		{
			// read info from config
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.Load(configname);
			}
			catch (Exception err)
			{
				AceLogger.WriteError("TbufManager: Failed to load XML {0}, {1}", configname, err.Message);
				return false;
			}

			XmlElement xmlProvider = doc.DocumentElement;
			if (xmlProvider == null)
			{
				return false;
			}

			// buffer
			XmlElement xe = xmlProvider.SelectSingleNode("Buffer") as XmlElement;
			if (xe == null)
			{
				AceLogger.WriteError("TbufManager: LoadConfig {0} - no buffers specified", configname);
				return false;
			}

			SetupBuffer(xe);

			XmlNodeList xel_items = xmlProvider.SelectNodes("Auto/Item");
			SetupAutoItems(xel_items);

			xel_items = xmlProvider.SelectNodes("Ignore/Item");
			SetupIgnoreItems(xel_items);

			// BvkTable
			m_BvkTable.Clear();
			XmlElement xmlBVKTable = xmlProvider.SelectSingleNode("BvkTable") as XmlElement;
			if (xmlBVKTable == null)
			{
				return false;
			}

			foreach (var node in xmlBVKTable.ChildNodes)
			{
				var xel = node as XmlElement;
				if (xel == null || xel.Name != "Row")
				{
					continue;
				}

				string symbol = xel.GetAttribute("Field");
				string bvk = xel.GetAttribute("Bvk");
				string seccode = xel.GetAttribute("Seccode");
				// A missing or unparsable Seccode leaves 0, so that row becomes a global fallback
				// for every seccode.
				Int32 iseccode = 0;
				if (!string.IsNullOrEmpty(seccode))
				{
					Int32.TryParse(seccode, out iseccode);
				}

				if (string.IsNullOrEmpty(symbol))
				{
					continue;
				}

				BrValKind bvkv;
				if (!Enum.TryParse(bvk, true, out bvkv))
				{
					AceLogger.WriteError("TBufManager: LoadConfig: unknown bvk value: {0}", bvk);
					continue;
				}

				double mult = 1;

				string multiplier = xel.GetAttribute("Multiplier");
				// double.TryParse uses the current culture, so a value like "0.01" parses
				// differently on a comma-decimal locale.
				if (string.IsNullOrEmpty(multiplier) || !double.TryParse(multiplier, out mult))
				{
					mult = 1;
				}

				m_BvkTable.AddSymbol(iseccode, bvkv, symbol, mult);
			}
			Logger.WriteInfo("TBufManager: LoadConfig: Loaded {0} BVK values", m_BvkTable.BvkCount);

			// specific fields not present in other providers
			var xn_fields = xmlProvider.SelectSingleNode("Fields") as XmlElement;
			if (xn_fields == null)
			{
				Logger.WriteInfo("TBufManager: LoadConfig - Fields not found");
				return true;
			}

			var xel_nodes = xn_fields.SelectNodes("Field");
			foreach (XmlNode node in xel_nodes)
			{
				FieldInfo fi = CreateFieldInfo(node as XmlElement);
				if (fi != null)
				{
					// Dictionary.Add throws on a symbol already present (case-insensitive). This
					// is not caught here and propagates out of Start.
					m_TbufFields.Add(fi.Symbol, fi);
				}
			}
			return true;
		}

		/// <summary>
		/// Attributes that are missing or do not parse fall back to defaults: DeltaHours 0,
		/// UseDaylightSavings and DailyReset true, RecThreshold 500, IdleSleep 100, ResetTime zero
		/// (which turns off CheckNewDay), AutoHilo and AutoOpen false, and MidRate None.
		/// </summary>
		private void SetupBuffer(XmlElement bufEl)
		{
			string file = bufEl.GetAttribute("File");

			int deltaHours;

			string val = bufEl.GetAttribute("DeltaHours");
			if (string.IsNullOrEmpty(val) || !int.TryParse(val, out deltaHours))
			{
				deltaHours = 0;
			}

			bool useDaylightSavings;
			val = bufEl.GetAttribute("UseDaylightSavings");
			if (string.IsNullOrEmpty(val) || !bool.TryParse(val, out useDaylightSavings))
			{
				useDaylightSavings = true;
			}

			int recThreshold;
			val = bufEl.GetAttribute("RecThreshold");
			if (string.IsNullOrEmpty(val) || !int.TryParse(val, out recThreshold))
			{
				recThreshold = 500; // miliseconds
			}

			int idleSleep;
			val = bufEl.GetAttribute("IdleSleep");
			if (string.IsNullOrEmpty(val) || !int.TryParse(val, out idleSleep))
			{
				idleSleep = 100; // miliseconds
			}

			bool dailyReset;
			val = bufEl.GetAttribute("DailyReset");
			if (string.IsNullOrEmpty(val) || !bool.TryParse(val, out dailyReset))
			{
				dailyReset = true;
			}

			TimeSpan resetTime;
			val = bufEl.GetAttribute("ResetTime");
			if (string.IsNullOrEmpty(val) || !TimeSpan.TryParse(val, out resetTime))
			{
				resetTime = TimeSpan.Zero;
			}

			bool hilo;
			val = bufEl.GetAttribute("AutoHilo");
			if (string.IsNullOrEmpty(val) || !bool.TryParse(val, out hilo))
			{
				hilo = false;
			}

			bool open;
			val = bufEl.GetAttribute("AutoOpen");
			if (string.IsNullOrEmpty(val) || !bool.TryParse(val, out open))
			{
				open = false;
			}

			TBufFile.MidrateKind midrate;
			val = bufEl.GetAttribute("MidRate");
			if (string.IsNullOrEmpty(val) || !Enum.TryParse(val, true, out midrate))
			{
				midrate = TBufFile.MidrateKind.None;
			}

			var auto = new TBufFile.TBufAutoValsConfig(dailyReset, resetTime, hilo, open, midrate);

			TradingTimes tt = new TradingTimes();
			var ttdays = bufEl.GetAttribute("Days");
			var tttimes = bufEl.GetAttribute("Times");
			// Bad trading times are only logged; the TradingTimes object is still passed to the
			// buffer file.
			if (!tt.SetFromConfig(ttdays, tttimes))
			{
				AceLogger.WriteError("TBuf - bad trading times {0},{1} for file {2}", ttdays, tttimes, file);
			}

			Logger.WriteInfo("TBufManager.SetupBuffer file={0} delta={1} recthold={2} idle={3} dayreset={4} reset-time={5} hilo={6} open={7} mid={8} dst={9} trading={10}",
				file, deltaHours, recThreshold, idleSleep, dailyReset, resetTime, hilo, open, midrate.ToString(), useDaylightSavings, tt);

			m_BufFile = new TBufFile(m_Provider, file, deltaHours, useDaylightSavings, recThreshold, idleSleep, tt, auto, m_HubTables, m_Trades);
		}

		/// <summary>
		/// Gives per-code overrides of the auto values. Each flag missing on an item inherits the
		/// buffer-level value from m_BufFile.m_Auto. ResetTime is not read per item. A missing Code
		/// attribute comes back as an empty string, fails TryParse, and the item is skipped with an
		/// error.
		/// </summary>
		private void SetupAutoItems(XmlNodeList itemsNodes)
		{
			if (itemsNodes == null)
			{
				return;
			}
			foreach (var itemNode in itemsNodes)
			{
				var xel = itemNode as XmlElement;
				if (xel == null)
				{
					AceLogger.WriteError("TBufManager.SetupAutoItems bad auto item node {0}", itemNode.ToString());
					continue;
				}

				string val = xel.GetAttribute("Code");
				int code;
				if (val == null || !Int32.TryParse(val, out code))
				{
					AceLogger.WriteError("BufManager.SetupAutoItems bad auto item code {0}", val);
					continue;
				}
				TBufFile.TBufAutoValsConfig cfg = new TBufFile.TBufAutoValsConfig();

				val = xel.GetAttribute("DailyReset");
				if (string.IsNullOrEmpty(val) || !bool.TryParse(val, out cfg.DailyReset))
				{
					cfg.DailyReset = m_BufFile.m_Auto.DailyReset;
				}

				val = xel.GetAttribute("Hilo");
				if (string.IsNullOrEmpty(val) || !bool.TryParse(val, out cfg.HiLo))
				{
					cfg.HiLo = m_BufFile.m_Auto.HiLo;
				}

				val = xel.GetAttribute("Open");
				if (string.IsNullOrEmpty(val) || !bool.TryParse(val, out cfg.Open))
				{
					cfg.Open = m_BufFile.m_Auto.Open;
				}

				val = xel.GetAttribute("MidRate");
				if (string.IsNullOrEmpty(val) || !Enum.TryParse(val, true, out cfg.Midrate))
				{
					cfg.Midrate = m_BufFile.m_Auto.Midrate;
				}

				m_BufFile.SetAutoValsCode(code, cfg);
			}
		}

		/// <summary>
		/// Each item with a parsable Code marks that seccode as ignored in the buffer file; items
		/// with a bad node or code are logged and skipped.
		/// </summary>
		private void SetupIgnoreItems(XmlNodeList itemsNodes)
		{
			if (itemsNodes == null)
			{
				return;
			}
			foreach (var itemNode in itemsNodes)
			{
				var xel = itemNode as XmlElement;
				if (xel == null)
				{
					AceLogger.WriteError("TBufManager.SetupIgnoreItems bad item node {0}", itemNode.ToString());
					continue;
				}

				string val = xel.GetAttribute("Code");
				int code;
				if (val == null || !Int32.TryParse(val, out code))
				{
					AceLogger.WriteError("BufManager.SetupIgnoreItems bad item code {0}", val);
					continue;
				}
				m_BufFile.SetIgnoreSec(code);
			}
		}

		/// <summary>
		/// Returns null for a null element or an empty Symbol, and LoadConfig skips those. The
		/// symbol is lower-cased before it becomes the key in m_TbufFields.
		/// </summary>
		private FieldInfo CreateFieldInfo(XmlElement el)
		{
			if (el == null)
			{
				return null;
			}
			string symbol = el.GetAttribute("Symbol");
			if (string.IsNullOrEmpty(symbol))
			{
				AceLogger.WriteError("TBufManager: LoadConfig -  Symbol is missing for a field - field ignored");
				return null;
			}
			symbol = symbol.ToLower();

			string internalId = el.GetAttribute("InternalSymbol");
			string caption = el.GetAttribute("Caption");

			string scatid = el.GetAttribute("Category");
			FieldCategory cat = FieldCategory.None;
			Enum.TryParse(scatid, out cat);

			string stype = el.GetAttribute("DataType");
			// Type.GetType returns null for a name it cannot resolve. A null type counts as
			// numeric below, since it equals neither string nor DateTime.
			Type dataType = Type.GetType(stype);

			string header = el.GetAttribute("Header");
			string swidth = el.GetAttribute("Width");
			int width;
			if (!int.TryParse(swidth, out width))
			{
				width = 0;
			}

			string type = el.GetAttribute("StanceType");
			StanceType st = StanceType.None;
			Enum.TryParse(type, out st);
			Stance stance = new Stance(st, el.GetAttribute("CompareField"));
			Formatter formatter = new Formatter(el.GetAttribute("Format"));
			if (string.IsNullOrEmpty(formatter.FormatString))
			{
				formatter = Formatter.GetDefault(dataType);
			}

			string aggfunc = el.GetAttribute("AggFunc");
			AggFunc e_aggfunc = AggFunc.None;
			Enum.TryParse(aggfunc, out e_aggfunc);

			string rtl = el.GetAttribute("RTL");
			// Example: DataType "System.String" with no RTL attribute gives rightToLeft true,
			// while "System.Double" gives false. When an RTL attribute is present with any value,
			// rightToLeft stays false.
			bool isNum = (dataType != typeof(string)) && (dataType != typeof(DateTime));
			bool rightToLeft = false;
			if (string.IsNullOrEmpty(rtl))
			{
				rightToLeft = !isNum;
			}

			// "Left, Right, Center"
			var salign = el.GetAttribute("Align");
			FieldAlignment align;
			// Any Align text the enum cannot parse, including an empty one, falls back to Right.
			if (!Enum.TryParse(salign, out align))
			{
				align = FieldAlignment.Right;
			}

			string source = el.GetAttribute("Source");

			var smult = el.GetAttribute("Multiplier");
			double mult = 1;
			if (!string.IsNullOrEmpty(smult))
			{
				double.TryParse(smult, out mult);
			}

			FieldInfo fi = new FieldInfo(symbol, null, caption, null, null, dataType, formatter);
			fi.Source = source;
			fi.InternalId = internalId;

			fi.IsInternal = cat == FieldCategory.InternalDaily;

			fi.Header = header;
			fi.Width = width;
			fi.Stance = stance;
			fi.Formatter = formatter;
			fi.AggFunc = e_aggfunc;
			fi.RightToLeft = rightToLeft;
			fi.Align = align;

			return fi;
		}
	}

	/// <summary>
	/// Wraps a TBufTcpClient built from one configuration string. It connects on demand inside Read
	/// and turns the client's status strings into a delay for the caller.
	/// </summary>
	class TBufTcp
	{
		private string m_Url;
		private int m_Port;
		private string m_Version;
		private string m_User;
		private string m_Password;
		private TBufTcpClient m_Client = new TBufTcpClient();

		private int m_MaxRecords = 1000;

		/// <summary>
		/// When the second comparison fails, the constructor logs and returns early. Version, user
		/// and password then stay null, and m_MaxRecords keeps 1000 whatever maxRecs was passed.
		/// </summary>
		public TBufTcp(string url, int maxRecs = 1000)
		{
			if (url == null || url != (rx)@":(\d+)( |$)")
			{
				throw new ArgumentNullException("url");
			}
			m_Url = rx.Pre;	// 'host'

			m_Port = Int32.Parse(rx.D1);

			var post = rx.Post;	// 'version user:password'
			if (post != (rx)@"^([\d.]+)\s*([^ ]+)\s*")
			{
				AceLogger.WriteError("TBufTcp: Bad TBufTcp conf {0}", url);
				return;
			}
			m_Version = rx.D1;

			m_User = rx.D2;
			m_Password = rx.Post;

			m_MaxRecords = maxRecs;
		}


		/// <summary>
		/// Delegates straight to the client; Connect passes the current value, so setting it before
		/// connecting chooses the starting point.
		/// </summary>
		public int Position
		{
			get
			{
				return m_Client.Position;
			}
			set
			{
				m_Client.Position = value;
			}
		}

		public int BufferSize
		{
			get { return m_Client.BufferSize; }
		}

		public void Connect()
		{
			m_Client.Connect(m_Url, m_Port, m_Version, m_User, m_Password, m_MaxRecords, Position);
		}

		/// <summary>
		/// Return value: 0 for "delay" or "reset", -1 for "ok" or "idle", and 5000 for any other
		/// status (copied into err). An exception also gives 5000, with recs null and the client
		/// closed.
		/// </summary>
		public int Read(out List<TBufFile.TBufRecord> recs, out string err)
		{
			err = null;

			try
			{
				if (m_Client.NeedConnect())
				{
					Connect();
				}

				string ok = m_Client.GetRecords(out recs);

				switch (ok)
				{
					case "delay":
						return 0;
					case "reset":
						return 0;
					case "ok":
						return -1;
					case "idle":
						return -1;
					default:
						err = ok;
						return 5000;
				}
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, "Exception in TbufTcp.Read - reinit TbufTcp Client");
				err = ex.Message;
				recs = null;
				m_Client.Close();
				return 5 * 1000; // 5 seconds
			}
		}
	}
}
