/*
 * Keeps one WCF ServiceHost per service interface and exposes each through protobuf-serialized
 * endpoints, either on local named pipes or on TCP at the machine name and configured port.
 * Register and RegisterIP create or reuse a host, hook Autofac instance creation into it, and add
 * an endpoint; RegisterIP also sets a server certificate and custom user name validation.
 * OpenExternalServices then opens every host and CloseExternalServices closes them, so
 * registration has to happen before opening.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using ProtoBuf.ServiceModel;

using Continua.Shared.Extensions;
using System.Collections;
using Autofac;
using Continua.Shared.Logging;
using Continua.Shared.ServiceBindings;
using System.ServiceModel.Description;
using Continua.Shared.Constants;
using Continua.Shared.Resources;

namespace Continua.Shared.Application.Services
{
  public class ServiceDirectory : IServiceDirectory, IEnumerable
  {
      /// <summary>
      /// Keyed by interface type, so repeat registrations of one interface share a single host and
      /// only add endpoints.
      /// </summary>
      readonly Dictionary<Type, ServiceHost> _serviceHosts;
    readonly Autofac.ILifetimeScope _container;
    readonly ILogger _log;
      readonly int _servicePort;

    const string CERTIFICATE_KEY_SEED = "<certificate-key-seed>";
    const string CERTIFICATE_KEY_SALT = "<certificate-key-salt>";

    public ServiceDirectory(Autofac.ILifetimeScope container, int servicePort, ILogger log)
    {

      _container = container;
      _servicePort = servicePort;
      _log = log;

      _serviceHosts = new Dictionary<Type, ServiceHost>();
    }

    /// <summary>
    /// Yields each KeyValuePair of interface type and host, boxed as object because the enumerator
    /// is non-generic.
    /// </summary>
    public IEnumerator GetEnumerator()
    {
      foreach (var keyValue in _serviceHosts)
      {
        yield return keyValue;
      }
    }

    /// <summary>
    /// Stops at the first host that fails to open and returns its message, and hosts opened before
    /// it stay open. Success returns (true, null).
    /// </summary>
    public (bool InitSuccessful, string ErrorMessage) OpenExternalServices()
    {
      foreach (var serviceHost in _serviceHosts.Values)
      {
        _log.Debug("Service Directory", "Starting service: " + serviceHost.Description.ServiceType.Name);


        try
        {
          serviceHost.Open();
        }
        catch (Exception e)
        {
          string msg = "Fatal error starting WCF service '" + serviceHost.Description.ServiceType.Name + "': " + e.Message + " You may need to restart the server to resolve this issue.";
          _log.Error("WCF", msg);
          return (false, msg);
        }

        // An opened host with no endpoints is only logged at debug level and still counts as
        // success.
        if (serviceHost.Description.Endpoints.Count == 0)
        {
          _log.Debug("Service Directory", "No endpoints were found for '{0}'. Check the hostname and ports are set correctly and the port does not have the same value as the Continua Service port.", serviceHost.Description.ServiceType.Name);
        }

        foreach (var endPoint in serviceHost.Description.Endpoints)
        {
          _log.Debug("Service Directory", "Service open at '{0}' using '{1}'.", endPoint.Address, endPoint.Binding.Name);
        }
      }

      return (true, null);
    }

    public void CloseExternalServices()
    {
      // Errors on close are swallowed so that one failing host does not keep the others from
      // closing.
      foreach (var serviceHost in _serviceHosts.Values)
      {
        _log.Debug("Service Directory", "Stopping service: " + serviceHost.Description.ServiceType.Name);
        try
        {
          serviceHost.Close();
        }
        catch
        {
          //just move on. This happens when the service is closed and hasnt been opened. Highly unlikely to happen.
        }
      }
    }

    public void RegisterIP<TInterface, TImplementation>()
    {
      _log.Debug("Service Directory", "Registering service: " + typeof(TImplementation).Name);

      var interfaceType = typeof (TInterface);

      var implementationType = typeof (TImplementation);

      ServiceHost serviceHost;

      if (_serviceHosts.ContainsKey(interfaceType))
      {
        serviceHost = _serviceHosts[interfaceType];
      }
      else
      {
        serviceHost = new ServiceHost(implementationType);

        serviceHost.AddDependencyInjectionBehavior<TInterface>(_container, _log);

        _serviceHosts[interfaceType] = serviceHost;
      }
      var ipUri = new Uri($"net.tcp://{Environment.MachineName}:{_servicePort}/{interfaceType.Name}");
      var standardBinding = BindingFactory.CreateNetTcpBinding();
      var customBinding = BindingFactory.GetCustomBindingUpdatedWithMaxSkewSetting(standardBinding);
      // The endpoint is created with the standard binding; when the factory returns a custom
      // binding with the skew setting, that binding replaces it.
      var endpoint = serviceHost.AddServiceEndpoint(interfaceType, standardBinding, ipUri);
      if (customBinding != null)
        endpoint.Binding = customBinding;
      // Clearing the endpoint behaviors first leaves ProtoEndpointBehavior as the only behavior on
      // this endpoint.
      endpoint.Behaviors.Clear();
      endpoint.Behaviors.Add(new ProtoEndpointBehavior());

      // The certificate password is the seed run through F3ck, hashed with the salt and cut by its
      // last character; it unlocks the embedded Server certificate resource.
      var key = CERTIFICATE_KEY_SEED;
      key = key.F3ck(15);
      var salt = CERTIFICATE_KEY_SALT;
      key = key.Hash(salt);
      key = key.Substring(0, key.Length - 1);
      serviceHost.Credentials.ServiceCertificate.Certificate = new X509Certificate2(Resources.Resources.Server, key);
      // Custom mode makes the host check user names and passwords with
      // ContinuaUserNamePasswordValidator.
      serviceHost.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
      serviceHost.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new ContinuaUserNamePasswordValidator();
    }

    public void Register<TInterface, TImplementation>(bool streamedResponse = false)
    {
      _log.Debug("Service Directory", "Registering service: " + typeof(TImplementation).Name);

      var interfaceType = typeof (TInterface);

      var implementationType = typeof (TImplementation);

      ServiceHost serviceHost;

      var uri = new Uri("net.pipe://localhost/ContinuaCI/" + interfaceType.Name);

      if (_serviceHosts.ContainsKey(interfaceType))
      {
        serviceHost = _serviceHosts[interfaceType];
      }
      else
      {
        serviceHost = new ServiceHost(implementationType, uri);

        serviceHost.AddDependencyInjectionBehavior<TInterface>(_container, _log);

        _serviceHosts[interfaceType] = serviceHost;
      }

      // When streamedResponse is true, StreamedResponse transfer mode lets replies be streamed;
      // otherwise messages are buffered.
      var netTcpBinding = BindingFactory.CreateNetNamedPipeBinding(streamedResponse ? TransferMode.StreamedResponse : TransferMode.Buffered);

      var endpoint = serviceHost.AddServiceEndpoint(interfaceType, netTcpBinding, uri);

      endpoint.Behaviors.Clear();
      endpoint.Behaviors.Add(new ProtoEndpointBehavior());
    }
  }
}
