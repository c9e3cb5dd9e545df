/*
 * Works out a short view-type code for a market item and answers related questions about items,
 * client features and service startup. A view type is found in this order: the per-symbol cache,
 * then the server's internal_viewtype field, then the type/subtype pair looked up in a table
 * loaded from the database, then hard-coded type codes, then the numeric security type code, then
 * the item's general type. LoadItemTypesFromDB fills the shared m_ItemTypes table that GetItemType
 * and GetItemViewType read. Until a table has been swapped in, those lookups return Unknown and
 * null. StartHttpService creates the HTTP RPC server, registers its methods and runs it, in that
 * order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceProcess;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using Lanralin;
using htqp;
using System.Net;
using FensaVio;

namespace Lanralin.Core
{
    public partial class NorvaNoServer : ICoreServer, ICoreBase
    {
        #region Special Methods For External Usage
        bool IsFeatureAvailable(string feature, string software, string version)
        {
            if (version == null)
                return false;
            // check that version is of format {major}.{minor}...
            if (version != (rx)@"^(\d+\.\d+)\.")
                return false;
            Version versionNum;
            // The captured major.minor is read as a version, so minor parts compare as integers:
            // "4.3" counts as less than "4.23", and "4.100" is greater than "4.1".
            if (!Version.TryParse(rx.D1, out versionNum))
                return false;
            switch (feature)
            {
                case "ClusterRows":
                    if (software == (rx_i)"^ace$")
                    {
                        // Both sides compare major and minor only, so "3.14" is not available and
                        // "3.15" is. A parsed 0.0 is always treated as having the feature.
                        return versionNum > new Version(3, 14) || versionNum == new Version(0, 0);
                    }
                    return false;
                case "LanralinHist":
                    if (software == (rx_i)"^ace$")
                    {
                        return versionNum >= new Version(4, 0) || versionNum == new Version(0, 0);
                    }
                    return false;
                case "Search2":
                    // Note that that workaround commited at rev NT 18705 means that Ace 4.16 version doesn't have this
                    //     feature, even thought the bug has been fixed in the mean-time
                    if (software == (rx_i)"^ace$")
                    {
                        return versionNum > new Version(4, 23) || versionNum == new Version(0, 0);
                    }
                    // For any software other than the matched one, this break reaches the final
                    // return true, so Search2 is reported as available. ClusterRows and
                    // LanralinHist return false in that case.
                    break;
                default:
                    return false;
            }
            return true;
        }

        public string GetDetailsTypeForItem(ItemInfo item)
        {
            if (item == null || String.IsNullOrEmpty(item.Symbol))
            {
                return "";
            }

            string viewType = "";
            // Every answer is cached per symbol, including an empty string, so later calls for the
            // same symbol never query the server again.
            if (m_ItemsViewType.TryGetValue(item.Symbol, out viewType))
            {
                return viewType;
            }

            // query from server
            object response = GetData("", item.Symbol, "internal_viewtype");
            // A null answer, an error or the literal "none" all fall back to working out the type
            // locally.
            if (response != null && !CoreResult.IsCoreError(response) && response.ToString() != "none") // for ace case
            {
                viewType = response.ToString();
            }
            else
            {
                viewType = InternalGetDetailsTypeForItem(item);
            }

            m_ItemsViewType[item.Symbol] = viewType;
            return viewType;
        }

        /// <summary>
        /// Overload for a bare symbol: it resolves the ItemInfo first, then uses the same cache and
        /// lookup chain as the overload above.
        /// </summary>
        public string GetDetailsTypeForItem(string item)
        {
            if (String.IsNullOrEmpty(item))
                return "";
            ItemInfo itemInfo = GetItemInfo(item, "");
            return GetDetailsTypeForItem(itemInfo);
        }

        public string InternalGetDetailsTypeForItem(ItemInfo item)
        {
            if (item == null || String.IsNullOrEmpty(item.Symbol))
                return "";

            //first check TaseType/TaseSubType
            object taseTypeResponse = GetData("", item.Symbol, "type_tase@@aocdb");
            object taseSubTypeResponse = GetData("", item.Symbol, "subtype_tase@@aocdb");

            int taseType = 0;
            int taseSubType = 0;
            // The table lookup is used only when both fields arrive and both parse as integers.
            // Otherwise both stay 0 and the security type code decides.
            if (taseTypeResponse != null && taseSubTypeResponse != null && !CoreResult.IsCoreError(taseTypeResponse) && !CoreResult.IsCoreError(taseSubTypeResponse) && int.TryParse(taseTypeResponse.ToString(), out taseType) && int.TryParse(taseSubTypeResponse.ToString(), out taseSubType))
            {
                // A pair missing from the loaded table, or present with no view type, gives null
                // here, and the hard-coded switch on the main type is tried next.
                string viewType = GetItemViewType(taseType, taseSubType);
                if (viewType != null)
                    return viewType;
                switch (taseType)
                {
                    case 32:
                    case 33:
                        return "e"; // ETF
                    case 36:
                    case 37:
                        return "eb"; // Bond ETF
                    case 40:
                        return "ec"; // EB Common file
                    case 41:
                        return "ft"; // Future
                    case 42:
                        return "n"; // Index
                    case 43:
                        return "nb"; // Bond Index
                    default:
                        break;
                }
            }

            object secType = GetData("", item.Symbol, "sec_type_code");
            // When no security type code is available (an error, or the empty answer of a
            // provider that has the field but not the item, as the database's for an XData
            // item), the item's own general type decides instead.
            int intSecType;
            if (CoreResult.IsCoreError(secType) || !int.TryParse(Convert.ToString(secType), out intSecType))
                return GetDetailsTypeFromItemType(item);
            bool isBond = false;
            switch (intSecType)
            {
                case 41:
                    return "w";
                case 42:
                    return "c";
                case 44:
                    // Code 44 marks a bond and shares the default handling. GetEtfDetailsType then
                    // gives "eb" when a management fee factor exists and "b" otherwise.
                    isBond = true;
                    goto default;
                case 45:
                    return "m";
                case 46:
                    return "o";
                case 47:
                    return "t";
                case 56:
                    return "f";
                case 15:
                    return "i";
                case 20:
                case 24:
                case 26:
                case 50:
                case 55:
                case 62: // corp bonds
                case 63: // corp indices
                    return "x";
                case 23:
                case 49:
                case 52:
                case 53:
                    return "r";
                default:
                    // Unlisted codes go through the ETF and fund check with isBond false, which
                    // can return "e", "pf" or "".
                    return GetEtfDetailsType(item, isBond);
            }
        }

        /// <summary>
        /// Both flags start false and at most one is set. Codes 23, 24, 49, 50, 51 and 52 mark
        /// delayed data, and 53, 62 and 63 mark real-time data. An error answer leaves both false.
        /// </summary>
        public void GetItemIntlType(string symbol, out bool intlDelay, out bool intlRealTime)
        {
            intlDelay = intlRealTime = false;
            object secType = GetData("", symbol, "sec_type_code@@aocdb");
            if (CoreResult.IsCoreError(secType)) return;
            int intSecType = FensaVio.Misc.SafeConvertToInt32(secType);
            switch (intSecType)
            {
                case 23:
                case 24:
                case 49:
                case 50: // government bond index
                case 51: // traded kalanit
                case 52:
                    intlDelay = true;
                    break;
                case 53:
                case 62: // corp bonds
                case 63: // corp indices
                    intlRealTime = true;
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Specifies the view type of up-to-date ETFs
        /// </summary>
        string GetEtfDetailsType(ItemInfo item, bool isBond)
        {
            object mfObject = GetData("", item.Symbol, "etf_management_fee_factor");
            // A non-empty management fee factor is what marks an item as an ETF, whether or not it
            // is a bond.
            if (mfObject != null && !CoreResult.IsCoreError(mfObject) && mfObject.ToString() != "")
            {
                return (isBond ? "eb" : "e"); // ETF
            }
            if (isBond)
                return "b"; // bond
            // The pf_code check runs only for non-bonds; an item with neither field gives "".
            object pfCodeObject = GetData("", item.Symbol, "pf_code");
            if (pfCodeObject != null && !CoreResult.IsCoreError(pfCodeObject) && pfCodeObject.ToString() != "")
            {
                return "pf"; // Pif
            }
            return "";
        }

        string GetDetailsTypeFromItemType(ItemInfo item)
        {
            if (item == null)
            {
                return "";
            }

            ItemType type = item.ItemType;
            switch (type)
            {
                case ItemType.ItemGeneralTypeZaZaot:
                    return "w";
                case ItemType.ItemGeneralTypeCDRShnot:
                    return "c";
                case ItemType.ItemGeneralTypeIndexShnot:
                    return "m";
                case ItemType.ItemGeneralTypeOpsiyot:
                    return "o";
                case ItemType.ItemGeneralTypeMedadIndexOpsiyot:
                    return "t";
                case ItemType.ItemGeneralTypeKover:
                    return "f";
                case ItemType.ItemGeneralTypeMedadMetam:
                    return "i";
                case ItemType.ItemGeneralTypeIndex:
                case ItemType.ItemGeneralTypeMakor:
                    return "x";
                default:
                    // ItemType is tested here as a bit set: any item whose type has the
                    // ItemGeneralTypeIgrotHov bit is handled as a bond by the ETF check.
                    return GetEtfDetailsType(item, (type & ItemType.ItemGeneralTypeIgrotHov) != 0);
            }
        }
        #endregion

        /// <summary>
        /// Returns the server's own set instance, so changes made by a caller are seen by the
        /// server.
        /// </summary>
        public HashSet<string> Options
        {
            get
            {
                return m_Options;
            }
        }



        #region ICoreServer Implementation


        /// <summary>
        /// An item counts as active only when its name field comes back as a non-empty string. A
        /// null, an error or a non-string value all mean inactive.
        /// </summary>
        public bool IsItemActive(Item item)
        {
            if (item == null)
                return false;
            object result = GetData(null, item, new Field("name@@aocdb"), null);
            if (result == null || CoreResult.IsCoreError(result))
            {
                return false;
            }
            string strName = result as string;
            return !String.IsNullOrEmpty(strName);
        }
        #endregion


        private void LoadItemTypesFromDB()
        {
            // The new table is built apart and assigned only after every row is read. Readers see
            // either the old table or the complete new one, and any failure before the assignment
            // keeps the old table.
            var newItemTypes = new Dictionary<Tuple<int, int>, Tuple<ItemType, string>>();
            string tableName = "assettypesofficial";
            string codeColumn = "code";
            string coreitemTypeColumn = "coreitemtype";
            string viewtypeColumn = "viewtype";
            string query = $"select {codeColumn} as {codeColumn},{coreitemTypeColumn} as {coreitemTypeColumn},{viewtypeColumn} as {viewtypeColumn} from {tableName}";
            try
            {
                string db = null;
                var dt = LanralinDbQueryExecuter.ExecuteQuery("main", query, out db);
                // A non-empty text in the out parameter is treated as a failure message, even when
                // a table was returned.
                if (dt == null || !String.IsNullOrEmpty(db))
                {
                    Logger.WriteWarning("DB ItemTypes loading failed: {0}", db ?? "null");
                    return;
                }
                if (dt.Columns.Count != 3)
                {
                    Logger.WriteWarning("DB ItemTypes loading - bad query result. columns={0}", dt.Columns.Count);
                    return;
                }
                for (Int32 i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        // Each code packs the main type and the subtype as type*100+subtype. For
                        // example, code 4203 gives main type 42 and subtype 3.
                        int taseType = FensaVio.Misc.SafeConvertToInt32(dt.Rows[i][codeColumn]);
                        int taseSubType = taseType % 100;
                        taseType /= 100;
                        object itemTypeObject = dt.Rows[i][coreitemTypeColumn];
                        // Rows with no core item type are skipped, so their pair resolves to
                        // Unknown with no view type.
                        if (itemTypeObject == null || itemTypeObject == DBNull.Value)
                        {
                            continue;
                        }
                        ItemType itemType = (ItemType)Convert.ToInt32(itemTypeObject);
                        itemTypeObject = dt.Rows[i][viewtypeColumn];
                        string viewType = null;
                        // Any non-string view type, such as a database null, is stored as null,
                        // which sends lookups for that pair on to the hard-coded mapping.
                        if (itemTypeObject != null && itemTypeObject is string)
                        {
                            viewType = (string)itemTypeObject;
                        }
                        // Dictionary.Add throws on a repeated pair. The per-row catch logs it and
                        // skips that row, keeping the first row's entry.
                        newItemTypes.Add(Tuple.Create(taseType, taseSubType), Tuple.Create(itemType, viewType));
                    }
                    catch (Exception e)
                    {
                        AceLogger.WriteException(e, "error loading item type dictionary from db for " + dt.Rows[i][0].ToString());
                    }
                }
                m_ItemTypes = newItemTypes;
                Logger.WriteInfo("DB ItemTypes - loaded {0} TASE types", m_ItemTypes.Count);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "error loading item type dictionary from db");
            }
        }

        private Tuple<ItemType, string> GetItemTypeInternal(int taseType, int taseSubType)
        {
            Tuple<ItemType, string> result;
            // An unknown pair gives ItemGeneralTypeUnknown and a null view type rather than
            // failing, which the view-type code relies on to fall through.
            if (!m_ItemTypes.TryGetValue(Tuple.Create(taseType, taseSubType), out result))
            {
                result = Tuple.Create(ItemType.ItemGeneralTypeUnknown, (string)null);
            }
            return result;
        }
        public ItemType GetItemType(int taseType, int taseSubType)
        {
            return GetItemTypeInternal(taseType, taseSubType).Item1;
        }
        public string GetItemViewType(int taseType, int taseSubType)
        {
            return GetItemTypeInternal(taseType, taseSubType).Item2;
        }


        private void StartHttpService()
        {
            string httpServerAddress = Program.HttpServerAddress;
            // An empty address means HTTP is switched off, and nothing is created.
            if (httpServerAddress == "")
            {
                Logger.WriteInfo("No Http server configured.");
                return;
            }
            Logger.WriteInfo("Starting Http Services functions listening");

            try
            {
                // Several base addresses may be given, separated by semicolons, and all are passed
                // to one server.
                var baseAddress = httpServerAddress.Split(';');
                m_HttpServer = new HttpRPCServer(baseAddress);
            }
            catch (Exception exc)
            {
                AceLogger.WriteException(exc, "Failed to Start HttpListener");
                // On a failed start the method returns before registering methods or running, so
                // no HTTP service exists afterwards.
                return;
            }

            // Service methods are registered before Run so that the server has them when it starts
            // listening.
            InitializeServiceMethods();
            m_HttpServer.Run();
        }
    }
}
