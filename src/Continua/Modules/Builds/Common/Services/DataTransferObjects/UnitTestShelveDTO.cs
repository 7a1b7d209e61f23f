/*
 * Serializable record of a unit-test shelving: the project and configuration, who shelved and
 * when, the ShelveFor scope and a comment. The constructor sets nothing, so Id is empty and
 * ShelvedOn is DateTime.MinValue until assigned.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Enums;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class UnitTestShelveDTO : DataTransferObject
  {
    public UnitTestShelveDTO()
    {
    }

    [DataMember(Order = 1)]
    public Guid Id { get; set; }

    [DataMember(Order = 2)]
    public EntityDTO Project { get; set; }

    [DataMember(Order = 3)]
    public EntityDTO Configuration { get; set; }

    [DataMember(Order = 4)]
    public EntityDTO ShelvedBy { get; set; }

    [DataMember(Order = 5)]
    public DateTime ShelvedOn { get; set; }

    [DataMember(Order = 6)]
    public ShelveFor ShelvedFor { get; set; }

    [DataMember(Order = 7)]
    public string Comment { get; set; }
  }
}
