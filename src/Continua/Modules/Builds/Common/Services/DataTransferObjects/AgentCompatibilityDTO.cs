/*
 * Pairs a registered agent with a project, configuration and stage, plus an AgentCompatibility
 * value and two lists of message strings, as a data contract that, unlike its neighbours, has no
 * base class.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Continua.Modules.Builds.Common.Agents;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class AgentCompatibilityDTO
  {
    /// <summary>
    /// Only the two message lists are created; Agent, Project, Configuration and Stage stay null,
    /// and Compatibility keeps its type's default until assigned.
    /// </summary>
    public AgentCompatibilityDTO()
    {
      RequirementsMessages = new List<string>();
      ConditionsMessages = new List<string>();
    }

    [DataMember(Order = 1)]
    public RegisteredAgentSlimDTO Agent { get; set; }

    [DataMember(Order = 2)]
    public EntityDTO Project { get; set; }

    [DataMember(Order = 3)]
    public EntityDTO Configuration { get; set; }

    [DataMember(Order = 4)]
    public EntityDTO Stage { get; set; }

    [DataMember(Order = 5)]
    public AgentCompatibility Compatibility { get; set; }

    [DataMember(Order = 6)]
    public IList<string> RequirementsMessages { get; set; }

    [DataMember(Order = 7)]
    public IList<string> ConditionsMessages { get; set; }
  }
}
