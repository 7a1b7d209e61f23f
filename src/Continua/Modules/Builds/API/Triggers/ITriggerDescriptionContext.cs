using System;

namespace Continua.Modules.Builds.API.Triggers
{
    /// <summary>
    /// Looks up the names a trigger plug-in shows in its description.
    /// </summary>
    public interface ITriggerDescriptionContext
    {
        string GetRepositoryName(Guid repositoryId);

        string GetFullConfigurationName(Guid configurationId);
    }
}
