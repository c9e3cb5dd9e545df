/*
 * Pluggable data source for the core. It is handed the ICoreServer in Initialize, then serves item
 * and field data, metadata and status XML per user. It reacts to logins and logoffs and receives
 * ICoreNotify notifications until Close.
 */
using Lanralin.Core;
using System.Xml;

namespace Lanralin.Core
{
    public interface ILanralinDataProvider : ICoreNotify
    {
        string GetName();
        XmlElement GetStatus(string userId, XmlDocument doc);
        bool Initialize(ICoreServer server);
        // whether the provider supports DoWork w/o any parameter (used in local core)
        bool SupportParmLess { get; }
        object GetData(string userId, Item item, Field f, Context context = null);
        object GetFieldInfo(string userId, Field f);
        FieldInfoList GetAllFields(string userId);
        ItemInfo GetItemInfo(string userId, string symbol);
        ItemInfoList GetAllItems(string userId);
        void OnUserLogin(string user, string software, string version);
        void OnUserLogoff(string user, string token);
        string GetAttribute();
        void Close();
    }
}
