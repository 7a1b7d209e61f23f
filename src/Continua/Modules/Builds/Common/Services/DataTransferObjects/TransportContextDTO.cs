/*
 * Serializable bundle of transport settings: a UNC path, an SSH switch, credentials, a Mercurial
 * process encoding, three optional timeouts in seconds and a local-agent flag.
 */
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class TransportContextDTO
  {
    [DataMember(Order = 1)]
    public string UncPath { get; set; }

    [DataMember(Order = 2)]
    public bool UseSSH { get; set; }

    [DataMember(Order = 3)]
    public CredentialDTO Credentials { get; set; }

    [DataMember(Order = 4)]
    public MercurialProcessEncodingDTO MercurialProcessEncoding { get; set; }

    /// <summary>
    /// A null timeout means none was given, which is kept apart from zero; the pull and export
    /// timeouts below work the same way.
    /// </summary>
    [DataMember(Order = 5)]
    public int? CloneTimeoutInSeconds { get; set; }

    [DataMember(Order = 6)]
    public int? PullTimeoutInSeconds { get; set; }

    [DataMember(Order = 7)]
    public int? ExportTimeoutInSeconds { get; set; }

    [DataMember(Order = 8)]
    public bool LocalAgent { get; set; }

    public override string ToString()
    {
      // Only the credential Id is printed. The null-conditional gives an empty Id when Credentials
      // is null, so ToString does not throw.
      return $"UncPath {UncPath}, UseSSH: {UseSSH}, Credentials Id: {Credentials?.Id}";
    }
  }
}
