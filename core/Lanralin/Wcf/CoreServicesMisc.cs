using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Lanralin.Core;

namespace Lanralin.Wcf
{
    /// <summary>
    /// Builds and opens the host of a core service: a net.tcp endpoint on the service's TCP port
    /// (the binding the clients use: no security, large messages, sessions that never time out)
    /// and, when it has an HTTP port, a REST endpoint answering the contract's WebGet templates.
    /// </summary>
    public static class CoreServicesMisc
    {
        const int MaxMessageSize = 9999999;
        /// <summary>
        /// Under Mono the hosts wait on pool threads (each service's net.tcp accept, HTTP accept and
        /// dequeue, each session's reads), and once all its threads wait Mono's pool adds more only
        /// slowly: accepts and calls would wait minutes for a thread. The pool starts threads at once
        /// up to this count.
        /// </summary>
        const int MonoMinPoolThreads = 200;

        public static bool CreateAndOpenServiceHost(WcfServiceInfo info, bool enableDebug)
        {
            if (CreateServiceHost(info, enableDebug) == null)
                return false;
            return OpenServiceHost(info);
        }

        public static ServiceHost CreateServiceHost(WcfServiceInfo info, bool enableDebug)
        {
            var host = new ServiceHost(info.Instance);
            if (info.TcpPort != 0)
            {
                var tcp = new NetTcpBinding(info.Ssl ? SecurityMode.Transport : SecurityMode.None, false);
                tcp.MaxBufferSize = MaxMessageSize;
                tcp.MaxReceivedMessageSize = MaxMessageSize;
                tcp.ReaderQuotas.MaxStringContentLength = MaxMessageSize;
                tcp.ReceiveTimeout = TimeSpan.MaxValue;
                var url = new Uri(string.Format("net.tcp://localhost:{0}/{1}", info.TcpPort, info.Name));
                if (TcpPortSharing.IsNeeded)
                    host.AddServiceEndpoint(info.Contract, tcp, url, TcpPortSharing.Register(url)).Behaviors.Add(TcpPortSharing.ClientAddress);
                else
                    host.AddServiceEndpoint(info.Contract, tcp, url);
                info.Tcp = new WcfServiceInfo.Endpoint { Url = url };
            }
            if (info.HttpPort != 0)
            {
                var http = new WebHttpBinding(info.Ssl ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None);
                http.MaxBufferSize = MaxMessageSize;
                http.MaxReceivedMessageSize = MaxMessageSize;
                http.ReaderQuotas.MaxStringContentLength = MaxMessageSize;
                var url = new Uri(string.Format("{0}://localhost:{1}/{2}", info.Ssl ? "https" : "http", info.HttpPort, info.Name));
                var ep = host.AddServiceEndpoint(info.Contract, http, url);
                ep.Behaviors.Add(new CoreWebHttpBehavior());
                info.Http = new WcfServiceInfo.Endpoint { Url = url };
            }
            if (host.Description.Endpoints.Count == 0)
            {
                AceLogger.WriteError("service {0} has no port to listen on", info.Name);
                return null;
            }
            if (enableDebug)
            {
                var debug = host.Description.Behaviors.Find<ServiceDebugBehavior>();
                if (debug == null)
                    host.Description.Behaviors.Add(debug = new ServiceDebugBehavior());
                debug.IncludeExceptionDetailInFaults = true;
            }
            info.ServiceHost = host;
            return host;
        }

        public static bool OpenServiceHost(WcfServiceInfo info)
        {
            // Mono's net.tcp host leaves an ambient transaction on the thread that opens it, and
            // every database connection the thread opens afterwards would enlist in it.
            var ambient = System.Transactions.Transaction.Current;
            int workers, ports;
            System.Threading.ThreadPool.GetMinThreads(out workers, out ports);
            if (TcpPortSharing.IsNeeded && workers < MonoMinPoolThreads)
                System.Threading.ThreadPool.SetMinThreads(MonoMinPoolThreads, ports);
            try
            {
                info.ServiceHost.Open();
                System.Transactions.Transaction.Current = ambient;
                Logger.WriteInfo("Service {0} opened (tcp={1} http={2})", info.Name,
                    info.Tcp == null ? "none" : info.Tcp.Url.ToString(), info.Http == null ? "none" : info.Http.Url.ToString());
                return true;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "failed to open service " + info.Name);
                info.ServiceHost.Abort();
                info.ServiceHost = null;
                return false;
            }
        }
    }
}
