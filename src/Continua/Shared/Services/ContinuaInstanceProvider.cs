/*
 * Creates a service instance for each WCF instance context through Activator, always passing the
 * application context. When the incoming message carries a "ContinuaUser" header in namespace
 * "ns", the header's string value is passed as a second argument. The service type therefore needs
 * matching (context) and (context, string) constructors, or creation throws. Instances that
 * implement IDisposable are disposed when WCF releases them.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Continua.Shared.Application;

namespace Continua.Shared.Services
{
    public class ContinuaInstanceProvider : IInstanceProvider
    {
        private Type _serviceType;
        private IApplicationContext _applicationContext;

        public ContinuaInstanceProvider(Type serviceType, IApplicationContext applicationContext)
        {
            _serviceType = serviceType;
            _applicationContext = applicationContext;
        }

        #region IInstanceProvider Members

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            // A null message, which the one-argument overload passes, is treated as having no user
            // header.
            var index = message != null ? message.Headers.FindHeader("ContinuaUser", "ns") : -1;
            if (index != -1)
            {
                var user = message.Headers.GetHeader<string>(index);
                // Reads the header as a string, which picks the two-argument constructor.
                return Activator.CreateInstance(_serviceType, _applicationContext, user);
            }

            return Activator.CreateInstance(_serviceType, _applicationContext);
        }

        public object GetInstance(System.ServiceModel.InstanceContext instanceContext)
        {
            return GetInstance(instanceContext, null);
        }

        /// <summary>
        /// Instances that are not IDisposable are simply dropped.
        /// </summary>
        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
            var disposable = instance as IDisposable;
            if (disposable != null)
                disposable.Dispose();
        }
        #endregion
    }
}
