using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections;
using System.Data;




namespace Lanralin.Core
{
	public class ClusterManager : ICoreNotify
	{
		private Thread m_MainFilterThread;
		private Thread m_PriorityFilterThread;
		private bool m_Closing;
		private int totalFiltered = 0;
		private double totalFilteredMillisec = 0.0;
        internal  volatile bool m_PauseStats; // just for debugging use
        AutoResetEvent FilteringTheadWait = new AutoResetEvent(false);
		List<FilterQElement> m_FilterQueueu = new List<FilterQElement>();
        List<FilterQElement> m_PriorityFilterQ = new List<FilterQElement>();
        AutoResetEvent FilteringPriorityThreadWait = new AutoResetEvent(false);
		
		ConcurrentDictionary<string, DateTime> m_CollectLastProcess=new ConcurrentDictionary<string, DateTime>();
		
		private static int m_SlowMilliseconds = 2000;
		ThreadPerfCPU m_Perf = new ThreadPerfCPU();

		DateTime ClustersClearedAt = DateTime.Now;
		private static int m_ClusterId = 1;
		private static int m_MaxClusters = 500; // max num of clusters to keep in memory	
		private static bool m_DebugMode = false;
		public static readonly ClusterManager Instance = new ClusterManager();

		private class FilterQElement
		{
			public string id;
			public DateTime next;
			public FilterQElement(string id0, DateTime dt)
			{
				id = id0;
				next = dt;
			}
		}

		public class ClusterFilterStats
		{
			public int Count;
			public long TotalMilliseconds;
			public double AverageTimeMs
			{
				get
				{
					if (Count <= 0)
						return 0;
					return (double)TotalMilliseconds / Count;
				}
			}
			public long MaxTime;
			public string ClusterId;
			public DateTime LastCalculatedAt = DateTime.MinValue;
			public CellArrayResponse LastResponeUpdates;
		}

		internal Dictionary<Cluster, ClusterFilterStats> m_FilterStats = new Dictionary<Cluster, ClusterFilterStats>();
		private DateTime m_LastFilterStatsClearAt = DateTime.MinValue;

		private ClusterManager()
		{
			// Create the thread object. This does not start the thread
			m_MainFilterThread = new Thread(ClusterFilteringThread);
			m_MainFilterThread.IsBackground = true;
			m_MainFilterThread.Name = "ClusterManagerThread";
			m_MainFilterThread.Start();
			m_PriorityFilterThread = new Thread(ClusterPriorityFilteringThread);
            m_PriorityFilterThread.IsBackground = true;
            m_PriorityFilterThread.Name = "ClusterManagerPriorityThread";
            m_PriorityFilterThread.Start();
        }

		public double ClusterFilterCPU { get { return m_Perf.CPU; } }

		private void ClusterFilteringThread()
		{
			Logger.WriteInfo("ClusterFilteringThread started");
			var lastWriteState = DateTime.Now;
			var loopCount = 0;
            while (true)
			{
				// When the queue is long the thread waits only every 100th loop, so it keeps
				// working through the backlog; otherwise each pass may enforce the 10 ms minimum
				// wait.
				var keepProcessing = m_FilterQueueu.Count < Properties.Settings.Default.MaxClustersForFilterWait;
				if (lastWriteState.AddMinutes(1) < DateTime.Now)
				{
					Logger.WriteVerbose("Filter Thread (Normal) - {0} in Q", m_FilterQueueu.Count);
					lastWriteState = DateTime.Now;
				}
				m_Perf.Update(1000);
				// loopCount++ runs only when keepProcessing is false, because || stops early.
				int msecWait = DoClusterFiltering(m_FilterQueueu, false, keepProcessing || loopCount++ % 100 == 0);
				if (msecWait >= 0)
				{
					FilteringTheadWait.WaitOne(msecWait);
				}
				// Closing is checked only after the wait, so shutdown can take up to one wait
				// interval.
				if (m_Closing)
					break;
				
				// cleanup old clusters from memory
				ClearOldClusters();
			}
			Logger.WriteInfo("ClusterFilteringThread exited");
		}

        private void ClusterPriorityFilteringThread()
        {
            Logger.WriteInfo("ClusterPriorityFilteringThread started");
            var lastWriteState = DateTime.Now;
			int loopCount=0;
			do
            {
				var keepProcessing = m_PriorityFilterQ.Count < Properties.Settings.Default.MaxClustersForFilterWait;
				if (lastWriteState.AddMinutes(1) < DateTime.Now)
				{
					Logger.WriteVerbose("Filter Thread (High Priority) - {0} in Q", m_PriorityFilterQ.Count);
					lastWriteState = DateTime.Now;
				}
				m_Perf.Update(1000);
				int msecWait = DoClusterFiltering(m_PriorityFilterQ, true, keepProcessing || loopCount++ % 100 == 0);
				if (msecWait >= 0)
				{
					FilteringPriorityThreadWait.WaitOne(msecWait);
				}

                // The flag is set from OnNotification on another thread and is handled here, so
                // clearing runs on the priority thread between filter passes.
                if (m_NeedResetPriorityData)
                {
                    m_NeedResetPriorityData = false;
                    ClearPriorityClustersData();
                }
            } while (!m_Closing);
            Logger.WriteInfo("ClusterPriorityFilteringThread exited");
        }


        private void ClearOldClusters()
		{
			// Nothing is evicted until the count is over m_MaxClusters, and then at most once
			// every 10 seconds.
			if (m_Data.Count <= m_MaxClusters)
				return;
			if (ClustersClearedAt.AddSeconds(10) > DateTime.Now)
				return;

			// clear 100 clusters each time to prevent long wait in this function (and the servers that lock on it)
			var numToClear = Math.Min(100, m_Data.Count - m_MaxClusters);
			if (numToClear < 1)
				return;
			// The count above is read outside the lock; Math.Min and the loop bound keep the
			// removal within the list if entries were removed meanwhile.
			lock (m_Data)
			{
				var lst = new List<Tuple<string, DateTime>>();
				foreach (var key in m_Data.Keys)
				{
					lst.Add(Tuple.Create(key, m_Data[key].LastAccess)); // add a list of all entries
				}
				// Ascending LastAccess, so the least recently read clusters are removed first.
				lst.Sort((t1, t2) => t1.Item2.CompareTo(t2.Item2));
				for (int i = 0; (i < lst.Count && i  < numToClear); i++)
				{
					m_Data.Remove(lst[i].Item1); // remove from the list the first (oldest) entries
				}
			}
			Logger.WriteInfo("ClearOldClusters() - {0} clusters deleted", numToClear);
			ClustersClearedAt = DateTime.Now;
		}

		private void AddFilterStats(string clusterId, Cluster cluster, int msec)
		{
            if (m_PauseStats)
                return;
			ClusterFilterStats stat;
            // Only the lookup is locked; the counters below are updated without a lock, and both
            // filter threads call this method.
            lock (m_FilterStats)
			{
				if (!m_FilterStats.TryGetValue(cluster, out stat))
				{
					stat = new ClusterFilterStats();
					m_FilterStats[cluster] = stat;
				}
			}
			stat.ClusterId = clusterId;
			stat.Count++;
			stat.TotalMilliseconds += msec;
			if (msec > stat.MaxTime)
				stat.MaxTime = msec;
			var dtNow = DateTime.Now;
			stat.LastCalculatedAt = dtNow;
			if (m_LastFilterStatsClearAt == DateTime.MinValue)
				m_LastFilterStatsClearAt = dtNow;
			// Once an hour, statistics for clusters not filtered in the last 10 minutes are
			// removed so the dictionary does not keep evicted clusters.
			if (m_LastFilterStatsClearAt.AddHours(1) < dtNow)
			{
				var toRemove = new List<Cluster>();
				lock (m_FilterStats)
				{
					foreach (var key in m_FilterStats.Keys)
					{
						if (m_FilterStats[key].LastCalculatedAt.AddMinutes(10) < dtNow)
						{
							toRemove.Add(key);
						}
					}
					foreach (var key in toRemove)
						m_FilterStats.Remove(key);
				}
				m_LastFilterStatsClearAt = dtNow;
				Logger.WriteInfo("Cleared Filter Stats cache: {0} items removed", toRemove.Count);
			}
		}

		/// <param name="mustWait">Indicate whether the caller is ready to wait a bit so the filtering will not consume a high CPU</param>
		private int DoClusterFiltering(List<FilterQElement> queue, bool highPrior, bool mustWait)
		{
			// The head is taken whether or not its 'next' time has come; the timed wait of the
			// previous pass is what keeps the pacing.
			string id = null;
			lock (queue)
			{
                if (queue.Count > 0)
                {
                    id = queue[0].id;
                    queue.RemoveAt(0);
                }
			}
			// An empty queue polls again in 20 ms.
			if (id == null)
				return 20;

			int msecSinceLastAccess;
			var cluster = GetClusterFromId(id, out msecSinceLastAccess);
			if (cluster != null)
			{
				// A cluster unread for 30 minutes is dropped here and is not put back in the
				// queue, so its id is no longer valid.
				if (msecSinceLastAccess >= 1000 * 60 * 30/*30 minutes*/)
				{
					lock (m_Data)
					{
						m_Data.Remove(id);
					}
				}
				else
				{
					// A collecting cluster whose "clusterid" context is "auto" gets its real id
					// written into the "cluster" context.
					if (cluster.IsCollecting)
					{// temp fix for changig auto (id must exit)
						if (cluster.Context != null)
						{
							if (cluster.Context["clusterid"] == "auto")
							{
								cluster.Context["cluster"] = id;
							}
						}
					}
					var startTime = DateTime.Now;
					bool hadException = false;
					// A failing cluster is still timed, counted and put back in the queue with a 5
					// s delay, so one bad query does not stop the thread.
					try
					{
						cluster.DoFilter();
						cluster.DoCollapse();
						cluster.DoAggregate();
					}
					catch (Exception ex)
					{
						AceLogger.WriteException(ex);
						hadException = true;
					}
					totalFiltered++;
					var endTime = DateTime.Now;
					int msec = (int)(endTime - startTime).TotalMilliseconds;
					totalFilteredMillisec += msec;
					//
					AddFilterStats(id, cluster, msec);
					//
					int workingMsecAfter = Math.Max(500, msecSinceLastAccess);
					// Marked unused after 3 seconds without a read; ReuseCluster uses this flag to
					// pull the cluster back to the front when a client reads it again.
					cluster.Unused = (msecSinceLastAccess > 3000);
					// filter again after a while: as much time as the filtering took, with a min of 500msec
					if (hadException)
						workingMsecAfter = 5000; // give it a chance to recover by pausing
					else
					{
						// A collecting cluster that is still being read keeps the short interval,
						// because missed runs would lose collected values.
						if (!cluster.IsCollecting || msecSinceLastAccess > 1000 * 60 * 1 /*1 minutes*/)
							workingMsecAfter += msec * 10;
					}
					DateTime next = DateTime.Now.AddMilliseconds(workingMsecAfter);
					// implement the queue as ordered queue. Items with higher 'next' on top (always last).
					lock (queue)
					{
						int i = queue.Count;
						while (i > 0)
						{
							// Using <= places an entry after others with the same time, so equal
							// times keep their order of arrival.
							if (queue[i - 1].next <= next)
								break;
							i--;
						}
						queue.Insert(i, new FilterQElement(id, next));
					}
					if (highPrior && m_SlowMilliseconds > 0 && cluster.IsCollecting && cluster.Elements.Count > 0)
					{
						var previousProcessAt = DateTime.MinValue;
						if (m_CollectLastProcess.TryGetValue(id, out previousProcessAt) == false)
							previousProcessAt = DateTime.MinValue;
						m_CollectLastProcess[id] = endTime;

						if (previousProcessAt != DateTime.MinValue) // first time, nothing to report
						{
							// Measured from the end of the previous run to the start of this one,
							// so it is the gap between runs, not the filter time.
							int timeFromPrevProcess = (int)(startTime - previousProcessAt).TotalMilliseconds; // time from the previous process finished
							if (timeFromPrevProcess >= m_SlowMilliseconds)
							{
								var strFiredSlowCluster = string.Format("slow cluster('i{3}':'n{4}','u{5}','w{6}'): B '{0}', T '{1}', C '{2}'", timeFromPrevProcess, msec,
									cluster.ToShortString(), id, queue.Count, msecSinceLastAccess, workingMsecAfter);
								NorvaNoServer.Instance.SetTrayMessage(strFiredSlowCluster);
								Logger.WriteInfo(strFiredSlowCluster);
							}
						}
					}
				}
			}
			int nextFilter = 20; // default to quick loop for new clusters
			lock (queue)
			{
                if (queue.Count > 0)
                {
					// A 'next' of DateTime.MinValue is set only by MoveClusterToFilterTop;
					// returning -1 makes the thread skip its timed wait and loop again at once.
					if (queue[0].next == DateTime.MinValue)
						return -1; // wait for signal
                    // This can be negative when the head is overdue; a negative wait other than -1
                    // is passed to WaitOne, so callers must keep -1 as the only special value.
                    nextFilter = (int)(queue[0].next - DateTime.Now).TotalMilliseconds;
				}
			}
			// With mustWait set, the wait is at least 10 ms, so a long overdue queue cannot spin
			// the CPU.
			if (mustWait) // something is already waiting for us, we have to do some rest for him
			{
				if (nextFilter < 10)
				{
					nextFilter = 10;
				}

			}
			return nextFilter;
		}

		Dictionary<string, ClusterClientData> m_Data = new Dictionary<string, ClusterClientData>();

		public int ClustersDataCount
		{
			get
			{
				lock (m_Data)
				{
					return m_Data.Count;
				}
			}
		}

        /// <summary>
        /// Allowed only while no clusters exist, so new ids cannot collide with ids already given
        /// out.
        /// </summary>
        public void Initialize(int id0, int slowCluster, int maxClusters, bool debugMode=false)
		{
			if (m_Data != null && m_Data.Count > 0)
			{
				throw new AceException("Init of cluster id start num is not allowed after creating clusters");
			}
			ClusterManager.m_ClusterId = id0;
			ClusterManager.m_SlowMilliseconds = slowCluster;
			m_MaxClusters = maxClusters;
			m_DebugMode = debugMode;
		}

		public void ClearClusterData(string clusterId)
		{
			// just clear the data! don't remove the cluster
			ClusterClientData data;
			lock (m_Data)
			{
				if (!m_Data.TryGetValue(clusterId, out data))
					return;
			}

            // A fresh ClusterClientData drops the cells sent earlier, so the next GetUpdates
            // resends every cell; the cluster object itself is kept.
            data = new ClusterClientData(data.Cluster);
            lock (m_Data)
            {
                m_Data[clusterId] = data;
            }
        }
		public void ExpandAllClusters()
		{
			lock (m_Data)
			{
				foreach (var data in m_Data.Values)
				{
					var cluster = data.Cluster;
					cluster.Query = null;
					cluster.Parse(cluster.Query);
				}
			}
		}

		private string genId(Cluster cluster)
		{
			var id = "";
            lock (m_Data)
			{
                // A new cluster with the same items as an existing one copies its resolved items
                // before it is filtered, though it still gets its own id.
                foreach (var data in m_Data.Values)
                {
                    if (data.Cluster.SameItems(cluster))
                    {
                        cluster.CopyItemsFrom(data.Cluster); // cluster to be filtered, begin with resolved cluster (must)
                        break;
                    }
                }

				// m_ClusterId goes up even when an id is taken, so skipped numbers are never tried
				// again; after 10000 taken ids this gives up and returns "".
				for (int i = 0; i < 10000 && id == ""; i++) // avoid endless loop
				{
					// create a new ID
					id = "c" + (m_ClusterId++);
					// ensure unique id
					if (m_Data.ContainsKey(id))
						id = "";
				}
			    if (id != "")
				    m_Data.Add(id, new ClusterClientData(cluster));
			}
			if (id != "")
			{
                if (cluster.HighPriority)
                {
                    AddClusterToFilterQueue(id, m_PriorityFilterQ, FilteringPriorityThreadWait);
                }
                else
                {
                    AddClusterToFilterQueue(id, m_FilterQueueu, FilteringTheadWait);
                }
				return id;
			}

			return id;
		}

		public string GetCluster(string userId, string s)
		{
			var cluster = new Cluster(NorvaNoServer.Instance, userId);
			try
			{
				if (s != null)
                {
                    // allow using "from root where symbol=/something" as SA symbols are considered root-level
                    s = Regex.Replace(s, "from root where symbol=(\\S+)( |$)", "from $1$2", RegexOptions.IgnoreCase);
                }
				cluster.Parse(s);
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, string.Format("GetCluster() - Bad cluster string: {0}", s));
				return "!error!CPE!Parse Error: " + ex.Message + " IN " + s;
			}
			// If large clusters are not allowed - we want to blcok things like 'from L'
			// BUT: in some cases (like .net calculations based on a cluster) we have to allow them, if the result is small enough.
			// examples: from L where symbol = XXX (second op is a doesnt depend on the node symbol), from # - this is pluto internal stuff
			if (!Cluster.AllowLargeClusters(NorvaNoServer.Instance) && cluster != null && cluster.Filter != null)
			{
				var rootNode = cluster.Filter;
				// Only a root filter of the form symbol = const is checked; a "from #" cluster is
				// exempt, and any other filter with more than 500 items is refused.
				if (rootNode.Kind == FilterOp.BinaryOp &&
					rootNode.Value != null && rootNode.Value.ToString() == "=" && // root is =
					rootNode.Operand1 != null && rootNode.Operand1.Kind == FilterOp.Field && // op 1 is a Field
					rootNode.Operand1.Value is Field && (rootNode.Operand1.Value as Field).Symbol == "symbol" &&  // The field is 'Symbol'
					rootNode.Operand2.Kind == FilterOp.Const) // second op is a const
				{
					// catch from/to <symbols>
					if (!(cluster.Elements.Count == 1 && cluster.Elements[0].Symbol == "#"))
					{// this is pluto internal stuff
						if (cluster.GetAllItems().Count > 500)
						{
							return "!error!CBL!Bad Cluster Logic for " + s;
						}
					}
				}
			}
			var id = genId(cluster);
			if (id != "")
			{
				// success
				return id;
			}
			// can't find free ID
			AceLogger.WriteError("cant find free cluster id");
			return "!error!nid!cant find free cluster id";
		}

		public void RefreshFilteredClusters()
		{
			var moveToTop = new HashSet<string>();
			var moveToTopPriority = new HashSet<string>();
			lock(m_Data)
			{
				foreach(var id in m_Data.Keys)
				{
					var clusterdata = m_Data[id];
					if (clusterdata.Cluster.NeedRefresh == true)
					{
                        if(clusterdata.Cluster.HighPriority)
                        {
                            moveToTopPriority.Add(id);
                        }
                        else
                        {
					        moveToTop.Add(id);
                        }
					}
				}
			}
			foreach (var id in moveToTopPriority)
			{
				MoveClusterToFilterTop(id, m_PriorityFilterQ);
			}
			if (moveToTopPriority.Count > 0)
				FilteringPriorityThreadWait.Set();
            foreach (var id in moveToTop)
			{
				MoveClusterToFilterTop(id, m_FilterQueueu);
			}
			if (moveToTop.Count > 0)
				FilteringTheadWait.Set();
		}

		private void MoveClusterToFilterTop(string id, List<FilterQElement> queue)
		{
			lock (queue)
			{
				for (int i = 0; i < queue.Count; i++)
				{
					if (queue[i].id == id)
					{
						queue.RemoveAt(i);
						// Every copy of the id is moved, and i is not decreased after the move;
						// the same element can be met again at a higher index, which stops once it
						// sits at index 0.
						queue.Insert(0, new FilterQElement(id, DateTime.MinValue));
					}
				}
			}
		}

		private void AddClusterToFilterQueue(string id, List<FilterQElement> queue, AutoResetEvent e)
		{
			// Add to the filter queue - filter thread will take care
			lock (queue)
			{
				// New clusters go to the front with the current time, so they are filtered on the
				// next pass before older scheduled ones.
				queue.Insert(0, new FilterQElement(id, DateTime.Now));
			}
			e.Set();
		}

		public CellArrayResponse GetUpdates(string clusterId, int maxCells = -1, int rowStart = 0, int rowEnd = 0 , int colStart = 0, int colEnd = 0)
		{
			var response = new CellArrayResponse();
			ClusterClientData data;
			var deleteCluster = false;
			// "del:<id>" deletes the cluster, with the prefix matched case-insensitively; an
			// unknown id returns NotFound even when deleting.
			if (clusterId != null && clusterId.StartsWith("del:", StringComparison.OrdinalIgnoreCase))
            {
                clusterId = clusterId.Substring(4); // "del:<id>" means delete the cluster
                deleteCluster = true;
			}
			lock (m_Data)
			{
				if (!m_Data.TryGetValue(clusterId, out data))
				{
					response.Error = CoreResult.NotFound.ToString();
					return response;
				}
				if (deleteCluster)
				{
					m_Data.Remove(clusterId);
					return response;
				}
			}
			data.LastAccess = DateTime.Now;
			// Callers send 1-based ranges and the stored values are 0-based, so a value of 0
			// becomes -1, meaning no bound. For example, rowStart=1, rowEnd=10 gives rows 0 to 9.
			data.Rowstart = rowStart - 1;
			data.RowEnd = rowEnd - 1;
			data.ColumnStart = colStart - 1;
			data.ColumnEnd = colEnd - 1;

			ReuseCluster(data, clusterId);
			var cluster = data.Cluster;
			List<ClusterElement> items;
			if (cluster.IsCollecting)
				items = cluster.GetCollectedItems();
			else
				items = cluster.GetResultItems();
			// Over 2500 items are refused only when no row range is given; a bounded range is
			// still served.
			if (items.Count > 2500 && rowStart <= 0 && rowEnd <= 0)
			{
				// avoid serialization for large clusters - prevent server from crashing. 
				// NOTE - cluster row count limit is obsolete. use web service 'get_cluster_rows_count(cluster_symbol)' instead  - that expands to unlimited number of rows
				// row range is still ok, as it is limited from both sides.
				response.Error = CoreResult.OverFlow.ToString();
				return response;
			}
			var columns = cluster.Columns;
			var cells = new List<RTCell>();

			// first the header row
			for (int j = 0; j < columns.Count; j++)
			{
				if (j >= data.ColumnStart)
				{
					if (data.ColumnEnd >= 0 && j > data.ColumnEnd)
						continue;

					var cell = new RTCell();
					cell.Row = 0;
					cell.Column = j + 1;
					cell.Value = columns[j].FullSymbol;
					// Only cells that differ from the copy stored in data are sent; header cells
					// use row -1, row keys use column -1.
					if (!data.Equals(-1, j, cell))
					{
						cells.Add(cell);
						data.Set(-1, j, cell);
					}
				}
			}

            var options = cluster.HeadersOption;
            var hasFooter = options.Contains("footer") || options.Contains("onlytotal");
            int rowNumberInView = 0; // the current item row number  (i.e. count of items (and not stats rows) with no filters on rork start/end)
			int rowBranchCounter = 0; // same as rowNumberInView but restarts at each #
			bool needBranchNum = NorvaNoServer.Instance.IsFeatureAvailable(cluster.UserId, "ClusterRows");
			for (int i = 0; i < items.Count; i++)
			{
                var itemKind = items[i].Kind;
				if (itemKind == ClusterElementKind.Data)
				{
					rowNumberInView++;
					rowBranchCounter++;
				}
				else // clear bracnch counter at 'root level', ie #,header,footer
				{
					// Header, footer and other non-data rows restart the branch counter, while
					// rowNumberInView keeps counting data rows for the whole view.
					rowBranchCounter = 0;
				}
				if (i >= data.Rowstart)
				{
					if (data.RowEnd >= 0 && i > data.RowEnd)
						break;

					var sym = items[i].Symbol;
					var context = items[i].Context;
					if (context == null && cluster.Context != null)
						context = cluster.Context.ToString();
					var cell = new RTCell();
					// first the row key
					cell.Column = 0;
					cell.Row = i + 1;

					// prepare row key details
					string key = sym;
					string detailsType = "";
                    string extraInfo = "";
					switch (itemKind)
					{
						case ClusterElementKind.Header:
							key = "^header^" + key;
							break;
						case ClusterElementKind.Footer:
							key = "^footer^" + key;
							break;
						case ClusterElementKind.Data:
                            detailsType = NorvaNoServer.Instance.GetDetailsTypeForItem(key);
                            if (!string.IsNullOrEmpty(items[i].Context))
								key = "{" + items[i].Context + "}" + key;
                            if (needBranchNum)
                                extraInfo = string.Format("row:{0},branch:{1}", rowNumberInView, rowBranchCounter);
                            break;
						// Any other item kind ends the call with CalcError and sends none of the
						// cells built so far.
						default:
							response.Error = CoreResult.CalcError.ToString();
							return response;
					}
					if (detailsType != "")
						key += "@" + detailsType;
                    if (needBranchNum && extraInfo != "")
                        key += "^" + extraInfo;

					cell.Value = key;

					if (!data.Equals(i, -1, cell))
					{
						cells.Add(cell);
						data.Set(i, -1, cell);
					}

					// columns
					for (int j = 0; j < columns.Count; j++)
					{
						if (j < data.ColumnStart)
							continue;

						if (data.ColumnEnd >= 0 && j > data.ColumnEnd)
							continue;

						cell = new RTCell();
						cell.Column = j + 1;
						cell.Row = i + 1;
						var field = columns[j];
						var fieldValue = (object)null;
						var symbolContext = Context.MergeContexts(context, field.GetContextString());
						if (itemKind == ClusterElementKind.Header || itemKind == ClusterElementKind.Footer)
						{
							bool isForFooter = (itemKind == ClusterElementKind.Footer);
							// Totals appear on one row only: on footer rows when the "footer" or
							// "onlytotal" option is set, otherwise on header rows.
							if ((isForFooter && hasFooter) || (!isForFooter && !hasFooter))  // footer item and show footer, or header item but not show footer (i.e. show header)
							{// only show items for first one (as either 'header' or 'footer')
								fieldValue = cluster.GetStat(items[i], field); // use Helper functions and not column functions(to keep with model!)- name + args
                                if (fieldValue == null)
                                    fieldValue = string.Empty;
							}
							else
                                fieldValue = string.Empty;
						}
						else if (cluster.IsCollecting)
						{// return collected value
							fieldValue = cluster.GetCollectedData(i, j);
						}
						else
						{
							var contextString = (symbolContext != null) ? symbolContext.ToString():null; // set all args as value string
							fieldValue = GetCoreDataWithWidth(data.Cluster.UserId, items[i].Symbol, field.FullSymbol, field.Width, contextString);
						}
                        // Formatting:
                        // there is a special case that results from an expection we can't simply ignore.
                        // item with no values in a DynamicBucket column with aggregation (after a date or value filter)
                        // would return an exeception like "no values for item". this is translated by formatter to
                        // a value "::". however, this blocks formatting for that cell in ClusterFormatter, and stance calculation
                        // for this cell.
                        // solution: handle this by replacing teh "::" with an emplty value.
                        // if there are side effects from this code (not intended), dynamic columns may need to handle this case,
                        //   or return a different value than "::".
                        var df = field.Formatter;
                        if (df == null)
                            df = Formatter.GetDefault(field.DataType);
						cell.Value = df.ToString(fieldValue, field.DataType,field.Width);
						// add cell for stance
						cell.Stance = NorvaNoServer.Instance.GetStanceValue(data.Cluster.UserId, field, new Item(sym), fieldValue, .05, symbolContext);
						// The stance was computed from the full value; only the shown text is cut
						// at the first "::".
						if (fieldValue is string && ((string)fieldValue).IndexOf("::", StringComparison.Ordinal) >= 0)
						{
							cell.Value = ((string)fieldValue).Substring(0, ((string)fieldValue).IndexOf("::", StringComparison.Ordinal));
						}
						if (!data.Equals(i, j, cell))
						{
							cells.Add(cell);
							data.Set(i, j, cell);
						}
					}
					// maxCells is checked only after a whole row, so a response may hold more
					// cells than maxCells.
					if (maxCells != -1 && cells.Count >= maxCells)
						break;
				}
			}

			response.Cells = cells.ToArray();
			response.RowsCount = items.Count;
			// create a sparse array..
			data.ClearData(items.Count, -1, -1, -1);

			// debugging code - for stats - we send the update objects to the compare tool
			// so it can replay them.
			ClusterManager.ClusterFilterStats stats;
			if (m_DebugMode && response.RowsCount > 0 && response.Cells.Length > 0 && 
				m_FilterStats.TryGetValue(cluster, out stats))
			{
				stats.LastResponeUpdates = response;
			}
			return response;
		}

		private object GetCoreDataWithWidth(string userid, string itemid, string fieldid, int field_width, string context)
		{
			if (!fieldid.Equals("name", StringComparison.OrdinalIgnoreCase))
				return NorvaNoServer.Instance.GetDataWithStance(userid, itemid, fieldid, context);
			// take into account the width of the field, to ensure the value will fit
			var names_full = NorvaNoServer.Instance.GetData(userid, itemid, "names_full", context); // all names for a mutual, with ',' between them
			if (CoreResult.IsCoreError(names_full))
				return NorvaNoServer.Instance.GetDataWithStance(userid, itemid, "name", context); // no other names available - just return the standard name
			var sNames = names_full as string;
			if (string.IsNullOrEmpty(sNames))
				return names_full;

			// The first name that fits the field width wins; if none fits, the shortest one is
			// returned. For example, width 5 with "Alpha Fund,AF" gives "AF".
			var parts = sNames.Split(new char[] { ',', ';' });//names_full is split by ',' or ';'

			var best = parts[0];
			foreach (var alt in parts)
			{
				if (alt.Length <= field_width)
				{
					return alt; // this name fits the column - return it
				}
				if (alt.Length < best.Length)
					best = alt;
			}
			return best; // returns the shortest alternate name, if none fits
		}

		private void ReuseCluster(ClusterClientData cdata, string clusterId)
		{
			var cluster = cdata.Cluster;
			if (cluster != null && cluster.Unused)
			{
				cluster.Unused = false;
                if (cluster.HighPriority)
                {
                    DoReuseCluster(clusterId, m_PriorityFilterQ);
                }
                else
                {
                    DoReuseCluster(clusterId, m_FilterQueueu);
                }
            }
        }

        private void DoReuseCluster(string clusterId, List<FilterQElement> queue)
        {
			lock(queue)
			{
				var idx = -1;
				// rover backwards - find the cluster with the latest 'next'
				for (int i = (queue.Count - 1); i > 0; i--)
				{
					if (queue[i].id == clusterId)
					{
						idx = i;
						break;
					}
				}
				if (idx == -1)
					return;

				var e = queue[idx];
				Logger.WriteVerbose("cluster {0} is being reused. Moving it to be filtered now instead of {1}", clusterId, e.next);
				queue.RemoveAt(idx);
				e.next = DateTime.Now;
				queue.Insert(0, e);
			}
        }

		public Cluster GetClusterFromId(string clusterId)
		{
			int waste;
			return GetClusterFromId(clusterId, out waste);
		}

		public Cluster GetClusterFromIdAndTouch(string clusterId)
		{
			if (clusterId == null)
				return null;
			ClusterClientData data;
			lock (m_Data)
			{
				if (!m_Data.TryGetValue(clusterId, out data))
					return null;
			}
			// ok
			data.LastAccess = DateTime.Now;
            ReuseCluster(data, clusterId);
			return data.Cluster;
		}

		public Cluster GetClusterFromId(string clusterId, out int msecSinceLastAcess)
		{
			// int.MinValue is returned when the id is not found; it is below every threshold the
			// filter loop checks.
			msecSinceLastAcess = int.MinValue;
			if (clusterId == null)
				return null;
			ClusterClientData data;
			lock (m_Data)
			{
				if (!m_Data.TryGetValue(clusterId, out data))
					return null;
			}
			// ok
			msecSinceLastAcess = (int)(DateTime.Now - data.LastAccess).TotalMilliseconds;
			return data.Cluster;
		}

        public string GetCluserFromClusterJson(string userId, ClusterJson clusterJson)
        {
            var cluster = new Cluster(NorvaNoServer.Instance, userId, clusterJson);
            return genId(cluster);
        }

        internal ClusterClientData GetClusterData(string clusterId)
        {
            if (clusterId == null)
                return null;
            ClusterClientData data;
            lock (m_Data)
            {
                if (!m_Data.TryGetValue(clusterId, out data))
                    return null;
            }
            return data;
        }

		public CellArrayResponse GetClusterValues(string userId, string clusterStr)
		{
			var response = new CellArrayResponse();
			string err;
			string clusterId;
			var cluster = GetClusterWaitForFilter(userId, clusterStr, out clusterId, out err);
			if (cluster == null || !(String.IsNullOrEmpty(err)))
			{
				response.Error = err;
				return response;
			}
			return GetUpdates(clusterId);
		}

		public int GetClusterRowsCount(string userId, string clusterStr)
		{
			string err;
			string clusterId;
			var cluster = GetClusterWaitForFilter(userId, clusterStr, out clusterId, out err);
			if (cluster == null || !(String.IsNullOrEmpty(err)))
			{
				return -1;
			}
            return cluster.GetResultItems().Count;
		}

		private Cluster GetClusterWaitForFilter(string userId, string clusterStr, out string clusterId, out string err)
		{
			err = "";
			clusterId = GetCluster(userId, clusterStr);
			if (CoreResult.IsCoreError(clusterId))
			{
				err = clusterId;
				return null;
			}
			// Polls every 50 ms for up to 5 seconds for the first filter pass, and touches the
			// cluster each time so it is not flagged unused.
			var tryUntil = DateTime.Now.Add(new TimeSpan(0, 0, 5));
			while (DateTime.Now < tryUntil)
			{
				var cluster = GetClusterFromIdAndTouch(clusterId);
				if (cluster == null)
				{
					err = "!error!BAD!Cluster gone";
					return null;
				}
				if (cluster.Done)
					return cluster;
				Thread.Sleep(50);
			}
			err = CoreResult.Timeout.ToString();
			return null;
		}

		public void RemoveUserClusters(string userId)
		{
			if (String.IsNullOrEmpty(userId))
				return;

			lock (m_Data)
			{
				var toRemove = new HashSet<string>();
				foreach (string key in m_Data.Keys)
				{
					if (m_Data[key].Cluster.UserId == userId)
						toRemove.Add(key);
				}

				foreach (string key in toRemove)
					m_Data.Remove(key);
			}
		}

		internal ClusterSearchResponse FindItemInCluster(string userId, string cid, string itemSymbol)
		{
			var cluster = GetClusterFromId(cid);
			if (cluster == null)
				return new ClusterSearchResponse("!error!NOF!Cluster Not Found", -1);
			var rows = cluster.GetResultItems();
			for (int i = 0; i < rows.Count; i++)
			{
				if (rows[i].Symbol == itemSymbol)
					return new ClusterSearchResponse(cid, i + 1);
			}
			return new ClusterSearchResponse("!error!NOF!item not found in cluster", -1);
		}

		public XmlElement GetStatus(string userId, XmlDocument doc)
		{
			var rootNode = doc.CreateElement("Clusters");
			rootNode.SetAttribute("Expanded", Cluster.GetExpandedClusterscount().ToString());
			rootNode.SetAttribute("Data", m_Data.Count.ToString());
			return rootNode;
		}

        volatile bool m_NeedResetPriorityData = false;
        
        // ICoreNotify implementation
        public void OnNotification(string msg)
        {
            if (msg == CoreResult.newTradeDayNotify.ToString())
            {
                m_NeedResetPriorityData = true;
            }
        }

        public void ClearPriorityClustersData()
        {
            int numRemoved = 0;
            lock (m_PriorityFilterQ)
            {
                numRemoved = m_PriorityFilterQ.Count;
                for (int i = 0; i < m_PriorityFilterQ.Count; i++)
                {
                    var id = m_PriorityFilterQ[i].id;
                    // Clearing only resets collected values; the entries stay in the queue and
                    // keep being filtered.
                    if (id != null) // NOTE - a bug was causing to remove temporarily this element from the Queue when id was null
                    {
                        var cluster = GetClusterFromId(id);
                        if (cluster != null)
                        {
                            cluster.ClearCollectedValues();
                        }
                    }
                }
            }
            Logger.WriteInfo("ClusterManager: collecting clusters data cleared - total {0} clusters", numRemoved);
        }

    }
}
