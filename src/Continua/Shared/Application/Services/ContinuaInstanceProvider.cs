/*
 * Creates WCF service instances by reflection and passes the shared application context to each
 * constructor. When the incoming message has a ContinuaUser header, its value is also passed as a
 * user string. The one-argument GetInstance forwards a null message, so it always uses the
 * context-only constructor. ReleaseInstance disposes any instance that implements IDisposable.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Continua.Shared.Application.Services
{
    public class ContinuaInstanceProvider : IInstanceProvider
    {
        private Type _serviceType;
        private IApplicationContext _applicationContext;

        public ContinuaInstanceProvider(System.Type serviceType, IApplicationContext applicationContext)
        {
            _serviceType = serviceType;
            _applicationContext = applicationContext;
        }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            // A null message counts the same as a missing header.
            int index = message != null ? message.Headers.FindHeader("ContinuaUser", "ns") : -1;
            if (index != -1)
            {
                string user = message.Headers.GetHeader<string>(index);

                // The service type needs a public constructor that takes the context and a string,
                // or Activator throws.
                return Activator.CreateInstance(_serviceType, new object[] { _applicationContext, user });
            }

            // This needs a constructor that takes only the context.
            return Activator.CreateInstance(_serviceType, new object[] { _applicationContext });
        }

        public object GetInstance(System.ServiceModel.InstanceContext instanceContext)
        {
            return GetInstance(instanceContext, null);
        }

        public void ReleaseInstance(System.ServiceModel.InstanceContext instanceContext, object instance)
        {
            (instance as IDisposable)?.Dispose();
        }

    }
}
