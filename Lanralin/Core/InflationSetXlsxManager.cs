using System;
using System.Collections.Generic;
using System.IO;

namespace Lanralin.Core
{
    /// <summary>
    /// The shared inflation sets: one xlsx file each in the core's "infset" folder, read with the
    /// cell positions of FieldsMap (the folder's map file, or the default positions). Each set is
    /// added to a user's parameters tree as an inflation key with "bursa" values, when the user's
    /// tree is saved; reading the folder again refreshes the bursa values of the loaded trees.
    /// </summary>
    public class InflationSetXlsxManager : ICoreNotify
    {
        public const string MapFileName = "infsetmap.txt";
        private const string InflationCalcId = "inflation";
        private const string ParamsUpdNotify = "ParamManager upd: ";

        public static readonly InflationSetXlsxManager Instance = new InflationSetXlsxManager();

        private CoreBond m_CoreBond;
        private string m_Folder;
        private List<InflationSetXlsx> m_Sets = new List<InflationSetXlsx>();

        private InflationSetXlsxManager()
        {
            FieldsMap = new InflationSetXlsxMap();
        }

        public InflationSetXlsxMap FieldsMap { get; private set; }

        private List<InflationSetXlsx> Sets
        {
            get
            {
                lock (this)
                {
                    return new List<InflationSetXlsx>(m_Sets);
                }
            }
        }

        public void Initialize(CoreBond coreBond, string folder)
        {
            m_CoreBond = coreBond;
            m_Folder = folder;
            Load();
        }

        /// <summary>
        /// Reads the map and every xlsx file of the folder; files that fail to load are logged and
        /// left out.
        /// </summary>
        public void Load()
        {
            var sets = new List<InflationSetXlsx>();
            InflationSetXlsxMap map;
            if (string.IsNullOrEmpty(m_Folder) || !Directory.Exists(m_Folder))
            {
                FieldsMap = new InflationSetXlsxMap();
                Logger.WriteInfo("InflationSetXlsxManager - no inflation sets folder {0}", m_Folder ?? "");
            }
            else
            {
                FieldsMap = InflationSetXlsxMap.TryLoadFromFile(Path.Combine(m_Folder, MapFileName), out map) ? map : new InflationSetXlsxMap();
                foreach (string file in Directory.GetFiles(m_Folder, "*.xlsx"))
                {
                    // Excel's lock files of open workbooks start with "~$".
                    if (Path.GetFileName(file).StartsWith("~$"))
                        continue;
                    var set = new InflationSetXlsx(file);
                    if (set.Load())
                        sets.Add(set);
                    else
                        AceLogger.WriteError("InflationSetXlsxManager - bad inflation set file {0}", file);
                }
                Logger.WriteInfo("InflationSetXlsxManager - {0} inflation sets loaded from {1}", sets.Count, m_Folder);
            }
            lock (this)
            {
                m_Sets = sets;
            }
            RefreshSessions(sets);
        }

        private void RefreshSessions(List<InflationSetXlsx> sets)
        {
            if (m_CoreBond == null || m_CoreBond.ParamManager == null)
                return;
            foreach (var set in sets)
            {
                foreach (ParamInfo p in set.GetInfSetParamsInfo())
                    m_CoreBond.ParamManager.SetSessionsBursaValue(InflationCalcId, set.ISetId, p.Id, p.Value ?? string.Empty);
            }
        }

        /// <summary>
        /// Adds the sets that the user's tree lacks; a set it has already is left as it is.
        /// </summary>
        public void AddSetsToUser(string userId)
        {
            if (m_CoreBond == null)
                return;
            foreach (var set in Sets)
            {
                m_CoreBond.AddNewInflationSet(userId, set.ISetId, set.ISetName, "bursa", set.GetInfSetParamsInfo());
            }
        }

        public void OnNotification(string msg)
        {
            if (msg == null)
                return;
            if (msg == CoreResult.coreRootDirNotify.ToString())
            {
                Load();
            }
            else if (msg.StartsWith(ParamsUpdNotify, StringComparison.Ordinal))
            {
                AddSetsToUser(msg.Substring(ParamsUpdNotify.Length));
            }
        }
    }
}
