/*
 * Describes one report attached to a build: a Guid id, name, description, file name and a URL for
 * viewing it. A Description attribute on each member gives its meaning.
 */
using Continua.DTO;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BuildReportDTO : DataTransferObject
  {
    public BuildReportDTO()
    {
      this.ViewUrl = string.Empty;
    }

    /// <summary>
    /// Does not chain to the parameterless constructor. ViewUrl is therefore null here, while the
    /// parameterless constructor sets it to an empty string.
    /// </summary>
    public BuildReportDTO(Guid id, string name, string description, string filename)
    {
      this.Id = id;
      this.Name = name;
      this.Description = description;
      this.Filename = filename;
    }

    [DataMember(Order = 1)]
    [Description("Unique identifier for this report")]
    public Guid Id { get; set; }

    [DataMember(Order = 2)]
    [Description("Report name")]
    public string Name { get; set; }

    [DataMember(Order = 3)]
    [Description("Report description")]
    public string Description { get; set; }

    [DataMember(Order = 4)]
    [Description("Report filename")]
    public string Filename { get; set; }

    [DataMember(Order = 5)]
    [Description("URL to view this report")]
    public string ViewUrl { get; set; }
  }
}
