/*
 * Describes one artifact file as a data contract: id, name, relative path, size, hash, deleted
 * flag, creation time, viewer type, metadata, UNC and local paths, viewable flag and resources.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class ArtifactDTO : Continua.DTO.DataTransferObject
  {
    /// <summary>
    /// Starts Metadata as an empty dictionary and Resources as an empty list, so entries can be
    /// added at once.
    /// </summary>
    public ArtifactDTO()
    {
      Metadata = new Dictionary<string, string>();
      Resources = new List<string>();
    }

    /// <summary>
    /// Does not chain to the parameterless constructor, so Resources stays null and Metadata is
    /// exactly what the caller passes, possibly null; Id, Deleted, Created, Viewable and both full
    /// paths keep defaults.
    /// </summary>
    public ArtifactDTO( string fileName, string relativePath, long fileSize, string hash,
                        string viewerType, IDictionary<string, string> metadata )
    {
      FileName = fileName;
      RelativePath = relativePath;
      FileSize = fileSize;
      Hash = hash;
      ViewerType = viewerType;
      Metadata = metadata;
    }

    [DataMember(Order = 1)]
    public Guid Id {get; set;}

    [DataMember(Order = 2)]
    public string FileName { get; set; }

    [DataMember(Order = 3)]
    public string RelativePath { get; set; }

    [DataMember(Order = 4)]
    public long FileSize { get; set; }

    [DataMember(Order = 5)]
    public string Hash { get; set; }

    /// <summary>
    /// Order skips 6; members still serialize by ascending number.
    /// </summary>
    [DataMember(Order = 7)]
    public bool Deleted { get; set; }

    [DataMember(Order = 8)]
    public DateTime Created { get; set; }

    [DataMember(Order = 9)]
    public string ViewerType { get; set; }

    [DataMember(Order = 10)]
    public IDictionary<string, string> Metadata { get; set; }

    [DataMember(Order = 11)]
    public string UncFullPath { get; set; }

    [DataMember(Order = 12)]
    public string LocalFullPath { get; set; }

    [DataMember(Order=13)]
    public bool Viewable { get; set; }

    [DataMember(Order = 14)]
    public IList<string> Resources { get; set; }
  }
}
