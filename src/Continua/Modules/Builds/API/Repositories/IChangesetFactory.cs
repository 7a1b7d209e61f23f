/*
 * Declares how a repository plug-in builds the changesets it reports and the file entries within
 * them. Every CreateFile overload takes the changeset the file belongs to, so that changeset must
 * come from Create first. The overloads add, in turn, the repository action with its name, and
 * then the file's version and the username.
 */
using System;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Makes the changesets and changeset files a repository plug-in reports.
    /// </summary>
    public interface IChangesetFactory
    {
        IChangeset Create(IRepositoryBranch branch, string userName, DateTime created, string changesetReference, string comment = null, string parents = null, bool triggerBuild = true, int orderNumber = 0);

        IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date);

        IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date, RepositoryAction action, string actionName);

        IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date, string version, RepositoryAction action, string actionName, string username);
    }
}
