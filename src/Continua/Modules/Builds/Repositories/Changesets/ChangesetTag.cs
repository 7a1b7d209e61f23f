/*
 * Entity for a named tag on a changeset, holding the tagger's name and email, a modified time and
 * a message. Its data annotations require Name and Changeset and cap each string's length.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Continua.Core.Entities;

namespace Continua.Modules.Builds.Repositories.Changesets
{
	public class ChangesetTag
	{
		public ChangesetTag()
		{
		}

		public ChangesetTag(Changeset changeset, string name, string taggerName, string taggerEmail, DateTime modified, string message)
		{
			Changeset = changeset;
			Name = name;
			TaggerName = taggerName;
			TaggerEmail = taggerEmail;
			Modified = modified;
			Message = message;
		}

		/// <summary>
		/// Copies every value except Id onto a new tag owned by the given changeset, so the copy's
		/// Id stays Guid.Empty.
		/// </summary>
		public virtual ChangesetTag Clone(Changeset changeset)
		{
			return new ChangesetTag(changeset, Name, TaggerName, TaggerEmail, Modified, Message);
		}

		[Required]
		public virtual Changeset Changeset { get; set; }

		public virtual Guid Id { get; set; }

		[Required]
		[StringLength(256)]
		public virtual string Name { get; set; }

		[StringLength(256)]
		public virtual string TaggerName { get; set; }

		[StringLength(256)]
		public virtual string TaggerEmail { get; set; }

		public virtual DateTime Modified { get; set; }

		[StringLength(10485760)]// 10 MB
		public virtual string Message { get; set; }
	}
}
