/*
 * A WCF error handler logs every exception raised inside a service contract. A service-behavior
 * attribute installs an instance of a given handler type on every channel dispatcher when the host
 * builds its dispatch runtime.
 */
using Lanralin;
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Lanralin.Core
{
    public class ServiceErrorHandler : IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            AceLogger.WriteException(error, "Exception in WCF contract");
            // Returning true tells WCF the error has been handled, so the session and instance
            // context are not aborted on its account.
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref System.ServiceModel.Channels.Message fault)
        {
        }
    }

    public class ErrorHandlerBehaviorAttribute : Attribute, IServiceBehavior
    {
        private readonly Type errorHandlerType;

        public ErrorHandlerBehaviorAttribute(Type type)
        {
            errorHandlerType = type;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // The type must implement IErrorHandler and have a public parameterless constructor,
            // or this throws; the single instance created here is shared by all dispatchers of the
            // host.
            var handler = (IErrorHandler)Activator.CreateInstance(errorHandlerType);
            foreach(ChannelDispatcherBase channel in serviceHostBase.ChannelDispatchers)
            {
                var dispatcher = channel as ChannelDispatcher;
                if(dispatcher != null)
                    dispatcher.ErrorHandlers.Add(handler);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
