namespace Continua.Common.Enums {

    /// <summary>
    /// Indicates the type of service endpoints to create.
    /// </summary>
    public enum ServiceEndpointOptions {

        /// <summary>
        /// Default endpoint with the WCF XML serializer turned on
        /// </summary>
        Default,

        /// <summary>
        /// Streamed WCF endpoint accepting large messages with the WCF XML serializer turned on
        /// </summary>
        Streamed,

        /// <summary>
        /// Default WCF endpoint using protobuf-net serializer
        /// </summary>
        ProtoBuf,

        /// <summary>
        /// The endpoints' standard behaviour: access to the repository but not to the settings
        /// </summary>
        AllowAccessToRepositoryButNotToSettings
    }
}
