/*
 * Registers the agent with the server by calling the registration service with the machine name,
 * the agent's own endpoint port, its entry assembly version, whether properties have been
 * collected and the property collectors hash. Each Register call creates its own service client
 * and disposes it, choosing a client without a port for the local machine and an IP client with
 * the configured server port otherwise. A failed server call is caught and logged as a warning
 * instead of thrown, and consecutive failures are counted in a static field that escalates to an
 * error log.
 */
using Continua.Modules.Builds.Agent.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared;
using Continua.Shared.Configuration;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.WCF.Client;

using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel.Security;

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// Handles the registration of this agent.
    /// </summary>
    internal class RegistrationController
    {
        private readonly ILogger _log;
        private readonly IPropertyCollectorCache _propertyCollectorCache;

        /// <summary>
        /// Counts failed attempts since the last success or the last error log; a successful call
        /// resets it to 0.
        /// </summary>
        private static int warningCount = 0;

        public RegistrationController(ILogger log, IPropertyCollectorCache propertyCollectorCache)
        {
            _log = log;
            _propertyCollectorCache = propertyCollectorCache;
        }

        /// <summary>
        /// Register this agent with the server.
        /// Tell the server what we are.
        /// </summary>
        public void Register()
        {
            // Registration is skipped while property collection is busy, and the next periodic
            // call tries again.
            var propertyCollectionState = PropertyCollectionController.CurrentCollectionState;

            if (propertyCollectionState != AgentPropertyCollectionState.Idle)
            {
                _log.Debug("Agent Register", "Skipping registration - agent is in state {0}", propertyCollectionState);
                return;
            }

            // One stopwatch times the whole call, so serverCallTime is cumulative and includes
            // client creation. For example, a client built in 40ms and a call finishing at 120ms
            // logs 120ms and 40ms.
            var stopwatch = Stopwatch.StartNew();
            _log.Debug("Agent Register", "Registering agent with server");

            IServiceClient<IAgentRegistrationService> serviceClient;
            var registrationHost = AppConfig.Current.Endpoints.ServerHostName;
            var registrationPort = AppConfig.Current.Endpoints.ServerPort;

            // The local machine name or localhost gets a client without a port. Any other host
            // gets an IP client with the configured port.
            if (string.Equals(registrationHost, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(registrationHost, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                _log.Debug("Agent Register", "Creating ServiceClient with hostname '{0}', no port specified.", registrationHost);
                serviceClient = ServiceClientFactory<IAgentRegistrationService>.CreateClientWithCachedFactory(new AgentSystemIdentity(), registrationHost);
            }
            else
            {
                _log.Debug("Agent Register", "Create ServiceClient with hostname '{0}' and port '{1}'.", registrationHost, registrationPort);
#pragma warning disable IDE0056
                serviceClient = ServiceClientFactory<IAgentRegistrationService>.CreateIPClientWithCachedFactory(new AgentSystemIdentity(), registrationHost, registrationPort);
#pragma warning restore IDE0056
            }

            // Taken before the try block, so it measures only the service client creation.
            var serviceClientTime = stopwatch.ElapsedMilliseconds;
            long serverCallTime = 0;

            try
            {
                // Only the entry assembly's version is sent, as a string, whatever assembly this
                // class lives in.
                var assemblyVersion = Assembly.GetEntryAssembly().GetAssemblyVersion();

                _log.Debug("Agent Register", "Calling Register method on server");
#pragma warning disable IDE0042
                // The returned server id is used only in the success log below.
                var serverId = serviceClient.Proxy.RegisterV3(
                    Environment.MachineName,
                    AppConfig.Current.Endpoints.Port,
                    assemblyVersion.ToString(),
                    AgentBuildController.PropertiesCollected,
                    _propertyCollectorCache.CollectorsHash);
#pragma warning restore IDE0042

                serverCallTime = stopwatch.ElapsedMilliseconds;

                _log.Debug("Registration", "Agent has been successfully registered with the {0} server. Agent Id is '{1}'. Time taken was {2}ms.", "Continua", serverId, serverCallTime);

                warningCount = 0;
            }
            catch (Exception ex)
            {
                // Taken here as well as in the try block, so the logged time covers the failed
                // attempt up to the exception.
                serverCallTime = stopwatch.ElapsedMilliseconds;
                // Stays empty for any exception other than MessageSecurityException, so the
                // warning then shows no hint.
                string hint = string.Empty;

                if (ex is MessageSecurityException)
                {
                    int maxMinsSkew = AppConfig.MaxAgentServerClockSkewInMinutes;
                    // A configured skew of 0 is reported as 5 minutes in the hint.
                    hint = $"Possible problem: Check that the server and agent clock times are synchronised. If the clocks of the agent and server machines are too far apart (more than {(maxMinsSkew == 0 ? 5 : maxMinsSkew)} minutes), the agent will get this exception while registering. Note you can change the acceptable clock difference by adding the app setting Continua.MaxAgentServerClockSkewInMinutes to the server and agent configuration files.";
                }

                _log.Warning("Registration", "Could not register agent with {0} server - will try again in 30 seconds. {1}Time elapsed was {2}ms.\r\nReason: {3}", "Continua", hint, serverCallTime, ex.Message);

                warningCount ++;

                // warningCount is static and shared by all instances. After the seventh
                // consecutive failure an error is logged and the count resets, so an error is
                // logged once every seven failures.
                if(warningCount > 6)
                {
                    _log.Error("Registration", "Agent failed to register with the server six times. {1}Time elapsed for last registration attempt was {2}ms.\r\nError message: {3}", "Continua", hint, serverCallTime, ex.ToDetailedString());
                    warningCount = 0;
                }
            }
            finally
            {
                // Client creation happens before the try block, so an exception thrown while
                // building the client propagates out of Register without reaching this finally or
                // the warning count.
                serviceClient?.Dispose();
                _log.Debug("Agent Register", "Time taken for agent registration was {0}ms. Service client creation time was {1}ms.", serverCallTime, serviceClientTime);
            }
        }
    }
}
