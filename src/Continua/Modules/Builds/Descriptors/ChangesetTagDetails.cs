/*
 * Flattens a ChangesetTagDTO into a case-insensitive dictionary read by ChangesetTagDescriptor,
 * replacing null strings with empty ones; a null DTO leaves the dictionary empty.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Descriptors
{
	public class ChangesetTagDetails : ICollectionItemDetails<ChangesetTagDTO>
	{
		public ChangesetTagDetails( ChangesetTagDTO changesetTagDto )
		{
			Object = changesetTagDto;
			Properties = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );

			if ( changesetTagDto == null )
			{
				return;
			}

			// Id is stored in its string form so the descriptor can expose it as text.
			Properties.Add( "Id", changesetTagDto.Id.ToString() );
			Properties.Add( "Message", changesetTagDto.Message ?? string.Empty );
			Properties.Add( "Name", changesetTagDto.Name ?? string.Empty );
			Properties.Add( "TaggerEmail", changesetTagDto.TaggerEmail ?? string.Empty );
			Properties.Add( "TaggerName", changesetTagDto.TaggerName ?? string.Empty );
			Properties.Add( "Modified", changesetTagDto.Modified );
		}

		public IDictionary<string, object> Properties { get; }
		public ChangesetTagDTO Object { get; }

		public override string ToString()
		{
			// Falls back to the default object text only when the DTO was null.
			return !Properties.ContainsKey( "Name" ) ? base.ToString() : Properties["Name"].ToString();
		}
	}
}
