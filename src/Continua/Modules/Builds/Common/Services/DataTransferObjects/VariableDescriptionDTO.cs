/*
 * Describes a namespaced variable, the configurations it appears in and whether it relates to a
 * project, under the contract name VariableDescription.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract(Name = "VariableDescription")]
  public class VariableDescriptionDTO : NamespacedEntityDTO
  {
    public VariableDescriptionDTO() : base()
    {
      Configurations = new List<NamedEntityDTO>();
    }

    /// <summary>
    /// Only Id, Name and NameSpace are copied from the source; Configurations is the empty list
    /// from the chained constructor.
    /// </summary>
    public VariableDescriptionDTO(NamespacedEntityDTO variable) : this()
    {
      Id = variable.Id;
      Name = variable.Name;
      NameSpace = variable.NameSpace;
    }

    [DataMember(Order = 4)]
    public List<NamedEntityDTO> Configurations { get; set; }

    [DataMember(Order = 5)]
    public bool IsRelatedToProject { get; set; }
  }
}
