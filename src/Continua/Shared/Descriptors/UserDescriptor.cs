/*
 * Exposes a user's name parts and email address as text members, with the username also passed to
 * the StringValueDescriptor base; each member lookup wraps the stored field in a new
 * TextDescriptor, turning null into an empty string.
 */
using System.Collections.Generic;

namespace Continua.Shared.Descriptors
{
    public class UserDescriptor : StringValueDescriptor
    {
        private readonly string _userName;
        private readonly string _firstName;
        private readonly string _lastName;
        private readonly string _emailAddress;
        private readonly string _fullName;

        public UserDescriptor(string userName) : this(userName, null, null, null, null) { }
        
        public UserDescriptor(string userName, string fullName, string firstName, string lastName, string emailAddress) : base(userName)
        {
            _userName = userName;
            _firstName = firstName;
            _lastName = lastName;
            _emailAddress = emailAddress;
            // An explicit full name wins; otherwise first and last names are joined with a space,
            // so "X" and "Y" give "X Y", and a blank last name gives the first name alone,
            // possibly null.
            _fullName = fullName ?? (string.IsNullOrWhiteSpace(lastName) ? firstName : $"{firstName} {lastName}");
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;
            // A null name throws NullReferenceException here rather than returning false.
            switch (name.ToLowerInvariant())
            {
                case "username":
                    descriptor = new TextDescriptor(_userName ?? string.Empty);
                    descriptor.Description = "The Continua CI username for the user";
                    return true;

                case "fullname":
                    descriptor = new TextDescriptor(_fullName ?? string.Empty);
                    descriptor.Description = "The full name of the user (a concatenation of FirstName and LastName)";
                    return true;

                case "firstname":
                    descriptor = new TextDescriptor(_firstName ?? string.Empty);
                    descriptor.Description = "The first name of the user";
                    return true;

                case "lastname":
                    descriptor = new TextDescriptor(_lastName ?? string.Empty);
                    descriptor.Description = "The last name of the user";
                    return true;

                case "emailaddress":
                    descriptor = new TextDescriptor(_emailAddress ?? string.Empty);
                    descriptor.Description = "The email address of the user";
                    return true;
                
                // Always resolves to empty text and sets no description.
                case "xmppid":
                    descriptor = new TextDescriptor(string.Empty);
                    return true;

                default:
                    return false;
            }
        }

        public override bool HasMembers()
        {
            return true;
        }
         
        /// <summary>
        /// Lists the members with descriptions, in alphabetical order.
        /// </summary>
        public override IEnumerable<string> GetMemberNames()
        {
            return new[]
            {
                "EmailAddress",
                "FirstName",
                "FullName",
                "LastName",
                "UserName"
            };
        }
    }
}
