/*
 * Carries one repository changeset, with its author, comment, issues, tags, branch, files and
 * build status, through DataContract serialization. The Order values fix the order in which
 * members are serialized. FullName has no DataMember attribute, so it is not serialized. It is
 * computed on each read from FirstName and LastName, and trimmed so that a missing name leaves no
 * stray space. IssueRegex.ReplaceIssueLinksInChangesetCommentHtml reads Comment, IssueConnector
 * and Issues to turn the comment into HTML with issue links.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Modules.Builds.Enums;
using Continua.Shared;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  /// <summary>
  /// A changeset of a repository: revision, author, comment, tags, issues and branch.
  /// </summary>
  [DataContract]
  public class ChangesetDTO
  {
    /// <summary>
    /// The constructor makes Issues and Tags empty lists rather than null. DataContractSerializer
    /// does not run constructors, so a deserialized instance holds whatever the data contained.
    /// </summary>
    public ChangesetDTO()
    {
      Issues = new List<IssueDTO>();
      Tags = new List<ChangesetTagDTO>();
    }

    /// <summary>
    /// A new member needs an Order value that is not already used. Changing existing Order values
    /// changes the serialized member order.
    /// </summary>
    [DataMember(Order = 1)]
    public Guid Id { get; set; }

    [DataMember(Order = 2)]
    public DateTime Created { get; set; }

    [DataMember(Order = 3)]
    public int OrderNumber { get; set; }

    [DataMember(Order = 4)]
    public string RepositoryChangeId { get; set; }

    [DataMember(Order = 5)]
    public string RepositoryUserName { get; set; }

    /// <summary>
    /// This is raw text. For display, IssueRegex strips its markup, turns line breaks into &lt;br
    /// /&gt; and links the issues it names.
    /// </summary>
    [DataMember(Order = 6)]
    public string Comment { get; set; }

    [DataMember(Order = 7)]
    public string ErrorMessage { get; set; }

    [DataMember(Order = 8)]
    public string Parents { get; set; }

    [DataMember(Order = 9)]
    public bool TriggerBuild { get; set; }

    [DataMember(Order = 10)]
    public string CacheRevision { get; set; }

    /// <summary>
    /// In the comment HTML, an issue whose Name matches an id found by the connector's expression
    /// is linked to its IssueURL. When two issues share a Name, the first one's URL is used.
    /// </summary>
    [DataMember(Order = 11)]
    public IList<IssueDTO> Issues { get; set; }

    /// <summary>
    /// When this is null or its Regex is empty, the comment HTML has no issue links.
    /// </summary>
    [DataMember(Order = 12)]
    public IssueConnectorDTO IssueConnector { get; set; }

    [DataMember(Order = 13)]
    public Guid RepositoryId { get; set; }

    [DataMember(Order = 14)]
    public string RepositoryName { get; set; }

    [DataMember(Order = 15)]
    public string RepositoryType { get; set; }

    [DataMember(Order = 16)]
    public Dictionary<string, string> PlaceholdersAndValues { get; set; }

    [DataMember(Order = 17)]
    public bool SupportsListingAllChangesetFiles { get; set; }

    [DataMember(Order = 18)]
    public Guid UserId { get; set; }

    [DataMember(Order = 19)]
    public string UserName { get; set; }

    [DataMember(Order = 20)]
    public string FirstName { get; set; }

    [DataMember(Order = 21)]
    public string LastName { get; set; }

    [DataMember(Order = 22)]
    public IList<ChangesetTagDTO> Tags { get; set; }

    /// <summary>
    /// Nothing here derives this count or FirstTagName from Tags, so the two can differ.
    /// </summary>
    [DataMember(Order = 23)]
    public int TagCount { get; set; }

    [DataMember(Order = 24)]
    public string FirstTagName { get; set; }

    [DataMember(Order = 25)]
    public int FileCount { get; set; }

    [DataMember(Order = 26)]
    public int IssueCount { get; set; }

    [DataMember(Order = 27)]
    public bool IsTagChange { get; set; }

    [DataMember(Order = 28)]
    public bool HasFileCommits { get; set; }

    [DataMember(Order = 29)]
    public bool IsBranchDeletion { get; set; }

    [DataMember(Order = 30)]
    public string ChangedTagName { get; set; }

    [DataMember(Order = 31)]
    public ChangesetTagChangeType TagChangeType { get; set; }

    [DataMember(Order = 32)]
    public string Branch { get; set; }

    [DataMember(Order = 33)]
    public string BranchDisplayName { get; set; }

    /// <summary>
    /// The tag change of a tag changeset, as JSON.
    /// </summary>
    [DataMember(Order = 34)]
    public string TagChangeInfo { get; set; }

    [DataMember(Order = 35)]
    public PageableEnumeration<SourceFileDTO> Files { get; set; }

    [DataMember(Order = 36)]
    public bool Triggering { get; set; }

    [DataMember(Order = 37)]
    public bool ToBuild { get; set; }

    [DataMember(Order = 38)]
    public bool Built { get; set; }

    [DataMember(Order = 39)]
    public int BuildCount { get; set; }

    [DataMember(Order = 40)]
    public string LatestBuildVersion { get; set; }

    /// <summary>
    /// The user's first and last names.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
  }
}
