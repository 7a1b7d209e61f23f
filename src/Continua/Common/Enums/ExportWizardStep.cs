namespace Continua.Common.Enums {

    /// <summary>
    /// Indicates a step in the export wizard.
    /// </summary>
    public enum ExportWizardStep {

        /// <summary>
        /// The configurations step.
        /// </summary>
        Configurations = 1,

        /// <summary>
        /// The repositories step.
        /// </summary>
        Repositories,

        /// <summary>
        /// The variables step.
        /// </summary>
        Variables,

        /// <summary>
        /// The shared resources step.
        /// </summary>
        SharedResources,

        /// <summary>
        /// The file details step.
        /// </summary>
        FileDetails
    }
}
