/*
 * Builds and serves a tree of chains and items. BuildHierarchy expands the main hierarchy file's
 * Include and AutoInclude elements and filters provider item lists with Where expressions to
 * produce a CoreChains document; it overwrites the saved chains file only when an XML diff finds a
 * change. LoadChains reads that file back into a dictionary of ChainNode objects keyed by
 * lowercase symbol and alias, which GetChain and the item caches serve. A one-shot timer, set by
 * notifications and by HandleTimer itself, drives rebuilds. A background thread keeps DynamicChain
 * contents in step with the item cache.
 */
using Microsoft.XmlDiffPatch;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;

namespace Lanralin.Core
{
  /// <summary>
  /// Registers itself with the core as a notification listener in its constructor and reacts in
  /// OnNotification; the chain dictionary and item caches are replaced as whole objects rather than
  /// edited in place.
  /// </summary>
  public class HierManager : ICoreNotify
  {
    /// <summary>
    /// Shared by every instance because it is static: 1 while a BuildHierarchy run is in progress,
    /// 0 otherwise. It is taken with Interlocked.CompareExchange and released in BuildHierarchy's
    /// finally block.
    /// </summary>
    private static int m_InDoingHierarchy = 0;
    /// <summary>
    /// Source of BuildHierarchy, given as a bare file name, unlike the output and alias files,
    /// which are combined with the application directory.
    /// </summary>
    private static string m_MainHierFilename = "HierMain.ace";
    /// <summary>
    /// DynamicChain nodes registered by ChainInit during LoadChains; guarded by locking the list
    /// itself, since the DynamicChains thread reads it concurrently.
    /// </summary>
    private List<DynamicChain> m_DynamicChains = new List<DynamicChain>();
    /// <summary>
    /// Lowercase name of each ExternalProvider mapped to its full item list; refilled at the start
    /// of every BuildHierarchy and read by GetBaseItems and GetItemProviders.
    /// </summary>
    private Dictionary<string, ItemInfoList> m_ItemsPerProviderDict = new Dictionary<string, ItemInfoList>();
    /// <summary>
    /// Key GetChain uses when no symbol is given; starts as "root" and is replaced with the
    /// lowercase symbol of the first chain each successful LoadChains reads.
    /// </summary>
    private string m_RootSChainSymbol = "root";
    /// <summary>
    /// Keys are lowercase symbols and aliases, so one ChainNode can sit under several keys.
    /// </summary>
    private Dictionary<string, ChainNode> m_ChainsDictionary = new Dictionary<string, ChainNode>();
    /// <summary>
    /// Saved chains file in the application directory: written by BuildHierarchy, read by
    /// LoadChains.
    /// </summary>
    private string m_OutChainsFilename = string.Empty;
    /// <summary>
    /// Alias file read by LoadAliases after the chain tree; its failures are only logged.
    /// </summary>
    private string m_AliasFilename = string.Empty;
    /// <summary>
    /// Every chain and item in the loaded tree as a list; replaced whole by RebuildItemsCache and
    /// read by the DynamicChains thread as the input to each dynamic filter.
    /// </summary>
    public ItemInfoList m_AllItemsCache = new ItemInfoList();
    /// <summary>
    /// Same contents as m_AllItemsCache in set form; within this class only its count is read, by
    /// GetStatus.
    /// </summary>
    private HashSet<ItemInfo> m_ItemsCache = new HashSet<ItemInfo>();
    private Thread m_DynamicChainsThread;
    /// <summary>
    /// Created disarmed; NeedBuildHierarchy, OnNotification and HandleTimer each set the next
    /// single due time.
    /// </summary>
    private Timer m_Timer;
    private NorvaNoServer m_Core;
    /// <summary>
    /// MinValue means the time has not been read yet; GetStatus fills it from the chains file on
    /// first use.
    /// </summary>
    private DateTime m_LastHierChanged = DateTime.MinValue;

    /// <summary>
    /// Null is ignored, which lets ChainInit pass an "as DynamicChain" result straight in.
    /// </summary>
    private void AddDynamicChain(DynamicChain chain)
    {
      if (chain == null)
        return;
      lock (this.m_DynamicChains)
        this.m_DynamicChains.Add(chain);
    }

    /// <summary>
    /// Called at the start of LoadChains so that, from its next round, the background thread stops
    /// refreshing chains of the tree being replaced.
    /// </summary>
    private void ClearDynamicChains()
    {
      lock (this.m_DynamicChains)
        this.m_DynamicChains.Clear();
    }

    /// <summary>
    /// Starts the endless CalcDynamicChains loop on a background thread so it does not keep the
    /// process alive; called once, from the constructor.
    /// </summary>
    private void InitializeDynamicChains()
    {
      this.m_DynamicChainsThread = new Thread(new ThreadStart(this.CalcDynamicChains));
      this.m_DynamicChainsThread.Name = "DynamicChains";
      this.m_DynamicChainsThread.IsBackground = true;
      this.m_DynamicChainsThread.Start();
    }

    /// <summary>
    /// Loops forever, reapplying each registered DynamicChain's Filter to m_AllItemsCache and
    /// publishing the result only when it differs from the current content.
    /// </summary>
    private void CalcDynamicChains()
    {
      Logger.WriteVerbose("Start calculating dynamic chains");
      while (true)
      {
        DynamicChain[] dynamicChainArray1 = null;
        // Copies the list under the lock and filters outside it, so AddDynamicChain and
        // ClearDynamicChains are not blocked for a whole round; chains removed meanwhile are still
        // processed this round.
        lock (this.m_DynamicChains)
          dynamicChainArray1 = this.m_DynamicChains.ToArray();
        foreach (DynamicChain dynamicChain in dynamicChainArray1)
        {
          // A 10 ms pause per chain plus 50 ms per round spaces out the work: with 20 chains, one
          // round takes at least 200 + 50 = 250 ms.
          Thread.Sleep(10);
          List<ItemInfo> filter = dynamicChain.Filter(this.m_AllItemsCache);
          // Content and the cluster cache change only on a real difference, so an unchanged chain
          // costs just the filter and the comparison.
          if (!dynamicChain.EqualContent(filter))
          {
            dynamicChain.Content = filter.ToArray();
            Logger.WriteVerbose("Dynamic Chain {0} changed: now has {1} items", dynamicChain.Symbol, filter.Count);
            // Tells Cluster to drop its cache for this chain's symbol once the content has
            // changed.
            Cluster.ClearCacheForChain(dynamicChain.Symbol);
          }
        }
        Thread.Sleep(50);
      }
    }

    /// <summary>
    /// Order matters. The chains file must be loaded before RebuildItemsCache fills the caches, and
    /// the caches must exist before the DynamicChains thread starts filtering them. The synchronous
    /// BuildHierarchy call here does not notify listeners; later rebuilds go through the timer.
    /// </summary>
    public HierManager(NorvaNoServer core)
    {
      this.m_Core = core;
      core.RegisterNotificationListener(this);
      // A due time and period of -1 (Timeout.Infinite) leave the timer disarmed until something
      // schedules a build.
      this.m_Timer = new Timer(new TimerCallback(this.HandleTimer), null, -1, -1);
      this.m_OutChainsFilename = Path.Combine(FensaVio.Misc.GetApplicationDirectory(), "CoreChains.ace");
      this.m_AliasFilename = Path.Combine(FensaVio.Misc.GetApplicationDirectory(), "CoreChainsAlias.ace");
      // A missing or invalid saved tree is rebuilt synchronously once. If the second load still
      // fails, m_ChainsDictionary starts empty.
      this.m_ChainsDictionary = this.LoadChains(this.m_OutChainsFilename, this.m_AliasFilename);
      if (this.m_ChainsDictionary == null)
      {
        this.BuildHierarchy();
        this.m_ChainsDictionary = this.LoadChains(this.m_OutChainsFilename, this.m_AliasFilename) ?? new Dictionary<string, ChainNode>();
      }
      this.RebuildItemsCache();
      this.InitializeDynamicChains();
    }

    /// <summary>
    /// Returns the live cache object; a later RebuildItemsCache assigns a new list to the field and
    /// leaves a list returned earlier as it was.
    /// </summary>
    public ItemInfoList GetAllItems() => this.m_AllItemsCache;

    /// <summary>
    /// Scans the direct Content of every dictionary entry for an exact, case-sensitive symbol
    /// match; nested chains are reached through their own entries, not by recursion. Because
    /// aliases repeat a node under several keys, a matching node is added once per key that holds
    /// it.
    /// </summary>
    internal List<ChainNode> GetItemChains(string item)
    {
      List<ChainNode> itemChains = new List<ChainNode>();
      foreach (ChainNode chainNode in this.m_ChainsDictionary.Values)
      {
        foreach (ItemInfo itemInfo in chainNode.Content)
        {
          if (itemInfo.Symbol == item)
            itemChains.Add(chainNode);
        }
      }
      return itemChains;
    }

    /// <summary>
    /// Collects every chain node plus the direct content of each into one set, so duplicates
    /// collapse as ItemInfo equality judges them, then replaces both caches.
    /// </summary>
    private void RebuildItemsCache()
    {
      HashSet<ItemInfo> itemInfoSet = new HashSet<ItemInfo>();
      foreach (ChainNode chainNode in this.m_ChainsDictionary.Values)
      {
        itemInfoSet.Add(chainNode);
        foreach (ItemInfo itemInfo in chainNode.Content)
          itemInfoSet.Add(itemInfo);
      }
      this.m_ItemsCache = itemInfoSet;
      this.m_AllItemsCache = new ItemInfoList(itemInfoSet);
    }

    /// <summary>
    /// Lowercases the symbol first, so lookup is case-insensitive; an empty symbol means the root.
    /// A key with the $user: or $dynamic: prefix is handed to the core with the prefix stripped and
    /// the caller's id, but only when that key exists in the dictionary. Example: "$User:Fav"
    /// becomes "$user:fav", and if found, GetUserChain("fav", userid) supplies the result. Unknown
    /// symbols give null.
    /// </summary>
    public ChainNode GetChain(string userid, string symbol = "")
    {
      if (string.IsNullOrEmpty(symbol))
        symbol = this.m_RootSChainSymbol;
      symbol = symbol.ToLower();
      ChainNode chain;
      if (this.m_ChainsDictionary.TryGetValue(symbol, out chain))
      {
        string userPrefix = "$user:";
        string dynamicPrefix = "$dynamic:";
        if (symbol.StartsWith(userPrefix))
          return this.m_Core.GetUserChain(symbol.Remove(0, userPrefix.Length), userid);
        if (symbol.StartsWith(dynamicPrefix))
          return this.m_Core.GetDynamicChain(symbol.Remove(0, dynamicPrefix.Length), userid);
        return chain;
      }
      return null;
    }

    /// <summary>
    /// Static-chain shorthand that discards the link flag.
    /// </summary>
    private ChainNode CreateChain(XmlElement el, Dictionary<string, ChainNode> dict) => this.CreateChain(el, dict, false, out bool _);

    /// <summary>
    /// Builds a DynamicChain node; dynamic chains never receive aliases from the Alias attribute.
    /// </summary>
    private ChainNode CreateDynamicChain(
      XmlElement el,
      Dictionary<string, ChainNode> dict)
    {
      return this.CreateChain(el, dict, true, out bool _);
    }

    /// <summary>
    /// Returns the node for el's Symbol, creating it and registering it under the lowercase cleaned
    /// symbol if new. A known symbol returns the existing node. isLink becomes true only when a
    /// non-dynamic element's Link attribute parses as true; every other repeat is logged as a
    /// duplicate. A missing el, dict or Symbol gives null.
    /// </summary>
    private ChainNode CreateChain(
      XmlElement el,
      Dictionary<string, ChainNode> dict,
      bool isdynamic,
      out bool isLink)
    {
      isLink = false;
      if (el == null || dict == null)
        return null;
      string s = el.GetAttribute("Symbol");
      if (string.IsNullOrEmpty(s))
        return null;
      // Cleaning happens before the duplicate check, so two raw symbols that clean to the same
      // text count as the same chain.
      string symbol = HierManager.FixBadSymbol(s);
      ChainNode owner;
      if (dict.TryGetValue(symbol.ToLower(), out owner))
      {
        if (!bool.TryParse(el.GetAttribute("Link"), out isLink) || !isLink || isdynamic)
          AceLogger.WriteError("HierManager: CreateChain() - chain {0} is already defined", symbol);
        return owner;
      }
      string name = el.GetAttribute("Name");
      // Name falls back to the cleaned symbol.
      if (string.IsNullOrEmpty(name))
        name = symbol;
      if (isdynamic)
        owner = new DynamicChain(symbol, name, el.GetAttribute("Cluster"), this.m_Core);
      else
        owner = new ChainNode(symbol, name);
      // The node is registered before its children are built, which lets a later ChainLink in
      // document order resolve to it.
      dict.Add(symbol.ToLower(), owner);
      string attribute = el.GetAttribute("Alias");
      if (!string.IsNullOrEmpty(attribute) && !isdynamic)
      {
        // Alias entries split on commas and semicolons and are not trimmed, so a space after a
        // separator stays part of the key. Keys already present, including other chains' symbols,
        // are skipped with an error.
        foreach (string key in attribute.Split(new char[2]
        {
          ',',
          ';'
        }))
        {
          if (!string.IsNullOrEmpty(key))
          {
            if (dict.ContainsKey(key.ToLower()))
            {
              AceLogger.WriteError("HierManager: CreateChain() - alias chain {0} (to {1}) is already defined", key, symbol);
            }
            else
            {
              Logger.WriteVerbose("HierManager: CreateChain() - adding alias {0} to chain {1}", key, symbol);
              dict.Add(key.ToLower(), owner);
            }
          }
        }
      }
      return owner;
    }

    /// <summary>
    /// Repeats until neither pattern compares equal to s, each pass rebuilding s from rx.Pre, an
    /// underscore and rx.Post; the final text becomes the chain's Symbol and dictionary key.
    /// </summary>
    private static string FixBadSymbol(string s)
    {
      for (; s == (rx) @"\$[&+]" || s == (rx) "[-+/&<*!()]"; s = rx.Pre + "_" + rx.Post)
        ;
      return s;
    }

    /// <summary>
    /// Builds an ItemInfo from an Item element: a missing Symbol gives null, Name falls back to the
    /// symbol, and a missing ItemType keeps rtt, the same default AddItem leaves out when writing.
    /// </summary>
    private ItemInfo CreateItem(XmlElement el)
    {
      if (el == null)
        return null;
      string symbol = el.GetAttribute("Symbol");
      string name = el.GetAttribute("Name");
      if (string.IsNullOrEmpty(symbol))
        return null;
      if (string.IsNullOrEmpty(name))
        name = symbol;
      ItemType Result = ItemType.rtt;
      string attribute = el.GetAttribute("ItemType");
      if (!string.IsNullOrEmpty(attribute))
        Enum.TryParse<ItemType>(attribute, out Result);
      return new ItemInfo(symbol, name, Result);
    }

    /// <summary>
    /// Reads the CoreChains file into a new dictionary and returns null on any failure, leaving the
    /// caller's current dictionary untouched. The first child of &lt;CoreChains&gt; must itself be
    /// a Chain element, so a leading comment also fails the check; that chain becomes the root and
    /// sets m_RootSChainSymbol. Dynamic chains are cleared first and re-registered as ChainInit
    /// reaches them.
    /// </summary>
    private Dictionary<string, ChainNode> LoadChains(string fname, string aliasFname)
    {
      Logger.WriteInfo("HierManager: starting LoadChains() from {0}", fname);
      this.ClearDynamicChains();
      Dictionary<string, ChainNode> dict = new Dictionary<string, ChainNode>();
      try
      {
        XmlDocument document = FensaVio.Misc.ReadFromFile(fname, false);
        if (document == null)
        {
          AceLogger.WriteError("HierManager: Cannot LoadChains from {0}", fname);
          return null;
        }
        XmlElement documentElement = document.DocumentElement;
        if (documentElement == null || documentElement.Name != "CoreChains")
        {
          AceLogger.WriteError("HierManager: Root element <CoreChains> is missing");
          return null;
        }
        XmlElement firstChild = documentElement.FirstChild as XmlElement;
        if (firstChild == null || firstChild.Name != "Chain")
        {
          AceLogger.WriteError("HierManager: invalid root element in {0}", fname);
          return null;
        }
        ChainNode me = this.CreateChain(firstChild, dict);
        if (me == null)
        {
          AceLogger.WriteError("HierManager: cannot create root chain from {0}", fname);
          return null;
        }
        this.ChainInit(me, firstChild, dict);
        this.m_RootSChainSymbol = me.Symbol.ToLower();
        // Aliases load after the whole tree, so they can point at any chain; alias problems are
        // logged but never make LoadChains fail.
        this.LoadAliases(aliasFname, dict);
        Logger.WriteInfo("HierManager: done LoadChains(). Total: {0} chains loaded", dict.Keys.Count);
      }
      catch (Exception ex)
      {
        AceLogger.WriteException(ex);
        return null;
      }
      return dict;
    }

    /// <summary>
    /// Each ChainAlias element adds its Alias as an extra lowercase key for the chain named by its
    /// Chain attribute. Entries with an empty attribute, an alias key already in use or an unknown
    /// chain are skipped, and any exception is logged and swallowed.
    /// </summary>
    private void LoadAliases(string fname, Dictionary<string, ChainNode> chains)
    {
      Logger.WriteInfo("HierManager: loading chains aliases from {0}", fname);
      try
      {
        XmlDocument document = FensaVio.Misc.ReadFromFile(fname, false);
        if (document == null)
        {
          AceLogger.WriteError("HierManager: Cannot Load aliases from {0}", fname);
        }
        else
        {
          // The path is relative to the document node, so the file's root element must be
          // CoreChainsAliases.
          XmlNodeList xmlNodeList = document.SelectNodes("CoreChainsAliases/ChainAlias");
          if (xmlNodeList == null || xmlNodeList.Count == 0)
          {
            AceLogger.WriteError("HierManager: No chain alias elements found");
          }
          else
          {
            foreach (object obj in xmlNodeList)
            {
              if (obj is XmlElement xmlElement)
              {
                string chainName = xmlElement.GetAttribute("Chain");
                string alias = xmlElement.GetAttribute("Alias");
                if (!string.IsNullOrEmpty(chainName) && !string.IsNullOrEmpty(alias))
                {
                  if (chains.ContainsKey(alias.ToLower()))
                  {
                    AceLogger.WriteError("HierManager: LoadAliases() - alias chain {0} (to {1}) is already defined", alias, chainName);
                  }
                  else
                  {
                    ChainNode chainNode;
                    if (!chains.TryGetValue(chainName.ToLower(), out chainNode))
                    {
                      AceLogger.WriteError("HierManager: LoadAliases() - chain {0} not found", chainName);
                    }
                    else
                    {
                      Logger.WriteVerbose("HierManager: LoadAliases() - adding alias {0} to chain {1}", alias, chainName);
                      chains.Add(alias.ToLower(), chainNode);
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        AceLogger.WriteException(ex);
      }
    }

    /// <summary>
    /// Fills me.Content from el's child elements in document order, recursing into nested chains. A
    /// link reuses the node created earlier and is not expanded again. Dynamic chains start empty
    /// and are handed to the background thread, and items become ItemInfo. Other element names are
    /// ignored, and Content is replaced as a whole array.
    /// </summary>
    private void ChainInit(
      ChainNode me,
      XmlElement el,
      Dictionary<string, ChainNode> dict)
    {
      if (me == null || el == null)
        return;
      List<ItemInfo> newContent = new List<ItemInfo>();
      foreach (XmlNode childNode in el.ChildNodes)
      {
        if (childNode is XmlElement el1)
        {
          if (this.IsChain(el1.Name))
          {
            ChainNode me1 = this.CreateChain(el1, dict, false, out bool isLink);
            if (me1 != null)
            {
              if (!isLink)
                this.ChainInit(me1, el1, dict);
              newContent.Add(me1);
            }
          }
          else if (this.IsDynamicChain(el1.Name))
          {
            ChainNode dynamicChain = this.CreateDynamicChain(el1, dict);
            if (dynamicChain != null)
            {
              // Stays empty until the DynamicChains thread computes its first filter result.
              dynamicChain.Content = new ItemInfo[0];
              newContent.Add(dynamicChain);
              // The as cast yields null when the symbol already named an ordinary chain, and
              // AddDynamicChain then ignores it.
              this.AddDynamicChain(dynamicChain as DynamicChain);
            }
          }
          else if (this.IsItem(el1.Name))
          {
            ItemInfo itemInfo = this.CreateItem(el1);
            if (itemInfo != null)
              newContent.Add(itemInfo);
          }
        }
      }
      me.Content = newContent.ToArray();
    }

    /// <summary>
    /// Disarms the timer, then reschedules by outcome: 10 s while the aocdb provider is not loaded,
    /// 1 s when another build holds the flag (Cyclic), 60 s after Error, and nothing after Changed
    /// or Unchanged. Changed also broadcasts hierChangedNotify, which OnNotification handles by
    /// reloading the saved file.
    /// </summary>
    private void HandleTimer(object state)
    {
      this.m_Timer.Change(-1, -1);
      if (!CoreBase.IsProviderLoaded("aocdb"))
      {
        Logger.WriteInfo("HierManager: Timer called but aocdb not loaded yet. will try again");
        this.m_Timer.Change(10000, -1);
      }
      else
      {
        HierManager.HierState hierState = this.BuildHierarchy();
        if (hierState == HierManager.HierState.Changed)
          this.m_Core.NotifyListeners(null, CoreResult.hierChangedNotify.ToString());
        if (hierState == HierManager.HierState.Cyclic)
          this.m_Timer.Change(1000, -1);
        if (hierState != HierManager.HierState.Error)
          return;
        this.m_Timer.Change(60000, -1);
      }
    }

    /// <summary>
    /// Rebuilds the per-provider item lists from ExternalProvider instances only; Dictionary.Add
    /// throws if two providers share a name ignoring case, and BuildHierarchy then ends with Error.
    /// </summary>
    private void SetItemsDictionary()
    {
      this.m_ItemsPerProviderDict.Clear();
      foreach (ILanralinDataProvider dataProvider in this.m_Core.DataProviders)
      {
        if (dataProvider is ExternalProvider)
        {
          ItemInfoList allItems = dataProvider.GetAllItems(string.Empty);
          this.m_ItemsPerProviderDict.Add(dataProvider.GetName().ToLower(), allItems);
        }
      }
    }

    /// <summary>
    /// Returns the lowercase names of providers whose list holds the symbol, each provider at most
    /// once because of the break; comparison is exact and case-sensitive. Results reflect the lists
    /// captured by the latest BuildHierarchy.
    /// </summary>
    internal List<string> GetItemProviders(string item)
    {
      List<string> itemProviders = new List<string>();
      foreach (string index in this.m_ItemsPerProviderDict.Keys)
      {
        ItemInfoList perProvider = this.m_ItemsPerProviderDict[index];
        if (perProvider != null)
        {
          foreach (ItemInfo itemInfo in perProvider)
          {
            if (itemInfo != null && itemInfo.Symbol == item)
            {
              itemProviders.Add(index);
              break;
            }
          }
        }
      }
      return itemProviders;
    }

    /// <summary>
    /// Asks for a rebuild 100 ms from now; repeated calls just move the single due time, so a burst
    /// of requests leads to one build.
    /// </summary>
    internal void NeedBuildHierarchy()
    {
      Logger.WriteInfo("HierManager: NeedBuildHierarchy() called");
      this.m_Timer.Change(100, -1);
    }

    /// <summary>
    /// Runs one full rebuild, reporting Cyclic at once if another is in progress. It captures
    /// provider items, reads the main file, expands includes into an intermediate document and
    /// converts that into a CoreChains document. The result is saved as a .tmp beside the output
    /// and compared with XmlDiff, ignoring comments and whitespace. Identical files give Unchanged
    /// and leave the output alone; otherwise the .tmp is copied over it and the result is Changed.
    /// Any exception gives Error.
    /// </summary>
    internal HierManager.HierState BuildHierarchy()
    {
      HierManager.HierState hierState = HierManager.HierState.Error;
      // The early Cyclic return is outside the try, so it does not clear the flag held by the
      // running build.
      if (Interlocked.CompareExchange(ref HierManager.m_InDoingHierarchy, 1, 0) == 1)
        return HierManager.HierState.Cyclic;
      try
      {
        Logger.WriteInfo("HierManager: Building new hierarchy...");
        this.SetItemsDictionary();
        XmlDocument document = FensaVio.Misc.ReadFromFile(HierManager.m_MainHierFilename, false);
        if (document == null)
          throw new AceException("Cannot read from {0} hierarchy file", HierManager.m_MainHierFilename);
        if (!(document.SelectSingleNode("MainHier") is XmlElement elSrc))
          throw new AceException("HierManager: Missing root 'MainHier' element in main hierarchy file {0}", HierManager.m_MainHierFilename);
        // A fresh document receives the expanded copy, so the source document is not modified.
        XmlDocument xmlDocument1 = new XmlDocument();
        XmlElement element = xmlDocument1.CreateElement(elSrc.Name);
        this.ExpandInclude(elSrc, element);
        xmlDocument1.AppendChild(element);
        try
        {
          // Best-effort snapshot of the expanded hierarchy; a failed save is ignored and does not
          // stop the build.
          xmlDocument1.Save("HierInter.tmp.ace");
        }
        catch
        {
        }
        XmlDocument xmlDocument2 = new XmlDocument();
        XmlElement el = xmlDocument2.CreateElement("CoreChains");
        xmlDocument2.AppendChild(el);
        // The children of the expanded MainHier element become the children of <CoreChains>;
        // LoadChains later requires the first of them to be a Chain.
        this.DoHierarchyChain(element, el);
        string str = this.m_OutChainsFilename + ".tmp";
        xmlDocument2.Save(str);
        Logger.WriteInfo("HierManager: Temporary hierarchy XML file {0} saved OK", str);
        XmlDiffOptions options = XmlDiffOptions.IgnoreComments | XmlDiffOptions.IgnoreWhitespace;
        XmlDiff xmlDiff = new XmlDiff(options);
        xmlDiff.Algorithm = XmlDiffAlgorithm.Auto;
        bool flag = false;
        try
        {
          // Compare returns true only when the files match; if it throws, flag stays false and the
          // new file is written as a change.
          flag = xmlDiff.Compare(this.m_OutChainsFilename, str, false, null);
        }
        catch (Exception ex)
        {
          AceLogger.WriteError("HierManager: Exception in xmlDiff {0} comparing {1} with {2}", ex.Message, this.m_OutChainsFilename, str);
        }
        if (flag)
        {
          Logger.WriteInfo("HierManager: No changes detected in {0}", this.m_OutChainsFilename);
          // Returning from inside the try still runs the finally block, so every path that entered
          // it releases the flag.
          return HierManager.HierState.Unchanged;
        }
        try
        {
          // Overwrites the previous output; the .tmp file is left in place.
          File.Copy(str, this.m_OutChainsFilename, true);
          Logger.WriteInfo("Hiermanager: Hierarchy file {0} updated OK", this.m_OutChainsFilename);
        }
        catch (Exception ex)
        {
          AceLogger.WriteException(ex, "HierManager: Cannot copy " + str + " onto " + this.m_OutChainsFilename);
          return HierManager.HierState.Error;
        }
        hierState = HierManager.HierState.Changed;
      }
      catch (Exception ex)
      {
        AceLogger.WriteException(ex, "Exception in building hierarchy");
        hierState = HierManager.HierState.Error;
      }
      finally
      {
        HierManager.m_InDoingHierarchy = 0;
      }
      return hierState;
    }

    /// <summary>
    /// Recursively copies srcEl's child elements, with their attributes but without text or
    /// comments, into dstEl's document. Include is replaced by the chain LoadFromInclude builds
    /// from the named file, already converted by DoHierarchyChain. AutoInclude is replaced by
    /// whatever the core's GetAutoHier returns for its Type. Missing attributes are logged and a
    /// null result is skipped.
    /// </summary>
    private void ExpandInclude(XmlElement srcEl, XmlElement dstEl)
    {
      if (srcEl == null || dstEl == null)
        return;
      foreach (XmlNode childNode in srcEl.ChildNodes)
      {
        if (childNode is XmlElement xmlElement)
        {
          if (xmlElement.Name == "Include")
          {
            string filename = xmlElement.GetAttribute("Input");
            if (string.IsNullOrEmpty(filename))
            {
              AceLogger.WriteError("No Input value for an include element");
            }
            else
            {
              XmlElement newChild = this.LoadFromInclude(filename, dstEl.OwnerDocument);
              if (newChild != null)
                dstEl.AppendChild(newChild);
            }
          }
          else if (xmlElement.Name == "AutoInclude")
          {
            string attribute = xmlElement.GetAttribute("Type");
            if (string.IsNullOrEmpty(attribute))
            {
              AceLogger.WriteError("No Type value for an AutoInclude element");
            }
            else
            {
              HashSet<string> autoParams = new HashSet<string>();
              XmlElement autoHier = this.m_Core.GetAutoHier(attribute, dstEl.OwnerDocument, xmlElement, autoParams);
              if (autoHier != null)
                dstEl.AppendChild(autoHier);
            }
          }
          else
          {
            XmlElement element = dstEl.OwnerDocument.CreateElement(xmlElement.Name);
            foreach (XmlAttribute attribute in (XmlNamedNodeMap) xmlElement.Attributes)
              element.SetAttribute(attribute.Name, attribute.Value);
            dstEl.AppendChild(element);
            this.ExpandInclude(xmlElement, element);
          }
        }
      }
    }

    /// <summary>
    /// Accepts the short and the namespaced element names; null or empty gives false.
    /// </summary>
    private bool IsChain(string s)
    {
      if (string.IsNullOrEmpty(s))
        return false;
      return s == "Chain" || s == "Solvelin.Ace.Finance.Chain";
    }

    /// <summary>
    /// Exact, case-sensitive match; null gives false, as with IsChainLink.
    /// </summary>
    private bool IsDynamicChain(string s) => s == "DynamicChain";

    /// <summary>
    /// Item counterpart of IsChain, with the same two accepted forms.
    /// </summary>
    private bool IsItem(string s)
    {
      if (string.IsNullOrEmpty(s))
        return false;
      return s == "Item" || s == "Solvelin.Ace.Finance.Item";
    }

    private bool IsChainLink(string s) => s == "ChainLink";

    /// <summary>
    /// Converts one level of the expanded hierarchy into CoreChains elements under dstEl, recursing
    /// into static chains. Parameters carry inherited context: source is the provider name,
    /// baseItems the candidate items, and usedItems the parent's set of symbols already placed.
    /// distinctBase is the inherited Distinct flag, and baseFiltered says whether the parent
    /// applied a Where. A chain with no child nodes at all, whose parent applied no Where, gets
    /// every base item appended.
    /// </summary>
    private void DoHierarchyChain(
      XmlElement srcEl,
      XmlElement dstEl,
      string source = null,
      ItemInfoList baseItems = null,
      HashSet<string> usedItems = null,
      bool distinctBase = false,
      bool baseFiltered = false)
    {
      if (srcEl == null || dstEl == null)
        return;
      bool flag = false;
      foreach (XmlNode childNode in srcEl.ChildNodes)
      {
        // Any child node sets flag, text and comments included, so only a truly empty element
        // takes the base-items fallback at the end.
        flag = true;
        if (childNode is XmlElement xmlElement)
        {
          if (this.IsItem(xmlElement.Name))
          {
            XmlElement element = dstEl.OwnerDocument.CreateElement("Item");
            this.XmlCopyAttributes(xmlElement, element);
            dstEl.AppendChild(element);
            if (usedItems != null)
              usedItems.Add(element.GetAttribute("Symbol"));
          }
          else if (this.IsChain(xmlElement.Name))
          {
            string name = "Chain";
            // Dynamic must be exactly "True"; a dynamic chain keeps only Symbol, Name and Cluster,
            // and its children are not converted.
            bool Result = xmlElement.GetAttribute("Dynamic") == "True";
            if (Result)
              name = "DynamicChain";
            string symbol = xmlElement.GetAttribute("Symbol");
            XmlElement element = dstEl.OwnerDocument.CreateElement(name);
            element.SetAttribute("Symbol", symbol);
            element.SetAttribute("Name", xmlElement.GetAttribute("Name"));
            if (Result)
            {
              element.SetAttribute("Cluster", xmlElement.GetAttribute("Cluster"));
              dstEl.AppendChild(element);
            }
            else
            {
              string alias = xmlElement.GetAttribute("Alias");
              // GetAttribute returns an empty string for a missing attribute, so Alias is kept
              // only when present and non-empty.
              if (alias != "")
                element.SetAttribute("Alias", alias);
              string whereExp = xmlElement.GetAttribute("Where");
              string sort = xmlElement.GetAttribute("Sort");
              string chainSource = xmlElement.GetAttribute("Source");
              // The parameter itself is reassigned, so a chain's own Source also applies to the
              // later sibling chains in this loop that have none.
              if (string.IsNullOrEmpty(chainSource))
                chainSource = source;
              else
                source = chainSource;
              string baseWhere = xmlElement.GetAttribute("BaseWhere");
              // A chain with no children, no Where, no BaseWhere and no source in effect is
              // written empty, without any item processing.
              if (xmlElement.ChildNodes.Count == 0 && string.IsNullOrEmpty(whereExp) && string.IsNullOrEmpty(source) && string.IsNullOrEmpty(baseWhere))
              {
                dstEl.AppendChild(element);
              }
              else
              {
                // Candidate items for this chain: the parent's candidates or the provider's list,
                // narrowed to permitted items and by BaseWhere.
                ItemInfoList chainItems = this.GetBaseItems(baseWhere, baseItems, chainSource);
                // Distinct falls back to the inherited value when missing or unparseable.
                if (!bool.TryParse(xmlElement.GetAttribute("Distinct"), out Result))
                  Result = distinctBase;
                HashSet<string> chainUsedItems = new HashSet<string>();
                // The Where is applied before recursion, so its matched items come first in the
                // chain and are already in chainUsedItems when nested chains check Distinct.
                bool chainFiltered = this.DoWhereExpression(element, whereExp, sort, chainItems, chainUsedItems, usedItems, Result);
                dstEl.AppendChild(element);
                this.DoHierarchyChain(xmlElement, element, source, chainItems, chainUsedItems, Result, chainFiltered);
                // Only chains with a non-empty BaseWhere, or the chain whose symbol is exactly
                // "root", gather unplaced candidates into an _OTHERS sub-chain. Example:
                // candidates A, B and C, with A and C placed below, give an _OTHERS chain holding
                // B.
                if (baseWhere != "" || symbol == "root")
                {
                  ItemInfoList leftover = this.GetLeftoverItems(chainItems, chainUsedItems);
                  if (leftover.Count > 0)
                    this.AddLeftoversChain(element, leftover, chainUsedItems);
                }
                // Passes this chain's placed symbols up, so the parent's leftovers and later
                // distinct siblings see them.
                if (usedItems != null)
                  usedItems.UnionWith(chainUsedItems);
              }
            }
          }
          else if (this.IsChainLink(xmlElement.Name))
          {
            // A ChainLink becomes a Chain with Link="True". On load it resolves only to a chain
            // created earlier in document order; otherwise CreateChain makes a new node under that
            // symbol.
            XmlElement element = dstEl.OwnerDocument.CreateElement("Chain");
            element.SetAttribute("Symbol", xmlElement.GetAttribute("Symbol"));
            element.SetAttribute("Link", "True");
            dstEl.AppendChild(element);
          }
        }
      }
      // Skipped when the parent's Where already chose items, when the element had any child node,
      // or when there are no candidates.
      if (baseFiltered || flag || baseItems == null)
        return;
      foreach (ItemInfo baseItem in (List<ItemInfo>) baseItems)
        this.AddItem(dstEl, baseItem, usedItems);
    }

    /// <summary>
    /// Appends a child chain whose Symbol is the parent's plus "_OTHERS" and whose Name adds a
    /// fixed suffix; it holds the leftover items, which are also recorded in usedItems.
    /// </summary>
    private void AddLeftoversChain(
      XmlElement el,
      ItemInfoList leftover,
      HashSet<string> usedItems)
    {
      XmlElement element = el.OwnerDocument.CreateElement("Chain");
      element.SetAttribute("Symbol", el.GetAttribute("Symbol") + "_OTHERS");
      element.SetAttribute("Name", el.GetAttribute("Name") + " - אחר");
      foreach (ItemInfo itemInfo in (List<ItemInfo>) leftover)
        this.AddItem(element, itemInfo, usedItems);
      el.AppendChild(element);
    }

    /// <summary>
    /// Keeps base items whose symbol was never placed, in base order; matching is by symbol string
    /// only.
    /// </summary>
    private ItemInfoList GetLeftoverItems(ItemInfoList baseItems, HashSet<string> usedItems)
    {
      ItemInfoList leftoverItems = new ItemInfoList();
      foreach (ItemInfo baseItem in (List<ItemInfo>) baseItems)
      {
        if (!usedItems.Contains(baseItem.Symbol))
          leftoverItems.Add(baseItem);
      }
      return leftoverItems;
    }

    /// <summary>
    /// Returns true without lookups when both the di and ri permissions are allowed. Otherwise a
    /// retail-limited item follows ri alone. An international item passes with di and fails without
    /// ri; with ri alone, it passes only if the code M2kMisc derives from its symbol is not
    /// retail-limited. Any other item passes. Example: di denied, ri allowed, and an international
    /// item whose derived code is not retail-limited gives true. Null gives false.
    /// </summary>
    internal bool HasPermission(Item item)
    {
      if (item == null)
        return false;
      bool diAllowed = this.m_Core.AllowPermission(string.Empty, "di", true);
      bool riAllowed = this.m_Core.AllowPermission(string.Empty, "ri", true);
      if (diAllowed && riAllowed)
        return true;
      bool isIntl;
      bool isRetailLimited;
      this.m_Core.GetItemIntlType(item.Symbol, out isIntl, out isRetailLimited);
      if (isRetailLimited)
        return riAllowed;
      if (isIntl)
      {
        if (diAllowed)
          return true;
        if (!riAllowed)
          return false;
        bool relatedRetailLimited;
        this.m_Core.GetItemIntlType(M2kMisc.GetReutersRTSecCode(item.Symbol), out bool _, out relatedRetailLimited);
        return !relatedRetailLimited;
      }
      return true;
    }

    /// <summary>
    /// Chooses a chain's candidate items by four cases. No source and no parent list merges every
    /// provider's permitted items through a set, so their order is not defined. No source with a
    /// parent list reuses that list unchecked. A source alone takes that provider's permitted items
    /// in provider order. A source with a parent list keeps the permitted parent items present in
    /// that provider, in parent order. An unknown source gives null, and a non-empty BaseWhere then
    /// filters the result.
    /// </summary>
    private ItemInfoList GetBaseItems(string baseWhere, ItemInfoList items, string src)
    {
      ItemInfoList itemInfoList = null;
      if (items != null)
        itemInfoList = items;
      if (string.IsNullOrEmpty(src))
      {
        if (itemInfoList == null)
        {
          HashSet<ItemInfo> collection = new HashSet<ItemInfo>();
          foreach (ItemInfoList itemInfoList1 in this.m_ItemsPerProviderDict.Values)
          {
            if (itemInfoList1 != null)
            {
              foreach (ItemInfo itemInfo in itemInfoList1)
              {
                if (this.HasPermission(itemInfo))
                  collection.Add(itemInfo);
              }
            }
          }
          itemInfoList = new ItemInfoList();
          itemInfoList.AddRange(collection);
        }
      }
      else
      {
        ItemInfoList itemInfoList2;
        if (!this.m_ItemsPerProviderDict.TryGetValue(src.ToLower(), out itemInfoList2))
        {
          AceLogger.WriteError("HierManager.GetBaseItems: Source {0} is not in ItemsPerProvider dictionary", src);
          return null;
        }
        if (itemInfoList == null)
        {
          itemInfoList = new ItemInfoList();
          foreach (ItemInfo itemInfo in itemInfoList2)
          {
            if (this.HasPermission(itemInfo))
              itemInfoList.Add(itemInfo);
          }
        }
        else
        {
          ItemInfoList itemInfoList3 = new ItemInfoList();
          HashSet<ItemInfo> collection = new HashSet<ItemInfo>();
          // A set of the provider's items makes each membership check a hash lookup instead of a
          // scan of the list.
          for (int index = 0; index < itemInfoList2.Count; ++index)
            collection.Add(itemInfoList2[index]);
          for (int index = 0; index < itemInfoList.Count; ++index)
          {
            if (collection.Contains(itemInfoList[index]) && this.HasPermission(itemInfoList[index]))
              itemInfoList3.Add(itemInfoList[index]);
          }
          itemInfoList = itemInfoList3;
        }
      }
      if (itemInfoList == null)
        return null;
      return string.IsNullOrEmpty(baseWhere) ? itemInfoList : this.GetFilteredItems(itemInfoList, baseWhere);
    }

    /// <summary>
    /// Keeps items for which the parsed WHERE expression evaluates to boolean true; any other
    /// result drops the item. Returns null for an empty expression or a null list.
    /// </summary>
    private ItemInfoList GetFilteredItems(ItemInfoList allItems, string expr)
    {
      if (string.IsNullOrEmpty(expr) || allItems == null)
        return null;
      Cluster cluster = new Cluster(this.m_Core);
      cluster.Parse("WHERE " + expr);
      ItemInfoList filteredItems = new ItemInfoList();
      foreach (ItemInfo d in (List<ItemInfo>) allItems)
      {
        if (cluster.Filter.Eval(new ExpNodeClasterDataField(this.m_Core, string.Empty, d)) is bool flag && flag)
          filteredItems.Add(d);
      }
      return filteredItems;
    }

    /// <summary>
    /// Copies every attribute by name, overwriting same-named ones already on dstEl.
    /// </summary>
    private void XmlCopyAttributes(XmlElement srcEl, XmlElement dstEl)
    {
      foreach (XmlAttribute attribute in (XmlNamedNodeMap) srcEl.Attributes)
        dstEl.SetAttribute(attribute.Name, attribute.Value);
    }

    /// <summary>
    /// Reads an include file whose root must be a Chain element and returns a new Chain in dstDoc.
    /// It carries the root's Symbol and Name and its converted children, but none of the root's
    /// other attributes such as Where or Source. Errors are logged and give null, so the include is
    /// left out.
    /// </summary>
    private XmlElement LoadFromInclude(string inclFile, XmlDocument dstDoc)
    {
      XmlElement newChild = null;
      try
      {
        Logger.WriteInfo("HierManager: including hierarchy from {0}", inclFile);
        XmlDocument document = FensaVio.Misc.ReadFromFile(inclFile, false);
        if (document == null)
        {
          AceLogger.WriteError("HierManager: failed to load xml {0}", inclFile);
          return null;
        }
        XmlElement documentElement = document.DocumentElement;
        if (documentElement == null)
        {
          AceLogger.WriteError("HierManager: Missing root element in hierarchy file {0}", inclFile);
          return null;
        }
        if (!this.IsChain(documentElement.Name))
        {
          AceLogger.WriteError("HierManager: Root element must be 'Chain' in hierarchy file {0}", inclFile);
          return null;
        }
        newChild = dstDoc.CreateElement("Chain");
        newChild.SetAttribute("Symbol", documentElement.GetAttribute("Symbol"));
        newChild.SetAttribute("Name", documentElement.GetAttribute("Name"));
        this.DoHierarchyChain(documentElement, newChild);
      }
      catch (Exception ex)
      {
        AceLogger.WriteException(ex);
        return null;
      }
      return newChild;
    }

    /// <summary>
    /// Parses "WHERE expr", adding " SORTBY sort" when given, and fills chainEl with the sorted
    /// matches. Returns false when there is no Where, so the chain counts as unfiltered. If parsing
    /// or filtering throws, a placeholder Item with symbol erroritem is appended and false is
    /// returned.
    /// </summary>
    private bool DoWhereExpression(
      XmlElement chainEl,
      string whereExp,
      string sort,
      ItemInfoList items,
      HashSet<string> usedItems,
      HashSet<string> prevUsed,
      bool distinct)
    {
      if (chainEl == null || string.IsNullOrEmpty(whereExp))
        return false;
      try
      {
        Cluster cluster = new Cluster(this.m_Core);
        string exp = "WHERE " + whereExp;
        if (!string.IsNullOrEmpty(sort))
          exp = exp + " SORTBY " + sort;
        cluster.Parse(exp);
        return this.DoFilterCluster(cluster, items, chainEl, usedItems, prevUsed, distinct);
      }
      catch (Exception ex)
      {
        AceLogger.WriteException(ex, string.Format("Bad Hierarchy Where expression: {0}", whereExp));
        XmlElement element = chainEl.OwnerDocument.CreateElement("Item");
        element.SetAttribute("Symbol", "erroritem");
        element.SetAttribute("Name", "!שגיאה ביצירת הענף!");
        chainEl.AppendChild(element);
      }
      return false;
    }

    /// <summary>
    /// Evaluates the filter over the candidates in passes for up to 30000 ms. An item whose result
    /// CoreResult.IsNic accepts stays for the next pass; others are dropped after one evaluation,
    /// matched or not. With distinct set, items whose symbol is already used or in prevUsed are
    /// dropped unevaluated. Example: A true, B false and C Nic on pass one leave only C for pass
    /// two. Returns true whenever candidates existed, even with no matches, so the caller skips the
    /// base-items fallback.
    /// </summary>
    private bool DoFilterCluster(
      Cluster cluster,
      ItemInfoList ilist,
      XmlElement chainEl,
      HashSet<string> usedItems,
      HashSet<string> prevUsed,
      bool distinct)
    {
      if (ilist == null || ilist.Count == 0)
        return false;
      // Works on a copy so removals do not touch the caller's list.
      List<ItemInfo> itemInfoList = new List<ItemInfo>(ilist);
      List<Tuple<XmlElement, ItemInfo>> matchedItems = new List<Tuple<XmlElement, ItemInfo>>();
      Stopwatch stopwatch = Stopwatch.StartNew();
      int num = 30000;
      while (itemInfoList.Count > 0 && stopwatch.ElapsedMilliseconds < num)
      {
        HashSet<ItemInfo> itemInfoSet = new HashSet<ItemInfo>();
        foreach (ItemInfo itemInfo in itemInfoList)
        {
          if (!distinct || !usedItems.Contains(itemInfo.Symbol) && (prevUsed == null || !prevUsed.Contains(itemInfo.Symbol)))
          {
            bool matches = true;
            if (cluster != null)
            {
              object obj = cluster.Filter.Eval(new ExpNodeClasterDataField(this.m_Core, string.Empty, itemInfo));
              if (CoreResult.IsNic(obj))
                continue;
              matches = obj is bool passes ? passes : false;
              itemInfoSet.Add(itemInfo);
            }
            if (matches)
              matchedItems.Add(Tuple.Create<XmlElement, ItemInfo>(chainEl, itemInfo));
          }
          else
            itemInfoSet.Add(itemInfo);
        }
        // Removal happens after the pass, since removing from a List while enumerating it throws.
        foreach (ItemInfo itemInfo in itemInfoSet)
          itemInfoList.Remove(itemInfo);
      }
      if (stopwatch.ElapsedMilliseconds >= num)
        AceLogger.WriteError("HierManager Timeout on doing where expression {0}", cluster?.Filter?.ToString());
      // "ordinal" is added as the last sort key, after any SORTBY fields, so every match set goes
      // through SortItems.
      List<string> sortFields = new List<string>(cluster.SortFields);
      sortFields.Add("ordinal");
      if (matchedItems.Count == 0)
        return true;
      foreach (Tuple<XmlElement, ItemInfo> tuple in this.SortItems(matchedItems, sortFields, cluster))
        this.AddItem(tuple.Item1, tuple.Item2, usedItems);
      return true;
    }

    /// <summary>
    /// Wraps each pair in a HierItem carrying the sort fields and cluster, sorts with the ordering
    /// Cluster.SortItem defines, and unwraps the pairs in the new order. A null or empty field list
    /// returns an unsorted copy.
    /// </summary>
    private List<Tuple<XmlElement, ItemInfo>> SortItems(
      List<Tuple<XmlElement, ItemInfo>> items,
      List<string> sortFields,
      Cluster cluster)
    {
      if (sortFields == null || sortFields.Count == 0)
        return new List<Tuple<XmlElement, ItemInfo>>(items);
      List<HierManager.HierItem> hierItemList = new List<HierManager.HierItem>();
      foreach (Tuple<XmlElement, ItemInfo> tuple in items)
      {
        HierManager.HierItem hierItem = new HierManager.HierItem();
        hierItem.XmlElement = tuple.Item1;
        hierItem.ItemInfo = tuple.Item2;
        // Every entry gets Branch 0, and the sorter identifies the item by its symbol.
        hierItem.Item = new ClusterElement(hierItem.ItemInfo.Symbol, ClusterElementKind.Symbol, null);
        hierItem.Branch = 0;
        hierItem.SortFields = sortFields;
        hierItem.cluster = cluster;
        hierItemList.Add(hierItem);
      }
      hierItemList.Sort();
      List<Tuple<XmlElement, ItemInfo>> tupleList = new List<Tuple<XmlElement, ItemInfo>>();
      foreach (HierManager.HierItem hierItem in hierItemList)
        tupleList.Add(Tuple.Create<XmlElement, ItemInfo>(hierItem.XmlElement, hierItem.ItemInfo));
      return tupleList;
    }

    private void AddItem(XmlElement el, ItemInfo item, HashSet<string> usedItems)
    {
      if (item == null)
        return;
      XmlElement element = el.OwnerDocument.CreateElement("Item");
      element.SetAttribute("Symbol", item.Symbol);
      string str = this.m_Core.GetData(string.Empty, item.Symbol, "name@@aocdb", null) as string;
      if (string.IsNullOrEmpty(str) || CoreResult.IsCoreError(str))
        str = item.Name;
      element.SetAttribute("Name", str);
      if (item.ItemType != ItemType.rtt)
        element.SetAttribute("ItemType", item.ItemType.ToString());
      el.AppendChild(element);
      if (usedItems == null)
        return;
      usedItems.Add(item.Symbol);
    }

    /// <summary>
    /// Item-list and branch changes schedule a rebuild 20 ms later through the timer.
    /// hierChangedNotify reloads the saved chains file; on failure the current dictionary stays. On
    /// success the dictionary and caches are replaced, Cluster caches cleared, clusters re-expanded
    /// and the file's write time recorded. Other messages are ignored.
    /// </summary>
    public void OnNotification(string m)
    {
      if (m == CoreResult.itemlistChangedNotify.ToString() || m == CoreResult.branchesChangedNotify.ToString())
      {
        Logger.WriteInfo("HierManager: itemlistchanged notification received");
        this.m_Timer.Change(20, -1);
      }
      else
      {
        if (!(m == CoreResult.hierChangedNotify.ToString()))
          return;
        Dictionary<string, ChainNode> dictionary = this.LoadChains(this.m_OutChainsFilename, this.m_AliasFilename);
        if (dictionary == null)
          return;
        this.m_ChainsDictionary = dictionary;
        this.RebuildItemsCache();
        Cluster.ClearAllCache(null);
        ClusterManager.Instance.ExpandAllClusters();
        if (!File.Exists(this.m_OutChainsFilename))
          return;
        this.m_LastHierChanged = new FileInfo(this.m_OutChainsFilename).LastWriteTime;
      }
    }

    /// <summary>
    /// Reports the last hierarchy change as day-month-year time, reading the chains file's write
    /// time on the first call if no reload has recorded one. It adds chain-key and cache counts;
    /// Chains counts dictionary keys, so aliases count too.
    /// </summary>
    public XmlElement GetStatus(string userId, XmlDocument doc)
    {
      XmlElement element1 = doc.CreateElement("hier");
      if (this.m_LastHierChanged == DateTime.MinValue && File.Exists(this.m_OutChainsFilename))
        this.m_LastHierChanged = new FileInfo(this.m_OutChainsFilename).LastWriteTime;
      element1.SetAttribute("HierarchyChanged", this.m_LastHierChanged.ToString("dd-MM-yy HH:mm:ss"));
      XmlElement element2 = doc.CreateElement("Counters");
      element2.SetAttribute("Chains", this.m_ChainsDictionary.Count.ToString());
      element2.SetAttribute("ItemsCache", this.m_ItemsCache.Count.ToString());
      element2.SetAttribute("AllItemsCache", this.m_AllItemsCache.Count.ToString());
      element1.AppendChild(element2);
      return element1;
    }

    /// <summary>
    /// Pairs each sortable entry with its output element and ItemInfo so SortItems can rebuild the
    /// tuples after sorting.
    /// </summary>
    private class HierItem : Cluster.SortItem
    {
      public XmlElement XmlElement;
      public ItemInfo ItemInfo;
    }

    /// <summary>
    /// Result of BuildHierarchy, which never returns None; Cyclic means another build held the
    /// flag, and HandleTimer retries after 1 s.
    /// </summary>
    internal enum HierState
    {
      None,
      Changed,
      Unchanged,
      Cyclic,
      Error,
    }
  }
}
