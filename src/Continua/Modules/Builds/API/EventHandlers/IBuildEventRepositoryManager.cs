using System;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// The repository services a build event handler's context calls on the server.
    /// </summary>
    public interface IBuildEventRepositoryManager
    {
        void SetUpSteppingLog(ISteppingLog log);

        IChangeset CreateTag(Guid repositoryId, int buildId, string tagName, string tagComment, bool updateExisting, TaggingChangesetType changesetToTag,
            bool allowTaggingExistingTagChangeset, bool logBuildMessages, out Result result);
    }
}
