/*
 * Keeps per-client hub statistics in a concurrent dictionary, keyed by user name, or by the client
 * address with any trailing port removed when the user is empty. Every recording method normalizes
 * the address and builds the key the same way. It then gets or creates the client's entry and
 * forwards the update, labelled "provider:table". GetStats first drops entries idle for more than
 * a minute, then emits one XML element per initialized client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Lanralin.Core
{
  public class HubServerStats
  {
    internal void SetInfo(string user, string address, string version, string token)
    {
      address = GetAddress(address);
      var key = user;
      if (string.IsNullOrEmpty(key)) key = address;
      // If the key already exists, the existing entry is returned and the user and address passed
      // here are not applied to it.
      var stats = m_Stats.GetOrAdd(key, new HubClientStats(user, address));
      stats.Version = version;
      stats.Token = token;
    }
    internal void AddStats(string user, string address, string provider, string table, uint bytes)
    {
      address = GetAddress(address);
      var key = user;
      if (string.IsNullOrEmpty(key)) key = address;
      var stats = m_Stats.GetOrAdd(key, new HubClientStats(user, address));
      stats.AddStats(GetTable(provider, table), bytes);
    }
    internal bool RemoveStat(string user, string address)
    {
      address = GetAddress(address);
      var key = user;
      if (string.IsNullOrEmpty(key)) key = address;
      HubClientStats s;
      m_Stats.TryRemove(key, out s);
      // True only when an entry under the computed key existed and was removed.
      return s != null;
    }
    internal void AddBlocked(string user, string address, string provider, string table, long ms)
    {
      address = GetAddress(address);
      var key = user;
      if (string.IsNullOrEmpty(key)) key = address;
      var stats = m_Stats.GetOrAdd(key, new HubClientStats(user, address));
      stats.AddBlocked(GetTable(provider, table), ms);
    }
    internal void AddSendDelayStats(string user, string address, string provider, string table, int upds, DateTime currUpd, DateTime lastUpd)
    {
      address = GetAddress(address);
      var key = user;
      if (string.IsNullOrEmpty(key)) key = address;
      var stats = m_Stats.GetOrAdd(key, new HubClientStats(user, address));
      stats.AddSendDelayStats(GetTable(provider, table), upds, currUpd, lastUpd);
    }
    internal void AddAliveDelayStats(string user, string address, string provider, string table, int upds, DateTime currUpd, DateTime lastUpd)
    {
      address = GetAddress(address);
      var key = user;
      if (string.IsNullOrEmpty(key)) key = address;
      var stats = m_Stats.GetOrAdd(key, new HubClientStats(user, address));
      stats.AddAliveDelayStats(GetTable(provider, table), upds, currUpd, lastUpd);
    }
    internal void ResetStats(string user, string address, string provider, string table)
    {
      address = GetAddress(address);
      var key = user;
      if (string.IsNullOrEmpty(key)) key = address;
      var stats = m_Stats.GetOrAdd(key, new HubClientStats(user, address));
      stats.ResetStats(GetTable(provider, table));
    }
    internal void ResetDelayStats(string user, string address)
    {
      address = GetAddress(address);
      var key = user;
      if (string.IsNullOrEmpty(key)) key = address;
      var stats = m_Stats.GetOrAdd(key, new HubClientStats(user, address));
      stats.ResetDelayStats();
    }

    private string GetAddress(string address)
    {
      var adrPort = address ?? "";
      // Only a final colon followed by digits is removed: "host:443" becomes "host", while "host"
      // is unchanged; null input becomes "".
      adrPort = Regex.Replace(adrPort, @":\d+$", "");
      return adrPort;
    }
    private string GetTable(string provider, string table)
    {
      // If either part is null, the label is null and is passed on to the client entry as is.
      if (provider == null || table == null) return null;
      return provider + ":" + table;
    }

    internal void CleanUp()
    {
      var remove = new HashSet<string>();
      foreach (var kvp in m_Stats)
      {
        var k = kvp.Key;
        var v = kvp.Value;
        // Entries whose LastUpdate is still DateTime.MinValue are never expired here.
        if (v.LastUpdate == DateTime.MinValue) continue;
        // Compared against UtcNow, so an entry last updated at 12:00:00 UTC is removed by any call
        // after 12:01:00.
        var timeout = v.LastUpdate.AddMinutes(1) < DateTime.UtcNow;
        if (timeout) remove.Add(k);
      }
      // Keys are removed after the enumeration finishes, using the set collected above.
      foreach (var k in remove)
      {
        HubClientStats tmp;
        m_Stats.TryRemove(k, out tmp);
      }
    }
    public XElement GetStats()
    {
      CleanUp();
      var rootEle = new XElement("HubStats");
      foreach (var kvp in m_Stats)
      {
        var k = kvp.Key;
        var v = kvp.Value;
        // Uninitialized entries are left out of the XML but stay in the dictionary.
        if (!v.IsInit()) continue;
        var ele = v.GetStats("Client");
        rootEle.Add(ele);
      }
      return rootEle;
    }

    internal static int ResetSeconds = 5;
    internal ConcurrentDictionary<string, HubClientStats> m_Stats = new ConcurrentDictionary<string, HubClientStats>();
  }
}
