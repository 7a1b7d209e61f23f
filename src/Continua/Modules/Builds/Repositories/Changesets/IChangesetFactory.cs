/*
 * Creates changesets either from explicit fields or from a branch, working directory and
 * RevisionInfo; triggerBuild defaults to true.
 */
using System;

namespace Continua.Modules.Builds.Repositories.Changesets {
    public interface IChangesetFactory {
        Changeset Create(string branch, string userName, DateTime created, string changesetReference, string comment = null, string parents = null, bool triggerBuild = true);
        Changeset Create(string branch, string workingDir, RevisionInfo revInfo);
    }
}
