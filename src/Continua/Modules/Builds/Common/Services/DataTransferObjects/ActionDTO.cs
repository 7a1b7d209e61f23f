/*
 * Holds one action's id, names, type name, child flag, executions and optional timestamp as a data
 * contract serialized in Order sequence.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class ActionDTO : Continua.DTO.DataTransferObject
  {
    public ActionDTO()
    {
      Executions = new List<ExecutionDTO>();
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so Executions is an empty list here too, not
    /// null.
    /// </summary>
    public ActionDTO(Guid id, string name) : this()
    {
      Id = id;
      Name = name;

    }

    [DataMember(Order = 1)]
    public Guid Id { get; set; }

    [DataMember(Order = 2)]
    public string Name { get; set; }

    [DataMember(Order = 3)]
    public string NameEx { get; set; }

    [DataMember(Order = 4)]
    public string TypeName { get; set; }

    [DataMember(Order = 5)]
    public bool HasChildren { get; set; }

    [DataMember(Order = 6)]
    public IList<ExecutionDTO> Executions { get; set; }

    /// <summary>
    /// Nullable, and neither constructor sets it, so it stays null until assigned.
    /// </summary>
    [DataMember(Order = 7)]
    public DateTime? TimeStamp { get; set; }
  }
}
