using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The build page: the build, its issues, and from how many changesets on they are loaded
    /// as the page scrolls.
    /// </summary>
    public class BuildModel
    {
        public BuildDTO Build { get; set; }

        public IEnumerable<IssueDTO> Issues { get; set; }

        public int Threshold { get; set; }
    }
}
