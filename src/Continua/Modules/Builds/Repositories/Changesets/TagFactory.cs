/*
 * RevisionTag pairs a tag name with a VCS revision, and TagFactory builds these for callers that
 * hold only the ITagFactory interface. Names are shortened on construction; revisions are stored
 * unchanged.
 */
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Shared.Extensions;
using System;

namespace Continua.Modules.Builds.Repositories.Changesets
{
    public class RevisionTag : IRevisionTag
    {
        #region Constructors

        public RevisionTag(string name, string revision)
        {
            // A null name stays null because Truncate is skipped. Any other name goes through
            // Truncate with a 256 limit and an ellipsis suffix.
            Name = name == null ? null : name.Truncate(256, "…");
            VCSRevision = revision;
        }
        #endregion Constructors

        #region IRevisionTag Members

        public String Name { get; set; }
        public String VCSRevision { get; set; }
        #endregion IRevisionTag Members
    }

    class TagFactory : ITagFactory
    {
        #region ITagFactory Members

        public IRevisionTag CreateTag(String name, string vcsRevision)
        {
            // The factory adds no logic of its own, so truncation happens in the RevisionTag
            // constructor.
            return new RevisionTag(name, vcsRevision);
        }
        #endregion ITagFactory Members
    }
}
