using System;
using Continua.Core.Entities;

namespace Continua.Comments
{
    /// <summary>
    /// A user's comment on a build; stored as a component of the build, told apart by its Hash.
    /// </summary>
    public class Comment
    {
        protected Comment()
        {
        }

        public Comment(User user, string message)
        {
            User = user;
            Message = message;
            PostDate = DateTime.UtcNow;
            Hash = Guid.NewGuid().ToString("N");
        }

        public virtual string Hash { get; set; }
        public virtual User User { get; set; }
        public virtual DateTime PostDate { get; set; }
        public virtual DateTime? LastEditedDate { get; set; }
        public virtual User LastEditedBy { get; set; }
        public virtual string Message { get; set; }
    }
}
