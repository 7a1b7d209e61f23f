/*
 * A data contract with no members, so only its type carries meaning when sent.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Continua.Modules.Builds.Common.Services.Faults
{
  [DataContract]
  public class ArtifactRegistrationFault
  {
  }
}
