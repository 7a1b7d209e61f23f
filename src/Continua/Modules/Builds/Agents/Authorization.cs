using System;
using Continua.Core.Entities;

namespace Continua.Modules.Builds.Agents
{
    /// <summary>
    /// Entity used to represent an authorization to a Agent from a user.
    /// </summary>
    public class Authorization
    {
        /// <summary>
        /// Stamps the authorization with the current UTC time; loaded entities overwrite it.
        /// </summary>
        public Authorization()
        {
            Date = DateTime.UtcNow;
        }

        public Authorization(User user)
            : this()
        {
            User = user;
        }

        public virtual Guid Id { get; set; }

        public virtual User User { get; set; }

        public virtual DateTime Date { get; set; }
    }
}
