/*
 * A user principal under the contract name PrincipalUser, holding an id, login, name parts, email,
 * LDAP and enabled flags, and user properties. Every constructor ends in the five-argument one, so
 * UserProperties always starts as a fresh empty list. The Guest and Anonymous identities are
 * recognised by well-known ids.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Constants;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract(Name="PrincipalUser")]
    public class PrincipalUserDTO : DataTransferObject
    {
        /// <summary>
        /// Passes Guid.Empty and nulls, so FullName returns null on a default instance.
        /// </summary>
        public PrincipalUserDTO()
            : this(Guid.Empty, null, null, null, null)
        {
        }

        public PrincipalUserDTO(string userName, string firstName, string lastName, string email)
            : this(Guid.Empty, userName, firstName, lastName, email)
        {

        }

        public PrincipalUserDTO(Guid id, string userName, string firstName, string lastName, string email)
        {
            Id = id;
            UserName = userName;
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            UserProperties = new List<UserPropertyDTO>();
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
        public string Email { get; set; }

        [DataMember(Order = 6)]
        public bool IsLdapUser { get; set; }

        [DataMember(Order = 7)]
        public IList<UserPropertyDTO> UserProperties { get; private set; }

        [DataMember(Order = 8)]
        public bool Enabled { get; set; }

        /// <summary>
        /// Only Id is compared with the well-known guest id. The names play no part.
        /// </summary>
        public bool IsGuest
        {
            get
            {
                return Id == WellKnownID.User.Guest;
            }
        }

        /// <summary>
        /// A null, empty or whitespace last name returns FirstName alone. Otherwise a single space
        /// joins the two, so "Jo" and "Lee" give "Jo Lee".
        /// </summary>
        public string FullName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(LastName))
                    return FirstName;
                else
                    return FirstName + " " + LastName;
            }
        }

        /// <summary>
        /// The copy gets Guid.Empty as its id, false for IsLdapUser and Enabled, and an empty
        /// property list.
        /// </summary>
        public override object Clone()
        {
            return new PrincipalUserDTO(UserName, FirstName, LastName, Email);
        }

        /// <summary>
        /// Builds a new instance on every read, using the well-known anonymous id and empty user
        /// name and email. FullName yields "Anony mous".
        /// </summary>
        public static PrincipalUserDTO Anonymous
        {
            get
            {
                return new PrincipalUserDTO(
                    WellKnownID.User.Anonymous,
                    "",
                    "Anony",
                    "mous",
                    ""
                );
            }
        }
    }
}
