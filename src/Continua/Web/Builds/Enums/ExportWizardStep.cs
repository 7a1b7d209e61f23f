/*
 * Numbers the export wizard's pages in the order they are shown.
 */
namespace Continua.Web.Builds.Enums
{
    public enum ExportWizardStep
    {
        /// <summary>
        /// Starting at 1 makes the later steps 2 through 6, so Finished is 6.
        /// </summary>
        Configurations = 1,
        Repositories,
        Variables,
        SharedResources,
        FileDetails,
        Finished
    }
}
