/*
 * Declares what tag-aware plug-ins provide: flags for how tags behave, a list of the current tags
 * built through a tag factory from the cache folder, and tag creation or deletion in the
 * repository cache. Both creation and deletion return a changeset.
 */
using System.Collections.Generic;
using Continua.Modules.Builds.API.Common;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// A repository plug-in that detects, creates and deletes tags.
    /// </summary>
    public interface ITagAwareRepositoryPlugIn
    {
        bool PersistTagChangeChangesets { get; }
        bool IgnoreTags { get; }
        bool TagNamesAreCaseSensitive { get; }
        bool CanUpdateTags { get; }
        bool CanTagExistingTagChanges { get; }

        List<IRevisionTag> GetTags(IRepositoryExecutionContext context, ITagFactory factory, string cacheFolder);

        IChangeset CreateTag(IRepositoryExecutionContext context, IRepositoryCache cache, string tagName, string comment, string username, IChangeset changesetToTag, bool updateExisting);

        IChangeset DeleteTag(IRepositoryExecutionContext context, IRepositoryCache cache, string tagName, string comment, string username);

        void ValidateTagName(string tagName);
    }
}
