using System;
using System.Linq;
using System.ServiceModel;
using Lanralin.Core;

namespace Lanralin.Wcf
{
    /// <summary>
    /// One WCF service of the core: its name (the path under the base addresses), the singleton
    /// that serves it, its contract and ports (0 = no endpoint), and once created its host and the
    /// addresses of its net.tcp and HTTP endpoints.
    /// </summary>
    public class WcfServiceInfo
    {
        public class Endpoint
        {
            public Uri Url;
        }

        public WcfServiceInfo(string name, object instance, Type serviceType, Type contract, int tcpPort, int httpPort, bool ssl)
        {
            Name = name;
            Instance = instance;
            ServiceType = serviceType;
            Contract = contract;
            TcpPort = tcpPort;
            HttpPort = httpPort;
            Ssl = ssl;
        }

        public string Name { get; private set; }
        public object Instance { get; private set; }
        public Type ServiceType { get; private set; }
        public Type Contract { get; private set; }
        public int TcpPort { get; private set; }
        public int HttpPort { get; private set; }
        public bool Ssl { get; private set; }

        public ServiceHost ServiceHost { get; set; }
        public Endpoint Tcp { get; set; }
        public Endpoint Http { get; set; }

        /// <summary>
        /// The calls counted by the service so far (the sum of its counters), 0 when it counts none.
        /// </summary>
        public int Total
        {
            get
            {
                var counters = Instance as IHaveCounters;
                return counters == null ? 0 : counters.GetCounters().Sum(c => c.Item2);
            }
        }
    }
}
