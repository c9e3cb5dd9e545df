/*
 * Each load builds new collections and then swaps them in, so readers see either the old table or
 * the finished new one. A missing or failing file swaps in empty collections rather than keeping
 * the previous ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanralin.Core
{
    /// <summary>
    /// The option commodities (underlying assets) and their option chains, read from
    /// BsCommodInfo.ini in the program's folder (IniFile form):
    /// [commodities] symbol = name|type|old type;
    /// [chains] symbol = provider|use|description|option kind|expiry kind|chain (one line per chain);
    /// [paramreplace] text = replacement (applied to parameter symbols, in lower case).
    /// The file is read again when the core's root folder changes; the listeners then get
    /// ReloadDataNotifyMsg.
    /// </summary>
    public class BsCommodInfoHelper : ICoreNotify
    {
        public const string ReloadDataNotifyMsg = "!notify!BSC!BS commodities reloaded";
        public const string FileName = "BsCommodInfo.ini";

        public static readonly BsCommodInfoHelper Instance = new BsCommodInfoHelper();

        private readonly List<ICoreNotify> m_Listeners = new List<ICoreNotify>();
        /// <summary>
        /// The case-insensitive comparer is repeated in Load, because each reload replaces this
        /// dictionary. Both must stay the same for symbol lookups to ignore case.
        /// </summary>
        private Dictionary<string, BsCommodInfo> m_Commodities = new Dictionary<string, BsCommodInfo>(StringComparer.OrdinalIgnoreCase);
        private List<Tuple<string, string>> m_ParamReplace = new List<Tuple<string, string>>();

        private BsCommodInfoHelper()
        { }

        /// <summary>
        /// Keyed by commodity symbol (any case).
        /// </summary>
        public Dictionary<string, BsCommodInfo> CommoditiesInfo
        {
            get { return m_Commodities; }
        }

        /// <summary>
        /// This is the live list, not a copy. A caller holding it across a reload keeps the old
        /// list, since Load replaces the reference.
        /// </summary>
        public List<Tuple<string, string>> GetParamReplaceDic()
        {
            return m_ParamReplace;
        }

        public void Initialize(ICoreServer core)
        {
            // The table is loaded before the listener is registered, so it exists before any
            // notification can arrive.
            Load(Path.Combine(FensaVio.Misc.GetApplicationDirectory(), FileName));
            core.RegisterNotificationListener(this);
        }

        public void RegisterToNotification(ICoreNotify listener)
        {
            lock (m_Listeners)
            {
                if (!m_Listeners.Contains(listener))
                    m_Listeners.Add(listener);
            }
        }

        public void OnNotification(string msg)
        {
            // Every other core message is ignored. The match is against the enum value's ToString
            // text.
            if (msg != CoreResult.coreRootDirNotify.ToString())
                return;
            Load(Path.Combine(FensaVio.Misc.GetApplicationDirectory(), FileName));
            ICoreNotify[] listeners;
            // Listeners are copied under the lock and called outside it, so a listener may
            // register during its callback.
            lock (m_Listeners)
                listeners = m_Listeners.ToArray();
            foreach (ICoreNotify l in listeners)
                l.OnNotification(ReloadDataNotifyMsg);
        }

        /// <summary>
        /// A missing or bad file leaves no commodities.
        /// </summary>
        public void Load(string path)
        {
            var commodities = new Dictionary<string, BsCommodInfo>(StringComparer.OrdinalIgnoreCase);
            var replace = new List<Tuple<string, string>>();
            try
            {
                if (File.Exists(path))
                {
                    var ini = new IniFile();
                    ini.Load(path);
                    foreach (string symbol in ini.GetSectionItems("commodities"))
                    {
                        // Appending "||" guarantees at least three parts. For example, "Gold"
                        // becomes "Gold||", giving "Gold", "" and "". "Gold|A|B" gives five parts,
                        // and the two extra ones are ignored. Unlike chain fields, these parts are
                        // not trimmed.
                        string[] v = (ini.GetItemValue("commodities", symbol) + "||").Split('|');
                        // A repeated symbol overwrites the earlier entry.
                        commodities[symbol] = new BsCommodInfo { Symbol = symbol, Name = v[0], TypeName = v[1], OldTypeName = v[2] };
                    }
                    foreach (string symbol in ini.GetSectionItems("chains"))
                    {
                        BsCommodInfo commod;
                        // A chain whose symbol is not in the commodities section is dropped, so
                        // commodities must be read before chains.
                        if (!commodities.TryGetValue(symbol, out commod))
                            continue;
                        // repeated lines of one symbol come joined with ';'
                        foreach (string line in ini.GetItemValue("chains", symbol).Split(';'))
                        {
                            string[] v = line.Split('|');
                            // A line with fewer than six parts is skipped.
                            if (v.Length < 6)
                                continue;
                            List<BsChainInfo> chains;
                            // Chains are grouped by the trimmed provider and appended in file
                            // order.
                            if (!commod.ChainInfoDic.TryGetValue(v[0].Trim(), out chains))
                                commod.ChainInfoDic[v[0].Trim()] = chains = new List<BsChainInfo>();
                            // Parts from the sixth onward are joined back with '|', so a chain may
                            // contain '|'. For example, "p|u|d|o|e|X|Y" gives the chain "X|Y".
                            chains.Add(new BsChainInfo { Use = v[1].Trim(), Description = v[2].Trim(), OptKind = v[3].Trim(), ExpKind = v[4].Trim(), Chain = string.Join("|", v.Skip(5)).Trim() });
                        }
                    }
                    foreach (string from in ini.GetSectionItems("paramreplace"))
                        replace.Add(Tuple.Create(from.ToLower(), ini.GetItemValue("paramreplace", from).ToLower()));
                }
                else
                {
                    AceLogger.WriteError("BsCommodInfoHelper: no {0}", path);
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "BsCommodInfoHelper: failed to load " + path);
            }
            // These assignments come after the try block, so they happen on success and on failure
            // alike. The two assignments are separate, so a reader between them can see the new
            // commodities with the old replacements.
            m_Commodities = commodities;
            m_ParamReplace = replace;
        }
    }
}
