using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Constants;

namespace Continua.Common.Services.DataTransferObjects {
	/// <summary>
	/// Serialisable principal for WCF
	/// </summary>
	[DataContract]
	public class UserPrincipalDTO : DataTransferObject {
		/// <summary>
		/// Construct a new instance of <see cref="UserPrincipalDTO"/>
		/// </summary>
		public UserPrincipalDTO()
			: this(new PrincipalUserDTO(), new List<PermissionDTO>()) {}

		/// <summary>
		/// Construct a new instance of <see cref="UserPrincipalDTO"/> with specified user and permissions
		/// </summary>
		public UserPrincipalDTO(PrincipalUserDTO user, IList<PermissionDTO> permissions) {
            // The caller's list is stored as given, not copied, so outside changes to it stay
            // visible and null is accepted.
            User = user;
            Permissions = permissions;
		}

		/// <summary>
		/// User specified by this Principal
		/// </summary>
        [DataMember(Order = 1)]
		public PrincipalUserDTO User { get; set; }

		/// <summary>
		/// Permissions available to user
		/// </summary>
        [DataMember(Order = 2)]
		public IList<PermissionDTO> Permissions { get; set; }

		/// <summary>
		/// Get an empty <see cref="UserPrincipalDTO"/> that does not have any permission
		/// </summary>
        public static UserPrincipalDTO Empty{
			get {
                // A new anonymous principal with an empty permission list on each access, so
                // changes to one never carry over to another.
                return new UserPrincipalDTO(new PrincipalUserDTO(WellKnownID.User.Anonymous, "Anonymous", "Anonymous", string.Empty, string.Empty), new List<PermissionDTO>());
			}
		}
	}
}
