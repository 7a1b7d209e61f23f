using System;

namespace Continua.Modules.Builds.Repositories.Changesets
{
    /// <summary>
    /// Links a changeset to a build: whether it triggered the build, whether it is built, and
    /// whether it was the head of its branch.
    /// </summary>
    public class BuildChangesetAssociation
    {
        protected BuildChangesetAssociation()
        {
        }

        public BuildChangesetAssociation(Changeset changeset, bool triggering, bool toBuild)
        {
            Changeset = changeset;
            Triggering = triggering;
            ToBuild = toBuild;
        }

        public BuildChangesetAssociation(Build build, Changeset changeset, bool triggering, bool toBuild)
            : this(changeset, triggering, toBuild)
        {
            Build = build;
        }

        public virtual Guid Id { get; set; }
        public virtual bool Triggering { get; set; }
        public virtual bool ToBuild { get; set; }
        public virtual Build Build { get; set; }
        public virtual Changeset Changeset { get; set; }
        public virtual bool BranchHead { get; set; }
    }
}
