namespace Continua.Common.Enums {

    /// <summary>
    /// Indicates which step to go to in the export wizard.
    /// </summary>
    public enum ExportWizardStepDirection {

        /// <summary>
        /// Go back to the previous step.
        /// </summary>
        Prev,

        /// <summary>
        /// Continue to the next step.
        /// </summary>
        Next
    }
}
