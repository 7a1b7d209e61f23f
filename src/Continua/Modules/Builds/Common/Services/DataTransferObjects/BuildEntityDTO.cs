/*
 * Pairs an integer Id with a Name for serialization. The two-argument constructor sets both as
 * given.
 */
using Continua.DTO;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BuildEntityDTO : DataTransferObject
  {
    public BuildEntityDTO()
    {
    }

    public BuildEntityDTO(int id, string name)
    {
      this.Id = id;
      this.Name = name;
    }

    [DataMember(Order = 1)]
    public int Id { get; set; }

    [DataMember(Order = 2)]
    public string Name { get; set; }
  }
}
