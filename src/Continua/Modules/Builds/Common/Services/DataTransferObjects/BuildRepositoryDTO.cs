/*
 * Extends RepositoryDTO with a repository's details for one build: cached revision, branch and its
 * display name, owning build id, tag, raw and normalised URL, repository type, the latest branch
 * tag and the number of commits since it. Member orders here run from 21 to 31.
 */
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BuildRepositoryDTO : RepositoryDTO
  {
    [DataMember(Order = 21)]
    public string CacheRevision { get; set; }

    [DataMember(Order = 22)]
    public string Branch { get; set; }

    [DataMember(Order = 23)]
    public int BuildId { get; set; }

    [DataMember(Order = 24)]
    public string PropertyNamespace { get; set; }

    [DataMember(Order = 25)]
    public string BranchDisplayName { get; set; }

    [DataMember(Order = 26)]
    public string TagName { get; set; }

    [DataMember(Order = 27)]
    public string RepositoryUrl { get; set; }

    [DataMember(Order = 28)]
    public string RepositoryType { get; set; }

    [DataMember(Order = 29)]
    public string NormalisedRepositoryUrl { get; set; }

    [DataMember(Order = 30)]
    public ChangesetTagDTO LatestBranchTag { get; set; }

    [DataMember(Order = 31)]
    public int CommitsSinceLatestBranchTag { get; set; }
  }
}
