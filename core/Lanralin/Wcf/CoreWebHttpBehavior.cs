using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Lanralin.Wcf
{
    /// <summary>
    /// The behavior of a core service's REST endpoint: WebHttpBehavior, with what Mono's WebHttp lacks for the
    /// services' WebGet operations: nullable query values (getstatusext?includeUsers=true); query values holding "="
    /// (a token's machine part "ip=...", which Mono's UriTemplate cuts there), read whole as the JSON server reads
    /// them; the client's address (RemoteEndpointMessageProperty, which Mono's HTTP transport does not add); and a
    /// fault that it can write.
    /// </summary>
    public class CoreWebHttpBehavior : WebHttpBehavior, IDispatchMessageInspector, IErrorHandler
    {
        protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            base.AddServerErrorHandlers(endpoint, endpointDispatcher);
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
        }

        public bool HandleError(Exception error)
        {
            return false;
        }

        /// <summary>
        /// Mono gives a request that it cannot read (a query value of another type) a fault whose code is in no
        /// namespace, which its WebHttp encoder throws at, and the exception ends the process: every error on this
        /// endpoint gets the fault that an operation's own error gets (InternalServiceFault), which it writes.
        /// </summary>
        public void ProvideFault(Exception error, MessageVersion version, ref System.ServiceModel.Channels.Message fault)
        {
            fault = System.ServiceModel.Channels.Message.CreateMessage(version, MessageFault.CreateFault(
                new FaultCode("InternalServiceFault", "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher"),
                "The server was unable to process the request due to an internal error."), null);
        }

        public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            base.ApplyDispatchBehavior(endpoint, endpointDispatcher);
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        protected override QueryStringConverter GetQueryStringConverter(OperationDescription operationDescription)
        {
            return new NullableQueryStringConverter();
        }

        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            return new QueryFormatter(base.GetRequestDispatchFormatter(operationDescription, endpoint), operationDescription);
        }

        public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            if (request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name) || OperationContext.Current == null)
                return null;
            // Mono's HttpRequestContext: Context (HttpContextInfo) . Request (HttpRequestInfo) . ClientIPAddress, ClientPort
            object ctx = OperationContext.Current.RequestContext;
            object info = ctx == null ? null : ctx.GetType().GetProperty("Context")?.GetValue(ctx);
            object req = info == null ? null : info.GetType().GetProperty("Request")?.GetValue(info);
            var ip = req == null ? null : req.GetType().GetProperty("ClientIPAddress")?.GetValue(req) as string;
            if (ip != null)
                request.Properties.Add(RemoteEndpointMessageProperty.Name, new RemoteEndpointMessageProperty(ip, (int)req.GetType().GetProperty("ClientPort").GetValue(req)));
            return null;
        }

        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState) { }

        private class NullableQueryStringConverter : QueryStringConverter
        {
            public override bool CanConvert(Type type)
            {
                return base.CanConvert(Nullable.GetUnderlyingType(type) ?? type);
            }

            public override object ConvertStringToValue(string parameter, Type parameterType)
            {
                Type type = Nullable.GetUnderlyingType(parameterType);
                if (type == null)
                    return base.ConvertStringToValue(parameter, parameterType);
                return string.IsNullOrEmpty(parameter) ? null : base.ConvertStringToValue(parameter, type);
            }
        }

        /// <summary>The string parameters bound to the template's query names, read whole from the request's query.</summary>
        private class QueryFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter m_Inner;
            private readonly string[] m_QueryNames;

            public QueryFormatter(IDispatchMessageFormatter inner, OperationDescription operation)
            {
                m_Inner = inner;
                var webGet = operation.Behaviors.Find<WebGetAttribute>();
                string template = webGet == null ? null : webGet.UriTemplate;
                var query = ParseQuery(template == null || template.IndexOf('?') < 0 ? "" : template.Substring(template.IndexOf('?') + 1));
                m_QueryNames = operation.Messages[0].Body.Parts.Select(p => p.Type != typeof(string) ? null :
                    query.FirstOrDefault(q => string.Equals(q.Value, "{" + p.Name + "}", StringComparison.OrdinalIgnoreCase)).Key).ToArray();
            }

            /// <summary>
            /// The query's name=value pairs, split at the first "=" and unescaped as a form's. Not with
            /// HttpUtility.ParseQueryString: under Mono its first use switches the configuration to System.Web's,
            /// which then fails to read the core's settings.
            /// </summary>
            private static Dictionary<string, string> ParseQuery(string query)
            {
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    string name = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                    if (!values.ContainsKey(name))
                        values[name] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
                return values;
            }

            public void DeserializeRequest(System.ServiceModel.Channels.Message message, object[] parameters)
            {
                m_Inner.DeserializeRequest(message, parameters);
                var query = ParseQuery(message.Headers.To == null ? "" : message.Headers.To.Query);
                string value;
                for (int i = 0; i < m_QueryNames.Length && i < parameters.Length; i++)
                    if (m_QueryNames[i] != null && query.TryGetValue(m_QueryNames[i], out value))
                        parameters[i] = value;
            }

            public System.ServiceModel.Channels.Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return m_Inner.SerializeReply(messageVersion, parameters, result);
            }
        }
    }
}
