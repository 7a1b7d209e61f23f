/*
 * Pairs an id with a user and a date as a data contract; the empty constructor sets nothing, so
 * User starts null and Date at DateTime.MinValue.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class AuthorizationDTO : Continua.DTO.DataTransferObject
  {
    public AuthorizationDTO()
    {
    }

    [DataMember(Order = 1)]
    public Guid Id { get; set; }

    [DataMember(Order = 2)]
    public UserDTO User { get; set; }

    [DataMember(Order = 3)]
    public DateTime Date { get; set; }
  }
}
