using System.Collections.Generic;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// A repository plug-in whose file names are case sensitive, so case-only renames are detected.
    /// </summary>
    public interface ICaseSensitiveRepositoryPlugIn
    {
        List<string> GetListOfModifiedFiles(IRepositoryExecutionContext context, string workingFolder, string preUpdateWorkingRevision);
    }
}
