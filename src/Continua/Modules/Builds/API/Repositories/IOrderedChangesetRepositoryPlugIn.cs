using System.Collections.Generic;
using Continua.Modules.Builds.API.Common;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// A repository plug-in that sets the order numbers of its changesets itself.
    /// </summary>
    public interface IOrderedChangesetRepositoryPlugIn
    {
        Dictionary<string, int> ChangesetOrderingUpdates { get; }
        int OrderingRevisionLength { get; }

        void UpdateChangesetOrdering(IRepositoryExecutionContext context, List<IChangeset> changesets, string workingFolder);
    }
}
