using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Web.Builds.Enums;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The import wizard at one step: the user's selections, and why the step was refused if it
    /// was.
    /// </summary>
    public class ImportDetailsModel
    {
        public ImportSelectionDTO Selections { get; set; }

        public ImportWizardStep CurrentStep { get; set; }

        public string ValidationMessage { get; set; }
    }
}
