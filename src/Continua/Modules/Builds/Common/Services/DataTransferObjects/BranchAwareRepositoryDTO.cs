/*
 * Describes a repository by id and name, with its default branch, that branch's display name and a
 * branch count, as a data contract.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BranchAwareRepositoryDTO : Continua.DTO.DataTransferObject
  {
    /// <summary>
    /// Sets BranchCount to zero explicitly, which matches the int default; other members keep their
    /// defaults.
    /// </summary>
    public BranchAwareRepositoryDTO()
    {
      BranchCount = 0;
    }

    /// <summary>
    /// Does not chain to the parameterless constructor and sets every member; the display name is
    /// the fourth argument though it is the fifth member.
    /// </summary>
    public BranchAwareRepositoryDTO( Guid id, string name, string defaultBranch, string defaultBranchDisplayName, int branchCount )
    {
      Id = id;
      Name = name;
      DefaultBranch = defaultBranch;
      BranchCount = branchCount;
      DefaultBranchDisplayName = defaultBranchDisplayName;
    }

    [DataMember(Order = 1)]
    public Guid Id { get; set; }

    [DataMember(Order = 2)]
    public string Name { get; set; }

    [DataMember(Order = 3)]
    public string DefaultBranch { get; set; }

    [DataMember(Order = 4)]
    public int BranchCount { get; set; }

    [DataMember(Order=5)]
    public string DefaultBranchDisplayName { get; set;}
  }
}
