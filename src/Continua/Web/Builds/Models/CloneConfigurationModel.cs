using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The clone configuration dialog: the repositories the configuration uses and the projects it
    /// may be cloned into.
    /// </summary>
    public class CloneConfigurationModel
    {
        public IList<EntityDTO> Repositories { get; set; }

        public IList<EntityDTO> ProjectRepositories { get; set; }

        public SecurableEntityDTO CurrentProject { get; set; }

        public IList<EntityDTO> OtherProjects { get; set; }
    }
}
