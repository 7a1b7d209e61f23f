/*
 * Serializable per-test entry inside a fixture of the result tree. It carries outcome, messages,
 * stack trace, timing, change markers, first-failure data, shelving and a hash. It holds no
 * assembly, namespace or fixture name, because the enclosing nodes supply those.
 */
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class UnitTestInfoDTO : DataTransferObject
  {
    public UnitTestInfoDTO()
    {
    }

    /// <summary>
    /// The constructor leaves TestResultChanged and IsNew false and sets the first-failure fields
    /// to null; all of them are filled by later assignment.
    /// </summary>
    public UnitTestInfoDTO(
      string testName,
      bool testSuccess,
      string testResult,
      string messages,
      string stackTrace,
      bool testExecuted,
      decimal testTime,
      bool shelved,
      int hash)
    {
      Name = testName;
      Success = testSuccess;
      Result = testResult;
      Messages = messages;
      StackTrace = stackTrace;
      Executed = testExecuted;
      TestTime = testTime;
      FirstFailedBuildId = null;
      FirstFailedBuildVersion = null;
      Shelved = shelved;
      Hash = hash;
    }

    [DataMember(Order = 1)]
    public string Name { get; set; }

    [DataMember(Order = 2)]
    public bool Success { get; set; }

    [DataMember(Order = 3)]
    public string Result { get; set; }

    [DataMember(Order = 4)]
    public string Messages { get; set; }

    [DataMember(Order = 5)]
    public string StackTrace { get; set; }

    [DataMember(Order = 6)]
    public bool Executed { get; set; }

    [DataMember(Order = 7)]
    public decimal TestTime { get; set; }

    [DataMember(Order = 8)]
    public bool TestResultChanged { get; set; }

    [DataMember(Order = 9)]
    public bool IsNew { get; set; }

    [DataMember(Order = 10)]
    public int? FirstFailedBuildId { get; set; }

    [DataMember(Order = 11)]
    public string FirstFailedBuildVersion { get; set; }

    [DataMember(Order = 12)]
    public bool Shelved { get; set; }

    /// <summary>
    /// Hash is stored as the caller passes it in; nothing here computes or checks it.
    /// </summary>
    [DataMember(Order = 13)]
    public int Hash { get; set; }
  }
}
