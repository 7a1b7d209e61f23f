/*
 * Exposes lookups of trigger plug-ins for a build configuration. Each call hands the configuration
 * manager and the configuration id to the trigger manager, which produces the result. Both methods
 * follow the same error pattern: unexpected exceptions are logged, then every exception is
 * rethrown in its fault form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Membership;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Triggers;
using Continua.Projects;
using Continua.Services;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Services
{
    internal class TriggerService : ServiceBase, ITriggerService
    {
        private readonly ITriggerManager _triggerManager;
        private readonly IProjectManager _projectManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly ILogger _log;

        public TriggerService(ISession session, IAuthorizationManager authorizationManager, ITriggerManager triggerManager, IProjectManager projectManager, IConfigurationManager configurationManager, ILogger log)
            : base(session, authorizationManager)
        {
            _triggerManager = triggerManager;
            _projectManager = projectManager;
            _configurationManager = configurationManager;
            _log = log;
        }

        public IList<PlugInDescription> GetPlugIns(Guid configId)
        {
            try
            {
                // The configuration manager is passed along with the id because the trigger
                // manager's lookup takes both.
                var triggerPlugIns = _triggerManager.GetTriggerPlugIns(_configurationManager, configId);

                // ToList copies the returned sequence into a list to match the IList return type.
                return triggerPlugIns.ToList();
            }
            catch (Exception ex)
            {
                // Exceptions that are ContinuaExpectedException are not logged, but they are still
                // converted and rethrown on the next line.
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Trigger Service", "An error occurred while getting a list of trigger plugins. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public PlugInDescription GetPlugInByName(Guid configId, string name)
        {
            try
            {
                // The name is passed through unchanged, so any matching rule, and whatever is
                // returned when nothing matches, comes from the trigger manager.
                return _triggerManager.GetTriggerPlugInByName(_configurationManager, configId, name);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Trigger Service", "An error occurred while getting trigger plugins with name '{0}' from configuration with id {1}. Details: {2}", name, configId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }
    }
}
