/*
 * Holds a cleanup policy: its id, optional project and configuration scope with a project slug,
 * the hour to run, the on-complete workspace cleanup flags, two lists of overridden policy
 * entities and the rules.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BuildCleanupPolicyDTO : Continua.DTO.DataTransferObject
  {
    /// <summary>
    /// Creates no lists, so both override lists and Rules are null until assigned.
    /// </summary>
    public BuildCleanupPolicyDTO()
    {
    }

    public BuildCleanupPolicyDTO( Guid id )
    {
      Id = id;
    }

    [DataMember( Order=1 )]
    public Guid Id { get; set; }

    [DataMember( Order=2 )]
    public Guid? ProjectId { get; set; }

    [DataMember( Order=3 )]
    public string ProjectSlug { get; set; }

    [DataMember( Order=4 )]
    public Guid? ConfigurationId { get; set; }

    [DataMember( Order=11 )]
    public int HourToExecute { get; set; }

    [DataMember( Order=12 )]
    public AgentWorkspaceCleanupFlags OnBuildCompleteCleanupOptions { get; set; }

    [DataMember( Order=13 )]
    public IList<EntityDTO> OverriddenProjectPolicies { get; set; }

    [DataMember( Order=14 )]
    public IList<EntityDTO> OverriddenConfigurationPolicies { get; set; }

    [DataMember( Order=15 )]
    public IList<BuildCleanupPolicyRuleDTO> Rules { get; set; }

    /// <summary>
    /// Has no DataMember attribute, so the data contract serializer leaves it out and it arrives
    /// null on the receiving side.
    /// </summary>
    public bool? Override { get; set; }
  }
}
