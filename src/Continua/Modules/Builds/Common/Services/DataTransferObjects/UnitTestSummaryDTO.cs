/*
 * Serializable per-fixture tally of test outcomes for one build, keyed by assembly, namespace and
 * fixture. It holds a count for each result category, a total and the combined test time. The
 * counts are stored as given; nothing here checks that they add up to Total.
 */
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class UnitTestSummaryDTO : DataTransferObject
  {
    public UnitTestSummaryDTO()
    {
    }

    [DataMember(Order = 1)]
    public int Id { get; set; }

    [DataMember(Order = 2)]
    public int BuildId { get; set; }

    [DataMember(Order = 3)]
    public string AssemblyName { get; set; }

    [DataMember(Order = 4)]
    public string Namespace { get; set; }

    [DataMember(Order = 5)]
    public string Fixture { get; set; }

    [DataMember(Order = 6)]
    public int NotRun { get; set; }

    [DataMember(Order = 7)]
    public int Inconclusive { get; set; }

    [DataMember(Order = 8)]
    public int Passed { get; set; }

    [DataMember(Order = 9)]
    public int Failed { get; set; }

    [DataMember(Order = 10)]
    public int Errors { get; set; }

    [DataMember(Order = 11)]
    public int NewFailures { get; set; }

    [DataMember(Order = 12)]
    public int Fixed { get; set; }

    [DataMember(Order = 13)]
    public int Shelved { get; set; }

    /// <summary>
    /// SummaryIsShelved is a flag kept separate from the Shelved count above.
    /// </summary>
    [DataMember(Order = 14)]
    public bool SummaryIsShelved { get; set; }

    /// <summary>
    /// Total is set independently and is not derived from the category counts.
    /// </summary>
    [DataMember(Order = 15)]
    public int Total { get; set; }

    [DataMember(Order = 16)]
    public decimal TestTime { get; set; }

    /// <summary>
    /// Not serialized: converts TestTime seconds into whole milliseconds, truncating, and humanizes
    /// them, so 2.5 gives 2500 ms. A value beyond the int millisecond range makes the decimal cast
    /// throw.
    /// </summary>
    public string Duration
    {
      get
      {
        var intTime = (int) (TestTime * 1000);
        return new System.TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 0, milliseconds: intTime).ToHumanizedSummary(TimeFormat.Milliseconds);
      }
    }
  }
}
