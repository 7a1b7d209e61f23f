/*
 * Two message types that carry changeset data transfer objects: one wraps a single changeset, the
 * other a sequence of them, each set through its constructor.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Application;
using Continua.Shared.Descriptors;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Stepping.Common;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace Continua.Modules.Builds.Repositories.Changesets
{
	public class NewChangesetMessage : IMessage
	{
		public NewChangesetMessage(ChangesetDTO changeset)
		{
			Changeset = changeset;
		}

		public virtual ChangesetDTO Changeset { get; set; }
	}

	public class NewChangesetsMessage : IMessage
	{
		public NewChangesetsMessage(IEnumerable<ChangesetDTO> changesets)
		{
			// The sequence reference is kept as passed, so a lazy sequence is only enumerated when
			// a reader walks Changesets.
			Changesets = changesets;
		}

		public virtual IEnumerable<ChangesetDTO> Changesets { get; set; }
	}
}
