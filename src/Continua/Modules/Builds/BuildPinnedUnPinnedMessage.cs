/*
 * Packages the pinning or unpinning of one build in a configuration as an IMessage, together with
 * the acting user's id, names, username, email and comment. Every value comes in through the
 * constructor, and only UserId can be changed after construction.
 */
using System;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Notification sent when a build is pinned or unpinned 
    /// </summary>
    public class BuildPinnedUnPinnedMessage : IMessage
    {
        /// <summary>
        /// Parameters map one-to-one onto the properties; configId is stored as ConfiguationId and
        /// pinUserId as UserId.
        /// </summary>
        public BuildPinnedUnPinnedMessage(Guid configId, int buildId, DateTime? pinned, Guid? pinUserId,
            string userFirstName, string userLastName, string comment, string username, string email)
        {
            ConfiguationId = configId;
            BuildId = buildId;
            Pinned = pinned;
            UserId = pinUserId;
            FirstName = userFirstName;
            LastName = userLastName;
            Comment = comment;
            Username = username;
            Email = email;
        }

        public Guid ConfiguationId { get; private set; }
        public int BuildId { get; private set; }
        public DateTime? Pinned { get; private set; }
        public Guid? UserId { get; set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public string Comment { get; private set; }
        public string Username { get; private set; }
        public string Email { get; private set; }
    }
}
