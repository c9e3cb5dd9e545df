using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Threading;

namespace Lanralin.Wcf
{
    /// <summary>
    /// Stands in, under Mono, for the sharing of one net.tcp port by the core's services: WCF lets
    /// the services of a process listen on one port at different paths, Mono's WCF opens a socket
    /// per service. Here each service listens on a loopback port of its own, and the shared port
    /// passes each connection to the service its via names (the address the client asked for, in
    /// the connection's preamble: version, mode and via records of the .NET message framing),
    /// with the via rewritten to the service's own address. Mono's net.tcp gives the services no
    /// client address (RemoteEndpointMessageProperty), which the core's security asks for: the
    /// ClientAddress behaviour gives each request the address of the client the connection was
    /// passed for.
    /// </summary>
    internal static class TcpPortSharing
    {
        private static readonly Dictionary<int, Router> s_Routers = new Dictionary<int, Router>();
        /// <summary>The client of each passed connection, by the port it reaches the service from.</summary>
        private static readonly ConcurrentDictionary<int, IPEndPoint> s_Clients = new ConcurrentDictionary<int, IPEndPoint>();

        public static readonly IEndpointBehavior ClientAddress = new ClientAddressInspector();

        public static bool IsNeeded
        {
            get { return Type.GetType("Mono.Runtime") != null; }
        }

        /// <summary>
        /// The address a service of the shared port listens on instead.
        /// </summary>
        public static Uri Register(Uri shared)
        {
            Router router;
            lock (s_Routers)
            {
                if (!s_Routers.TryGetValue(shared.Port, out router))
                {
                    router = new Router(shared.Port);
                    s_Routers.Add(shared.Port, router);
                }
            }
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var own = new UriBuilder(shared) { Host = "localhost", Port = port }.Uri;
            router.Add(shared.AbsolutePath, own);
            return own;
        }

        private class Router
        {
            private readonly Dictionary<string, Uri> m_Services = new Dictionary<string, Uri>(StringComparer.OrdinalIgnoreCase);
            private readonly TcpListener m_Listener;

            public Router(int port)
            {
                m_Listener = new TcpListener(IPAddress.Any, port);
                m_Listener.Start();
                new Thread(AcceptThread) { Name = "TcpPortSharing:" + port, IsBackground = true }.Start();
            }

            public void Add(string path, Uri own)
            {
                lock (m_Services)
                    m_Services[path.TrimEnd('/')] = own;
            }

            private void AcceptThread()
            {
                while (true)
                {
                    TcpClient client = m_Listener.AcceptTcpClient();
                    new Thread(() => Pass(client)) { Name = "TcpPortSharing.Pass", IsBackground = true }.Start();
                }
            }

            private void Pass(TcpClient client)
            {
                TcpClient service = null;
                try
                {
                    NetworkStream input = client.GetStream();
                    byte[] version = ReadBytes(input, 3);
                    byte[] mode = ReadBytes(input, 2);
                    if (version[0] != 0x00 || mode[0] != 0x01 || ReadBytes(input, 1)[0] != 0x02)
                        throw new InvalidDataException("not a net.tcp preamble");
                    var via = new Uri(Encoding.UTF8.GetString(ReadBytes(input, ReadLength(input))));
                    Uri own;
                    lock (m_Services)
                    {
                        if (!m_Services.TryGetValue(via.AbsolutePath.TrimEnd('/'), out own))
                            throw new InvalidDataException("no service at " + via);
                    }
                    service = new TcpClient("127.0.0.1", own.Port);
                    int port = ((IPEndPoint)service.Client.LocalEndPoint).Port;
                    s_Clients[port] = (IPEndPoint)client.Client.RemoteEndPoint;
                    NetworkStream output = service.GetStream();
                    byte[] ownVia = Encoding.UTF8.GetBytes(own.ToString());
                    output.Write(version, 0, version.Length);
                    output.Write(mode, 0, mode.Length);
                    output.WriteByte(0x02);
                    WriteLength(output, ownVia.Length);
                    output.Write(ownVia, 0, ownVia.Length);
                    var back = service;
                    new Thread(() => Copy(back.GetStream(), input, client, back)) { IsBackground = true }.Start();
                    Copy(input, output, client, service);
                    IPEndPoint gone;
                    s_Clients.TryRemove(port, out gone);
                }
                catch (Exception e)
                {
                    Logger.WriteVerbose("TcpPortSharing: connection from {0} dropped: {1}", client.Client.RemoteEndPoint, e.Message);
                    client.Close();
                    if (service != null)
                        service.Close();
                }
            }

            private static void Copy(Stream from, Stream to, TcpClient a, TcpClient b)
            {
                try
                {
                    from.CopyTo(to);
                }
                catch (Exception)
                {
                }
                a.Close();
                b.Close();
            }
        }

        private static byte[] ReadBytes(Stream s, int n)
        {
            var buffer = new byte[n];
            for (int read = 0; read < n;)
            {
                int r = s.Read(buffer, read, n - read);
                if (r <= 0)
                    throw new EndOfStreamException();
                read += r;
            }
            return buffer;
        }

        /// <summary>The record's length: 7 bits a byte, the high bit set while more bytes follow.</summary>
        private static int ReadLength(Stream s)
        {
            int value = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = ReadBytes(s, 1)[0];
                value |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return value;
            }
        }

        private static void WriteLength(Stream s, int value)
        {
            do
            {
                int b = value & 0x7F;
                value >>= 7;
                s.WriteByte((byte)(value != 0 ? b | 0x80 : b));
            } while (value != 0);
        }
    

        /// <summary>
        /// Adds the client's address to a request that has none: the connection's socket (Mono's
        /// net.tcp channel holds it) reaches the service from the port the client was passed on.
        /// </summary>
        private class ClientAddressInspector : IEndpointBehavior, IDispatchMessageInspector
        {
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void Validate(ServiceEndpoint endpoint) { }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            }

            public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                if (request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name))
                    return null;
                TcpClient tcp = FindTcpClient(channel ?? (object)(OperationContext.Current == null ? null : OperationContext.Current.Channel), 3);
                var ep = tcp == null ? null : tcp.Client.RemoteEndPoint as IPEndPoint;
                if (ep == null)
                    return null;
                IPEndPoint client;
                if (s_Clients.TryGetValue(ep.Port, out client))
                    ep = client;
                request.Properties.Add(RemoteEndpointMessageProperty.Name, new RemoteEndpointMessageProperty(ep.Address.ToString(), ep.Port));
                return null;
            }

            public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState) { }

            private static TcpClient FindTcpClient(object o, int depth)
            {
                if (o == null || depth == 0)
                    return null;
                for (Type t = o.GetType(); t != null; t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        if (f.FieldType == typeof(TcpClient))
                            return (TcpClient)f.GetValue(o);
                        if (typeof(IChannel).IsAssignableFrom(f.FieldType))
                        {
                            TcpClient found = FindTcpClient(f.GetValue(o), depth - 1);
                            if (found != null)
                                return found;
                        }
                    }
                }
                return null;
            }
        }
    }
}
