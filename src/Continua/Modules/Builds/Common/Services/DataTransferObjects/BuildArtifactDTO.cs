/*
 * Exposes an artifact file's id, name, relative path, size and creation time with viewer, raw-view
 * and download URLs as a data contract, each member also carrying a System.ComponentModel
 * Description text.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BuildArtifactDTO : Continua.DTO.DataTransferObject
  {
    /// <summary>
    /// Starts all three URLs as empty strings so they serialize as empty text rather than null
    /// until filled in.
    /// </summary>
    public BuildArtifactDTO()
    {
      ViewerUrl = string.Empty;
      ViewRawUrl = string.Empty;
      DownloadUrl = string.Empty;
    }

    /// <summary>
    /// Does not chain to the parameterless constructor, so the three URL properties stay null here;
    /// code reading them has to handle null as well as empty.
    /// </summary>
    public BuildArtifactDTO( Guid id,  string fileName, string relativePath, long fileSize, DateTime created )
    {
      FileName = fileName;
      RelativePath = relativePath;
      FileSize = fileSize;
      Created = created;
      Id = id;
    }

    [DataMember(Order = 1)]
    [Description("Unique identifier for artifact")]
    public Guid Id { get; set; }

    [DataMember(Order = 2)]
    [Description("Artifact file name")]
    public string FileName { get; set; }

    [DataMember(Order = 3)]
    [Description("Relative path to artifact file")]
    public string RelativePath { get; set; }

    [DataMember(Order = 4)]
    [Description("Size of artifact file in bytes")]
    public long FileSize { get; set; }

    /// <summary>
    /// Order jumps from 4 to 8; the numbers only set relative order, so the gap does not affect
    /// serialization.
    /// </summary>
    [DataMember(Order = 8)]
    [Description("When this artifact file was created")]
    public DateTime Created { get; set;}

    [DataMember(Order = 9)]
    [Description("URL of viewer to use to view the content of this artifact file")]
    public string ViewerUrl { get; set; }

    [DataMember(Order = 10)]
    [Description("URL to view the raw content of this artifact file")]
    public string ViewRawUrl { get; set; }

    [DataMember(Order = 11)]
    [Description("URL to download this artifact file")]
    public string DownloadUrl { get; set; }
  }
}
