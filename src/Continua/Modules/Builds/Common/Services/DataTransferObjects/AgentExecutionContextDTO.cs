/*
 * Gathers into one data contract a build with its configuration, project, stage and repositories,
 * plus transport details, agent properties, workspace rules, logging switches, a server time
 * offset, host details, shelved hash lists, message patterns and several limits. The constructor
 * creates empty lists for the repositories, properties, both rule sets and the three hash lists.
 * It does not create the two message-pattern lists, so those stay null until a caller sets them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;


namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class AgentExecutionContextDTO : Continua.DTO.DataTransferObject
  {
    public AgentExecutionContextDTO()
    {
      BuildRepositories = new List<BuildRepositoryDTO>();
      AgentProperties = new List<PropertyDTO>();
      WorkspaceRules = new List<WorkspaceRuleDTO>();
      WorkspaceRepositoryRules = new List<WorkspaceRuleDTO>();
      ShelvedTestHashs = new List<int>();
      ShelvedFixtureHashs = new List<int>();
      ShelvedNamespaceHashs = new List<int>();
    }

    [DataMember(Order = 1)]
    public BuildDTO Build { get; set; }

    [DataMember(Order = 2)]
    public ConfigurationDTO Configuration { get; set; }

    [DataMember(Order = 3)]
    public ProjectDTO Project { get; set; }

    [DataMember(Order = 4)]
    public IList<BuildRepositoryDTO> BuildRepositories { get; set; }

    [DataMember(Order = 5)]
    public TransportContextDTO TransportContext { get; set; }
    
    [DataMember(Order = 6)]
    public IList<PropertyDTO> AgentProperties { get; set; }

    [DataMember(Order = 7)]
    public StageDTO Stage { get; set; }

    [DataMember(Order = 8)]
    public IList<WorkspaceRuleDTO> WorkspaceRules { get; set; }

    [DataMember(Order = 9)]
    public IList<WorkspaceRuleDTO> WorkspaceRepositoryRules { get; set; }

    [DataMember(Order = 10)]
    public bool LogWorkspaceFiles { get; set; }

    [DataMember(Order = 11)]
    public bool LogRepositoryFiles { get; set; }

    /// <summary>
    /// A public field rather than a property; DataMember applies to fields as well, so it is still
    /// part of the contract.
    /// </summary>
    [DataMember(Order = 12)]
    public long ServerTimeOffset;

    [DataMember(Order = 13)]
    public string HostUrl { get; set; }

    /// <summary>
    /// Order skips 14; the numbers only set relative order, so the gap does not change member
    /// sequence.
    /// </summary>
    [DataMember(Order = 15)]
    public string HostName { get; set; }

    [DataMember(Order = 16 )]
    public IList<int> ShelvedTestHashs { get; set; }

    [DataMember(Order = 17 )]
    public IList<int> ShelvedFixtureHashs { get; set; }

    [DataMember(Order = 18 )]
    public IList<int> ShelvedNamespaceHashs { get; set; }

    /// <summary>
    /// Not created by the constructor, so it must be assigned or checked for null before entries
    /// are added.
    /// </summary>
    [DataMember(Order=19)]
    public IList<MessagePattern> ErrorMessagePatterns { get; set; }

    [DataMember(Order=20)]
    public IList<MessagePattern> WarningMessagePatterns { get; set; }

    [DataMember(Order=21)]
    public int MaxEnvironmentVariableLength { get; set; }

    [DataMember(Order=22)]
    public ResultFlag RegisterArtifactsForResults { get; set; }

    /// <summary>
    /// A whole number of seconds; nothing here bounds it, so zero or negative values pass through
    /// unchanged.
    /// </summary>
    [DataMember( Order = 23 )]
    public int StopGracePeriodSeconds { get; set; }
  }
}
