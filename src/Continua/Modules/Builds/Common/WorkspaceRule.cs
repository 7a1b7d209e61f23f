/*
 * Parses multi-line workspace rule text into WorkspaceRule objects, each holding a server pattern,
 * an operator that sets direction and mode, an agent pattern, a validity flag, and error and
 * warning messages. ParseSyntax splits the text into lines, skips lines starting with '#' and
 * strips a leading '-' exclusion marker. It then uses ExtractRuleDetails to split each line around
 * its single operator and to peel an 'archive:filter' suffix off either side, after which
 * ValidateArchiveRules checks the zip-specific combinations. Parse runs ParseSyntax and then a
 * fixed set of static checks on each still-valid rule, and these checks change IsValid,
 * ErrorMessages and WarningMessages in place. TryParse wraps Parse and flattens every failure into
 * one message string.
 */
namespace Continua.Modules.Builds.Common
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    using Continua.Modules.Builds.Common.Services.DataTransferObjects;
    using Continua.Shared.Extensions;
    using Continua.Shared.Utils;

    /// <summary>
    /// A parsed workspace rule
    /// </summary>
    public class WorkspaceRule
    {
        /// <summary>
        /// Alternatives are tried in order at each position, so a longer form wins over its
        /// prefixes: at the '-' of 'a -&gt;&gt; b' the '-&gt;&gt;' branch matches before '\-&gt;',
        /// and at the first '&lt;' of 'a &lt;&lt;- b' '&lt;&lt;-' matches before '&lt;&lt;' and
        /// '&lt;'. Each alternative is a key of WorkspaceRuleHelper.OperatorsMap, which
        /// ExtractRuleDetails relies on when it indexes that map.
        /// </summary>
        private const string _operatorsRegexStr = @"(?:>>|->>|\->|>|<<\-|<<|<-|<)";
        private static readonly Regex _operatorsRegex = new Regex(_operatorsRegexStr, RegexOptions.Compiled);

        /// <summary>
        /// Matches an archive side written as 'archive:filter'. The archive part has no colon and
        /// either ends in .zip, in any case, or contains a %...% span; group 1 is the archive and
        /// group 2 is everything after its colon. For 'Output\build.zip:bin\x.dll' group 1 is
        /// 'Output\build.zip' and group 2 is 'bin\x.dll'. 'C:\a.zip:x' does not match, because
        /// group 1 cannot hold the drive colon.
        /// </summary>
        private const string _archiveRegexStr = @"^([^\:]+\.zip|[^\:]*\%[^\:]+\%)\:(.*)$";
        private static readonly Regex _archiveRegex = new Regex(_archiveRegexStr, RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Intermediate result of ExtractRuleDetails: the raw operator text and both trimmed sides,
        /// with any archive filter already split off into LeftFilter or RightFilter.
        /// </summary>
        private class RuleDetails
        {
            public string Left { get; set; }
            public string Operator { get; set; }
            public string Right { get; set; }
            public string LeftFilter { get; set; }
            public string RightFilter { get; set; }
            /// <summary>
            /// Set when that side matched the 'archive:filter' form, not merely because the path
            /// ends in .zip.
            /// </summary>
            public bool IsServerArchiveRule { get; set; }
            public bool IsAgentArchiveRule { get; set; }
        }

        /// <summary>
        /// PreservePaths is derived from the operator here rather than passed in: '&gt;',
        /// '&gt;&gt;', '&lt;' and '&lt;&lt;' set it, while the flatten forms leave it false. The
        /// message lists are stored by reference, so the checks in Parse append to the same lists
        /// that ParseSyntax created.
        /// </summary>
        public WorkspaceRule(string line, string serverPattern, RuleOperator @operator, string agentPattern, bool isExclude, bool isValid, bool cleanTarget, bool serverIsArchive, string serverFilter, IList<WorkspaceRuleParseMessage> errorMessages, IList<WorkspaceRuleParseMessage> warnMessages)
        {
            this.Line = line;
            this.ServerPattern = serverPattern;
            this.Operator = @operator;
            this.AgentPattern = agentPattern;
            this.IsExclude = isExclude;
            this.IsValid = isValid;
            this.CleanTargetDirectory = cleanTarget;
            this.ErrorMessages = errorMessages;
            this.WarningMessages = warnMessages;
            this.ServerIsArchive = serverIsArchive;
            this.ServerFilter = serverFilter;
            if (WorkspaceRuleHelper.IsPreserve(@operator))
            {
                this.PreservePaths = true;
            }
        }

        /// <summary>
        /// Indicates whether or not the rule is valid
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Indicates whether or not the agent directory will need to be cleaned out before populating. Only applies if the operator is a clean operator
        /// </summary>
        public bool CleanTargetDirectory { get; set; }

        /// <summary>
        /// Warnings about the rule's patterns raised while parsing
        /// </summary>
        public IList<WorkspaceRuleParseMessage> WarningMessages { get; set; }

        /// <summary>
        /// Gets or sets the error messages.
        /// </summary>
        /// <value>
        /// The error messages.
        /// </value>
        public IList<WorkspaceRuleParseMessage> ErrorMessages { get; set; }

        /// <summary>
        /// Represents the raw line entered by the user.
        /// </summary>
        /// <example><code>C:\AccessVBA\AccessVBA.adp ->> $Project$/Source/AccessVBA.adp</code></example>
        public string Line { get; set; }

        /// <summary>
        /// Gets whether the rule is an exclusion
        /// (in which case, it's processed as a subtraction to other 
        /// included rules)
        /// </summary>
        public bool IsExclude { get; set; }

        /// <summary>
        /// Gets whether or not the paths should be preserved
        /// </summary>
        public bool PreservePaths { get; set; }

        /// <summary>
        /// Gets the source to destination operator.  
        /// </summary>
        public RuleOperator Operator { get; set; }

        /// <summary>
        /// Gets the file/directory source pattern (left hand side of the rule).
        /// </summary>
        /// <example>For the rule C:\File1.txt -> C:\Dir1\File1.txt, C:\File1.txt would be returned.</example>
        public string ServerPattern { get; set; }

        /// <summary>
        /// Gets the file/directory destination pattern (right hand side of the rule).
        /// </summary>
        /// <example>For the rule C:\File1.txt -> C:\Dir1\File1.txt, C:\Dir1\File1.txt would be returned.</example>
        public string AgentPattern { get; set; }

        /// <summary>
        /// Returns true if the rule's source path is an archive
        /// </summary>
        public bool ServerIsArchive { get; set; }

        /// <summary>
        /// Filter/internal path for server archives
        /// </summary>
        public string ServerFilter { get; set; }

        /// <summary>
        /// Performs additional validation for archive rules
        /// </summary>
        private static bool ValidateArchiveRules(RuleOperator ruleOperator, bool isExclude, ref bool serverIsArchive,
            ref bool agentIsArchive, string serverFilter, string agentFilter, List<WorkspaceRuleParseMessage> errorMessages)
        {
            char[] _WildCardChars = new[] { '?', '*' };
            // Filters are allowed only on the server side, so any agent filter fails at once. In
            // the agent-to-server direction ExtractRuleDetails turns an empty agent filter into
            // '**', so 'bin <- out.zip:' also stops here.
            if (!string.IsNullOrWhiteSpace(agentFilter))
            {
                errorMessages.Add(WorkspaceRuleParseMessage.AgentArchiveFilterNotAllowed);
                return false;
            }
            // Zip to zip: when there is no server filter, both flags are cleared and the rule
            // passes. For 'a.zip -> b.zip' both sides end in .zip, neither uses the colon form and
            // the server filter is empty, so the rule is valid and has ServerIsArchive false.
            if (serverIsArchive && agentIsArchive)
            {
                if (!string.IsNullOrWhiteSpace(serverFilter))
                {   
                    errorMessages.Add(WorkspaceRuleParseMessage.ServerArchiveFilterNotAllowed);
                    return false;
                }
                serverIsArchive = false;
                agentIsArchive = false;
                return true;
            }

            // From here exactly one side is an archive.
            var isServerToAgentRule = WorkspaceRuleHelper.IsServerToAgent(ruleOperator);

            //if a server to agent rule has no filter, then we don't include the directory and just copy the contents over
            if (serverIsArchive && isServerToAgentRule && string.IsNullOrWhiteSpace(serverFilter))
            {
                serverIsArchive = false;
                return true;
            }

            //can't have a wildcard in the filter for an agent to server rule
            if (!isServerToAgentRule && serverFilter.IndexOfAny(_WildCardChars) > -1)
            {
                errorMessages.Add(WorkspaceRuleParseMessage.ServerArchiveFilterWildcard);
                return false;
            }

            //don't allow excludes with archive filters
            if (isExclude)
            {
                errorMessages.Add(WorkspaceRuleParseMessage.ExcludeNotAllowedWithArchiveFilter);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Determines whether or not a workspace rule is valid.  Just does syntax checking.
        /// Environment is not taken into consideration.
        /// </summary>
        /// <returns></returns>
        public static IList<WorkspaceRule> ParseSyntax(string input)
        {
            // Null, empty or whitespace-only input yields an empty list rather than an invalid
            // rule.
            if (string.IsNullOrWhiteSpace(input))
            {
                return new List<WorkspaceRule>();
            }
            var rules = new List<WorkspaceRule>();

            // Splitting on both the platform newline and '\n' handles either line ending, and the
            // Trim also removes a leftover '\r'. Lines are trimmed before the '#' and '-' prefix
            // tests, so indented comments and excludes are still recognised.
            var lines = input.Split(new[] { System.Environment.NewLine, "\n" }, System.StringSplitOptions.RemoveEmptyEntries)
                             .Select(x => x.Trim())
                             .ToArray();
            foreach (var line in lines)
            {
                if (!line.StartsWith("#"))
                {
                    string line1 = line;
                    var errorMessages = new List<WorkspaceRuleParseMessage>();
                    var warnMessages = new List<WorkspaceRuleParseMessage>();
                    bool valid = false;
                    bool isExclude = line1.StartsWith("-") && !line1.StartsWith("->"); // if it's exclude, it will always be "-", but -> is an operator
                    if (isExclude)
                    {
                        // The exclusion marker is removed before operator extraction: for
                        // '-bin\obj -> out', line1 becomes 'bin\obj -> out', while the stored Line
                        // keeps the '-'.
                        line1 = line1.Substring(1);
                    }
                    bool cleanTarget = false;
                    string serverPattern = string.Empty;
                    string agentPattern = string.Empty;
                    string serverFilter = string.Empty;
                    string agentFilter = string.Empty;
                    bool serverIsArchive = false;
                    bool agentIsArchive = false;

                    // Initial extraction of syntax details
                    RuleOperator @operator = RuleOperator.Invalid;

                    // A null result means the line has no operator or more than one; the patterns
                    // then stay empty and valid stays false.
                    var details = ExtractRuleDetails(line1, errorMessages);

                    if (details != null)
                    {
                        valid = true;
                        
                        // The operator text always matches a key of this map, because the operator
                        // regex alternatives are exactly its eight keys.
                        @operator = WorkspaceRuleHelper.OperatorsMap[details.Operator];
                        // True only for the four clean forms '->>', '>>', '<<-' and '<<'.
                        cleanTarget = WorkspaceRuleHelper.IsEmptyDirectoryOperator(@operator);
                        serverPattern = details.Left.Trim();
                        agentPattern = details.Right.Trim();
                        serverFilter = details.LeftFilter?.Trim();
                        agentFilter = details.RightFilter?.Trim();

                        // A leading $Workspace$ token, in any case, is cut off and the remainder
                        // is passed through AddLeadingPathDelimiter with a backslash; for
                        // '$workspace$\Output' the text after the 11-character token is '\Output'.
                        var DELIMITER = "$Workspace$";
                        var delimiterLength = DELIMITER.Length;

                        // slicing beyond the $Workspace$
                        if (serverPattern.StartsWith(DELIMITER, System.StringComparison.OrdinalIgnoreCase))
                        {
                            serverPattern = serverPattern.Substring(delimiterLength).AddLeadingPathDelimiter("\\");
                        }
                        if (agentPattern.StartsWith(DELIMITER, System.StringComparison.OrdinalIgnoreCase))
                        {
                            agentPattern = agentPattern.Substring(delimiterLength).AddLeadingPathDelimiter("\\");
                        }

                        // A side counts as an archive either from the colon form or, when the
                        // other side did not use the colon form, from a .zip extension alone. For
                        // 'a.zip:bin -> out.zip' the agent side is not an archive, because the
                        // server side used the colon form; for 'a.zip -> b.zip' both sides are
                        // archives.
                        serverIsArchive = details.IsServerArchiveRule || !details.IsAgentArchiveRule && serverPattern.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase);
                        agentIsArchive = details.IsAgentArchiveRule || !details.IsServerArchiveRule && agentPattern.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase);

                    }

                    //if there are two colons (i.e. not just C:\path), then the left path must be a zip file, as are internal paths
                    if (serverPattern.Contains(":"))
                    {
                        // A colon left at this point did not fit the archive form, so drive paths
                        // such as 'C:\src' are rejected here as well.
                        errorMessages.Add(WorkspaceRuleParseMessage.InvalidServerArchiveRule);
                        valid = false;
                    }
                    if (agentPattern.Contains(":"))
                    {
                        errorMessages.Add(WorkspaceRuleParseMessage.InvalidAgentArchiveRule);
                        valid = false;
                    }
                    if (serverIsArchive || agentIsArchive)
                    {
                        // ValidateArchiveRules may also clear serverIsArchive, and the cleared
                        // value is the one the rule stores.
                        valid = ValidateArchiveRules(@operator, isExclude, ref serverIsArchive,
                            ref agentIsArchive, serverFilter, agentFilter, errorMessages);
                    }

                    // The rule keeps the original line, including any '-' marker. Invalid parses
                    // are added too, so their error messages reach the caller.
                    rules.Add(new WorkspaceRule(line, serverPattern, @operator, agentPattern, isExclude, valid, cleanTarget, serverIsArchive, serverFilter, errorMessages, warnMessages));
                }
            }
            return rules;
        }

        /// <summary>
        /// Returns true when every parsed rule is valid. Otherwise errorMsg holds one 'rule:
        /// messages' entry per invalid rule, separated by newlines, with the messages written as
        /// enum names. Rules are parsed as non-repository rules, and any exception becomes a false
        /// result carrying its message.
        /// </summary>
        public static bool TryParse(string line, out string errorMsg)
        {
            try
            {
                errorMsg = string.Empty;
                bool isValid = true;
                foreach (var rule in Parse(line, false))
                {
                    if (!rule.IsValid)
                    {
                        if (!string.IsNullOrWhiteSpace(errorMsg))
                        {
                            errorMsg += System.Environment.NewLine;
                        }
                        // ToString looks up the operator text with SingleOrDefault. For a rule whose
                        // operator is Invalid the operator text is left empty.
                        errorMsg += string.Format("{0}: {1}", rule, string.Join(System.Environment.NewLine, rule.ErrorMessages));
                        isValid = false;
                    }
                }
                return isValid;
            }
            catch (System.Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Determines whether or not a workspace rule is valid.  Just does syntax checking.
        /// Environment is not taken into consideration.
        /// </summary>
        /// <param name="line"></param>
        /// <param name="isRepositoryRule"></param>
        /// <returns></returns>
        public static IList<WorkspaceRule> Parse(string line, bool isRepositoryRule = false)
        {
            // Rules that failed syntax parsing stay in the list but skip every check below.
            IList<WorkspaceRule> rules = ParseSyntax(line);

            // Then simple rule validations (assumes no knowledge of environment, file system, etc.)
            foreach (var rule in rules)
            {
                if (!rule.IsValid)
                {
                    continue;
                }

                // Repository rules may only flow from server to agent; an agent-to-server one
                // fails without any further checks.
                if (isRepositoryRule && !WorkspaceRuleHelper.IsServerToAgent(rule.Operator))
                {
                    rule.ErrorMessages.Add(WorkspaceRuleParseMessage.RepositoryRulesCannotBeAgentToServerRules);
                    rule.IsValid = false;
                    continue;
                }
                // .. simple file checks
                IsDriverOrShare(rule);
                DestinationHasInvalidCharacters(rule);
                IncludeRulesAlwaysContainsTwoPatterns(rule);
                ExcludeRuleAlwaysHasASourcePattern(rule);

                if (rule.IsValid)
                {
                    // .. Don't bother doing these checks if not valid, since agent isn't going to care now
                    DestinationIsAFile(rule);
                }
            }

            return rules;
        }

        private static void ExcludeRuleAlwaysHasASourcePattern(WorkspaceRule rule)
        {
            if (!rule.IsExclude)
            {
                return;
            }

            // For an exclusion only the side the rule reads from must be set: the server pattern
            // for server-to-agent operators, the agent pattern otherwise. So '-bin\obj ->' with no
            // agent pattern passes this check, while '-bin\obj <-' fails with AgentPatternEmtpy.
            if (string.IsNullOrEmpty(rule.ServerPattern) && WorkspaceRuleHelper.IsServerToAgent(rule.Operator))
            {
                rule.IsValid = false;
                rule.ErrorMessages.Add(WorkspaceRuleParseMessage.ServerPatternEmpty);
            }
            if (string.IsNullOrEmpty(rule.AgentPattern) && !WorkspaceRuleHelper.IsServerToAgent(rule.Operator))
            {
                rule.IsValid = false;
                rule.ErrorMessages.Add(WorkspaceRuleParseMessage.AgentPatternEmtpy);
            }
        }

        private static void IncludeRulesAlwaysContainsTwoPatterns(WorkspaceRule rule)
        {
            if (rule.IsExclude)
            {
                return;
            }

            // Include rules need both patterns, and each missing side adds its own error, so a
            // line of just '->' gets both NoAgentPattern and NoServerPattern.
            if (string.IsNullOrEmpty(rule.AgentPattern))
            {
                rule.IsValid = false;
                rule.ErrorMessages.Add(WorkspaceRuleParseMessage.NoAgentPattern);
            }
            
            if (string.IsNullOrEmpty(rule.ServerPattern))
            {
                rule.IsValid = false;
                rule.ErrorMessages.Add(WorkspaceRuleParseMessage.NoServerPattern);
            }
        }

        private static void DestinationHasInvalidCharacters(WorkspaceRule rule)
        {
            char[] _InvalidPathChars = PathUtilities.GetInvalidPathChars(false);
            // ':' is added to the platform set, so any colon still in a pattern or filter is
            // rejected here too.
            _InvalidPathChars = _InvalidPathChars.Concat(Enumerable.Repeat(':', 1)).ToArray();

            // Wildcards are refused only on the side being written to: the agent pattern for
            // server-to-agent rules, and the server pattern and server filter for agent-to-server
            // rules. So 'logs\* <- bin' adds ServerPatternWildcard.
            char[] _PatternInvalidPathChars = new char[] { '?', '*' };

            if (!string.IsNullOrEmpty(rule.AgentPattern))
            {
                if (rule.AgentPattern.IndexOfAny(_InvalidPathChars) > -1)
                {
                    rule.IsValid = false;
                    rule.ErrorMessages.Add(WorkspaceRuleParseMessage.AgentPatternInvalidPathChar);
                }

                if (WorkspaceRuleHelper.IsServerToAgent(rule.Operator))
                {
                    if (rule.AgentPattern.IndexOfAny(_PatternInvalidPathChars) > -1)
                    {
                        rule.IsValid = false;
                        rule.ErrorMessages.Add(WorkspaceRuleParseMessage.AgentPatternWildcard);
                    }
                }
            }

            if (!string.IsNullOrEmpty(rule.ServerPattern))
            {
                if (rule.ServerPattern.IndexOfAny(_InvalidPathChars) > -1)
                {
                    rule.IsValid = false;
                    rule.ErrorMessages.Add(WorkspaceRuleParseMessage.ServerPatternInvalidPathChar);
                }

                if (!WorkspaceRuleHelper.IsServerToAgent(rule.Operator))
                {
                    if (rule.ServerPattern.IndexOfAny(_PatternInvalidPathChars) > -1)
                    {
                        rule.IsValid = false;
                        rule.ErrorMessages.Add(WorkspaceRuleParseMessage.ServerPatternWildcard);
                    }
                }
            }

            // The server filter follows the same rules as the server pattern, under its own
            // messages.
            if (!string.IsNullOrEmpty(rule.ServerFilter))
            {
                if (rule.ServerFilter.IndexOfAny(_InvalidPathChars) > -1)
                {
                    rule.IsValid = false;
                    rule.ErrorMessages.Add(WorkspaceRuleParseMessage.ServerArchiveFilterInvalidPathChar);
                }

                if (!WorkspaceRuleHelper.IsServerToAgent(rule.Operator))
                {
                    if (rule.ServerFilter.IndexOfAny(_PatternInvalidPathChars) > -1)
                    {
                        rule.IsValid = false;
                        rule.ErrorMessages.Add(WorkspaceRuleParseMessage.ServerArchiveFilterWildcard);
                    }
                }
            }
        }

        private static void DestinationIsAFile(WorkspaceRule rule)
        {
            string extension;
            // Warns when the destination looks like a single file, meaning it has an extension and
            // no '*' or '?'. For server-to-agent rules the agent pattern is tested through
            // FileUtilities.GetExtension.
            if (WorkspaceRuleHelper.IsServerToAgent(rule.Operator))
            {
                if (string.IsNullOrEmpty(rule.AgentPattern))
                {
                    return;
                }
                extension = FileUtilities.GetExtension(rule.AgentPattern);
                if (!string.IsNullOrEmpty(extension) && !rule.AgentPattern.Contains("*") && !rule.AgentPattern.Contains("?"))
                {
                    rule.WarningMessages.Add(WorkspaceRuleParseMessage.AgentPatternIsAFile);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(rule.ServerPattern))
                {
                    return;
                }
                extension = Alphaleonis.Win32.Filesystem.Path.GetExtension(rule.ServerPattern);
                // An extension ending in '$' is not counted, so 'Output\Build.$Version$', whose
                // extension is '.$Version$', raises no warning.
                if (!string.IsNullOrEmpty(extension) && !extension.EndsWith("$") && !rule.ServerPattern.Contains("*") && !rule.ServerPattern.Contains("?"))
                {
                    rule.WarningMessages.Add(WorkspaceRuleParseMessage.ServerPatternIsAFile);
                }
            }
        }

        /// <summary>
        /// Matches a leading drive letter followed by a colon and a slash or backslash, as in
        /// 'C:\src', or a leading pair of slashes or backslashes, as in '\\server\share'.
        /// </summary>
        private static readonly Regex _pathWithDriveLetterOrSharePathRegex = new Regex(@"^[a-zA-z][:][\\|/]|^[\\|/][\\|/]");
        private static void IsDriverOrShare(WorkspaceRule rule)
        {
            if (!string.IsNullOrEmpty(rule.AgentPattern) && _pathWithDriveLetterOrSharePathRegex.IsMatch(rule.AgentPattern))
            {
                rule.IsValid = false;
                rule.ErrorMessages.Add(WorkspaceRuleParseMessage.AgentPatternHasDriveLetter);
            }
            if (!string.IsNullOrEmpty(rule.ServerPattern) && _pathWithDriveLetterOrSharePathRegex.IsMatch(rule.ServerPattern))
            {
                rule.IsValid = false;
                rule.ErrorMessages.Add(WorkspaceRuleParseMessage.ServerPatternHasDriveLetter);
            }
        }

        private static RuleDetails ExtractRuleDetails(string rule, IList<WorkspaceRuleParseMessage> errors)
        {
            var matches = _operatorsRegex.Matches(rule); // there needs to be exactly one match
            // Both 'a > b > c' (two matches) and 'a b' (no match) return null after adding one
            // error.
            if (matches.Count != 1)
            {
                if (matches.Count > 1)
                    errors.Add(WorkspaceRuleParseMessage.TwoOperators);
                if (matches.Count < 1)
                    errors.Add(WorkspaceRuleParseMessage.NoOperator);
                return null;
            }

            Group operatorMatch = matches[0];
            string oper = operatorMatch.Value;
            int i = operatorMatch.Index;
            var left = rule.Substring(0, i).Trim();
            // The sides are the trimmed text before and after the match; for 'src\bin ->> out'
            // left is 'src\bin', the operator is '->>' and right is 'out'.
            var right = rule.Substring(i + operatorMatch.Length).Trim();

            string leftFilter = string.Empty;
            string rightFilter = string.Empty;

            // Direction decides the default filter for an archive side written with an empty
            // filter.
            bool isServerToAgent = WorkspaceRuleHelper.IsServerToAgent(WorkspaceRuleHelper.OperatorsMap[oper]);

            bool leftIsArchive = false;
            Match archiveMatch = _archiveRegex.Match(left);
            if (archiveMatch.Success)
            {
                leftIsArchive = true;

                left = archiveMatch.Groups[1].Value;
                leftFilter = archiveMatch.Groups[2].Value;

                if (string.IsNullOrWhiteSpace(leftFilter))
                {
                    // An empty server filter becomes '**' for server-to-agent rules and stays
                    // empty otherwise, so 'pkg.zip: -> out' gets the filter '**'.
                    leftFilter = isServerToAgent ? "**" : string.Empty;
                }
            }

            bool rightIsArchive = false;
            archiveMatch = _archiveRegex.Match(right);
            if (archiveMatch.Success)
            {
                rightIsArchive = true;

                right = archiveMatch.Groups[1].Value;
                rightFilter = archiveMatch.Groups[2].Value;

                if (string.IsNullOrWhiteSpace(rightFilter))
                {
                    // The agent side gets the opposite default: empty for server-to-agent and '**'
                    // for agent-to-server, which ValidateArchiveRules then rejects as an agent
                    // filter.
                    rightFilter = isServerToAgent ? string.Empty : "**";
                }
            }

            return new RuleDetails
            {
                Left = left,
                Operator = oper,
                Right = right,
                LeftFilter = leftFilter,
                RightFilter = rightFilter,
                IsServerArchiveRule = leftIsArchive,
                IsAgentArchiveRule = rightIsArchive
            };
        }

        /// <summary>
        /// Gets a string representation of the rule
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // SingleOrDefault gives no operator text for RuleOperator.Invalid, which has no map
            // entry.
            var @operator = WorkspaceRuleHelper.OperatorsMap.SingleOrDefault(x => x.Value == this.Operator).Key;

            // Joins the trimmed patterns and the operator with single spaces and leaves out the
            // exclusion '-', so a parsed '-bin   ->out' prints as 'bin -> out'.
            return this.ServerPattern + " " + @operator + " " + this.AgentPattern;
        }
    }
}
