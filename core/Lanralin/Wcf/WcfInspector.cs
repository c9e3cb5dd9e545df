/*
 * Sizes each reply a service sends. As a service behaviour it adds itself as the message inspector
 * of every endpoint of every channel dispatcher. AfterReceiveRequest returns the request's action,
 * which WCF hands back as the correlation state of that request's reply. BeforeSendReply then
 * buffers the reply, writes a copy with the binary XML writer and reports the byte count with the
 * action and the session.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;
using Lanralin.Core;

namespace Lanralin.Wcf
{
    /// <summary>
    /// Counts the bytes of every reply a service sends, per operation and per user: the reply is
    /// measured and reported with its action and WCF session to NorvaNoServer.UpdateWcfReplyCounter.
    /// </summary>
    public class WcfInspector : IServiceBehavior, IDispatchMessageInspector
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase cdb in serviceHostBase.ChannelDispatchers)
            {
                // Only a ChannelDispatcher has endpoints; any other kind of dispatcher is skipped.
                var dispatcher = cdb as ChannelDispatcher;
                if (dispatcher == null)
                    continue;
                foreach (EndpointDispatcher ed in dispatcher.Endpoints)
                    ed.DispatchRuntime.MessageInspectors.Add(this);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        /// <summary>
        /// Whatever this returns comes back as the correlationState of BeforeSendReply for the same
        /// request.
        /// </summary>
        public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            return request.Headers.Action;
        }

        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            var action = correlationState as string;
            var ctx = OperationContext.Current;
            // A missing reply, a request without an Action header, or no current operation context
            // skips the count.
            if (reply == null || action == null || ctx == null)
                return;
            // Writing a message consumes it, so the reply is buffered and replaced with a fresh
            // copy for WCF to send, and a second copy is measured.
            MessageBuffer buffer = reply.CreateBufferedCopy(int.MaxValue);
            reply = buffer.CreateMessage();
            int nbytes;
            using (var ms = new MemoryStream())
            {
                using (var writer = XmlDictionaryWriter.CreateBinaryWriter(ms))
                    buffer.CreateMessage().WriteMessage(writer);
                // The count is the size of the binary XML encoding, whatever encoding the
                // endpoint's binding uses.
                nbytes = (int)ms.Length;
            }
            NorvaNoServer.Instance.UpdateWcfReplyCounter(action, ctx.SessionId, nbytes);
        }
    }
}
