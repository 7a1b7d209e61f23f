/*
 * Provides a ServiceHost that adds ContinuaServiceBehavior just before opening, so its services
 * are built with the application context.
 */
using System;
using System.ServiceModel;

namespace Continua.Shared.Application.Services
{
    public class ContinuaServiceHost : ServiceHost
    {
        private IApplicationContext _applicationContext;

        public ContinuaServiceHost()
        {
        }

        public ContinuaServiceHost(IApplicationContext applicationContext, Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
            _applicationContext = applicationContext;
        }

        protected override void OnOpening()
        {
            // The behavior is added before base.OnOpening, so it is in the description when the
            // runtime applies dispatch behaviors.
            Description.Behaviors.Add(new ContinuaServiceBehavior(_applicationContext));
            base.OnOpening();
        }


    }
}
