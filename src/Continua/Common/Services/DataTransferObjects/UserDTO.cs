/*
 * Models a user account as a data contract named User, holding identity, credentials, contact
 * details, LDAP sync settings, and group and property lists. Every constructor funnels into the
 * full one, which gives the object its own fresh Groups and UserProperties lists. IsGuest and
 * FullName are computed on read and not serialised. SetXmppId builds XmppId from its parts, Clone
 * makes a detached copy, and Anonymous yields a new placeholder user each time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Constants;
using Continua.Shared.Extensions;

namespace Continua.Common.Services.DataTransferObjects {
	/// <summary>
	/// Contains all properties representing a user
	/// </summary>
	[DataContract(Name = "User")]
	public class UserDTO : DataTransferObject {
		/// <summary>
		/// Creates a new empty instance of <see cref="UserDTO"/>
		/// </summary>
		public UserDTO()
			: this(Guid.Empty, null, null, null, null, null, null) {}

		/// <summary>
		/// Creates a new instance of <see cref="UserDTO"/> using user name and groups assignment
		/// </summary>
		/// <param name="userName">Name of the user</param>
		/// <param name="password">User's password</param>
		/// <param name="firstName">User's given name</param>
		/// <param name="lastName">User's family name or surname</param>
		/// <param name="email">User's email</param>
		/// <param name="groups">Groups the user is a member of</param>
		public UserDTO(string userName, string password,
			string firstName, string lastName, string email, IList<EntityDTO> groups)
			: this(Guid.Empty, userName, password, firstName, lastName, email, groups) {}

		/// <summary>
		/// Creates a new instance of <see cref="UserDTO"/> using user id and name
		/// </summary>
		public UserDTO(Guid id, string userName, string password, 
            string firstName, string lastName, string email, IEnumerable<EntityDTO> groups
		    ) {
			Id = id;
			UserName = userName;
		    Password = password;
            FirstName = firstName;
		    LastName = lastName;
		    Email = email;
            // New lists are created even when groups is passed, and the supplied items are copied
            // in, so later changes to the caller's collection do not affect this user. A null
            // groups leaves Groups empty.
            Groups = new List<EntityDTO>();
			UserProperties = new List<UserPropertyDTO>();

		    if(groups != null)
		        Groups.AddRange(groups);

		    // Both LDAP sync flags start as null rather than false, leaving the three-state bool
		    // unset.
		    SyncEmailWithLdap = null;
		    SyncNameWithLdap = null;
		}

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

		[DataMember(Order = 2)]
		public string UserName { get; set; }

		/// <summary>
		/// ConvertEmptyStringToNull = false keeps an empty password as an empty string, not null,
		/// when data annotations drive binding.
		/// </summary>
		[DataMember(Order = 3)]
		[DisplayFormat(ConvertEmptyStringToNull = false)]
        public string Password { get; set; }

		[DataMember(Order = 4)]
		public string FirstName { get; set; }

		[DataMember(Order = 5)]
		public string LastName { get; set; }

		[DataMember(Order = 6)]
		public string Email { get; set; }

		[DataMember(Order = 7)]
		public bool HtmlEmail { get; set; }

		[DataMember(Order = 8)]
		public string XmppId { get; set; }

        [DataMember(Order = 9)]
        public bool IsLdapUser { get; set; }

	    [DataMember(Order = 10)]
	    public string TemporaryPassword { get; set; }

	    [DataMember(Order = 11)]
	    public Guid PasswordResetLinkToken { get; set; }

	    [DataMember(Order = 12)]
	    public DateTime? PasswordResetExpires { get; set; }

		/// <summary>
		/// The setter is private, but the data contract serialiser can still assign it.
		/// Deserialising does not run constructors, so these lists may be null on deserialised
		/// instances.
		/// </summary>
		[DataMember(Order = 13)]
        public IList<EntityDTO> Groups { get; private set; }

		[DataMember(Order = 14)]
		public IList<UserPropertyDTO> UserProperties { get; private set; }

        [DataMember(Order = 15)]
        public bool Archived { get; set; }

		[DataMember(Order = 16)]
        public bool Enabled { get; set; }

		[DataMember(Order = 17)]
		public bool IsSystemDefined { get; set; }

		[DataMember(Order = 18)]
		public bool IsEditable { get; set; }

		[DataMember(Order = 19)]
		public bool IsDeletable { get; set; }

		[DataMember(Order = 20)]
		public bool IsMemberOfLdapAdministatorsGroup { get; set; }

		[DataMember(Order = 21)]
		public string LdapSid { get; set; }

        [DataMember(Order = 22)]
        public bool? SyncNameWithLdap { get; set; }

        [DataMember(Order = 23)]
        public bool? SyncEmailWithLdap { get; set; }

        [DataMember(Order = 24)]
        public bool IsMemberOfLinkedGroup { get; set; }

		public bool IsGuest{
			get { return Id == WellKnownID.User.Guest; }
		}


        /// <summary>
        /// Drops the space when LastName is null or whitespace: "Ada" with "Lovelace" gives "Ada
        /// Lovelace", but "Ada" with "" gives just "Ada".
        /// </summary>
        public string FullName{
            get { return string.IsNullOrWhiteSpace(LastName) ? FirstName : FirstName + " " + LastName; }
        }

		/// <summary>
		/// Builds up the XMPP ID associated with this user using supplied param. This method is mutating.
		/// </summary>
		public void SetXmppId(string xmppUserName, string xmppServer) {
			// Null parts become empty before joining, then leading and trailing '@' and spaces are
			// trimmed. ("bob", "host") gives "bob@host", ("bob", null) gives "bob", and two nulls
			// give an empty string.
			XmppId = ((xmppUserName ?? string.Empty) + "@" + (xmppServer ?? string.Empty)).Trim('@',' ');
		}

        /// <summary>
        /// The copy is built through the constructor without an id, and with a null password, so
        /// its Id is Guid.Empty and it has no password. Members not set in the initializer keep
        /// their defaults.
        /// </summary>
        public override object Clone(){
            // Each group is cloned, so editing a copied group leaves the source untouched. The
            // null check covers instances whose constructor never ran.
            var rolesClone = Groups == null ? null : Groups.Select(r => (EntityDTO)r.Clone()).ToList();
            var returnValue =
                new UserDTO(UserName, null, FirstName, LastName, Email, rolesClone)
                    {
                        Enabled = Enabled,
                        IsSystemDefined = IsSystemDefined,
                        IsEditable = IsEditable,
                        IsDeletable = IsDeletable,
                        IsLdapUser = IsLdapUser,
                        IsMemberOfLdapAdministatorsGroup = IsMemberOfLdapAdministatorsGroup,
                        LdapSid = LdapSid,
                        PasswordResetLinkToken = PasswordResetLinkToken,
                        PasswordResetExpires = PasswordResetExpires,
                        SyncNameWithLdap = SyncNameWithLdap,
                        SyncEmailWithLdap = SyncEmailWithLdap,
                        IsMemberOfLinkedGroup = IsMemberOfLinkedGroup
                    };

            // ToList gives the copy its own list, but the UserPropertyDTO items themselves are
            // shared with the source.
            if (UserProperties != null)
            {
                returnValue.UserProperties = UserProperties.ToList();                
            }

            return returnValue;
        }
		
        /// <summary>
        /// An instance of UserDTO representing the anonymous user
        /// </summary>
		public static UserDTO Anonymous{
			get {
				// A new instance is returned on each read, so changes to one never reach the next.
				// Its FullName comes out as "Anony mous".
				return new UserDTO(WellKnownID.User.Anonymous, "Anonymous", string.Empty, "Anony", "mous", string.Empty, null);
			}
		}
	}
}
