using System;
using System.IO;
using System.Xml.Linq;

namespace Lanralin.Core
{
    /// <summary>
    /// A provider's hub configuration as the hub server sends it to its client cores, before the
    /// tables: the client applies it to its provider of that name (ProcessHubTablesInfo).
    /// </summary>
    public class HubTableInfo
    {
        public string ProviderName;
        public XElement Config;
    }

    /// <summary>
    /// Where the hub server writes its stream to a client: a socket (HubServerListener) or an HTTP
    /// response (HubHttpServer); the connection is passed back as the IDisposable.
    /// </summary>
    public interface IHubListener
    {
        /// <summary>Sends what the writer holds as one chunk (with its length first when sendLen) and empties it.</summary>
        void OnFlush(BinaryWriter writer, IDisposable obj, bool sendLen);
        void OnDispose(IDisposable obj);
        void OnClose(IDisposable obj);
    }

    /// <summary>
    /// The client core in the alive message a hub client sends its hub server.
    /// </summary>
    public class HubCoreInfoJs
    {
        public string Version = "";
        public string Machine = "";
        public string HubMode = "";
        public string StartedAt = "";
        public string Status = "";
    }
}
