using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// What to fetch with a build summary, and how its unit tests are viewed.
    /// </summary>
    [DataContract]
    public class BuildSummaryFetchOptions
    {
        [DataMember(Order = 1)]
        public BuildSummaryFetchType FetchType { get; set; }

        [DataMember(Order = 2)]
        public UnitTestType UnitTestViewType { get; set; }
    }
}
