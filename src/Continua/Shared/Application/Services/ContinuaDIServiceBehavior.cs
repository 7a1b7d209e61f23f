/*
 * A WCF service behavior that makes hosted service instances come from an Autofac lifetime scope.
 * When the host opens, ApplyDispatchBehavior picks the endpoints whose contract the hosted type
 * implements. It gives each of them the same ContinuaDIInstanceProvider, built from the root scope
 * and the service data, plus a BasicErrorHandler that logs to the shared logger. Validate and
 * AddBindingParameters do nothing.
 */
using System;
using Continua.Shared.Logging;
using Autofac;
using Continua.Shared.Extensions;
using System.Linq;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Continua.Shared.Application.Services
{
  public class ContinuaDIServiceBehavior : IServiceBehavior
  {
    readonly ILifetimeScope _rootLifetimeScope;
    readonly ContinuaServiceImplementationData _serviceData;
    readonly ILogger _log;

    public ContinuaDIServiceBehavior(ILifetimeScope rootLifetimeScope, ContinuaServiceImplementationData serviceData, ILogger log)
    {
      if (rootLifetimeScope == null)
      {
        throw new ArgumentNullException(nameof(rootLifetimeScope));
      }

      if (serviceData == null)
      {
        throw new ArgumentNullException(nameof(serviceData));
      }

      _log = log;
      _rootLifetimeScope = rootLifetimeScope;
      _serviceData = serviceData;
    }

    public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
    {
      //not required
    }

    public void AddBindingParameters(
                    ServiceDescription serviceDescription,
                    ServiceHostBase serviceHostBase,
                    Collection<ServiceEndpoint> endpoints,
                    BindingParameterCollection bindingParameters)
    {
      //not required
    }

    public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
    {
      if (serviceDescription == null)
      {
        throw new ArgumentNullException(nameof(serviceDescription));
      }

      if (serviceHostBase == null)
      {
        throw new ArgumentNullException(nameof(serviceHostBase));
      }

      // Collects the contract names of endpoints the hosted type implements; for example, a type
      // implementing IFoo matches an endpoint whose contract type is IFoo, but not one for an
      // unrelated contract.
      var implementedContracts = serviceDescription.Endpoints.Where(ep => ep.Contract.ContractType.IsAssignableFrom(_serviceData.ServiceTypeToHost)).Select(ep => ep.Contract.Name).ToArray();

      var instanceProvider = new ContinuaDIInstanceProvider(_rootLifetimeScope, _serviceData);

      // Flattens every channel dispatcher into its endpoint dispatchers and keeps those whose
      // contract name was collected above, so matching is by name only.
      foreach (var endpointDispatcher in serviceHostBase.ChannelDispatchers.OfType<ChannelDispatcher>().SelectMany(cd => cd.Endpoints, (cd, ed) => new { cd, ed }).Where(e => implementedContracts.Contains(e.ed.ContractName)).Select(e => e.ed))
      {
        endpointDispatcher.DispatchRuntime.InstanceProvider = instanceProvider;

        endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new BasicErrorHandler(_log));
      }
    }
  }
}
