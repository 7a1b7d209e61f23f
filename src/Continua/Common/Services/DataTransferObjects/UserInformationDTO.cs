/*
 * Holds a small set of a user's identity and contact fields for transfer. It uses the
 * data-contract name User, like UserDTO, but has no credentials, groups or flags. Unlike UserDTO,
 * FullName here is a stored member, not a derived one.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects {
    [DataContract(Name = "User")]
    public class UserInformationDTO : DataTransferObject {
        public UserInformationDTO()
            : this(Guid.Empty, null, null, null, null, null, null) {}

        /// <summary>
        /// Note the argument order: fullName comes second, before firstName and lastName. This
        /// overload sets Id to Guid.Empty.
        /// </summary>
        public UserInformationDTO(string userName, string fullName, string firstName, string lastName, string emailAddress, string xmppId)
            : this(Guid.Empty, userName, fullName, firstName, lastName, emailAddress, xmppId) {}

        public UserInformationDTO(Guid id, string userName, string fullName, string firstName, string lastName, string emailAddress, string xmppId
		    ) {
            Id = id;
            UserName = userName;
            FirstName = firstName;
            LastName = lastName;
            EmailAddress = emailAddress;
            FullName = fullName;
            XmppId = xmppId;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public string UserName { get; set; }

        [DataMember(Order = 3)]
        public string FirstName { get; set; }

        [DataMember(Order = 4)]
        public string LastName { get; set; }

        [DataMember(Order = 5)]
        public string EmailAddress { get; set; }

        [DataMember(Order = 6)]
        public string XmppId { get; set; }

        [DataMember(Order = 7)]
        public string FullName { get; set; }

        /// <summary>
        /// The copy goes through the id-less constructor, so its Id is Guid.Empty.
        /// </summary>
        public override object Clone() {
            return new UserInformationDTO(UserName, FullName, FirstName, LastName, EmailAddress, XmppId);
        }
    }
}
