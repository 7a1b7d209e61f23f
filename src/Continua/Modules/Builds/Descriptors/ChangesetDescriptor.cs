/*
 * Presents one changeset to the descriptor query layer. Its plain value is the revision id, and
 * named members such as Comment, Branch or Tags become PropertyValueDescriptors. The constructor
 * wraps the DTO in a ChangesetDetails dictionary. Each member's value function later gets that
 * object from its parent descriptor through GetObject, checks that it is a ChangesetDetails, and
 * reads the matching key. Failures at that point surface as QueryException, with the member name
 * and the parent path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Descriptors
{
	public class ChangesetDescriptor : StringValueDescriptor
	{
		/// <summary>
		/// Null when built without a DTO; GetObject then falls back to the parent's object.
		/// </summary>
		private ChangesetDetails _propertiesObject;
		private readonly string _lastRevision;

		public ChangesetDescriptor()
		{
		}

		public ChangesetDescriptor( ChangesetDTO changesetDto )
			: base( changesetDto?.RepositoryChangeId )
		{
			if ( changesetDto == null )
			{
				return;
			}

			_propertiesObject = new ChangesetDetails( changesetDto );
			_lastRevision = changesetDto.RepositoryChangeId;
		}

		/// <summary>
		/// Returns the help text for a lowercased member name. Anything unrecognised, null
		/// included, falls to default and gets an empty string.
		/// </summary>
		private string GetDescription( string lcMemberName )
		{
			var description = "";
			switch ( lcMemberName )
			{
				case "id":
					description = "An unique identifier given to the changeset";
					break;
				case "comment":
					description = "The comment associated with this changeset";
					break;
				case "commenthtml":
					description = "The comment associated with this changeset in HTML with issue connector links";
					break;
				case "repositoryusername":
					description = "The username of the repository user who committed this changeset";
					break;
				case "repositorychangeid":
					description = "The repositories changeset identifier (revision or commit hash)";
					break;
				case "branch":
					description = "The full branch path of the latest changeset associated with this repository";
					break;
				case "branchname":
					description = "The branch name of the latest changeset associated with this repository";
					break;
				case "committerusername":
					description = "The username of the Continua CI User who committed this changeset";
					break;
				case "committerfullname":
					description = "The full name of the Continua CI user who committed this changeset";
					break;
				case "firsttagname":
					description = "The name of the first (or earliest) tag associated with this changeset";
					break;
				case "changedtagname":
					description = "The name of any tag which was changed by this changeset";
					break;
				case "latesttagname":
					description = "The name of the latest tag associated with this changeset";
					break;
				case "tagnames":
					description = "A collection of tag names associated with this changeset";
					break;
				case "created":
					description = "The date and time when the changeset was committed or created within the source repository";
					break;
				case "filecount":
					description = "The number of file changes associated with this changeset";
					break;
				case "triggering":
					description = "True if this changeset has triggered the build";
					break;
				case "tags":
					description = "A collection of tags associated with this changeset";
					break;
				default:
					description = "";
					break;
			}

			return description;
		}

		public override bool TryGetMember( string name, out IDescriptor descriptor )
		{
			IEnumerable<string> memberNames = GetMemberNames();
			// Turns the caller's spelling into the canonical name from GetMemberNames, so
			// "commenthtml" becomes "CommentHTML"; that canonical name is what reaches the
			// case-insensitive Properties lookup. "Id" is accepted as written, although
			// GetMemberNames does not list it. A name with no match gives null, which falls
			// through the switch to return false.
			var memberName = name.Equals( "Id", StringComparison.OrdinalIgnoreCase )
				? name
				: memberNames.FirstOrDefault( n => n.Equals( name, StringComparison.OrdinalIgnoreCase ) );

			var lcMemberName = memberName?.ToLower();

			descriptor = null;

			var description = GetDescription( lcMemberName );

			switch ( lcMemberName )
			{
				case "id":
				case "comment":
				case "commenthtml":
				case "repositoryusername":
				case "repositorychangeid":
				case "branch":
				case "branchname":
				case "committerusername":
				case "committerfullname":
				case "firsttagname":
				case "changedtagname":
				case "latesttagname":
					// This descriptor is passed as the parent argument. The lambda captures
					// memberName and is not called here, so the property lookup and any error it
					// raises are deferred to PropertyValueDescriptor. The inner descriptor sets
					// the value's type, here text.
					descriptor = new PropertyValueDescriptor( this, new TextDescriptor(), parent => GetPropertyFunc( parent, memberName ), "" )
					{
						Description = description
					};

					return true;

				case "tagnames":
					// TagNames holds a sequence of strings, so it is typed by a string-collection
					// descriptor.
					descriptor = new PropertyValueDescriptor( this, new StringCollectionDescriptor(), parent => GetPropertyFunc( parent, memberName ), "" )
					{
						Description = description
					};

					return true;

				case "created":
					descriptor = new PropertyValueDescriptor( this, new DateTimeDescriptor(), parent => GetPropertyFunc( parent, memberName ), "" )
					{
						Description = description
					};

					return true;

				case "filecount":
					descriptor = new PropertyValueDescriptor( this, new NumericDescriptor(), parent => GetPropertyFunc( parent, memberName ), "" )
					{
						Description = description
					};

					return true;

				case "triggering":
					descriptor = new PropertyValueDescriptor( this, new BooleanDescriptor(), parent => GetPropertyFunc( parent, memberName ), "" )
					{
						Description = description
					};

					return true;

				case "tags":
					// Tags holds a list of ChangesetTagDetails, which ChangesetTagsDescriptor
					// presents with one ChangesetTagDescriptor per item.
					descriptor = new PropertyValueDescriptor( this, new ChangesetTagsDescriptor(), parent => GetPropertyFunc( parent, memberName ), "" )
					{
						Description = description
					};

					return true;
			}


			return false;
		}

		/// <summary>
		/// Requires a ChangesetDescriptor parent whose GetObject returns a ChangesetDetails. Each
		/// failed check throws a QueryException naming the property, and the last two checks also
		/// name the parent's FullPath.
		/// </summary>
		private static ChangesetDetails GetParentValueAsChangesetProperties( IDescriptor parent, string propertyName )
		{
			var changesetParent = parent as ChangesetDescriptor;
			if ( parent == null || !( parent is ChangesetDescriptor ) )
			{
				throw new QueryException( "Parent is missing for property " + propertyName );
			}

			var parentObject = changesetParent.GetObject();
			if ( parentObject == null )
			{
				throw new QueryException( "Parent '" + parent.FullPath + "' has no value for property " + propertyName );
			}

			var changesetProperties = parentObject as ChangesetDetails;
			if ( changesetProperties == null )
			{
				throw new QueryException( "Parent '" + parent.FullPath + "' is the wrong type for property " + propertyName );
			}

			return changesetProperties;
		}

		/// <summary>
		/// Reads the property from the parent's details dictionary, which ignores case. A
		/// ChangesetDetails built from a null DTO has an empty dictionary, so every lookup against
		/// it throws QueryException.
		/// </summary>
		protected object GetPropertyFunc( IDescriptor parent, string propertyName, string exceptionMessageFormatIfEmpty = null )
		{
			var changesetProperties = GetParentValueAsChangesetProperties( parent, propertyName );

			if ( !changesetProperties.Properties.ContainsKey( propertyName ) )
			{
				throw new QueryException( "Property " + propertyName + " was not found on '" + parent.FullPath + "'" );
			}

			return changesetProperties.Properties[propertyName];
		}

		public override bool HasMembers()
		{
			return true;
		}

		/// <summary>
		/// An item descriptor made by the parameterless constructor has no details of its own and
		/// borrows them from Parent, which may itself be null.
		/// </summary>
		public override object GetObject()
		{
			if ( _propertiesObject != null )
			{
				return _propertiesObject;
			}

			return Parent?.GetObject();
		}


		/// <summary>
		/// The plain value is the revision id, never null.
		/// </summary>
		public override object GetValue()
		{
			return _lastRevision ?? string.Empty;
		}

		/// <summary>
		/// These strings fix the canonical casing that TryGetMember resolves names to.
		/// </summary>
		public override IEnumerable<string> GetMemberNames()
		{
			var memberNames = new List<string>
			{
				"Comment",
				"CommentHTML",
				"RepositoryUsername",
				"RepositoryChangeId",
				"Branch",
				"BranchName",
				"Created",
				"FileCount",
				"CommitterUserName",
				"CommitterFullName",
				"FirstTagName",
				"ChangedTagName",
				"LatestTagName",
				"TagNames",
				"Triggering",
				"Tags"
			};

			return memberNames;
		}
	}
}
