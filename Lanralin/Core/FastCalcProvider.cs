/*
 * Serves computed values as a named data provider. A field symbol is looked up in the fields
 * manager, and if it maps to a fast field, the calculators compute its value for the user and
 * item, scaled by the field's multiplier. Initialize must run first: it sets the shared static
 * server and creates the calculators that GetData and OnNotification use.
 */
using System;
using Lanralin.Core.FastCalc;
using System.Xml;

namespace Lanralin.Core
{
	public class FastCalcProvider : ILanralinDataProvider, ICoreNotify
	{
		/// <summary>
		/// Static, so it is shared by every instance; each Initialize call overwrites it.
		/// </summary>
		public static ICoreServer CoreServer;
		private FieldsManager m_FieldsManager = new FieldsManager();
		private FastCalculators m_Calculators;


		public bool Initialize(ICoreServer server)
		{
			CoreServer = server;
			bool ret = m_FieldsManager.Initialize();
			m_Calculators = new FastCalculators(server);
			return ret;
		}

        public string GetName()
        {
            return "fastcalc";
        }

		public XmlElement GetStatus(string userId, XmlDocument doc)
		{
			return null;
		}

		public bool SupportParmLess
		{
			get { return true; }
		}

		public object GetData(string userId, Item i, Field f, Context context =null)
		{
			if (i == null || f == null)
			{
				return CoreResult.InvalidParameters;
			}
			// A leading underscore is dropped before lookup, so "_abc" resolves as "abc". A new
			// Field is built, so the caller's Field is left unchanged.
			if (f.Symbol != null && f.Symbol.StartsWith("_", StringComparison.Ordinal))
			{
				f = new Field(f.Symbol.Remove(0, 1));
			}
			// Field info that exists but is not a fast field also yields NotFound.
			FieldsManager.FastField fastField = m_FieldsManager.GetFieldInfo(f.Symbol) as FieldsManager.FastField;
			if (fastField == null)
			{
				return CoreResult.NotFound;
			}
			object obj = m_Calculators.Calculate(userId, fastField.Symbol, i);
			// Only double results are scaled: 0.5 with a multiplier of 100 returns 50. Other
			// result types pass through unchanged.
			if (obj is double && fastField.Multiplier != 1.0)
			{
				obj = fastField.Multiplier * (double) obj;
			}
			return obj;
		}

		public object GetFieldInfo(string userId, Field f)
		{
			FieldInfo fieldInfo = m_FieldsManager.GetFieldInfo(f.Symbol);
			if (fieldInfo == null)
			{
				return CoreResult.NotFound;
			}
			return fieldInfo;
		}

		public FieldInfoList GetAllFields(string userId)
		{
			return m_FieldsManager.GetFields();
		}

		public ItemInfo GetItemInfo(string userId, string symbol)
		{
			return null;
		}

		public ItemInfoList GetAllItems(string userId)
		{
			return null;
		}

        public void OnUserLogin(string user, string software, string version)
        {
        }

        public void OnUserLogoff(string user, string token)
        {
        }

		public void OnNotification(string msg)
		{
			if (msg == CoreResult.lanralinDbNotify.ToString("main") ||
				msg == CoreResult.dbPrefetchNotify.ToString() ||
				msg == CoreResult.coredailyFileNotify.ToString())
			{
				m_Calculators.OnDaily();
			}

			// The fields are reloaded, and a failed reload is only logged; the provider keeps
			// running.
			if (msg == CoreResult.permNotify.ToString())
			{
				bool init = m_FieldsManager.Initialize();
				Logger.WriteInfo("FastCalcProvider.OnNotification {0} - reloaded fields (ok={1})", msg, init);
			}
		}

		public string GetAttribute()
		{
			return null;
		}

		public void Close()
		{
		}
	}
}
