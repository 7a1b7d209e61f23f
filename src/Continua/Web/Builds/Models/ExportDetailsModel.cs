using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Web.Builds.Enums;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The export wizard at one step: the user's selections and what the step offers.
    /// </summary>
    public class ExportDetailsModel
    {
        public ExportSelectionDTO Selections { get; set; }

        public ExportWizardStep CurrentStep { get; set; }

        public IList<EntityModelForImport> Projects { get; set; }

        public IList<EntityModelForImport> Configurations { get; set; }

        public IList<RepositoryScopeDTO> Repositories { get; set; }

        public IList<VariableDescriptionDTO> Variables { get; set; }

        public IList<SharedResourceDescriptionDTO> SharedResources { get; set; }

        /// <summary>
        /// Whether items owned by the project itself may be exported.
        /// </summary>
        public bool CanExportProjectItems { get; set; }
    }
}
