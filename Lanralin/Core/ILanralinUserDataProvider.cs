/*
 * Per-user data source that reads and writes user metadata by action type, lists fields by
 * category, and returns the user's and a dynamic ChainNode.
 */
using System;
using System.Xml.Linq;

namespace Lanralin.Core
{
    public interface ILanralinUserDataProvider
    {
        string GetName();
        FieldInfo[] GetFieldsInfo(String userId, String category);
        XElement GetUserMetadata(String userId, String symbol, UserActionType actionType);
        string SetUserMetadata(String userId, UserActionType actionType, String metadata);
        ChainNode GetUserChain(string userid);
        ChainNode GetDynamicChain(string userid);
    }
}
