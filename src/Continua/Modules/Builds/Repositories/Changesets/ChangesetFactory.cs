/*
 * Builds changesets and changeset files for one repository, returning interface types while
 * creating the concrete Changeset and SourceFile classes. The repository given to the constructor
 * is attached to every changeset that Create makes.
 */
using System;
using System.Collections.Generic;
using Continua.Core.Entities;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.Repositories.Changesets
{
	public class ChangesetFactory : IChangesetFactory
	{
		private readonly Repository _repository;

		public ChangesetFactory(Repository repository)
		{
			_repository = repository;
		}

		public IChangeset Create(IRepositoryBranch branch, string userName, DateTime created, string changesetReference, string comment = null, string parents = null, bool triggerBuild = true, int orderNumber = 0)
		{
			// The Changeset constructor takes the date before the user name, the reverse of
			// Create's parameter order. Two arguments are passed as null and one as an empty
			// string.
			return new Changeset(_repository, branch, created, userName, null, null, changesetReference, comment, parents, triggerBuild, "", orderNumber);
		}

		public IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date)
		{
			// When the argument is some other IChangeset implementation, the as cast yields null,
			// so SourceFile receives null instead of this line throwing.
			return new SourceFile(changeset as Changeset, repositoryPath, relativePath, name, date);
		}

		public IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date, RepositoryAction action, string actionName)
		{
			// Unlike the first overload, the interface is passed straight through without a cast.
			return new SourceFile(changeset, repositoryPath, relativePath, name, date, action, actionName);
		}

		public IChangesetFile CreateFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date, string version, RepositoryAction action, string actionName, string username)
		{
			return new SourceFile(changeset, repositoryPath, relativePath, name, date, version, action, actionName, username);
		}
	}
}
