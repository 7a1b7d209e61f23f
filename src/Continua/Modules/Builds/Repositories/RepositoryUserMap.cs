/*
 * Entity that links a username of a given repository type to a User. User, Username and
 * RepositoryType are marked Required, with string limits of 256.
 */
using System;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Core.Entities;
using Continua.Modules.Builds.EventHandlers;
using NHibernate;
using NHibernate.Criterion;

namespace Continua.Modules.Builds.Repositories
{
	public class RepositoryUserMap
	{
		public RepositoryUserMap()
		{
		}

		public virtual Guid Id { get; set; }

		[System.ComponentModel.DataAnnotations.Required]
		public virtual User User { get; set; }

		[System.ComponentModel.DataAnnotations.Required]
		[System.ComponentModel.DataAnnotations.StringLength(256)]
		public virtual string Username { get; set; }

		[System.ComponentModel.DataAnnotations.Required]
		[System.ComponentModel.DataAnnotations.StringLength(256)]
		public virtual string RepositoryType { get; set; }

		/// <summary>
		/// The only reference here without Required, so a mapping can be saved without a specific
		/// repository.
		/// </summary>
		public virtual Repository Repository { get; set; }
	}
}
