/*
 * Holds a tag on a build as a Name and a Type string. The constructor stores both exactly as
 * given, null included.
 */
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BuildTagDTO
  {
    public BuildTagDTO()
    {
    }

    public BuildTagDTO(string name, string type)
    {
      this.Name = name;
      this.Type = type;
    }

    [DataMember(Order = 1)]
    public string Name { get; set; }

    [DataMember(Order = 2)]
    public string Type { get; set; }
  }
}
