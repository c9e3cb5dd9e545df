/*
 * Makes each client call one step of sending the request and receiving the reply over the session.
 * The binding puts RequestElement on top of the base stack. That element offers only request
 * channels, built over a duplex session channel from the elements below. Factory wraps each inner
 * session channel in a Channel. Channel.Request sends and then receives under a lock on that
 * session. BeginRequest runs the same Request on a task. Opening, closing and aborting are passed
 * down to the inner factory or session.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace Lanralin.CoreClient.Services
{
    using Message = System.ServiceModel.Channels.Message;

    /// <summary>
    /// The core's net.tcp binding as the client uses it under Mono. Mono's WCF takes the reply to a call over a
    /// net.tcp session as the next message the session receives (ClientRuntimeChannel.RequestCorrelated), so two
    /// threads calling over one client at once can take each other's replies. Here a client's calls go through a
    /// request channel that sends a call and receives its reply on the session one call at a time.
    /// </summary>
    public class OneCallAtATimeNetTcpBinding : NetTcpBinding
    {
        public OneCallAtATimeNetTcpBinding(SecurityMode securityMode, bool reliableSessionEnabled)
            : base(securityMode, reliableSessionEnabled)
        {
        }

        public override BindingElementCollection CreateBindingElements()
        {
            BindingElementCollection elements = base.CreateBindingElements();
            // Index 0 is the top of the stack, so this element's factory is built first and wraps
            // the factory of the elements below it.
            elements.Insert(0, new RequestElement());
            return elements;
        }

        private class RequestElement : BindingElement
        {
            public override BindingElement Clone()
            {
                return new RequestElement();
            }

            public override T GetProperty<T>(BindingContext context)
            {
                // Property queries go to the elements below, so they answer as if this element
                // were not there.
                return context.GetInnerProperty<T>();
            }

            public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
            {
                // Any other channel shape, or a stack below that cannot give a duplex session, is
                // refused.
                return typeof(TChannel) == typeof(IRequestChannel) && context.CanBuildInnerChannelFactory<IDuplexSessionChannel>();
            }

            public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
            {
                // The double cast is needed because TChannel is generic. It holds only for
                // IRequestChannel, which CanBuildChannelFactory allows.
                return (IChannelFactory<TChannel>)(object)new Factory(context.BuildInnerChannelFactory<IDuplexSessionChannel>());
            }
        }

        private class Factory : ChannelFactoryBase<IRequestChannel>
        {
            private readonly IChannelFactory<IDuplexSessionChannel> m_Inner;

            public Factory(IChannelFactory<IDuplexSessionChannel> inner)
            {
                m_Inner = inner;
            }

            protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via)
            {
                // Each request channel gets its own inner session, so all calls made over one such
                // channel share one session and one lock.
                return new Channel(this, m_Inner.CreateChannel(address, via));
            }

            protected override void OnOpen(TimeSpan timeout)
            {
                m_Inner.Open(timeout);
            }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return m_Inner.BeginOpen(timeout, callback, state);
            }

            protected override void OnEndOpen(IAsyncResult result)
            {
                m_Inner.EndOpen(result);
            }

            protected override void OnClose(TimeSpan timeout)
            {
                base.OnClose(timeout);
                m_Inner.Close(timeout);
            }

            protected override void OnAbort()
            {
                base.OnAbort();
                m_Inner.Abort();
            }
        }

        private class Channel : ChannelBase, IRequestChannel
        {
            private readonly IDuplexSessionChannel m_Inner;

            public Channel(ChannelManagerBase manager, IDuplexSessionChannel inner)
                : base(manager)
            {
                m_Inner = inner;
            }

            public EndpointAddress RemoteAddress { get { return m_Inner.RemoteAddress; } }

            public Uri Via { get { return m_Inner.Via; } }

            public Message Request(Message message)
            {
                // DefaultSendTimeout comes from ChannelBase's manager. The call below uses it for
                // both the send and the receive.
                return Request(message, DefaultSendTimeout);
            }

            public Message Request(Message message, TimeSpan timeout)
            {
                // The lock makes send and receive one step. A second caller waits here until the
                // first has its reply, so the message received is this call's reply. The timeout
                // applies to the send and to the receive separately, and time spent waiting for
                // the lock is not counted.
                lock (m_Inner)
                {
                    m_Inner.Send(message, timeout);
                    return m_Inner.Receive(timeout);
                }
            }

            public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state)
            {
                return BeginRequest(message, DefaultSendTimeout, callback, state);
            }

            public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
            {
                // The blocking Request runs on a pool task, and that task is the IAsyncResult.
                // Passing state makes it the task's AsyncState.
                Task<Message> task = Task.Factory.StartNew(s => Request(message, timeout), state);
                if (callback != null)
                    task.ContinueWith(t => callback(t));
                return task;
            }

            public Message EndRequest(IAsyncResult result)
            {
                // Blocks if the task has not finished. A failed Request rethrows its own
                // exception, not an AggregateException.
                return ((Task<Message>)result).GetAwaiter().GetResult();
            }

            public override T GetProperty<T>()
            {
                // The inner session's answer comes first. When it returns null, ChannelBase's
                // answer is used.
                return m_Inner.GetProperty<T>() ?? base.GetProperty<T>();
            }

            protected override void OnOpen(TimeSpan timeout)
            {
                m_Inner.Open(timeout);
            }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return m_Inner.BeginOpen(timeout, callback, state);
            }

            protected override void OnEndOpen(IAsyncResult result)
            {
                m_Inner.EndOpen(result);
            }

            protected override void OnClose(TimeSpan timeout)
            {
                // Closing this channel closes the session beneath it.
                m_Inner.Close(timeout);
            }

            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return m_Inner.BeginClose(timeout, callback, state);
            }

            protected override void OnEndClose(IAsyncResult result)
            {
                m_Inner.EndClose(result);
            }

            protected override void OnAbort()
            {
                // Aborting this channel also drops the session at once, and any call waiting on it
                // fails.
                m_Inner.Abort();
            }
        }
    }
}
