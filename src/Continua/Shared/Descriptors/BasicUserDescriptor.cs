/*
 * A user descriptor built from only a user name and optional first and last names. It passes null
 * for the other two base arguments and advertises only four members.
 */
using System.Collections.Generic;

namespace Continua.Shared.Descriptors
{
    public class BasicUserDescriptor : UserDescriptor
    {
        #region Constructors

        public BasicUserDescriptor(string userName) : this(userName, null, null) { }

        public BasicUserDescriptor(string userName, string firstName, string lastName) : base(userName, null,
            firstName, lastName, null) { }

        #endregion

        #region Overrides of UserDescriptor

        public override IEnumerable<string> GetMemberNames()
        {
            return new[] { "FirstName", "FullName", "LastName", "UserName" };
        }
        #endregion
    }
}
