/*
 * Serializable record of one unit test result within a build stage. It carries outcome, timing,
 * shelving and first-failure details, plus two computed display properties. The full constructor
 * fills the identifying and result fields and clears the first-failure ones; the parameterless
 * constructor leaves everything at its default.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class UnitTestDTO : DataTransferObject
  {
    public UnitTestDTO()
    {
    }

    public UnitTestDTO(
      Guid configurationId,
      int buildId,
      Guid stageId,
      string assemblyName,
      string testNamespace,
      string testFixture,
      string testName,
      bool testSuccess,
      string testResult,
      bool testExecuted,
      decimal testTime,
      bool shelved
    )
    {
      ConfigurationId = configurationId;
      StageId = stageId;
      BuildId = buildId;
      AssemblyName = assemblyName;
      Fixture = testFixture;
      Namespace = testNamespace;
      Name = testName;
      Success = testSuccess;
      Result = testResult;
      Executed = testExecuted;
      TestTime = testTime;
      // The constructor takes no first-failure data, so these two fields start null and get a
      // value only by later assignment.
      FirstFailedBuildId = null;
      FirstFailedBuildVersion = null;
      Shelved = shelved;
    }

    /// <summary>
    /// Orders 2, 12 and 13 are unused; the numbers fix the wire order, so keep the existing ones
    /// when adding members.
    /// </summary>
    [DataMember(Order = 1)]
    public Guid Id { get; set; }

    [DataMember(Order = 3)]
    public int BuildId { get; set; }

    [DataMember(Order = 4)]
    public Guid ConfigurationId { get; set; }

    [DataMember(Order = 5)]
    public Guid StageId { get; set; }

    [DataMember(Order = 6)]
    public string AssemblyName { get; set; }

    [DataMember(Order = 7)]
    public string Namespace { get; set; }

    [DataMember(Order = 8)]
    public string Fixture { get; set; }

    [DataMember(Order = 9)]
    public string Name { get; set; }

    [DataMember(Order = 10)]
    public bool Success { get; set; }

    [DataMember(Order = 11)]
    public string Result { get; set; }

    [DataMember(Order = 14)]
    public bool Executed { get; set; }

    /// <summary>
    /// Duration treats TestTime as seconds and multiplies it by 1000 to get milliseconds.
    /// </summary>
    [DataMember(Order = 15)]
    public decimal TestTime { get; set; }

    [DataMember(Order = 16)]
    public bool TestResultChanged { get; set; }

    [DataMember(Order = 17)]
    public bool IsNew { get; set; }

    [DataMember(Order = 18)]
    public int? FirstFailedBuildId { get; set; }

    [DataMember(Order = 19)]
    public string FirstFailedBuildVersion { get; set; }

    [DataMember(Order = 20)]
    public bool Shelved { get; set; }

    [DataMember(Order = 21)]
    public bool HasMessage { get; set; }

    /// <summary>
    /// Duration and FullName carry no DataMember, so they are not serialized and are worked out
    /// from the stored fields on each read.
    /// </summary>
    public string Duration
    {
      get
      {
        // The decimal cast truncates: 1.2345 s gives 1234 ms. A product outside the int range
        // makes the cast throw OverflowException.
        var intTime = (int) (TestTime * 1000);
        // TimeSpan folds milliseconds above 999 into larger units, so 61500 ms becomes 1 min 1.5 s
        // before it is humanized.
        return new TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 0, milliseconds: intTime).ToHumanizedSummary(TimeFormat.Milliseconds);
      }
    }

    /// <summary>
    /// Interpolation turns a null part into an empty segment, so a null Namespace yields
    /// ".Fixture.Name".
    /// </summary>
    public string FullName => $"{Namespace}.{Fixture}.{Name}";
  }
}
