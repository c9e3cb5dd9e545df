/*
 * Looks up hub data tables held by external data providers and reports their state as XML, through
 * one shared instance. Both methods reach the providers through the NorvaNoServer singleton and
 * work only with providers that cast to ExternalProvider. HubAliveInfo and HubTableAliveInfo hold
 * status values that this code never fills in.
 */
using System;
using System.Xml;

namespace Lanralin.Core
{
	public class HubTableAliveInfo
	{
		public string Provider, Table;
		public int CounterRequested, CounterLast;
		public string TimeRequested, TimeLast;
	}

	public class HubAliveInfo
	{
		public bool SendingUpdates;
		public string Error = "";
		/// <summary>
		/// Tables and CoreInfo start non-null, so an info left unfilled still has an empty array
		/// and a default core info object.
		/// </summary>
		public HubTableAliveInfo[] Tables = new HubTableAliveInfo[0];
		public HubCoreInfoJs CoreInfo = new HubCoreInfoJs();
		public Lanralin.LanralinServiceStatus SystemStatus = new LanralinServiceStatus();
	}

	public class HubCoreManager
	{
		public static readonly HubCoreManager Instance;

		static HubCoreManager()
		{
			Instance = new HubCoreManager();
		}

		public HubCoreManager()
		{
		}

		/// <summary>
		/// Returns null, after logging, when the provider is not found, the table is not found or
		/// any exception is thrown, so callers must check for null.
		/// </summary>
		internal HubDataTable GetHubDataTable(string provider_name, string table_name)
		{
			try
			{
				// Because of the "as" cast, a provider that exists but is not an ExternalProvider
				// also gives null here and is logged as not found.
				ExternalProvider prv
					= NorvaNoServer.Instance.GetProviderByName(provider_name)
					as ExternalProvider;

				if (prv == null)
				{
					AceLogger.WriteError(
						"HubDownloadManager {0} - Failed to find external provider {1}",
						 table_name, provider_name);

					return null;
				}

				HubDataTable table = prv.GetHubDataTable(table_name);
				if (table == null)
				{
					AceLogger.WriteError("HubDownloadManager - failed to get HubDataTable {0} from provider {1}",
						table_name, provider_name);

					return null;
				}

				return table;
			}
			catch (Exception ex)
			{
				AceLogger.WriteError(
					"HubDownloadManager {0}:{1} exception: {2}",
					provider_name, table_name, ex.Message);
			}
			return null;
		}

		public XmlElement GetStatus(XmlDocument doc)
		{
			XmlElement elem = doc.CreateElement("HubCore");

			var prvs = NorvaNoServer.Instance.DataProviders;

			int tables_count = 0;
			long total_stream_size = 0;
			int total_curr_updates = 0;

			foreach (var dp in prvs)
			{
				ExternalProvider xprv = dp as ExternalProvider;

				if (xprv == null || xprv.HubTables == null)
					continue;

				HubTablesManager man = xprv.HubTables;

				// Every listed name is counted, even one whose lookup returns null, so the Tables
				// attribute can exceed the number of Table child elements.
				foreach (var table_name in man.Tables)
				{
					tables_count++;

					HubDataTable table = man.GetHubTable(table_name);
					if (table != null)
					{
						XmlElement table_el = doc.CreateElement("Table");

						table_el.SetAttribute("Provider", xprv.GetName());
						table_el.SetAttribute("Name", table_name);
						table_el.SetAttribute("StreamLength", table.ImageLength.ToString());
						table_el.SetAttribute("StreamTime", table.ImageTime.ToString("o"));
						table_el.SetAttribute("UpdatesCount", table.CurrUpdatesCount.ToString());

						elem.AppendChild(table_el);

						// The totals include only tables that were found, and the stream total is
						// summed as a long.
						total_stream_size += table.ImageLength;
						total_curr_updates += table.CurrUpdatesCount;
					}
				}
			}

			elem.SetAttribute("Tables", tables_count.ToString());
			elem.SetAttribute("TotalStreamSize", total_stream_size.ToString());
			elem.SetAttribute("TotalCurrUpdates", total_curr_updates.ToString());

			return elem;
		}
	}
}
