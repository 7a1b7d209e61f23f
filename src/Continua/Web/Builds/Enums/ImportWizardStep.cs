/*
 * Numbers the import wizard's pages in the order they are shown.
 */
namespace Continua.Web.Builds.Enums
{
    public enum ImportWizardStep
    {
        /// <summary>
        /// Starting at 1 makes the later steps 2 through 8, so Finished is 8.
        /// </summary>
        FileAndProjectDetails = 1,
        Configurations,
        Repositories,
        Variables,
        SharedResources,
        IssueConnectors,
        Options,
        Finished
    }
}
