namespace Continua.Common.Enums {

    /// <summary>
    /// Enumerates status for <see cref="Entities.Publisher"/> service.
    /// </summary>
    public enum PublisherStatus {

        /// <summary>
        /// Indicates  the service is enabled.
        /// </summary>
        Enabled,
        
        /// <summary>
        /// Indicates  the service is disabled.
        /// </summary>
        Disabled,

        /// <summary>
        /// Indicates  the service is only available for rooms and channels
        /// with correct connection string.
        /// </summary>
        RoomsAndChannelsOnly,

        /// <summary>
        /// Indicates  the service is only available for users and groups
        /// with correct connection string.
        /// </summary>
        UsersAndGroupsOnly,

        /// <summary>
        /// Indicates the publisher including connection string is not found.
        /// </summary>
        NotFound
    }
}
