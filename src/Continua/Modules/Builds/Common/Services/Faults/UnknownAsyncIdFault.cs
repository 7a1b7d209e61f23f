/*
 * A data contract with no members; its type alone carries the meaning.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Continua.Modules.Builds.Common.Services.Faults
{
  [DataContract]
  public class UnknownAsyncIdFault
  {
  }
}
