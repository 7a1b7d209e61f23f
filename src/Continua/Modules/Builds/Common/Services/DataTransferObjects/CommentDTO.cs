using System;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  /// <summary>
  /// A build comment, its author and last editor, and the number of comments on the build.
  /// </summary>
  [DataContract]
  public class CommentDTO
  {
    [DataMember(Order = 1)]
    public string Hash { get; set; }

    [DataMember(Order = 2)]
    public EntityDTO User { get; set; }

    [DataMember(Order = 3)]
    public DateTime PostDate { get; set; }

    [DataMember(Order = 4)]
    public DateTime? LastEditedDate { get; set; }

    [DataMember(Order = 5)]
    public EntityDTO LastEditedBy { get; set; }

    [DataMember(Order = 6)]
    public string Message { get; set; }

    [DataMember(Order = 7)]
    public int CommentCount { get; set; }
  }
}
