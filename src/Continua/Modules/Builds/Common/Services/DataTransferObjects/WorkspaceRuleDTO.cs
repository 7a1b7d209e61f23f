/*
 * Serializable workspace rule holding its source line, validation messages, server and agent
 * patterns, an operator, archive settings and optional display text. It also has three ways to
 * render the rule and a copy helper. Each rendering looks up the operator's text in
 * WorkspaceRuleHelper.OperatorsMap, and adds ':' plus the filter only when the server side is an
 * archive. DisplayString replaces or prefixes the pattern text, depending on the method.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using System.Runtime.Serialization;
using System.Linq;
using Continua.DTO;
using Continua.Modules.Builds.Common.Enums;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class WorkspaceRuleDTO : DataTransferObject
  {
    public WorkspaceRuleDTO()
    {
      // New rules get a fresh Guid and LogFiles true; Clone relies on this to give every copy its
      // own Id.
      Id = Guid.NewGuid();
      LogFiles = true;
    }

    /// <summary>
    /// Id has no DataMember, so it is not part of the serialized contract.
    /// </summary>
    public Guid Id { get; set; }

    [DataMember(Order = 1)]
    public bool IsValid { get; set; }

    [DataMember(Order = 2)]
    public IList<string> WarningMessage { get; set; }

    [DataMember(Order = 3)]
    public IList<string> ErrorMessage { get; set; }

    [DataMember(Order = 4)]
    public string Line { get; set; }

    [DataMember(Order = 5)]
    public bool CleanTargetDirectory { get; set; }

    [DataMember(Order = 6)]
    public bool IsExclude { get; set; }

    [DataMember(Order = 7)]
    public bool PreservePaths { get; set; }

    [DataMember(Order = 8)]
    public RuleOperator Operator { get; set; }

    [DataMember(Order = 9)]
    public string ServerPattern { get; set; }

    [DataMember(Order = 10)]
    public string AgentPattern { get; set; }

    [DataMember(Order = 11)]
    public bool ServerIsArchive { get; set; }

    [DataMember(Order = 12)]
    public string ServerFilter { get; set; }

    [DataMember(Order = 13)]
    public bool LogFiles { get; set; }

    [DataMember(Order = 14)]
    public string DisplayString { get; set; }

    public override string ToString()
    {
      if (!string.IsNullOrWhiteSpace(DisplayString))
        return DisplayString;

      // Single throws unless exactly one map entry has this Operator, so each RuleOperator in use
      // needs one unique text in the map.
      var text = WorkspaceRuleHelper.OperatorsMap.Single(x => x.Value == Operator).Key;
      var archiveFilter = ServerIsArchive ? ":" + ServerFilter : string.Empty;
      // Example: ServerPattern a.zip, archive filter *.dll and AgentPattern bin give "a.zip:*.dll
      // <operator text> bin".
      return ServerPattern + archiveFilter + " " + text + " " + AgentPattern;
    }

    /// <summary>
    /// Strips directory from agent path
    /// </summary>
    public string ToShortIdentifyingString()
    {
      var text = WorkspaceRuleHelper.OperatorsMap.Single(x => x.Value == Operator).Key;
      var archiveFilter = ServerIsArchive ? ":" + ServerFilter : string.Empty;

      // With no DisplayString, the short form matches the plain ToString output.
      if (string.IsNullOrWhiteSpace(DisplayString))
        return ServerPattern + archiveFilter + " " + text + " " + AgentPattern;

      // last is what GetRestAfterLast returns for AgentPattern and a backslash.
      var last = AgentPattern.GetRestAfterLast(@"\");

      // If that piece is blank, the method falls back to the full pattern text after the display
      // string, so the rule can still be told apart.
      if (string.IsNullOrWhiteSpace(last))
        return $"{DisplayString}: {ServerPattern}{archiveFilter} {text} {AgentPattern}";
      // Otherwise only the display string and the trailing piece of the agent pattern are shown.
      return $"{DisplayString}: {last}";
    }

    public string ToLongIdentifyingString()
    {
      var text = WorkspaceRuleHelper.OperatorsMap.Single(x => x.Value == Operator).Key;
      var archiveFilter = ServerIsArchive ? ":" + ServerFilter : string.Empty;

      if (string.IsNullOrWhiteSpace(DisplayString))
        return ServerPattern + archiveFilter + " " + text + " " + AgentPattern;
      // The long form always shows the full patterns, with DisplayString as a prefix when it is
      // set.
      return $"{DisplayString}: {ServerPattern}{archiveFilter} {text} {AgentPattern}";
    }

    /// <summary>
    /// The copy is made through the constructor, so it gets a new Id rather than the source's.
    /// </summary>
    public static WorkspaceRuleDTO Clone(WorkspaceRuleDTO workspaceRule)
    {
      // The message lists are copied into new lists, with null kept as null, so changing the
      // copy's lists leaves the source untouched; every other member is assigned directly.
      var old = new WorkspaceRuleDTO
      {
        IsValid = workspaceRule.IsValid,
        WarningMessage = workspaceRule.WarningMessage?.ToList(),
        ErrorMessage = workspaceRule.ErrorMessage?.ToList(),
        Line = workspaceRule.Line,
        CleanTargetDirectory = workspaceRule.CleanTargetDirectory,
        IsExclude = workspaceRule.IsExclude,
        PreservePaths = workspaceRule.PreservePaths,
        Operator = workspaceRule.Operator,
        ServerPattern = workspaceRule.ServerPattern,
        AgentPattern = workspaceRule.AgentPattern,
        ServerIsArchive = workspaceRule.ServerIsArchive,
        ServerFilter = workspaceRule.ServerFilter,
        LogFiles = workspaceRule.LogFiles
      };

      return old;
    }
  }
}
