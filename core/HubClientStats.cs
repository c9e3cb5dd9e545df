/*
 * Keeps running traffic and delay figures for one client, both in total and per table name, and
 * reports them as XML or as a status object. Incoming counts go through HubClientStats, which adds
 * each figure to its own HubStats and, when a table is given, to that table's HubTableStats in a
 * concurrent dictionary. Each HubStats holds byte totals with a rolling speed window and two
 * HubDelayStats records, send and alive. Each record keeps the latest sample plus windowed and
 * all-time maxima. GetStats and GetHubUserStatus sum or take maxima over all tables, and they roll
 * the speed window before reading speed.
 */
using System;
using System.Collections.Concurrent;
using System.Xml.Linq;

namespace Lanralin.Core
{
  class HubClientStats
  {
    /// <summary>
    /// Reflects the stats of all outgoing data.
    /// </summary>
    public ConcurrentDictionary<string, HubTableStats> m_TableStats = new ConcurrentDictionary<string, HubTableStats>();
    /// <summary>
    /// Client-wide figures: every AddStats and AddBlocked call lands here, with or without a table.
    /// </summary>
    public HubStats m_Stats = new HubStats();
    private string m_User;
    private string m_Address;
    public string User { get { return m_User; } }
    public string Address { get { return m_Address; } }
    public string Version { get; set; }
    public string Token { get; set; }
    /// <summary>
    /// Local time of construction, written into GetStats as text in the current culture.
    /// </summary>
    public DateTime StartTime { get; private set; }

    public ulong Total { get { return m_Stats.Total; } }
    public double Speed { get { return m_Stats.Speed; } }
    public double PrevSpeed { get { return m_Stats.PrevSpeed; } }
    public DateTime LastUpdate { get { return m_Stats.LastTime; } }

    public HubClientStats(string user, string address)
    {
      m_User = user;
      m_Address = address;
      StartTime = DateTime.Now;
    }

    /// <summary>
    /// True once any table has received a send delay sample whose last time is not
    /// DateTime.MinValue. False for an empty dictionary, and false again after ResetDelayStats
    /// replaces the delay records.
    /// </summary>
    public bool IsInit()
    {
      foreach(var tableStats in m_TableStats.Values)
      {
        if(tableStats.Stats.SendDelayStats.m_LastUpdateTime != DateTime.MinValue)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Sums the latest updates-left counts of every table, from the send or alive record as chosen;
    /// zero with no tables.
    /// </summary>
    public int GetUpdatesLeft(bool fromSend)
    {
      var updsSum = 0;
      foreach(var tableStats in m_TableStats.Values)
      {
        HubDelayStats delayStats;
        if(fromSend)
        {
          delayStats = tableStats.Stats.SendDelayStats;
        }
        else
        {
          delayStats = tableStats.Stats.AliveDelayStats;
        }
        updsSum += delayStats.UpdatesLeft;
      }
      return updsSum;
    }

    public TimeSpan GetMaxDelay(bool fromSend)
    {
      // Starts at zero, so negative table delays and an empty dictionary both report zero.
      // Example: tables at 1.5 s and 3.2 s give 3.2 s.
      var max = new TimeSpan();
      foreach(var tableStats in m_TableStats.Values)
      {
        HubDelayStats delayStats;
        if(fromSend)
        {
          delayStats = tableStats.Stats.SendDelayStats;
        }
        else
        {
          delayStats = tableStats.Stats.AliveDelayStats;
        }
        var currTable = delayStats.Delay;
        if(currTable > max)
        {
          max = currTable;
        }
      }
      return max;
    }

    /// <summary>
    /// Reads only the table keyed "k300:data"; if it is absent, returns zero and DateTime.MinValue
    /// rather than scanning the other tables.
    /// </summary>
    public void GetMaxDelayEver(bool fromSend, out TimeSpan max, out DateTime time)
    {
      max = new TimeSpan();
      time = DateTime.MinValue;
      
      HubTableStats k300;
      if(!m_TableStats.TryGetValue("k300:data", out k300))
      {
        return;
      }

      HubDelayStats delayStats;
      if(fromSend)
      {
        delayStats = k300.Stats.SendDelayStats;
      }
      else
      {
        delayStats = k300.Stats.AliveDelayStats;
      }
      max = delayStats.MaxDelayEver;
      time = delayStats.TimeOfMaxDelayEver;
    }

    /// <summary>
    /// Sums each table's windowed MaxUpdatesLeft, which is the highest count seen since that
    /// record's last window reset, not the current count.
    /// </summary>
    public int GetPrevUpdatesLeft(bool fromSend)
    {
      int updsSum = 0;
      foreach(var tableStats in m_TableStats.Values)
      {
        HubDelayStats delayStats;
        if(fromSend)
        {
          delayStats = tableStats.Stats.SendDelayStats;
        }
        else
        {
          delayStats = tableStats.Stats.AliveDelayStats;
        }
        updsSum += delayStats.MaxUpdatesLeft;
      }
      return updsSum;
    }

    /// <summary>
    /// Works like GetMaxDelay but over each table's windowed MaxDelay.
    /// </summary>
    public TimeSpan GetMaxPrevDelay(bool fromSend)
    {
      var max = new TimeSpan();
      foreach(var tableStats in m_TableStats.Values)
      {
        HubDelayStats delayStats;
        if(fromSend)
        {
          delayStats = tableStats.Stats.SendDelayStats;
        }
        else
        {
          delayStats = tableStats.Stats.AliveDelayStats;
        }
        var currTable = delayStats.MaxDelay;
        if(currTable > max)
        {
          max = currTable;
        }
      }
      return max;
    }

    private HubStats GetHubStats(string table)
    {
      HubTableStats tableStats = null;
      // Returns null when no entry exists for the name; GetStats skips such names.
      if(!m_TableStats.TryGetValue(table, out tableStats))
      {
        return null;
      }
      return tableStats.Stats;
    }

    internal void AddStats(string table, uint bytes)
    {
      m_Stats.AddStats(bytes);
      // A message of no table (alive) counts toward the client's figures only, as in AddBlocked.
      if(table == null)
      {
        return;
      }
      // GetOrAdd builds a new HubTableStats on every call but keeps it only when the name is new;
      // otherwise the existing entry gets the bytes.
      var tableStats = m_TableStats.GetOrAdd(table, new HubTableStats(table));
      tableStats.AddStats(bytes);
    }

    internal void AddBlocked(string table, long ms)
    {
      // Counts the block in the client figures first, so a null table still updates BlockedCount
      // and LastBlockedTimeMs.
      m_Stats.AddBlocked(ms);

      if(table == null)
      {
        return;
      }

      var tableStats = m_TableStats.GetOrAdd(table, new HubTableStats(table));
      tableStats.AddBlocked(ms);
    }

    internal void AddSendDelayStats(string table, int upds, DateTime curr, DateTime last)
    {
      // Unlike AddStats there is no null check, so a null table reaches GetOrAdd, which throws
      // ArgumentNullException.
      var tableStats = m_TableStats.GetOrAdd(table, new HubTableStats(table));
      tableStats.AddSendDelayStats(upds, curr, last);
    }

    internal void AddAliveDelayStats(string table, int upds, DateTime curr, DateTime last)
    {
      var tableStats = m_TableStats.GetOrAdd(table, new HubTableStats(table));
      tableStats.AddAliveDelayStats(upds, curr, last);
    }

    /// <summary>
    /// Creates the entry if missing, then clears only its byte counters and speed window; delay
    /// records and blocked counts stay.
    /// </summary>
    internal void ResetStats(string table)
    {
      var tableStats = m_TableStats.GetOrAdd(table, new HubTableStats(table));
      tableStats.Reset();
    }

    /// <summary>
    /// Replaces every table's and the client's delay records with fresh ones and zeroes blocked
    /// counts. All-time maxima are lost, and IsInit returns false until new send samples arrive.
    /// Byte totals stay.
    /// </summary>
    internal void ResetDelayStats()
    {
      foreach(var tableStats in m_TableStats.Values)
      {
        tableStats.ResetDelay();
      }
      m_Stats.ResetDelayStats();
    }

    public XElement GetStats(string xname)
    {
      var xstats = new XElement(xname);
      xstats.SetAttributeValue("Name", m_User ?? "???");
      xstats.SetAttributeValue("Address", m_Address);
      xstats.SetAttributeValue("Version", Version ?? "???");
      xstats.SetAttributeValue("Token", Token ?? "");
      xstats.SetAttributeValue("StartAt", StartTime.ToString());
      // Totals are in KiB with one decimal: 5632 bytes gives "5.5".
      xstats.SetAttributeValue("Total", string.Format("{0:0.0}", m_Stats.Total / 1024.0));
      // Adding zero bytes rolls the speed window if HubServerStats.ResetSeconds have passed, so
      // PrevSpeed covers the window just closed before Speed and PrevSpeed are read.
      m_Stats.AddStats(0);
      // Speed is in KiB per second with two decimals; a -1 from HubStats.Speed becomes a small
      // negative number here.
      xstats.SetAttributeValue("Speed", string.Format("{0:0.00}", m_Stats.Speed / 1024.0));
      xstats.SetAttributeValue("PrevSpeed", string.Format("{0:0.00}", m_Stats.PrevSpeed / 1024.0));
      xstats.SetAttributeValue("SendUpdatesLeft", GetUpdatesLeft(true));
      xstats.SetAttributeValue("SendMaxUpdatesLeft", GetPrevUpdatesLeft(true));
      xstats.SetAttributeValue("SendDelay", GetFormattedDelay(GetMaxDelay(true)));
      xstats.SetAttributeValue("SendMaxDelay", GetFormattedDelay(GetMaxPrevDelay(true)));
      TimeSpan maxDelayEver;
      DateTime maxDelayEverTime;
      // All-time maxima come from the single "k300:data" table, not from a maximum across tables
      // like the other delay attributes.
      GetMaxDelayEver(true, out maxDelayEver, out maxDelayEverTime);
      xstats.SetAttributeValue("SendMaxDelayEver", GetFormattedDelay(maxDelayEver));
      xstats.SetAttributeValue("SendMaxDelayEverTime", maxDelayEverTime.ToString());
      xstats.SetAttributeValue("AliveUpdatesLeft", GetUpdatesLeft(false));
      xstats.SetAttributeValue("AliveMaxUpdatesLeft", GetPrevUpdatesLeft(false));
      xstats.SetAttributeValue("AliveDelay", GetFormattedDelay(GetMaxDelay(false)));
      xstats.SetAttributeValue("AliveMaxDelay", GetFormattedDelay(GetMaxPrevDelay(false)));
      GetMaxDelayEver(false, out maxDelayEver, out maxDelayEverTime);
      xstats.SetAttributeValue("AliveMaxDelayEver", GetFormattedDelay(maxDelayEver));
      xstats.SetAttributeValue("AliveMaxDelayEverTime", maxDelayEverTime.ToString());
      xstats.SetAttributeValue("Blocked", m_Stats.BlockedCount);
      xstats.SetAttributeValue("LastBlockedTime", m_Stats.LastBlockedTimeMs);

      // Adds one Table child per name, with the same attributes taken from that table alone.
      foreach(var table in m_TableStats.Keys)
      {
        var stats = GetHubStats(table);
        if(stats == null)
        {
          continue;
        }
        var xtable = new XElement("Table");
        xtable.SetAttributeValue("Name", table);
        xtable.SetAttributeValue("Total", string.Format("{0:0.0}", stats.Total / 1024.0));
        // Rolls this table's window too before its Speed is read.
        stats.AddStats(0);
        xtable.SetAttributeValue("Speed", string.Format("{0:0.00}", stats.Speed / 1024.0));
        xtable.SetAttributeValue("SendUpdatesLeft", stats.SendDelayStats.UpdatesLeft);
        xtable.SetAttributeValue("SendMaxUpdatesLeft", stats.SendDelayStats.MaxUpdatesLeft);
        xtable.SetAttributeValue("SendDelay", GetFormattedDelay(stats.SendDelayStats.Delay));
        xtable.SetAttributeValue("SendMaxDelay", GetFormattedDelay(stats.SendDelayStats.MaxDelay));
        xtable.SetAttributeValue("SendMaxDelayEver", GetFormattedDelay(stats.SendDelayStats.MaxDelayEver));
        xtable.SetAttributeValue("SendMaxDelayEverTime", stats.SendDelayStats.TimeOfMaxDelayEver.ToString());
        xtable.SetAttributeValue("AliveUpdatesLeft", stats.AliveDelayStats.UpdatesLeft);
        xtable.SetAttributeValue("AliveMaxUpdatesLeft", stats.AliveDelayStats.MaxUpdatesLeft);
        xtable.SetAttributeValue("AliveDelay", GetFormattedDelay(stats.AliveDelayStats.Delay));
        xtable.SetAttributeValue("AliveMaxDelay", GetFormattedDelay(stats.AliveDelayStats.MaxDelay));
        xtable.SetAttributeValue("AliveMaxDelayEver", GetFormattedDelay(stats.AliveDelayStats.MaxDelayEver));
        xtable.SetAttributeValue("AliveMaxDelayEverTime", stats.AliveDelayStats.TimeOfMaxDelayEver.ToString());
        xtable.SetAttributeValue("Blocked", stats.BlockedCount);
        xtable.SetAttributeValue("LastBlockedTime", stats.LastBlockedTimeMs);
        xstats.Add(xtable);
      }
      return xstats;
    }

    public HubUserStatus GetHubUserStatus()
    {
      // Carries the same figures as GetStats in raw units: bytes, bytes per second, and delays as
      // untruncated seconds.
      var hubStatus = new HubUserStatus();
      hubStatus.Name = m_User;
      hubStatus.Address = m_Address;
      hubStatus.Version = Version;
      hubStatus.TotalBytes = m_Stats.Total;
      m_Stats.AddStats(0);
      hubStatus.Speed = m_Stats.Speed;
      hubStatus.PrevSpeed = m_Stats.PrevSpeed;
      hubStatus.SendUpdatesLeft = GetUpdatesLeft(true);
      hubStatus.SendMaxUpdatesLeft = GetPrevUpdatesLeft(true);
      hubStatus.SendDelay = GetMaxDelay(true).TotalSeconds;
      hubStatus.SendMaxDelay = GetMaxPrevDelay(true).TotalSeconds;
      hubStatus.AliveUpdatesLeft = GetUpdatesLeft(false);
      hubStatus.AliveMaxUpdatesLeft = GetPrevUpdatesLeft(false);
      hubStatus.AliveDelay = GetMaxDelay(false).TotalSeconds;
      hubStatus.AliveMaxDelay = GetMaxPrevDelay(false).TotalSeconds;
      return hubStatus;
    }

    /// <summary>
    /// Truncates toward zero to hundredths: 1.239 s gives (int)123.9 = 123, so "1.23"; -1.239 s
    /// gives "-1.23".
    /// </summary>
    private string GetFormattedDelay(TimeSpan t)
    {
      var seconds = t.TotalSeconds;
      seconds = (int)(seconds * 100.0) / 100.0;
      return string.Format("{0:0.00}", seconds);
    }
  }

  /// <summary>
  /// Holds one table's name and HubStats; every method forwards to that HubStats.
  /// </summary>
  class HubTableStats
  {
    string m_Name;
    public HubStats m_Stats = new HubStats();

    public HubTableStats(string name)
    {
      m_Name = name;
    }

    internal HubStats Stats
    {
      get { return m_Stats; }
    }

    public ulong Total
    {
      get { return m_Stats.Total; }
    }

    public double Speed
    {
      get
      {
        return m_Stats.Speed;
      }
    }

    public void AddStats(uint bytes)
    {
      m_Stats.AddStats(bytes);
    }

    public void AddBlocked(long ms)
    {
      m_Stats.AddBlocked(ms);
    }

    public void AddSendDelayStats(int upds, DateTime currTime, DateTime lastTime)
    {
      m_Stats.AddSendDelayStats(upds, currTime, lastTime);
    }

    public void AddAliveDelayStats(int upds, DateTime currTime, DateTime lastTime)
    {
      m_Stats.AddAliveDelayStats(upds, currTime, lastTime);
    }

    public void Reset()
    {
      m_Stats.Reset();
    }

    public void ResetDelay()
    {
      m_Stats.ResetDelayStats();
    }
  }

  class HubStats
  {
    public ulong m_TotalBytes = 0;
    public DateTime m_LastTime = DateTime.MinValue;
    public ulong m_LastBytes = 0;
    /// <summary>
    /// Guards m_TotalBytes, m_LastBytes and m_LastTime. AddStats reads Speed while holding it,
    /// which works because C# locks are reentrant on the same thread.
    /// </summary>
    public object m_SyncObj = new object();
    public HubDelayStats SendDelayStats { get; private set; } = new HubDelayStats();
    public HubDelayStats AliveDelayStats { get; private set; } = new HubDelayStats();
    /// <summary>
    /// Number of AddBlocked calls since the last ResetDelayStats; LastBlockedTimeMs holds the ms
    /// value of the latest one.
    /// </summary>
    public int BlockedCount;
    public long LastBlockedTimeMs;

    public ulong Total
    {
      get { return m_TotalBytes; }
    }

    public DateTime LastTime
    {
      get { return m_LastTime; }
    }

    /// <summary>
    /// Bytes per second since the current window began, timed in UTC. Returns -1 before the first
    /// AddStats, when the clock has not moved past the window start, or if the window's byte mark
    /// exceeds the total. Example: 10240 bytes over 2 s gives 5120.
    /// </summary>
    public double Speed
    {
      get 
      {
        var curr = DateTime.UtcNow;
        lock(m_SyncObj)
        {
          if(m_LastTime == DateTime.MinValue ||
            m_LastTime >= curr ||
            m_LastBytes > m_TotalBytes)
          {
            return -1;
          }
          return (m_TotalBytes - m_LastBytes) / ((curr - m_LastTime).TotalSeconds);
        }
      }
    }

    /// <summary>
    /// Speed of the last window at the moment it was rolled; it is -1 after the first AddStats,
    /// since no window existed yet.
    /// </summary>
    public double PrevSpeed { get; private set; }

    public void AddStats(uint bytes)
    {
      var dt = DateTime.UtcNow;
      lock(m_SyncObj)
      {
        m_TotalBytes += bytes;
        // A new window opens on the first call or once HubServerStats.ResetSeconds have passed.
        // This call's bytes are added first, so they count in the closing window and the new
        // window starts after them. Example: with 10 s windows, a call 12 s in sets PrevSpeed to
        // the rate over those 12 s.
        if(m_LastTime == DateTime.MinValue ||
          (dt - m_LastTime).TotalSeconds >= HubServerStats.ResetSeconds)
        {
          PrevSpeed = Speed;
          m_LastTime = dt;
          m_LastBytes = m_TotalBytes;
        }
      }
    }

    public void AddBlocked(long ms)
    {
      BlockedCount++;
      LastBlockedTimeMs = ms;
    }

    public void AddSendDelayStats(int upds, DateTime currTime, DateTime lastTime)
    {
      SendDelayStats.Set(upds, currTime, lastTime);
    }

    public void AddAliveDelayStats(int upds, DateTime currTime, DateTime lastTime)
    {
      AliveDelayStats.Set(upds, currTime, lastTime);
    }

    /// <summary>
    /// Returns the byte counters to their state before the first AddStats, so Speed returns -1
    /// until the next call; PrevSpeed keeps its old value.
    /// </summary>
    public void Reset()
    {
      lock(m_SyncObj)
      {
        m_TotalBytes = m_LastBytes = 0;
        m_LastTime = DateTime.MinValue;
      }
    }

    public void ResetDelayStats()
    {
      // Replacing the records is the only way MaxDelayEver and TimeOfMaxDelayEver are cleared.
      SendDelayStats = new HubDelayStats();
      AliveDelayStats = new HubDelayStats();
      BlockedCount = 0;
      LastBlockedTimeMs = 0;
    }
  }

  /// <summary>
  /// Latest sample of an updates-left count and two times, plus maxima over a window of
  /// HubServerStats.ResetSeconds and over the record's life.
  /// </summary>
  class HubDelayStats
  {
    public int m_UpdatesLeft;
    public DateTime m_CurrUpdateTime = DateTime.MinValue;
    public DateTime m_LastUpdateTime = DateTime.MinValue;
    public int MaxUpdatesLeft { get; private set; }
    public TimeSpan MaxDelay { get; private set; } = TimeSpan.Zero;
    /// <summary>
    /// Window start in UTC, set at construction and at each window reset.
    /// </summary>
    public DateTime m_LastResetTime = DateTime.UtcNow;
    public TimeSpan MaxDelayEver { get; private set; } = TimeSpan.Zero;
    public DateTime TimeOfMaxDelayEver { get; private set; } = DateTime.MinValue;

    internal void Set(int upds, DateTime curr, DateTime last)
    {
      m_UpdatesLeft = upds;
      m_CurrUpdateTime = curr;
      m_LastUpdateTime = last;
      // The window check runs before the maxima update, so after a reset this sample becomes the
      // first maximum of the new window. Resets happen only when a sample arrives, so
      // MaxUpdatesLeft and MaxDelay can show an old window's values while no samples come in.
      if(m_LastResetTime.AddSeconds(HubServerStats.ResetSeconds) < DateTime.UtcNow)
      {
        MaxUpdatesLeft = 0;
        MaxDelay = TimeSpan.Zero;
        m_LastResetTime = DateTime.UtcNow;
      }
      if(m_UpdatesLeft > MaxUpdatesLeft)
      {
        MaxUpdatesLeft = m_UpdatesLeft;
      }
      var delay = Delay;
      if(delay > MaxDelay)
      {
        MaxDelay = delay;
      }
      if(delay > MaxDelayEver)
      {
        MaxDelayEver = delay;
        // Stamped in local time, unlike the UTC window timing.
        TimeOfMaxDelayEver = DateTime.Now;
      }
    }

    public int UpdatesLeft
    {
      get
      {
        return m_UpdatesLeft; 
      }
    }

    /// <summary>
    /// Last time minus current time as passed to Set: curr 10:00:00 and last 10:00:04 give 4 s. It
    /// is negative when last is earlier, and zero before any Set since both start at MinValue.
    /// </summary>
    public TimeSpan Delay
    {
      get
      {
        return m_LastUpdateTime - m_CurrUpdateTime;
      }
    }
  }
}
