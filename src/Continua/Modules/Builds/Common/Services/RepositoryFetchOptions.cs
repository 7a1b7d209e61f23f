/*
 * Carries project and configuration ids, a flag to ignore the fetch type, a fetch type, a
 * configuration name and a slug as a data contract.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Continua.Modules.Builds.Common.Services;

namespace Continua.Modules.Builds.Common.Services
{
  [DataContract]
  public class RepositoryFetchOptions
  {
    [DataMember(Order=1)]
    public Guid ProjectId { get; set; }

    [DataMember(Order=2)]
    public Guid ConfigurationId { get; set; }

    [DataMember(Order=3)]
    public bool IgnoreFetchType { get; set; }

    [DataMember(Order=4)]
    public FetchType Type { get; set; }

    [DataMember(Order=5)]
    public string ConfigName { get; set; }

    [DataMember(Order=6)]
    public string Slug { get; set; }

    /// <summary>
    /// Values run from 0 to 4; Any is 0, which is also what Type holds when never set.
    /// </summary>
    [Serializable]
    [Flags]
    public enum FetchType
    {
      Any = 0,
      Global = 1,
      Project = 2,
      Configuration = 3,
      Stage = 4,
    }
  }
}
