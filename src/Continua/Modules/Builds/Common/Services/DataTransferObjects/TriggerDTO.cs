/*
 * Serializable trigger definition under the contract name Trigger. It holds identity, enablement,
 * priority, plug-in, target configuration and project, variable overrides, repository branch
 * mappings and trigger conditions. The parameterless constructor sets Normal priority and empty
 * branch and condition collections, and the named constructor chains to it first. Clone builds a
 * new trigger from name, description and a cloned plug-in only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.DTO;
using Continua.Plugins.DTO;
using Continua.Modules.Builds.Enums;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract(Name = "Trigger")]
  public class TriggerDTO : DataTransferObject
  {
    public TriggerDTO()
    {
      // Priority is IsRequired and gets Normal here, because the enum's default value would be
      // Low.
      Priority = BuildPriority.Normal;
      // OverriddenVariables is not set by either constructor and stays null until assigned.
      RepoBranches = new Dictionary<string, string>();
      TriggerConditions = new List<ExpressionDTO>();
    }

    public TriggerDTO(string name, string description, PlugInDTO plugInDTO) : this()
    {
      Name = name;
      Description = description;
      PlugIn = plugInDTO;
    }

    /// <summary>
    /// With EmitDefaultValue false, an empty Guid is left out of the serialized output.
    /// </summary>
    [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
    public Guid Id { get; set; }

    [DataMember(Order = 2)]
    public string Name { get; set; }

    [DataMember(IsRequired = false, Order = 3)]
    public string Description { get; set; }

    [DataMember(IsRequired = false, Order = 4)]
    public bool Deleted { get; set; }

    [DataMember(IsRequired = false, Order = 5)]
    public bool Enabled { get; set; }

    [DataMember(Order = 6, IsRequired = true)]
    public BuildPriority Priority { get; set; }

    [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 7)]
    public DateTime? LastExecuted { get; set; }

    [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 8)]
    public DateTime? LastModified { get; set; }

    [DataMember(Order = 9)]
    public PlugInDTO PlugIn { get; set; }

    [DataMember(Order = 10)]
    public EntityDTO Configuration { get; set; }

    [DataMember(Order = 11)]
    public Dictionary<string, string> OverriddenVariables { get; set; }

    [DataMember(Order = 12)]
    public bool ForceRepositoryCheck { get; set; }

    /// <summary>
    /// Order jumps from 12 to 14; data-contract ordering only needs rising numbers, so the gap is
    /// allowed.
    /// </summary>
    [DataMember(Order = 14)]
    public Dictionary<string, string> RepoBranches { get; set; }

    [DataMember(Order = 15)]
    public bool OverrideRepositoryBranchMappings { get; set; }

    [DataMember(Order = 16)]
    public IList<ExpressionDTO> TriggerConditions { get; set; }

    [DataMember(Order = 17)]
    public TrueFalseDefault AccumulateChangesets { get; set; }

    [DataMember(Order = 18)]
    public EntityDTO Project { get; set; }

    /// <summary>
    /// The copy goes through the named constructor, so it has an empty Id and constructor defaults
    /// for the rest: Enabled false, Normal priority, empty branch map and conditions, and null
    /// Configuration and Project.
    /// </summary>
    public override object Clone()
    {
      // A null plug-in stays null; otherwise the plug-in's own Clone is used and its result cast
      // back.
      var plugin = PlugIn == null ? null : (PlugInDTO) PlugIn.Clone();

      return new TriggerDTO(Name, Description, plugin);
    }
  }
}
