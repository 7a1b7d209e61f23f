/*
 * Watches a Plastic SCM repository through the cm.exe command line. It reports new changesets,
 * keeps a workspace in the cache folder and moves that workspace to a chosen changeset. Each
 * operation first calls GetPlasticSCM to build a command wrapper from the collected executable
 * path and the configured server, repository, workspace name and timeout. GetNewChangesets runs
 * the log command and hands its XML to ParseLogOutput, which uses ParseLogOutput5 when the client
 * version is 5 or higher. The highest changeset id it sees is stored in context.LastChangeSetID,
 * and later calls read only changesets above it. GetOpenBranchesIfChanged keeps a hash of the
 * branch list in context.OpenBranchListHashCode in the same way, so both methods rely on state
 * carried by the context between calls.
 */
using Alphaleonis.Win32.Filesystem;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// The plugin for PlasticSCM.
    /// </summary>
    [PlugIn("Version Control", "Plastic SCM", HelpUrlKey = "PlasticSCMRepositoryPlugInHelp", HelpUrlResource = "Continua.Modules.Builds.Repositories.Resources")]
    [PlugInGroupOrder("Plastic SCM", 1)]
    [PlugInGroupOrder("Branches", 2)]
    [PlugInGroupOrder("Branch Options", 3)]
    [Serializable]
    public class PlasticSCMRepositoryPlugin : BranchAwareVersionControlPlugIn, IFileAwareRepositoryPlugIn
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlasticSCMRepositoryPlugin"/> class.
        /// </summary>
        public PlasticSCMRepositoryPlugin()
            : base()
        {
            //Setting default values for all plugin properties explicitly.
            BranchMonitorType = BranchMonitorType.SingleBranch;
            // Default branches are stored with a leading slash. DefaultBranchDisplayName removes
            // it for display, and Validate and InitialiseRepository pass the configured name
            // through AddLeadingPathDelimiter before handing it to cm.
            DefaultBranch = "/main";
            // This regular expression is tested against branch names as the branch listing returns
            // them, with the leading slash, so "/.*" matches every listed branch.
            BranchPattern = "/.*";
        }

        /// <summary>
        /// Gets or sets the URL of the PlasticSCM server.
        /// </summary>
        /// <value>The URL.</value>
        [PlugInProperty("Location", "Server URL", Order = 1, Description = "The URL of the Plastic SCM Server.", PlaceHolderText = "hostname:8087", MaxLength = 1024, IsRequired = true, RequiresReset = true, IsIdentifyingUrl = true, Protected = "Changing the port or scheme of the Server URL will require a repository cache reset. Other changes will result in creating a new repository in the database - the old repository and any changesets associated with it will be archived. <span class=\"lockedWarningOption\"><b>Skip creation of new repository:</b> <input type=\"checkbox\" name=\"protection_OverrideIdentityChange\" id=\"protection_OverrideIdentityChange\" value=\"true\"> <span class=\"hint\">Tick this only if the new URL points to the same repository or an identical clone.<span><span>")]
        public string ServerURL
        {
            // The wrapper built in GetPlasticSCM receives this value unchanged. GetRepoUrl returns
            // it for display, and Validate quotes it in its error message.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the repository.
        /// </summary>
        /// <value>The repository.</value>
        [PlugInProperty("Location", "Repository Name", Order = 2, Description = "The name of the Plastic SCM Repository.", PlaceHolderText = "MyRepoName", MaxLength = 1024, IsRequired = true, IsIdentifying = true, Protected = "Changing the Repository Name will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
        public string Repository
        {
            // Validate looks this name up in the server's repository list ignoring case under the
            // invariant culture, so "MyRepo" is accepted when the server lists "myrepo".
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether a file is written to the working folder of each build that lists the details of the changeset that triggered the build (true if file required, false otherwise).
        /// </summary>
        /// <value>
        ///   <c>true</c> if file required; otherwise, <c>false</c>.
        /// </value>
        [PlugInProperty("Changeset Details", "Write changeset details to file", Description = "Tick to write changeset details to the file \"_CI_ChangesetDetails.xml\" after checking out each changeset.", Type = PlugInPropertyType.Boolean, Order = 3, HoverInformation = "Note that this happens on checkout - so the \"Checkout files to workspace\" option must be ticked before the changeset details file is generated.")]
        public override bool ChangesetDetailsFileRequired
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to include the list of changed files in the changeset details file (if that file is required).
        /// </summary>
        /// <value>
        ///   <c>true</c> if to include the list of changed files; otherwise, <c>false</c>.
        /// </value>
        [PlugInProperty("Changeset Details", "Include list of changed files in changeset details file", Type = PlugInPropertyType.Boolean, Default = "True", Order = 4)]
        [VisibilityRule(nameof(ChangesetDetailsFileRequired), PlugInRuleOperator.EqualTo, "True")]
        public override bool IncludeFileListInChangesetDetailsFile
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the branch to follow.
        /// </summary>
        /// <value>The name of the branch.</value>
        [PlugInProperty("Branches", "Branch Name", Group = "Branches", Order = 802, Default = "/main", Description = "The name of the branch to monitor.", RequiresReset = true, Protected = "Changing this setting will cause a repository cache reset.", IsRequired = true)]
        [VisibilityRule(nameof(BranchMonitorType), PlugInRuleOperator.EqualTo, "SingleBranch")]
        public override string Branch
        {
            // This is read only in SingleBranch mode. GetNewChangesets uses it to find the head
            // revision and to limit the log, and InitialiseRepository switches the new workspace
            // to it.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the default branch to monitor when matching with branch pattern.
        /// </summary>
        /// <value>The name of the branch.</value>
        [PlugInProperty("Branches", "Default Branch", Group = "Branches", Order = 803, Default = "/main", Description = "Branch to use when not performing a pattern branch build.", IsRequired = true)]
        [VisibilityRule(nameof(BranchMonitorType), PlugInRuleOperator.NotEqualTo, "ByPattern,AllBranches")]
        public override string DefaultBranch
        {
            // Validate requires this branch to exist on the server whatever the monitor type.
            // InitialiseRepository switches to it when the monitor type is not SingleBranch.
            get;
            set;
        }

        /// <summary>
        /// The name or displayed name to use on UI when referring to the default branch. This will generally be the same as the DefaultBranch property, but can, for instance,
        /// be the DefautBranch property without the first forward slash (in the case of PlasticSCM branches).
        /// </summary>
        public override string DefaultBranchDisplayName => DefaultBranch.RemoveLeadingPathDelimiter("/");

        /// <summary>
        /// Gets the repo URL to display in the UI.
        /// </summary>
        public override string GetRepoUrl()
        {
            return ServerURL;
        }

        /// <summary>
        /// Gets or sets the branch pattern to monitor.
        /// </summary>
        /// <value>The branch pattern.</value>
        [PlugInProperty("Branches", "Branch Pattern", Description = "Regex describing the branches to monitor.", Order = 801, Default = "/feature-.*", Group = "Branches", Protected = "Changing this setting will cause a repository cache reset.", RequiresReset = true,
                        IsRequired = true, Validation = PluginValidationType.RegexPattern)]
        [VisibilityRule(nameof(BranchMonitorType), PlugInRuleOperator.EqualTo, "ByPattern")]
        public override string BranchPattern { get; set; }

        /// <summary>
        /// Validate the plug-in configuration.
        /// </summary>
        /// <param name="context">The execution context.</param>
        /// <returns>True if the configuration is valid.</returns>
        public override bool Validate(IRepositoryExecutionContext context)
        {
            // If base validation fails, the method returns before any cm process is started.
            if (!base.Validate(context))
            {
                return false;
            }

            // GetPlasticSCM can throw when the executable can't be found. That call sits outside
            // the try, so those exceptions propagate unchanged instead of becoming
            // ValidationException.
            var psc = GetPlasticSCM(context);

            try
            {
                var repositories = psc.PSCMListRepositories(string.Empty);
                if (!repositories.Contains(Repository, StringComparer.InvariantCultureIgnoreCase))
                {
                    throw new ValidationException($"Repository \"{Repository}\" not found on server : \"{ServerURL}\"");
                }

                // The false form returns plain branch names. The true form used in
                // GetNewChangesets returns "name=headId" entries, which are split on '='.
                var branches = psc.PSCMListBranches(false);
                // Empty lines are dropped first, because a pattern such as ".*" would match an
                // empty string and let the pattern check below pass with no real branch.
                branches = branches.Where(x => !string.IsNullOrEmpty(x)).ToList();
                // The listed names carry a leading slash, so the configured default branch is
                // given one before the ordinal, case-insensitive lookup.
                if (!branches.Contains(DefaultBranch.AddLeadingPathDelimiter("/"), StringComparer.OrdinalIgnoreCase))
                {
                    throw new ValidationException($"Repository \"{Repository}\" does not have a branch named \"{DefaultBranch}\"");
                }

                // Only ByPattern mode also needs at least one matching branch. The other modes are
                // valid once the repository and default branch have been found.
                if (BranchMonitorType == BranchMonitorType.ByPattern)
                {
                    // IsMatch is not anchored, so "/feature-.*" also matches "/main/feature-1"
                    // unless the pattern adds ^ and $. CaseSensitiveBranchMatching decides whether
                    // IgnoreCase is applied.
                    var branchMatch = new Regex(BranchPattern, CaseSensitiveBranchMatching ? RegexOptions.None : RegexOptions.IgnoreCase);
                    foreach (var branch in branches)
                    {
                        if (branchMatch.IsMatch(branch))
                        {
                            // One matching branch is enough, so the loop returns as soon as it
                            // finds one.
                            return true;
                        }
                    }

                    throw new ValidationException($"Repository \"{Repository}\" does not have any branches that match the branch pattern.");
                }

                return true;
            }
            catch (PlasticSCMException e)
            {
                // A failed cm command is reported as a validation error carrying the same message.
                // Other exception types propagate as they are.
                throw new ValidationException(e.Message);
            }
        }

        /// <summary>
        /// The relative path and name of the application EXE.
        /// </summary>
        /// <value>
        /// The name of the executable file.
        /// </value>
        public override string ExecutableFileName => "cm.exe";

        /// <summary>
        /// Gets the regular expression pattern for matching property collector ids for default collectors.
        /// </summary>
        public override string PropertyCollectorPattern => "^plasticscm\\..*";

        /// <summary>
        /// Defines two path-finding collectors, one run on the server and one on an agent, which
        /// differ only in id and run location. Each searches %PATH% and then the listed client
        /// folders under both program-files roots for cm.exe and stores the folder it finds in the
        /// "Path" property. GetPlasticSCM later reads that property to build the executable path.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
            {
                new PropertyCollectorDefinition(
                    new Guid("{17628799-8E11-4F39-A7F0-D961719E2892}"),
                    "PlasticSCM.Default",
                    "Default property collector PlasticSCM.",
                    new PathFinderPlugIn
                    {
                        Executable = "cm.exe",
                        PropertyName = "Path",
                        SearchPaths = new[] { "%PATH%", "%PROGRAMFILES%\\PlasticSCM4\\client", "%PROGRAMFILES(x86)%\\PlasticSCM4\\client", "%PROGRAMFILES%\\PlasticSCM5\\client", "%PROGRAMFILES(x86)%\\PlasticSCM5\\client" }
                    },
                    PropertyCollectorRunOn.Server,
                    null,
                    false),

                new PropertyCollectorDefinition(
                    new Guid("{43745724-2C24-4ACA-87C5-BDF0B731D66F}"),
                    "PlasticSCM.Default",
                    "Default property collector PlasticSCM.",
                    new PathFinderPlugIn
                    {
                        Executable = "cm.exe",
                        PropertyName = "Path",
                        SearchPaths = new[] { "%PATH%", "%PROGRAMFILES%\\PlasticSCM4\\client", "%PROGRAMFILES(x86)%\\PlasticSCM4\\client", "%PROGRAMFILES%\\PlasticSCM5\\client", "%PROGRAMFILES(x86)%\\PlasticSCM5\\client" }
                    },
                    PropertyCollectorRunOn.Agent,
                    null,
                    false)
            };
        }

        /// <summary>
        /// Gets a short description of the plug-in for UI display.
        /// </summary>
        /// <returns>A description of the plug-in.</returns>
        public override string GetDescription()
        {
            return "PlasticSCM plugin";
        }

        /// <summary>
        /// Gets the type of the repo for UI display.
        /// </summary>
        /// <returns>The repo type string.</returns>
        public override string GetRepoTypeName()
        {
            return "Plastic SCM";
        }

        /// <summary>
        /// The workspace name is a fixed prefix plus the repository short id. It is null when there
        /// is no short id, and that null is passed on to the wrapper and to IsWorkspace.
        /// </summary>
        private static string GetWorkspaceName(IRepositoryExecutionContext context)
        {
            if (!string.IsNullOrEmpty(context.RepositoryShortId))
            {
                return $"ContinuaCI-{context.RepositoryShortId}";
            }

            return null;
        }

        /// <summary>
        /// This is the workspace metadata folder name that IsValidWorkingCopy checks for inside the
        /// cache folder.
        /// </summary>
        public override List<string> GetCacheIgnorePatterns()
        {
            return new List<string> { ".plastic" };
        }

        /// <summary>
        /// Whether or not this vendor's API throws an event for a deleted branch that contains the commit id for the deletion of that branch.
        /// </summary>
        public override bool ChangsetIsCreatedOnBranchDeletion => false;

        /// <summary>
        /// Returns null in two cases: when the branch list couldn't be read, and when the list is
        /// unchanged since the last call. Otherwise it returns every listed branch marked as open.
        /// Errors are logged and swallowed here rather than thrown.
        /// </summary>
        public override Dictionary<string, OpenBranchInfo> GetOpenBranchesIfChanged(IRepositoryExecutionContext context, string cacheFolder)
        {
            List<string> branches = null;
            try
            {
                branches = GetPlasticSCM(context).PSCMListBranches(false);

            }
            catch (Exception ex)
            {
                Log.Write.Error("Plastic SCM", "An error occurred while retrieving list of branches: {0}", ex.ToDetailedString());
            }

            // branches stays null when the listing threw, so the caller receives null as it does
            // for an unchanged list.
            if (branches == null)
            {
                return null;
            }

            var branchInfos = new Dictionary<string, OpenBranchInfo>();
            // The indexer assignment lets a duplicate name overwrite its entry, where Add would
            // throw.
            foreach (var b in branches)
            {
                branchInfos[b] = new OpenBranchInfo(true);
            }

            // A hash of the current list is compared with the one stored on the context. Listing
            // the same branches twice makes the second call return null, and the stored hash
            // changes only when the list does.
            var retVal = branchInfos.GetSequenceHashCode();
            if (retVal == context.OpenBranchListHashCode)
            {
                return null;
            }

            context.OpenBranchListHashCode = retVal;
            return branchInfos;
        }

        /// <summary>
        /// Gets the new changesets.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="cache">The cache.</param>
        /// <returns>
        /// The changeset.
        /// </returns>
        public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            Log.Write.Debug("PlasticSCM", "GetNewChangesets start");

            var changesets = new List<IChangeset>();

            context.SetCurrentOperation("Getting PlasticSCM version");

            var psc = GetPlasticSCM(context);
            // The client's major version decides the XML layout, which both PSCMLog and
            // ParseLogOutput depend on. Version 5 or higher is parsed by ParseLogOutput5.
            var plasticVersion = psc.PSCMVersion();
            // The search starts from the last recorded id. If nothing is found, LastChangeSetID is
            // written back unchanged, and -1 stays -1, so the next poll takes the first-run path
            // again.
            int highestRevisionAllBranches = context.LastChangeSetID;
            int highestRevision;

            if (context.LastChangeSetID == -1)
            {
                // This is the first time monitoring this repo so we should avoid trawling through the entire history.
                // Instead, search for the highest revision for the monitored branches and start from there

                if (BranchMonitorType == BranchMonitorType.SingleBranch)
                {
                    var branchName = Branch.AddLeadingPathDelimiter("/");
                    context.SetCurrentOperation($"Getting head revision for branch: {branchName}");
                    // -1 means no head revision was found. In that case nothing is logged or
                    // recorded for this branch.
                    var revisionId = psc.FindBranchRevision(branchName);

                    if (revisionId != -1)
                    {
                        context.SetCurrentOperation($"Getting latest changeset for branch: {branchName}");
                        // The highestRevision out value comes from the log command itself and is
                        // used even when the output holds no parsable changesets.
                        var output = psc.PSCMLog(plasticVersion, cache.Folder, branchName, revisionId, out highestRevision, false);

                        // This is strange, but it means we can pick up on commits from branches that have since been deleted
                        if (highestRevision > -1)
                        {
                            highestRevisionAllBranches = highestRevision;
                        }

                        if (!string.IsNullOrEmpty(output))
                        {
                            // Passing -1 as currentRevision keeps every parsed changeset, since
                            // every id is greater than -1.
                            var detectedChangesets = ParseLogOutput(plasticVersion, cache.Folder, -1, out var revision,
                                                                    output, context, context.ChangesetFactory);

                            if (revision > highestRevisionAllBranches)
                            {
                                highestRevisionAllBranches = revision;
                            }

                            if (detectedChangesets.Count > 0)
                            {
                                changesets.AddRange(detectedChangesets);
                            }
                        }

                        // The head id is also taken into account, so the stored id is at least the
                        // head. For example, with head 120 and a highest logged id of 118, 120 is
                        // recorded.
                        if (revisionId > highestRevisionAllBranches)
                        {
                            highestRevisionAllBranches = revisionId;
                        }
                    }
                }
                else
                {
                    // Multiple branch matching

                    // Retrieve list of branches with their head revision from PlasticSCM
                    context.SetCurrentOperation("Getting list of branches");
                    // The true form returns entries like "name=headId", one per branch, with each
                    // branch's head changeset id.
                    var branches = psc.PSCMListBranches(true);

                    foreach (var branchWithRevision in branches)
                    {
                        // The part after '=' must parse as an integer. Entries whose id part
                        // doesn't parse are skipped without running the log command.
                        var branchNameAndCsid = branchWithRevision.Split('=');
                        var branchName = branchNameAndCsid[0];
                        var headRevision = -1;

                        if (int.TryParse(branchNameAndCsid[1], out headRevision))
                        {
                            // Get the log output for the revision at the branch head to determine the highest revision.
                            context.SetCurrentOperation($"Getting latest changeset for branch: {branchName}");
                            var output = psc.PSCMLog(plasticVersion, cache.Folder, branchName, headRevision, out highestRevision, false);

                            // This is strange, but it means we can pick up on commits from branches that have since been deleted
                            if (highestRevision > -1)
                            {
                                highestRevisionAllBranches = highestRevision;
                            }

                            if (!string.IsNullOrEmpty(output))
                            {
                                int revision = -1;
                                var detectedChangesets = ParseLogOutput(plasticVersion, cache.Folder, -1, out revision, output, context, context.ChangesetFactory);

                                if (detectedChangesets.Count > 0)
                                {
                                    changesets.AddRange(detectedChangesets);
                                }

                                if (revision > highestRevisionAllBranches)
                                {
                                    highestRevisionAllBranches = revision;
                                }                                
                            }
                        }
                    }
                }
            }
            else
            {
                // Retrieve list of changesets from PlasticSCM since last build
                var pattern = BranchMonitorType == BranchMonitorType.SingleBranch ? Branch.AddLeadingPathDelimiter("/") : null;
                context.SetCurrentOperation($"Getting list of new changesets for branch: {pattern}");

                // pattern is null outside SingleBranch mode, so the log covers every branch. The
                // branch rules are applied afterwards by FilterChangesetsByBranchMonitorType.
                var output = psc.PSCMLog(plasticVersion, cache.Folder, pattern, context.LastChangeSetID, out highestRevision, true);

                // This is strange, but it means we can pick up on commits from branches that have since been deleted
                if (highestRevision > -1)
                {
                    highestRevisionAllBranches = highestRevision;
                }

                if (!string.IsNullOrEmpty(output))
                {
                    // Passing LastChangeSetID drops changesets at or below it. For example, with
                    // LastChangeSetID 50 and a log listing 50, 51 and 52, only 51 and 52 are
                    // returned and revision becomes 52.
                    var detectedChangesets = ParseLogOutput(plasticVersion, cache.Folder, context.LastChangeSetID, out var revision, output, context, context.ChangesetFactory);
                    changesets.AddRange(detectedChangesets);

                    if (revision > highestRevisionAllBranches)
                    {
                        highestRevisionAllBranches = revision;
                    }
                }
            }

            // This write is the state the next call depends on: any id other than -1 makes it read
            // only newer changesets.
            context.LastChangeSetID = highestRevisionAllBranches;

            // Filtering happens after the id has advanced, so changesets the filter removes are
            // never reported on a later poll either.
            var retVal = FilterChangesetsByBranchMonitorType(changesets);

            Log.Write.Debug("PlasticSCM", "{0} - found {1} changesets", nameof(GetNewChangesets) + " end", retVal.Count());

            return retVal;
        }

        /// <summary>
        /// Accepts both the full words used by the version-5 layout and the single letters used by
        /// the older layout. Matching is case-sensitive, so "Changed" and "C" give Modified, while
        /// "c" gives Unknown.
        /// </summary>
        private static RepositoryAction ParseSourceRepositoryAction(string value)
        {
            switch (value)
            {
                case "Added":
                case "A":
                    {
                        return RepositoryAction.Added;
                    }

                case "Deleted":
                case "D":
                    {
                        return RepositoryAction.Deleted;
                    }

                case "Changed":
                case "C":
                    {
                        return RepositoryAction.Modified;
                    }

                case "Moved":
                case "M":
                    {
                        return RepositoryAction.Moved;
                    }

                default:
                    {
                        return RepositoryAction.Unknown;
                    }
            }
        }

        /// <summary>
        /// Maps only the single-letter codes to display text. Full words such as "Added" fall
        /// through to "Unknown", so only the older parser calls this.
        /// </summary>
        private static string GetActionFromPSCMCode(string code)
        {
            switch (code)
            {
                case "A":
                    {
                        return "Added";
                    }

                case "D":
                    {
                        return "Deleted";
                    }

                case "C":
                    {
                        return "Modified";
                    }

                case "M":
                    {
                        return "Moved";
                    }

                default:
                    {
                        return "Unknown";
                    }
            }
        }

        

        /// <summary>
        /// Reads every Changeset element anywhere in the document. ChangesetId, Owner, Comment and
        /// Branch are required, and a missing Date falls back to the current UTC time.
        /// highestRevision starts at currentRevision, so it comes back unchanged when no newer
        /// changeset is found.
        /// </summary>
        private List<IChangeset> ParseLogOutput5(string workingFolder, int currentRevision, out int highestRevision, string output, IRepositoryExecutionContext context, IChangesetFactory factory)
        {
            Log.Write.Debug("PlasticSCM", "{0}", nameof(ParseLogOutput5) + " start");

            var retVal = new List<IChangeset>();
            highestRevision = currentRevision;

            // Parse the output XML
            var xmlDoc = new XmlDocument();
            try
            {
                // Malformed XML is rethrown as a plain Exception whose message holds the raw
                // command output.
                xmlDoc.Load(new System.IO.StringReader(output));
            }
            catch (XmlException e)
            {
                Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Throwing exception while loading XML doc: {0}.", e.Message);
                throw new Exception($"Unexpected output received from cm command: {e} \n {output}");
            }

            // Loop through the Changesets in log
            foreach (XmlNode changesetNode in xmlDoc.SelectNodes("//Changeset"))
            {
                DateTime changesetDate;
                int revision;
                string user;
                string comment;
                string branchName;
                try
                {
                    var dateNode = changesetNode.SelectSingleNode("Date");
                    // The date text is parsed with the current culture and converted to UTC, so
                    // every changeset date is stored in UTC.
                    changesetDate = dateNode != null ? DateTime.Parse(dateNode.InnerText, CultureInfo.CurrentCulture).ToUniversalTime() : DateTime.UtcNow;

                    var revisionNode = changesetNode.SelectSingleNode("ChangesetId");
                    if (revisionNode == null)
                    {
                        // These explicit throws route a missing element into the catch below,
                        // which rethrows it as UnexpectedApplicationOutputException with the
                        // node's XML.
                        throw new ArgumentNullException("ChangesetId");
                    }

                    revision = int.Parse(revisionNode.InnerText, CultureInfo.CurrentCulture);

                    var ownerNode = changesetNode.SelectSingleNode("Owner");
                    if (ownerNode == null)
                    {
                        throw new ArgumentNullException("Owner");
                    }

                    user = ownerNode.InnerText;

                    var commentNode = changesetNode.SelectSingleNode("Comment");
                    if (commentNode == null)
                    {
                        throw new ArgumentNullException("Comment");
                    }

                    comment = commentNode.InnerText;

                    var branchNode = changesetNode.SelectSingleNode("Branch");
                    if (branchNode == null)
                    {
                        throw new ArgumentNullException("Branch");
                    }

                    branchName = branchNode.InnerText;

                    Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Read changeset with date '{0}', revision '{1}', user '{2}', comment '{3}'", changesetDate, revision, user, comment);
                }
                catch (ArgumentNullException e)
                {
                    Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Throwing exception while getting attributes from logentry node: {0}.", changesetNode.InnerXml);
                    throw new UnexpectedApplicationOutputException("PlasticSCM output an invalid log entry node.", e, changesetNode.InnerXml);
                }

                // Entries at or below the starting id are skipped, but parsing continues with the
                // rest of the entries.
                if (revision <= currentRevision)
                {
                    // Due to multiple changesets being delivered in single 'log' command (when LastChangeSetID == -1) we might 'accidentally' get changesets equal to or less than expected.
                    Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Revision {0} is less than or equal to currentRevision {1}. Moving on to next log entry.", revision, currentRevision);
                    continue;
                }

                if (revision > highestRevision)
                {
                    Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Revision {0} is greater than highestRevision {1}. Updating highestRevision to {0}.", revision, highestRevision);
                    highestRevision = revision;
                }

                // The branch factory receives both the full name and the name with slashes trimmed
                // at both ends, for example "/main/task1" and "main/task1".
                var branchWithoutSlash = branchName.RemoveBothPathDelimiters("/");
                var branch = context.BranchFactory.Create(branchName, branchWithoutSlash);

                // Create the changeset.
                var changeset = context.ChangesetFactory.Create(branch, user, changesetDate, revision.ToString(), comment);

                // Loop through the changed files. Convert each file to a changeset file and add it to the changeset.
                foreach (XmlNode changeNode in changesetNode.SelectNodes("Changes/Item"))
                {
                    try
                    {
                        var actionNode = changeNode.SelectSingleNode("Type");
                        if (actionNode == null)
                        {
                            throw new ArgumentNullException("Type");
                        }

                        var actionString = actionNode.InnerText;
                        var action = ParseSourceRepositoryAction(actionString);

                        // The path falls back from DstCmPath to SrcCmPath to Path, skipping any
                        // element that is missing or empty. This method throws only when the last
                        // choice, the Path element, is absent.
                        var pathNode = changeNode.SelectSingleNode("DstCmPath");

                        if (pathNode == null || string.IsNullOrEmpty(pathNode.InnerText))
                        {
                            pathNode = changeNode.SelectSingleNode("SrcCmPath");
                        }

                        if (pathNode == null || string.IsNullOrEmpty(pathNode.InnerText))
                        {
                            pathNode = changeNode.SelectSingleNode("Path");
                        }

                        if (pathNode == null)
                        {
                            throw new ArgumentNullException("DstCmPath");
                        }

                        var changesetFilePath = pathNode.InnerText;
                        var directoryName = PathUtilities.GetDirectoryName(changesetFilePath);
                        
                        // A directory equal to the working folder becomes empty, and one that
                        // starts with it keeps only the rest. For example, with working folder
                        // "C:\ws", "C:\ws\src" becomes "\src", keeping the leading separator.
                        if (!string.IsNullOrWhiteSpace(workingFolder))
                        {
                            if (directoryName.Equals(workingFolder, StringComparison.OrdinalIgnoreCase))
                            {
                                // If the Plastic SDK returns a full path that matches the complete working folder, then
                                // change the folder name to remove the working folder portion, making the changeset folder name relative
                                // to the working folder.
                                directoryName = string.Empty;
                            }
                            else if (directoryName.StartsWith(workingFolder, StringComparison.OrdinalIgnoreCase))
                            {
                                // If the Plastic SDK returns a full path that contains the complete working folder, then
                                // change the folder name to remove the working folder portion, making the changeset folder name relative
                                // to the working folder.
                                directoryName = directoryName.Substring(workingFolder.Length);
                            }
                        }

                        var fileName = PathUtilities.GetFileName(changesetFilePath);

                        // The file records both the mapped action and the raw Type text, so an
                        // Unknown action still keeps what cm reported.
                        var changesetFile = factory.CreateFile(changeset, workingFolder, directoryName, fileName, changesetDate, revision.ToString(CultureInfo.CurrentCulture), action, actionString, user);
                        Log.Write.Debug("PlasticSCM", "CreateChangeset -> Adding source file to dictionary : '{0}'", changesetFile.ToDetailedString());
                        changeset.AddFile(changesetFile);
                    }
                    catch (ArgumentNullException e)
                    {
                        Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Throwing exception while getting attributes from Changes/Item node: {0}.", changeNode.InnerXml);
                        // The rethrow attaches the XML of the whole changeset, not just the
                        // failing item.
                        throw new UnexpectedApplicationOutputException("PlasticSCM output an invalid log entry node.", e, changesetNode.InnerXml);
                    }
                }

                retVal.Add(changeset);
            }

            return retVal;
        }

        /// <summary>
        /// Chooses the parser by client version. Below version 5 it reads revisions/revision
        /// elements directly under the root, using lowercase child names, and every field,
        /// including the date, must be present.
        /// </summary>
        private List<IChangeset> ParseLogOutput(int plasticVersion, string workingFolder, int currentRevision, out int highestRevision, string output, IRepositoryExecutionContext context, IChangesetFactory factory)
        {
            Log.Write.Debug("PlasticSCM", "{0}", nameof(ParseLogOutput) + " start");

            // Version 5 and higher is handed entirely to ParseLogOutput5, which sets
            // highestRevision itself.
            if (plasticVersion >= 5)
            {
                return ParseLogOutput5(workingFolder, currentRevision, out highestRevision, output, context, factory);
            }

            var retVal = new List<IChangeset>();
            // highestRevision starts at the caller's id, so it is raised only by entries that pass
            // the check below.
            highestRevision = currentRevision;

            // Parse the output XML
            var xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(new System.IO.StringReader(output));
            }
            catch (XmlException e)
            {
                Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Throwing exception while loading XML doc: {0}.", e.Message);
                throw new UnexpectedApplicationOutputException("Unexpected output received from cm.", e, output);
            }

            // Loop through the Changesets in log
            foreach (XmlNode changesetNode in xmlDoc.SelectNodes("revisions/revision"))
            {
                DateTime changesetDate;
                int revision;
                string user;
                string comment;
                string branchName;
                try
                {
                    var dateNode = changesetNode.SelectSingleNode("datetime");
                    changesetDate = DateTime.Parse(dateNode.InnerText, CultureInfo.CurrentCulture).ToUniversalTime();

                    var revisionNode = changesetNode.SelectSingleNode("cs");
                    revision = int.Parse(revisionNode.InnerText, CultureInfo.CurrentCulture);

                    var ownerNode = changesetNode.SelectSingleNode("owner");
                    user = ownerNode.InnerText;

                    var commentNode = changesetNode.SelectSingleNode("comment");
                    comment = commentNode.InnerText;

                    var branchNode = changesetNode.SelectSingleNode("branch");
                    branchName = branchNode.InnerText;

                    Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Read changeset with date '{0}', revision '{1}', user '{2}', comment '{3}'", changesetDate, revision, user, comment);
                }
                catch (ArgumentNullException e)
                {
                    Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Throwing exception while getting attributes from logentry node: {0}.", changesetNode.InnerXml);
                    throw new UnexpectedApplicationOutputException("PlasticSCM output an invalid log entry node.", e, changesetNode.InnerXml);
                }

                if (revision <= currentRevision)
                {
                    // Due to multiple changesets being delivered in single 'log' command (when LastChangeSetID == -1) we might 'accidentally' get changesets equal to or less than expected.
                    Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Revision {0} is less than or equal to currentRevision {1}. Moving on to next log entry.", revision, currentRevision);
                    continue;
                }

                if (revision > highestRevision)
                {
                    Log.Write.Debug("PlasticSCM", "ParseLogOutput -> Revision {0} is greater than highestRevision {1}. Updating highestRevision to {0}.", revision, highestRevision);
                    highestRevision = revision;
                }

                var branchWithoutSlash = branchName.RemoveBothPathDelimiters("/");
                var branch = context.BranchFactory.Create(branchName, branchWithoutSlash);
                
                // Create the changeset.
                var changeset = context.ChangesetFactory.Create(branch, user, changesetDate, revision.ToString(), comment);

                // Loop through the changed files. Convert each file to a changeset file and add it to the changeset.
                foreach (XmlNode itemNode in changesetNode.SelectNodes("items/item"))
                {
                    // The same type letter is read twice: once for the display text and once for
                    // the RepositoryAction value.
                    var action = GetActionFromPSCMCode(itemNode.SelectSingleNode("type").InnerText);
                    var repositoryAction = ParseSourceRepositoryAction(itemNode.SelectSingleNode("type").InnerText);
                    var changesetFilePath = itemNode.SelectSingleNode("path").InnerText;

                    var directoryName = PathUtilities.GetDirectoryName(changesetFilePath);
                    // A directory under the working folder is made relative to it; any other
                    // directory is kept as it is.
                    if (directoryName.StartsWith(workingFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        directoryName = directoryName.Substring(workingFolder.Length);
                    }
                    var fileName = PathUtilities.GetFileName(changesetFilePath);

                    var changesetFile = factory.CreateFile(changeset, workingFolder, directoryName, fileName, changesetDate, revision.ToString(CultureInfo.CurrentCulture), repositoryAction, action, user);
                    Log.Write.Debug("PlasticSCM", "CreateChangeset -> Adding source file to dictionary : '{0}'", changesetFile.ToDetailedString());
                    changeset.AddFile(changesetFile);
                }

                retVal.Add(changeset);
            }

            return retVal;
        }

        /// <summary>
        /// Runs the checks cheapest first. Two directory checks come before IsWorkspace, the only
        /// check that runs cm. That check also compares the workspace name built from the
        /// repository short id.
        /// </summary>
        public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            if (!Directory.Exists(cache.Folder))
            {
                return false;
            }

            if (!Directory.Exists(Path.Combine(cache.Folder, ".plastic")))
            {
                return false;
            }

            var psc = GetPlasticSCM(context);
            var workspaceName = GetWorkspaceName(context);

            return psc.IsWorkspace(cache.Folder, workspaceName);
        }

        public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            Log.Write.Debug("PlasticSCM", "{0}", $"{nameof(InitialiseRepository)} -> Working Folder : '{cache.Folder}'");

            // An existing cache folder is cleaned before a workspace is created.
            // CreateFolderIfMissing then recreates the folder if Clean removed it.
            if (Directory.Exists(cache.Folder))
            {
                Log.Write.Debug("PlasticSCM", "{0}", $"{nameof(InitialiseRepository)} -> Cleaning : '{cache.Folder}'");
                context.SetCurrentOperation("Cleaning working folder");
                cache.Clean(true);
            }

            cache.CreateFolderIfMissing();

            var psc = GetPlasticSCM(context);

            try
            {
                context.SetCurrentOperation("Creating workspace");
                // The workspace has to exist before the switch below, because the switch runs
                // against the same cache folder.
                psc.PSCMMakeWorkspace(cache.Folder);

                // SingleBranch mode checks out the monitored branch, and the pattern and
                // all-branch modes check out DefaultBranch.
                var branch = BranchMonitorType == BranchMonitorType.SingleBranch ? Branch : DefaultBranch;
                branch = branch.AddLeadingPathDelimiter("/");
                context.SetCurrentOperation($"Switching to branch: {branch}");
                psc.PSCMSwitchToBranch(cache.Folder, branch);

                Log.Write.Debug("PlasticSCM", nameof(InitialiseRepository) + " -> end : '{0}'", true);
                return true;
            }
            catch (PlasticSCMException e)
            {
                // Only PlasticSCMException is turned into a false result with an error message.
                // Any other exception propagates to the caller.
                context.SetCurrentOperation($"Error during initialisation: {e.Message}");
                Log.Write.Error("Repository", "Error initialising repo: {0} - {1}", Repository, e.Message);
            }

            Log.Write.Debug("PlasticSCM", nameof(InitialiseRepository) + " -> end : '{0}'", false);
            return false;
        }

        /// <summary>
        /// This method updates the local workspace to a specified changeset in the repository.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="cache">The cache.</param>
        /// <param name="changeset">The changeset.</param>
        /// <returns>
        /// True if successful
        /// </returns>
        public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
        {
            context.SetCurrentOperation($"Updating workspace to changeset with revision '{changeset.VCSRevision}'");
            Log.Write.Debug("PlasticSCM", "{0}", nameof(UpdateToChangeset) + $" -> start : changeset revision '{changeset.VCSRevision}'");

            var psc = GetPlasticSCM(context);

            try
            {
                var revision = 0;
                // VCSRevision must parse as an integer. A non-numeric value returns false without
                // running cm and without setting an error message.
                if (int.TryParse(changeset.VCSRevision, out revision))
                {
                    psc.PSCMUpdate(cache.Folder, revision);
                    Log.Write.Debug("PlasticSCM", "{0}", nameof(UpdateToChangeset) + " -> end");
                    return true;
                }

                return false;
            }
            catch (ProcessException ex)
            {
                context.SetCurrentOperation($"Error updating workspace to changeset with revision '{changeset.VCSRevision}' : {ex.Message}");
                Log.Write.Error("PlasticSCM", "Error updating to changeset: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the PlasticSCM command wrapper for the given context.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>A PlasticSCM object.</returns>
        private PlasticSCM GetPlasticSCM(IRepositoryExecutionContext context)
        {
            // The property holds the folder found by the path-finding collectors. It is combined
            // with cm.exe, so "C:\Tools\client" becomes "C:\Tools\client\cm.exe".
            var psc = base.GetExePathFromProperty(context);

            if (string.IsNullOrEmpty(psc))
            {
                throw new ToolNotFoundException("The Plastic SCM executable was not found on the Continua server. Check that the server has a Plastic SCM property collector that points to the Plastic SCM executable.");
            }

            psc = PathUtilities.Combine(psc, ExecutableFileName);

            // A path that is set but doesn't point to an existing file throws a different
            // exception from a path that is missing altogether.
            if (!File.Exists(psc))
            {
                throw new ResourceNotFoundException($"The Plastic SCM executable '{psc}' cannot be found on the Continua server. Check that the server has a Plastic SCM property collector that points to the Plastic SCM executable.");
            }

            // A new wrapper is built on every call. The timeout, workspace name and cancellation
            // source come from the context, so wrappers share no state across calls.
            var timeout = context.RepositoryTimeout;
            var workspaceName = GetWorkspaceName(context);

            return new PlasticSCM(psc, ServerURL, Repository, timeout, workspaceName, context.CancelTokenSource);
        }
    }
}
