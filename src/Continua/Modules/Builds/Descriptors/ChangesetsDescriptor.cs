/*
 * Collection descriptor for a list of changesets, each item read through a ChangesetDescriptor
 * backed by ChangesetDetails.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;

namespace Continua.Modules.Builds.Descriptors
{
	public class ChangesetsDescriptor : TypedCollectionDescriptor<ChangesetDTO, ChangesetDetails>
	{
		public ChangesetsDescriptor()
		{
			items = new List<ChangesetDTO>();
		}

		public ChangesetsDescriptor( IEnumerable<ChangesetDTO> changesets )
			: this()
		{
			items = new List<ChangesetDTO>();
			// Unlike tags, changesets keep their input order. Details are built lazily, and a null
			// entry yields an empty ChangesetDetails.
			itemDetails = changesets.Select( c => new ChangesetDetails( c ) );
		}

		public override IDescriptor Parent
		{
			get;
			set;
		}

		public override IDescriptor ItemDescriptor => new ChangesetDescriptor();

		public override TypedCollectionDescriptor<ChangesetDTO, ChangesetDetails> CollectionDescriptor => new ChangesetsDescriptor();
	}
}
