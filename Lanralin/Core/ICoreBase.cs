/*
 * Contract for the core data engine. It reads a field value for a user and an item, either by
 * string ids or by Item, Field and Context objects, and also serves chain, field and item
 * metadata, item lists, a permission check and option flags. Callers may leave out the user and
 * the context.
 */
using System;

using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;

using Lanralin.Core;

namespace Lanralin.Core
{
    public interface ICoreBase
    {
        LanralinCoreStatus CoreStatus();
        /// <summary>
        /// The string-id form of the read. A null contextid is its default, matching the null
        /// Context default in the object form below.
        /// </summary>
        object GetData(string userId, string itemid, string fieldid, string contextid = null);
        object GetData(string userId, Item item, Field field, Context context = null);

        ChainNode GetCoreChain(String symbol);
        FieldInfo GetFieldInfo(String field, String user = "");
        ItemInfo GetItemInfo(String symbol, String user = "");
        List<Item> GetAccountItems(string userId, Context context);
        List<Item> GetContextItems(string sid, Context context, bool headers = true);

        bool ItemHasPermission(string symbol);

        bool ClientOnly { get; }
        HashSet<string> Options { get; }
    }


}
