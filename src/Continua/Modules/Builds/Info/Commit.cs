using Continua.Modules.Builds.API.Common;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// <see cref="ICommit" /> containing a comment, ID for a given commit and a link URL.
    /// </summary>
    public class Commit
        : ICommit
    {
        #region ICommit Members
        /// <summary>
        /// Settable holder with no validation; any member may be null.
        /// </summary>
        public string Comment { get; set; }

        public string Id { get; set; }

        public string LinkUrl { get; set; }
        #endregion
    }
}
