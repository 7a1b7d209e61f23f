/*
 * Turns a block of artifact rule text into ArtifactRule objects, one for each line that is not
 * blank and does not start with "#". ParseLine sends a line to archive parsing when it holds an
 * operator token or ".zip:", and to file parsing otherwise. Either path fills the rule's
 * properties from the line and records each problem in ErrorMessages, which is all IsValid reads.
 */
namespace Continua.Modules.Builds
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Continua.Modules.Builds.Common;

    /// <summary>
    /// One line of a stage's artifact rules. "pattern" registers the matching files,
    /// "viewer | pattern" registers them for a viewer (see ArtifactRuleMessage.ViewerTypes), and
    /// "archive.zip[:filter] operator destination" extracts the files of a zip archive that match
    /// the filter into the destination folder, with a workspace rule operator that points from
    /// left to right. Empty lines and lines starting with "#" are no rules.
    /// </summary>
    public class ArtifactRule
    {
        /// <summary>
        /// Longer tokens come before their prefixes in the alternation, so "-&gt;&gt;" matches as
        /// one operator rather than "-&gt;" followed by "&gt;". Any "&lt;" or "&gt;" in a line
        /// matches and sends that line to archive parsing; "a -&gt; b &gt; c" yields two matches.
        /// </summary>
        private static readonly Regex _operatorsRegex = new Regex(@"(?:->>|->|>>|>|<<-|<<|<-|<)", RegexOptions.Compiled);

        public ArtifactRule(string line)
        {
            Line = line;
            ErrorMessages = new List<ArtifactRuleMessages>();
        }

        public string Line { get; }

        public string Pattern { get; private set; }

        public string ViewerType { get; private set; }

        public bool IsArchive { get; private set; }

        public string ArchiveFilter { get; private set; }

        public string ArchiveDestination { get; private set; }

        public bool ArchiveCleanTarget { get; private set; }

        public bool ArchivePreservePaths { get; private set; }

        public IList<ArtifactRuleMessages> ErrorMessages { get; }

        public bool IsValid => ErrorMessages.Count == 0;

        public static IEnumerable<ArtifactRule> Parse(string rules)
        {
            if (string.IsNullOrWhiteSpace(rules))
                return Enumerable.Empty<ArtifactRule>();

            // Splitting on both the platform newline and "\n" and then trimming also strips a
            // leftover "\r". For "a\r\n\r\n# c\r\nb" only rules for "a" and "b" come back. ToList
            // parses once, so enumerating the result again builds no new rules.
            return rules.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Where(x => x.Length > 0 && !x.StartsWith("#"))
                        .Select(ParseLine)
                        .ToList();
        }

        private static ArtifactRule ParseLine(string line)
        {
            var rule = new ArtifactRule(line);
            var operators = _operatorsRegex.Matches(line);

            // The ".zip:" test catches an archive with a filter but no operator, such as
            // "out.zip:*.dll", so it is reported as NoOperator rather than read as a file pattern.
            if (operators.Count > 0 || line.IndexOf(".zip:", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                rule.ParseArchiveRule(line, operators);
            }
            else
            {
                rule.ParseFileRule(line);
            }

            return rule;
        }

        private void ParseFileRule(string line)
        {
            var pattern = line;
            var separator = line.IndexOf('|');
            if (separator >= 0)
            {
                var viewerType = line.Substring(0, separator).Trim();
                pattern = line.Substring(separator + 1);
                if (viewerType.Length == 0)
                    ErrorMessages.Add(ArtifactRuleMessages.ViewerTypeNotSpecified);
                else if (!ArtifactRuleMessage.ViewerTypes.Values.Contains(viewerType, StringComparer.OrdinalIgnoreCase))
                    ErrorMessages.Add(ArtifactRuleMessages.InvalidViewerType);
                // Stored lower-cased even when the check above rejected it; an empty viewer, as in
                // "| *.log", leaves ViewerType empty.
                ViewerType = viewerType.ToLowerInvariant();
            }

            Pattern = pattern.Trim();
            if (Pattern.Length == 0 || Pattern.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                ErrorMessages.Add(ArtifactRuleMessages.InvalidPattern);
        }

        private void ParseArchiveRule(string line, MatchCollection operators)
        {
            // Set before any check, so a rejected archive line still reports IsArchive; on the two
            // early returns below, Pattern, ArchiveFilter and ArchiveDestination stay null.
            IsArchive = true;
            if (operators.Count == 0)
            {
                ErrorMessages.Add(ArtifactRuleMessages.NoOperator);
                return;
            }

            if (operators.Count > 1)
            {
                ErrorMessages.Add(ArtifactRuleMessages.TwoOperators);
                return;
            }

            // The matched token is mapped to a workspace rule operator. An operator that does not
            // point from server to agent is rejected, yet the clean-target and preserve-paths
            // flags are still taken from it.
            var ruleOperator = WorkspaceRuleHelper.OperatorsMap[operators[0].Value];
            if (!WorkspaceRuleHelper.IsServerToAgent(ruleOperator))
                ErrorMessages.Add(ArtifactRuleMessages.InvalidOperator);
            ArchiveCleanTarget = WorkspaceRuleHelper.IsCleanTarget(ruleOperator);
            ArchivePreservePaths = WorkspaceRuleHelper.IsPreserve(ruleOperator);

            var left = line.Substring(0, operators[0].Index).Trim();
            ArchiveDestination = line.Substring(operators[0].Index + operators[0].Length).Trim();

            var parts = left.Split(':');
            // With more than one colon the rule is invalid, but Pattern and ArchiveFilter are
            // still filled from the first two pieces.
            if (parts.Length > 2)
                ErrorMessages.Add(ArtifactRuleMessages.DoubleColonArchiveRule);
            Pattern = parts[0].Trim();
            ArchiveFilter = parts.Length > 1 ? parts[1].Trim() : string.Empty;

            if (Pattern.Length == 0)
                ErrorMessages.Add(ArtifactRuleMessages.MissingArchive);
            else if (!Pattern.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                ErrorMessages.Add(ArtifactRuleMessages.UnsupportedArchiveType);
            if (ArchiveFilter.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                ErrorMessages.Add(ArtifactRuleMessages.InvalidArchiveFilter);
            if (ArchiveDestination.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                ErrorMessages.Add(ArtifactRuleMessages.InvalidArchiveDestinationPath);
        }
    }
}
