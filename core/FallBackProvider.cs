/*
 * Supplies a display name for any item by joining a fixed text with the item's symbol, and answers
 * no other query. Every other data, field and item call returns NotFound, null or an empty list,
 * and the login, logoff, close and notification callbacks do nothing.
 */
using Lanralin;

namespace Lanralin.Core {

// Provider for fall-back name of unknown items
public class FallBackProvider : ILanralinDataProvider, ICoreNotify
{
   #region ILanralinDataProvider Members
   public string GetName()
   {
      return "FallBackProvider";
   }

   public System.Xml.XmlElement GetStatus(string userId, System.Xml.XmlDocument doc)
   {
      return null;
   }

   public bool Initialize(ICoreServer server)
   {
      return true;
   }

   public bool SupportParmLess
   {
      get {	return true;}
   }

   public object GetData(string userId, Item item, Field f, Context context = null)
   {
      // A missing field or item returns NotFound instead of throwing.
      if (f == null || item == null)
         return CoreResult.NotFound;
      // The match ignores case, so "Name" also matches; item symbol "ABC" yields the fixed prefix
      // followed by "ABC".
      if (string.Compare( f.Symbol, "name",true) == 0)
      {
         return "לא ידוע - " + item.Symbol;
      }
      return CoreResult.NotFound;

   }

   public object GetFieldInfo(string userId, Field f)
   {
      return CoreResult.NotFound;
   }

   public FieldInfoList GetAllFields(string userId)
   {
      // Returns an empty list rather than null, unlike GetAllItems.
      return new FieldInfoList();
   }

   public ItemInfo GetItemInfo(string userId,string symbol)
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

   public string GetAttribute()
   {
      return null;
   }

   public void Close()
   {
   }

   #endregion ILanralinDataProvider Members

   #region ICoreNotify Members

   public void OnNotification(string msg)
   {
   }

   #endregion ICoreNotify Members

}

}
