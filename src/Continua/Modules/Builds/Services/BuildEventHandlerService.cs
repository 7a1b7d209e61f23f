/*
 * Lists the build event handler plug-ins available for a configuration. Each method loads the
 * configuration by id through the configuration manager and passes it to the build event handler
 * controller, which supplies the plug-in descriptions. One method returns all of them, and the
 * other looks one up by name. Unexpected exceptions are logged with the configuration id, and
 * every exception is rethrown through AsFault.
 */
using System;
using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Membership;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Projects;
using Continua.Shared.Logging;
using System.Linq;
using Continua.Modules.Builds.EventHandlers.Interfaces;
using Continua.Services;
using Continua.Core.EntityInterfaces;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Services
{
    internal class BuildEventHandlerService : ServiceBase, IBuildEventHandlerService
    {
        private readonly IBuildEventHandlerController _buildEventHandlerController;
        private readonly IProjectManager _projectManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly ILogger _log;

        public BuildEventHandlerService(ISession session, IAuthorizationManager authorizationManager, IBuildEventHandlerController buildEventHandlerController, IProjectManager projectManager, IConfigurationManager configurationManager, ILogger log)
            : base(session, authorizationManager)
        {
            _projectManager = projectManager;
            _configurationManager = configurationManager;
            _buildEventHandlerController = buildEventHandlerController;
            _log = log;
        }

        /// <summary>
        /// Returns a list built from the controller's sequence, not the sequence itself.
        /// </summary>
        public IList<PlugInDescription> GetPlugIns(Guid configId)
        {
            try
            {
                var config = _configurationManager.GetConfigurationById(configId, true, true);
                // ToList enumerates the controller's result inside the try block. An exception
                // raised during enumeration is therefore logged and converted here, instead of
                // surfacing later at the caller.
                return _buildEventHandlerController.GetBuildEventHandlerPlugIns(config).ToList();
            }
            catch (Exception ex)
            {
                // Expected exceptions skip the log but still pass through AsFault below.
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Build Event Handler Service", "An error occurred while getting build event handler plugins for configuration with id {0}. Details: {1}", configId, ex.ToDetailedString());
                
                throw ex.AsFault();
            }
        }

        public PlugInDescription GetPlugInByName(Guid configId, string name)
        {
            try
            {
                var config = _configurationManager.GetConfigurationById(configId, true, true);
                // The name is passed to the controller unchanged, with no null or empty check in
                // this method.
                return _buildEventHandlerController.GetBuildEventHandlerPlugInByName(config, name);
            }
            catch (Exception ex)
            {
                // The log message puts the plug-in name in quotes, so an empty or whitespace name
                // is still visible in the entry.
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Build Event Handler Service", "An error occurred while getting build event handler plugin with name '{0}' for configuration with id {1}. Details: {2}", name, configId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }
    }
}
