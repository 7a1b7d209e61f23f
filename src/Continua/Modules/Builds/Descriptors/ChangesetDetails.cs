/*
 * Flattens a ChangesetDTO into a case-insensitive name-to-value dictionary, which
 * ChangesetDescriptor reads its member values from. Null strings become empty strings and tag data
 * is pre-sorted. A null DTO leaves the dictionary empty but is still kept as Object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Descriptors
{
	public class ChangesetDetails : ICollectionItemDetails<Continua.Modules.Builds.Common.Services.DataTransferObjects.ChangesetDTO>
	{
		public ChangesetDetails( ChangesetDTO changesetDto )
		{
			Object = changesetDto;
			Properties = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );

			if ( changesetDto == null )
			{
				return;
			}

			// Id and RepositoryChangeId hold the same value.
			var id = changesetDto.RepositoryChangeId ?? string.Empty;
			Properties.Add( "Id", id );
			Properties.Add( "Branch", changesetDto.Branch ?? string.Empty );
			Properties.Add( "Comment", changesetDto.Comment ?? string.Empty );
			Properties.Add( "CommentHtml", IssueRegex.ReplaceIssueLinksInChangesetCommentHtml( changesetDto ) );
			Properties.Add( "BranchName", changesetDto.BranchDisplayName ?? string.Empty );
			Properties.Add( "RepositoryUserName", changesetDto.RepositoryUserName ?? string.Empty );
			Properties.Add( "FileCount", changesetDto.FileCount );
			Properties.Add( "Created", changesetDto.Created );
			Properties.Add( "RepositoryChangeId", id );
			Properties.Add( "CommitterUserName", changesetDto.UserName ?? string.Empty );
			Properties.Add( "CommitterFullName", changesetDto.FullName ?? string.Empty );
			Properties.Add( "FirstTagName", changesetDto.FirstTagName ?? string.Empty );
			Properties.Add( "ChangedTagName", changesetDto.ChangedTagName ?? string.Empty );
			// Names are ordered by Modified, oldest first, and produced lazily; LatestTagName is
			// the last name in that order. Tags A at 09:00, B at 11:00 and C at 10:00 give A, C,
			// B, and B is the latest.
			Properties.Add( "TagNames", changesetDto.Tags == null ? Enumerable.Empty<string>() : changesetDto.Tags.OrderBy( t => t.Modified ).Select( t => t.Name ) );
			Properties.Add( "LatestTagName", ( changesetDto.Tags?.OrderBy( t => t.Modified ).LastOrDefault() )?.Name ?? string.Empty );
			Properties.Add( "Triggering", changesetDto.Triggering );
			// Unlike TagNames, these keep the DTO's tag order and are built into a list at once.
			Properties.Add( "Tags", changesetDto.Tags == null ? new List<ChangesetTagDetails>() : changesetDto.Tags.Select( t => new ChangesetTagDetails( t ) ).ToList() );
		}

		public IDictionary<string, object> Properties { get; }
		public ChangesetDTO Object { get; }

		public override string ToString()
		{
			// Falls back to the default object text only when the DTO was null.
			return !Properties.ContainsKey( "RepositoryChangeId" ) ? base.ToString() : Properties["RepositoryChangeId"].ToString();
		}
	}
}
