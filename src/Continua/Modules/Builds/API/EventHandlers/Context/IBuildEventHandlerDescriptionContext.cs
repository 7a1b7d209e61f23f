using System;

namespace Continua.Modules.Builds.API.EventHandlers.Context
{
    /// <summary>
    /// Looks up the names a build event handler plug-in shows in its description.
    /// </summary>
    public interface IBuildEventHandlerDescriptionContext
    {
        Guid ConfigurationVersionId { get; set; }

        string GetRepositoryName(Guid repositoryId);

        string GetStageName(Guid stageDefinitionEditId);
    }
}
