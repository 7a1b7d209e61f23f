/*
 * Collection descriptor for a changeset's tags, whose items are ChangesetTagDescriptor instances
 * backed by ChangesetTagDetails.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;

namespace Continua.Modules.Builds.Descriptors
{
	public class ChangesetTagsDescriptor : TypedCollectionDescriptor<ChangesetTagDTO, ChangesetTagDetails>
	{
		public ChangesetTagsDescriptor()
		{
			items = new List<ChangesetTagDTO>();
		}

		public ChangesetTagsDescriptor( IEnumerable<ChangesetTagDTO> changesetTags )
			: this()
		{
			items = new List<ChangesetTagDTO>();
			// Details are ordered by Modified, with Name breaking ties, and are created lazily;
			// changesetTags must not be null.
			itemDetails = changesetTags.OrderBy( t => t.Modified )
				.ThenBy( t => t.Name )
				.Select( ct => new ChangesetTagDetails( ct ) );
		}

		public override IDescriptor Parent
		{
			get;
			set;
		}

		/// <summary>
		/// Returns a fresh, empty descriptor on each call.
		/// </summary>
		public override IDescriptor ItemDescriptor => new ChangesetTagDescriptor();

		public override TypedCollectionDescriptor<ChangesetTagDTO, ChangesetTagDetails> CollectionDescriptor => new ChangesetTagsDescriptor();
	}
}
