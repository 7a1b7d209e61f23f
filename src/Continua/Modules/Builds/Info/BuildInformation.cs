using Continua.Modules.Builds.API.Common;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// <see cref="IBuildInformation" /> containing a branch, build environment, build number,
    /// build URL, version control type, vcs root URL and a collection of commits.
    /// </summary>
    public class BuildInformation
        : IBuildInformation
    {
        #region IBuildInformation Members
        /// <summary>
        /// Plain settable holder; nothing is validated and Commits may stay null.
        /// </summary>
        public string Branch { get; set; }

        public string BuildEnvironment { get; set; }
        public string BuildNumber { get; set; }

        public string BuildUrl { get; set; }

        public string VcsCommitNumber { get; set; }

        public string VcsType { get; set; }

        public string VcsRoot { get; set; }

        public IList<ICommit> Commits { get; set; }
        #endregion
    }
}
