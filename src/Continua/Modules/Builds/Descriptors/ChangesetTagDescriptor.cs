/*
 * Presents a single changeset tag to the descriptor query layer in the same way
 * ChangesetDescriptor presents a changeset. The tag name is the plain value, and Id, Message,
 * Name, TaggerEmail, TaggerName and Modified are exposed as members whose values are read later.
 * Each member's value function gets the parent's ChangesetTagDetails through GetObject and reads
 * the key from its case-insensitive dictionary. An item made by the parameterless constructor
 * holds no details and relies on its Parent to supply them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Descriptors
{
	public class ChangesetTagDescriptor : StringValueDescriptor
	{
		private ChangesetTagDetails _propertiesObject;
		private readonly string _name;

		public ChangesetTagDescriptor()
		{
		}

		public ChangesetTagDescriptor( ChangesetTagDTO changesetTagDto )
			: base( changesetTagDto?.Name )
		{
			if ( changesetTagDto == null )
			{
				return;
			}

			_propertiesObject = new ChangesetTagDetails( changesetTagDto );
			_name = changesetTagDto.Name;
		}

		private string GetDescription( string lcMemberName )
		{
			var description = "";
			switch ( lcMemberName )
			{
				case "id":
					description = "An unique identifier given to the changeset tag";
					break;
				case "message":
					description = "The message or comment associated with this changeset tag";
					break;
				case "name":
					description = "The name of the tag";
					break;
				case "taggeremail":
					description = "The email address of the repository user who tagged the commit";
					break;
				case "taggername":
					description = "The username of the repository user who tagged the commit";
					break;
				case "modified":
					description = "The date and time when the changeset tag was committed or last modified";
					break;
			}

			return description;
		}

		public override bool TryGetMember( string name, out IDescriptor descriptor )
		{
			IEnumerable<string> memberNames = GetMemberNames();
			// Id is listed in GetMemberNames here, so one case-insensitive match resolves every
			// member to its canonical casing. No match gives null, and the method returns false.
			var memberName = memberNames.FirstOrDefault( n => n.Equals( name, StringComparison.OrdinalIgnoreCase ) );

			var lcMemberName = memberName?.ToLower();

			descriptor = null;

			var description = GetDescription( lcMemberName );

			switch ( lcMemberName?.ToLower() )
			{
				case "id":
				case "message":
				case "name":
				case "taggeremail":
				case "taggername":
					// The lambda captures the canonical name and runs only when the value is
					// evaluated, with this descriptor passed as the parent argument.
					descriptor = new PropertyValueDescriptor( this, new TextDescriptor(), parent => GetPropertyFunc( parent, memberName ), "" )
					{
						Description = description
					};

					return true;

				case "modified":
					// Modified is typed as a date-time. Every other member is text, Id included,
					// because the details store it as a string.
					descriptor = new PropertyValueDescriptor( this, new DateTimeDescriptor(), parent => GetPropertyFunc( parent, memberName ), "" )
					{
						Description = description
					};

					return true;
			}

			return false;
		}

		/// <summary>
		/// Each failed check throws a QueryException; the last two also include the parent's
		/// FullPath.
		/// </summary>
		private static ChangesetTagDetails GetParentValueAsChangesetTagProperties( IDescriptor parent, string propertyName )
		{
			var changesetTagParent = parent as ChangesetTagDescriptor;
			if ( parent == null || !( parent is ChangesetTagDescriptor ) )
			{
				throw new QueryException( "Parent is missing for property " + propertyName );
			}

			var parentObject = changesetTagParent.GetObject();
			if ( parentObject == null )
			{
				throw new QueryException( "Parent '" + parent.FullPath + "' has no value for property " + propertyName );
			}

			var changesetTagProperties = parentObject as ChangesetTagDetails;
			if ( changesetTagProperties == null )
			{
				throw new QueryException( "Parent '" + parent.FullPath + "' is the wrong type for property " + propertyName );
			}

			return changesetTagProperties;
		}

		protected object GetPropertyFunc( IDescriptor parent, string propertyName, string exceptionMessageFormatIfEmpty = null )
		{
			var changesetTagProperties = GetParentValueAsChangesetTagProperties( parent, propertyName );

			if ( !changesetTagProperties.Properties.ContainsKey( propertyName ) )
			{
				// A missing key raises ArgumentException, a different type from the QueryException
				// thrown by the parent checks above.
				throw new ArgumentException( "Property " + propertyName + " was not found on '" + parent.FullPath + "'" );
			}

			return changesetTagProperties.Properties[propertyName];
		}

		public override bool HasMembers()
		{
			return true;
		}

		/// <summary>
		/// The descriptor's own details come first; otherwise it uses the Parent's object, or null
		/// when there is no Parent.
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
		/// Returns the tag name, or an empty string when built without a DTO.
		/// </summary>
		public override object GetValue()
		{
			return _name ?? string.Empty;
		}

		public override IEnumerable<string> GetMemberNames()
		{
			var memberNames = new List<string>
			{
				"Id",
				"Message",
				"Name",
				"TaggerEmail",
				"TaggerName",
				"Modified"
			};

			return memberNames;
		}
	}
}
