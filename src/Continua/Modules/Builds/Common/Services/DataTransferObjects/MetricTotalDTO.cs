using System;
using System.Runtime.Serialization;
using Continua.Shared.Metrics;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  /// <summary>
  /// One metric total (category, name, value) of a build or stage.
  /// </summary>
  [DataContract]
  public class MetricTotalDTO : ICloneable
  {
    public MetricTotalDTO()
    {
    }

    public MetricTotalDTO(string category, string name, decimal value, MetricType type = MetricType.Decimal)
    {
      Category = category;
      Name = name;
      Value = value;
      Type = type;
    }

    [DataMember(Order = 1)]
    public string Category { get; set; }

    [DataMember(Order = 2)]
    public string Name { get; set; }

    [DataMember(Order = 3)]
    public decimal Value { get; set; }

    [DataMember(Order = 4)]
    public MetricType Type { get; set; }

    /// <summary>
    /// The metric's row id in the build log, and whether the total is new there or has changed.
    /// </summary>
    public int Id { get; set; }

    public bool IsNew { get; set; }

    public bool HasChanged { get; set; }

    public object Clone()
    {
      return MemberwiseClone();
    }
  }
}
