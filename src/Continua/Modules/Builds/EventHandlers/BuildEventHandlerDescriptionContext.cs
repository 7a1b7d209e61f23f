/*
 * Looks up display names for repositories and stage definitions by id. Repository names come
 * straight from the repository manager. Stage names are resolved against ConfigurationVersionId,
 * which must be set after construction because the constructor never assigns it. Either lookup
 * returns null when nothing is found.
 */
using System;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.EventHandlers.Interfaces;
using Continua.Shared.Expressions;
using Continua.Membership;
using Continua.Shared.Variables;

namespace Continua.Modules.Builds.EventHandlers
{
    public class BuildEventHandlerDescriptionContext : IBuildEventHandlerDescriptionContext
    {
        private readonly ISession _session;
        private readonly IRepositoryManager _repositoryManager;
        private readonly IConfigurationManager _configManager;

        /// <summary>
        /// While this is Guid.Empty, GetStageName returns null without querying the configuration
        /// manager, so callers set it before asking for stage names.
        /// </summary>
        public Guid ConfigurationVersionId { get; set; }

        public BuildEventHandlerDescriptionContext(ISession session, IRepositoryManager repositoryManager, IConfigurationManager configManager)
        {
            _session = session;
            _repositoryManager = repositoryManager;
            _configManager = configManager;
        }

        public string GetRepositoryName(Guid repositoryId)
        {
            var repo = _repositoryManager.GetRepositoryById(repositoryId);
            return repo == null ? null : repo.Name;
        }

        public string GetStageName(Guid stageDefinitionEditId)
        {
            if (ConfigurationVersionId == Guid.Empty)
                return null;

            var stageDefinition = _configManager.GetStageDefinitionByEditId(stageDefinitionEditId, this.ConfigurationVersionId);
            return stageDefinition == null ? null : stageDefinition.Name;
        }
        
    }
}
