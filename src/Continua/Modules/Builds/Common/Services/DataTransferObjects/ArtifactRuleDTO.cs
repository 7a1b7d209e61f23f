/*
 * Holds an artifact rule's line, pattern, viewer type, validity flag and list of error messages as
 * a data contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class ArtifactRuleDTO : Continua.DTO.DataTransferObject
  {
    /// <summary>
    /// ErrorMessage starts empty, so a rule with no errors carries an empty list instead of null.
    /// </summary>
    public ArtifactRuleDTO()
    {
      ErrorMessage = new List<string>();
    }

    [DataMember(Order = 1)]
    public string Line { get; set; }

    [DataMember(Order = 2)]
    public string Pattern { get; set; }

    [DataMember(Order = 3)]
		public string ViewerType { get; set; }

    [DataMember(Order = 4)]
    public bool IsValid { get; set; }

    [DataMember(Order = 5)]
    public IList<string> ErrorMessage { get; set; }
  }
}
