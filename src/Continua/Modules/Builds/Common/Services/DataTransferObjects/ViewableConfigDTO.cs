/*
 * Serializable configuration summary for listing: id, name, sort code, owning project reference
 * and an enabled flag. The constructor sets nothing, so Enabled starts false.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class ViewableConfigDTO : DataTransferObject
  {
    public ViewableConfigDTO()
    {
    }

    [DataMember(Order = 1)]
    public Guid Id { get; set; }

    [DataMember(Order = 2)]
    public string Name { get; set; }

    [DataMember(Order = 3)]
    public string SortCode { get; set; }

    [DataMember(Order = 4)]
    public EntityDTO Project { get; set; }

    [DataMember(Order = 5)]
    public bool Enabled { get; set; }
  }
}
