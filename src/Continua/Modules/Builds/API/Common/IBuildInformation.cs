/*
 * Mutable set of build details: URL, VCS root and type, commit number, build number, environment
 * and branch, plus a list of ICommit entries.
 */
using System.Collections.Generic;

namespace Continua.Modules.Builds.API.Common
{
    public interface IBuildInformation
    {
        string BuildUrl { get; set; }

        IList<ICommit> Commits { get; set; }
        string VcsRoot { get; set; }

        string VcsType { get; set; }
        string VcsCommitNumber { get; set; }
        string BuildNumber { get; set; }
        string BuildEnvironment { get; set; }
        string Branch { get; set; }
    }
}
