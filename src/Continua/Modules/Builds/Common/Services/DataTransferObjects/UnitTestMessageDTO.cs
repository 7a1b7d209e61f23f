/*
 * Holds a unit test's message text and stack trace as two string properties.
 */
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  public class UnitTestMessageDTO : DataTransferObject
  {
    [DataMember(Order = 1)]
    public string Message { get; set; }

    [DataMember(Order = 2)]
    public string StackTrace { get; set; }
  }
}
