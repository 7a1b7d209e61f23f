/*
 * Describes a build event handler: its plug-in, the expression conditions that gate it, state
 * flags, timestamps, run order and clone id. It is serialized under the contract name
 * "BuildEventHandler". Both constructors start EventConditions as an empty list. Clone produces a
 * new handler that keeps only the name, description and a copy of the plug-in.
 */
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;
using Continua.Plugins.DTO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract(Name = "BuildEventHandler")]
  public class BuildEventHandlerDTO : DataTransferObject
  {
    public BuildEventHandlerDTO()
    {
      this.EventConditions = new List<ExpressionDTO>();
    }

    public BuildEventHandlerDTO(string name, string description, PlugInDTO plugInDTO)
      : this()
    {
      this.Name = name;
      this.Description = description;
      this.PlugIn = plugInDTO;
    }

    /// <summary>
    /// With EmitDefaultValue false, Id is left out of the output when it is Guid.Empty.
    /// LastExecuted and LastModified are likewise left out when null.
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

    [DataMember(IsRequired = false, Order = 6)]
    public string BuildEventDescription { get; set; }

    [DataMember(IsRequired = false, Order = 7)]
    public string BuildStatusDescription { get; set; }

    [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 8)]
    public DateTime? LastExecuted { get; set; }

    [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 9)]
    public DateTime? LastModified { get; set; }

    [DataMember(Order = 10)]
    public PlugInDTO PlugIn { get; set; }

    [DataMember(Order = 11)]
    public EntityDTO Configuration { get; set; }

    [DataMember(IsRequired = false, Order = 12)]
    public bool Archived { get; set; }

    /// <summary>
    /// RunOrder and CloneId are marked required, so the data-contract serializer rejects incoming
    /// data that lacks either one.
    /// </summary>
    [DataMember(IsRequired = true, Order = 13)]
    public int RunOrder { get; set; }

    [DataMember(IsRequired = true, Order = 14)]
    public Guid CloneId { get; set; }

    [DataMember(Order = 15)]
    public IList<ExpressionDTO> EventConditions { get; set; }

    /// <summary>
    /// Copies only Name, Description and a clone of PlugIn, and a null PlugIn stays null. Id,
    /// flags, dates, Configuration, RunOrder and CloneId fall back to defaults, and EventConditions
    /// starts empty instead of copying the source conditions.
    /// </summary>
    public override object Clone()
    {
      return new BuildEventHandlerDTO(this.Name, this.Description, this.PlugIn == null ? null : (PlugInDTO) this.PlugIn.Clone());
    }
  }
}
