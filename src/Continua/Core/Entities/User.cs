using System;

namespace Continua.Core.Entities
{
    /// <summary>
    /// A user of the server.
    /// </summary>
    public class User : SecurityEntity
    {
        /// <summary>
        /// The user that sessions run as when nobody has signed in.
        /// </summary>
        public static readonly User Anonymous = new User { Id = Shared.Constants.WellKnownID.User.Anonymous, UserName = "anonymous", FirstName = "Anonymous" };

        /// <summary>
        /// The server's own user, that system sessions run as.
        /// </summary>
        public virtual bool IsSystem { get; set; }

        public virtual string UserName { get; set; }
        public virtual string FirstName { get; set; }
        public virtual string LastName { get; set; }
        public virtual string Email { get; set; }

        /// <summary>
        /// The password hashed with the configured salt (StringExtensions.Hash); null for users
        /// that cannot sign in with a password, such as the guest.
        /// </summary>
        public virtual string Password { get; set; }

        public virtual bool Enabled { get; set; } = true;

        public virtual string Name => UserName;

        public virtual string FullName => string.IsNullOrWhiteSpace(FirstName + LastName) ? UserName : (FirstName + " " + LastName).Trim();
    }
}
