namespace Continua.Modules.Builds.Common.Enums {
    /// <summary>
    /// Defines a format in which an entity is exported.
    /// </summary>
    public enum ExportFormat {
        /// <summary>
        /// YAML format.
        /// </summary>
        Yaml,

        /// <summary>
        /// JSON format.
        /// </summary>
        Json
    }
}
