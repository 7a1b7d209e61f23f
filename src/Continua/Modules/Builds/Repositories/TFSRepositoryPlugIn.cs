/*
 * Connects a Team Foundation Server project to the build system by running a separate helper
 * executable, one per TFS version. The settings below are turned into command-line arguments for
 * that helper. Validate runs it with the validate action. GetNewChangesets polls for new
 * changesets: Run uses the check action, ParseTFSOutputMessages routes tagged log lines to the
 * logger, and ParseGetChangesetsOutput turns the returned XML into changesets merged by revision
 * and branch. UpdateToChangeset calls Run with the cache folder, which switches it to the get
 * action. The branch mode lives in TFSBranchMonitorType, whose setter also keeps the
 * IgnoreBranches flag in step. Credentials are stored encrypted and decrypted only when arguments
 * are built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using IOFile = System.IO.File;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// Property groups on the settings form follow the PlugInGroupOrder numbers, with TFS first and
    /// Options last. The class is Serializable, so its private backing fields are serialized along
    /// with the auto-properties by any formatter that honours the attribute.
    /// </summary>
    [Serializable]
    [PlugIn("Version Control", "Team Foundation Server", HelpUrlKey = "TFSRepositoryPlugInHelp", HelpUrlResource = "Continua.Modules.Builds.Repositories.Resources", DefaultTabName = "TFS")]
    [PlugInGroupOrder("TFS", 1)]
    [PlugInGroupOrder("Credentials", 2)]
    [PlugInGroupOrder("Branches", 3)]
    [PlugInGroupOrder("Branch Options", 4)]
    [PlugInGroupOrder("Paths", 5)]
    [PlugInGroupOrder("Options", 6)]
    public class TFSRepositoryPlugIn : BranchAwareVersionControlPlugIn, IFileAwareRepositoryPlugIn
    {
        #region Field
        private static readonly Regex _urlWithDefaultTFSFolderButNoCollection = new Regex("^[^/]+//[^/]+/tfs/$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Kept exactly as entered. The DefaultBranch getter adds a leading slash on read, so
        /// "main" is returned as "/main".
        /// </summary>
        private string _defaultBranch;
        /// <summary>
        /// Kept exactly as entered. The Branch getter adds the leading slash, the same way as for
        /// the default branch.
        /// </summary>
        private string _branch;
        /// <summary>
        /// Null means the method was never set explicitly. The AuthenticationMethod getter then
        /// derives a value from UseBasicAuthentication.
        /// </summary>
        private TFSAuthenticationMethod? _authenticationMethod;
        /// <summary>
        /// Written only by the TFSBranchMonitorType setter. It is true exactly when the mode is
        /// IgnoreBranches, and it backs the read-only IgnoreBranches property used during parsing
        /// and checkout.
        /// </summary>
        private bool _ignoreBranches;
        private TFSBranchMonitorType _tfsBranchMonitorType;
        #endregion

        /// <summary>
        /// Assigns through the property rather than the field, so _ignoreBranches also becomes
        /// true. This matches the IgnoreBranches default declared on the property attribute.
        /// </summary>
        public TFSRepositoryPlugIn()
        {
            TFSBranchMonitorType = TFSBranchMonitorType.IgnoreBranches;
        }

        public override string ExecutableFileName
        {
            // Embeds the integer value of Version in the name. Validate and Run use that same
            // number as the folder name under TFS, so each version resolves to its own helper at
            // TFS/<n>/<name>.
            get { return string.Format("{0}.TFS.{1}.exe", "Continua", (int)Version); }
        }

        public override string PropertyNamespace
        {
            get { return String.Empty; }
        }

        public override string PropertyCollectorPattern
        {
            get { return String.Empty; }
        }

        #region Properties
        /// <summary>
        /// Required and identifying. GetServerUri trims it, ensures a trailing slash and appends
        /// DefaultCollection/ when the URL stops at /tfs/. GetRepoUrl then builds on that result.
        /// </summary>
        [PlugInProperty("Server", "Project Collection URL", Order = 1, Description = "The URL to connect to the TFS project collection. Ensure that you include the path to the virtual directory and the project collection name. By default, the project collection should be specified as DefaultCollection.", PlaceHolderText = "https://mytfsserver:8080/tfs/collectionname", IsRequired = true, RequiresReset = true, IsIdentifyingUrl = true,
            Protected = "Changing the port or scheme of the Project Collection URL will require a repository cache reset. Other changes will result in creating a new repository in the database - the old repository and any changesets associated with it will be archived.  <span class=\"lockedWarningOption\"><b>Skip creation of new repository:</b> <input type=\"checkbox\" name=\"protection_OverrideIdentityChange\" id=\"protection_OverrideIdentityChange\" value=\"true\"> <span class=\"hint\">Tick this only if the new URL points to the same repository or an identical clone.<span><span>"
            )]
        public string Server { get; set; }

        /// <summary>
        /// Selects the helper executable and its folder, the --tfsVersion argument and which
        /// credential fields are shown. TFS2017 also switches how --useBasicAuth is computed.
        /// </summary>
        [PlugInProperty("Server", "TFS Version", Order = 2, Default = "TFS2017", 
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), 
            Description = "Version of TFS Client or Team Explorer.", HoverInformation = "We recommend that you select 'TFS 2017 or later' when connecting to TFS repositories on Visual Studio online or Azure DevOps.<br />Note: This repository type is for Team Foundation repositories only. When using Git repositories on Team Foundation Services, Visual Studio Online or Azure DevOps, use the Git repository type.")]
        public TFSVersion Version { get; set; }

        [PlugInProperty("Server", "Authentication Method", Order = 3, Default = "PersonalAccessToken", Group = "Credentials", 
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            HoverInformation = "Windows authentication is recommended when connecting to a service which is on a local domain. Otherwise, personal access token is recommended. <br />Note: basic authentication is no longer supported for Azure DevOps.")]
        [VisibilityRule("Version", PlugInRuleOperator.EqualTo, "TFS2017")]
        public TFSAuthenticationMethod AuthenticationMethod
        {
            get
            {
                // An explicit choice always wins over the legacy flag.
                if (_authenticationMethod.HasValue)
                    return _authenticationMethod.Value;

                // Fallback from the legacy flag: null or false gives WindowsAuthentication and
                // true gives BasicAuthentication. PersonalAccessToken is therefore returned only
                // when it was set explicitly.
                if (!UseBasicAuthentication.HasValue || !UseBasicAuthentication.Value)
                    return TFSAuthenticationMethod.WindowsAuthentication;

                return TFSAuthenticationMethod.BasicAuthentication;
                
            }
            set { _authenticationMethod = value; }
        }

        /// <summary>
        /// Stored in plain text. AddCredentials trims it and expands query expressions before
        /// passing it as --userName.
        /// </summary>
        [PlugInProperty("Server", "Username", Order = 5, Group = "Credentials", Expandable = true, IsUserNameField = true, Description = "The username to connect to the Team Foundation Service. If using Windows authentication, leave this blank to connect using the Continua CI Server service credentials.", VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And)]
        [VisibilityRule("Version", PlugInRuleOperator.NotEqualTo, "TFS2017")]
        [VisibilityRule("AuthenticationMethod", PlugInRuleOperator.In, "WindowsAuthentication,BasicAuthentication")]
        public string UserName { get; set; }

        /// <summary>
        /// Stored encrypted by SetProtectedPropertyValue. AddCredentials decrypts it and expands
        /// expressions before passing it as --password.
        /// </summary>
        [PlugInProperty("Server", "Password", Order = 6, Group = "Credentials", Expandable = true, Description = "The password to connect to the Team Foundation Service.", Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And)]
        [VisibilityRule("Version", PlugInRuleOperator.NotEqualTo, "TFS2017")]
        [VisibilityRule("AuthenticationMethod", PlugInRuleOperator.In, "WindowsAuthentication,BasicAuthentication")]
        public string Password { get; set; }

        /// <summary>
        /// Stored encrypted like Password. When it is in use, AddCredentials sends it as the
        /// password with the fixed user name "access_token".
        /// </summary>
        [PlugInProperty("Server", "Personal Access Token", Order = 7, Group = "Credentials", Expandable = true, Description = "The personal access token to connect to the Team Foundation Service.", HasAssociatedUserNameField = true, Type = PlugInPropertyType.Password)]
        [VisibilityRule("Version", PlugInRuleOperator.EqualTo, "TFS2017")]
        [VisibilityRule("AuthenticationMethod", PlugInRuleOperator.EqualTo, "PersonalAccessToken")]
        public string PersonalAccessToken { get; set; }

        /// <summary>
        /// Null is treated as false wherever this flag is read. It decides --useBasicAuth for
        /// versions other than TFS2017 and feeds the AuthenticationMethod fallback.
        /// </summary>
        [PlugInProperty("Server", "Use basic authentication", Order = 8, Group = "Credentials", Type = PlugInPropertyType.Boolean, Description = "Tick to use basic authentication when connecting. Use this when connecting to a service which is not on a local domain.")]
        [VisibilityRule("Version", PlugInRuleOperator.In, "TFS2012,TFS2013,TFS2015")]
        public bool? UseBasicAuthentication { get; set; }

        /// <summary>
        /// Must start with "$/". GetRepoUrl drops those two characters. ParseGetChangesetsOutput
        /// strips the whole path from branch and file paths.
        /// </summary>
        [PlugInProperty("Location", "Team Project", Order = 9, Description = "Path to the root of the repository Team Project. This should start with '$/'. e.g. $/Project1", IsIdentifying = true, IsRequired = true, CustomValidationRegex = @"^\$/", CustomValidationMessage = " must start with $/",
            Protected = "Changing the Team Project Path will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
        public string RepoPath { get; set; } 

        /// <summary>
        /// A blank value is sent as "/". ParseGetChangesetsOutput also strips it, with a leading
        /// slash, from the front of branch paths.
        /// </summary>
        [PlugInProperty("Location", "Relative Folder", Order = 10, IsIdentifying = true,
            Protected = "Changing relative folder settings will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.",
            Description = "Use this to restrict checking and exporting of the repository source to a specific folder under the Team Project.")]
        public string RelativeFolder { get; set; }

        public override BranchMonitorType BranchMonitorType
        {
            get {
                // IgnoreBranches has no counterpart in the base enum and is reported as AllBranches. The
                // setter never produces IgnoreBranches, so writing back the value it read turns
                // IgnoreBranches into AllBranches.
                switch (TFSBranchMonitorType)
                {
                    case TFSBranchMonitorType.ByPattern:
                        return BranchMonitorType.ByPattern;
                    case TFSBranchMonitorType.SingleBranch:
                        return BranchMonitorType.SingleBranch;
                    default:
                        return BranchMonitorType.AllBranches;
                }
            }
            // Base values outside the three handled cases leave the current TFS mode unchanged.
            set { 
                switch (value)
                {
                    case BranchMonitorType.SingleBranch:
                        TFSBranchMonitorType = TFSBranchMonitorType.SingleBranch;
                        break;
                    case BranchMonitorType.AllBranches:
                        TFSBranchMonitorType = TFSBranchMonitorType.AllBranches;
                        break;
                    case BranchMonitorType.ByPattern:
                        TFSBranchMonitorType = TFSBranchMonitorType.ByPattern;
                        break;
                }
            }
        }

        /// <summary>
        /// Read-only view of the flag that the TFSBranchMonitorType setter keeps up to date.
        /// </summary>
        public override bool IgnoreBranches
        {
            get
            {
                return _ignoreBranches;
            }
        }

        [PlugInProperty("Branches", "Branches to Monitor", Default = "IgnoreBranches", Group = "Branches", Order = 800, RequiresReset = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof (EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Version", PlugInRuleOperator.NotEqualTo, "TFS2008")]
        public TFSBranchMonitorType TFSBranchMonitorType
        {
            get { return _tfsBranchMonitorType; }
            // Each assignment recomputes _ignoreBranches. Setting the backing field directly would
            // let the two values drift apart.
            set
            {
                _tfsBranchMonitorType = value;
                _ignoreBranches = _tfsBranchMonitorType == TFSBranchMonitorType.IgnoreBranches;
            }
        }

        [PlugInProperty("Branches", "Branch Pattern", Description = "Regex describing the branches to monitor.", Default = "feature-.*", Group = "Branches", Order = 801, IsRequired = true, RequiresReset = true, Validation = PluginValidationType.RegexPattern)]
        [VisibilityRule("Version", PlugInRuleOperator.NotEqualTo, "TFS2008")]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.EqualTo, "ByPattern")]
        public override string BranchPattern { get; set; }

        [PlugInProperty("Branches", "Branch Path", Description = "The path of the branch to monitor. Leave empty or enter / to monitor from the Team Project including any Relative Folder (no branch).",  Order = 802, RequiresReset = true,
            Protected = "Changing branch path will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.",
            Group = "Branches", IsRequired = false)]
        [VisibilityRule("Version", PlugInRuleOperator.NotEqualTo, "TFS2008")]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.EqualTo, "SingleBranch")]
        public override string Branch 
        {
            // Read as a rooted path. An empty value or "/" means the team project root with no
            // branch. Run and ParseGetChangesetsOutput then exclude changes made inside branches.
            get { return _branch.AddLeadingPathDelimiter("/"); }
            set { _branch = value; }
        }

        [PlugInProperty("Branches", "Default Branch", Description = "Path to branch to use when not performing a feature branch build. Leave empty or enter / to build from the Team Project and any Relative Folder.", Order = 803, Group = "Branches", RequiresReset = true, IsRequired = false)]
        [VisibilityRule("Version", PlugInRuleOperator.NotEqualTo, "TFS2008")] 
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches")]
        public override string DefaultBranch
        {
            // Read as a rooted path. Validate and ParseGetChangesetsOutput treat blank or "/" as
            // the root folder.
            get { return _defaultBranch.AddLeadingPathDelimiter("/"); }
            set { _defaultBranch = value; }

        }

        /// <summary>
        /// Applies only in ByPattern and AllBranches modes. It drops changes whose branch resolves
        /// to "/". Validate rejects it when the default branch is the root.
        /// </summary>
        [PlugInProperty("Branches", "Exclude changesets not in a branch", Description = "Tick to exclude changes to files and folders which are not within a TFS branch.", HoverInformation = "If not excluded any changesets which are not within a TFS branch will be associated with a root branch path \"/\" displayed as \"(no branch)\"", Order = 803, Group = "Branches", Type=PlugInPropertyType.Boolean, Default="False")]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches")]
        public bool ExcludeNonBranch { get; set; }

        /// <summary>
        /// In IgnoreBranches mode, Run forwards this value to the helper as --excludebranchchanges.
        /// </summary>
        [PlugInProperty("Branches", "Exclude changesets in a branch", Description = "Tick to exclude changes to files and folders which are within a TFS branch.", Order = 804, RequiresReset = true, Group = "Branches", Type = PlugInPropertyType.Boolean,Default = "False",
            Protected = "Changing this setting will cause a repository cache reset."
            )]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.EqualTo, "IgnoreBranches")]
        public bool ExcludeBranchChanges { get; set; }

        /// <summary>
        /// A blank value is sent as "/". When set in a branch mode, ParseGetChangesetsOutput keeps
        /// a changeset only if at least one of its files lies under this folder within the branch.
        /// </summary>
        [PlugInProperty("Branches", "Relative Folder Under Branch", Order = 805, Group = "Branches", RequiresReset = true,
            Protected = "Changing relative folder settings will cause a repository cache reset.",
            Description = "Use this to restrict checking and exporting of the repository source to a specific folder under each branch.")]
        [VisibilityRule("Version", PlugInRuleOperator.NotEqualTo, "TFS2008")]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.NotEqualTo, "IgnoreBranches")]
        public string RelativeFolderUnderBranch { get; set; }

        /// <summary>
        /// Run also forces this on when the branch path is included. The disabled rules mirror that
        /// on the form.
        /// </summary>
        [PlugInProperty("Location", "Include relative folder under branch", Description = "Tick to include the relative folder path under branch when exporting source from repository.", Order = 808, Group = "Paths", Type = PlugInPropertyType.Boolean, RequiresReset = true,
            Protected = "Changing settings relating how the source is exported from TFS will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.",
            Default = "False")]
        [VisibilityRule("Version", PlugInRuleOperator.NotEqualTo, "TFS2008")]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.NotEqualTo, "IgnoreBranches")]
        [DisabledRule("IncludeRelativeFolder", PlugInRuleOperator.EqualTo, "true", SetDisabledValue = "true")]
        [DisabledRule("IncludeBranchPath", PlugInRuleOperator.EqualTo, "true", SetDisabledValue = "true")]
        public bool IncludeRelativeFolderOnly { get; set; }

        /// <summary>
        /// Run also forces this on when IncludeRelativeFolder is ticked. In IgnoreBranches mode it
        /// is always sent as false.
        /// </summary>
        [PlugInProperty("Location", "Include branch path", Description = "Tick to include the branch path and any relative folder under branch path when exporting source from repository.", Order = 809, Group = "Paths", RequiresReset = true,
            Protected = "Changing settings relating how the source is exported from TFS will cause a repository cache reset.",
            Type = PlugInPropertyType.Boolean, Default = "False")]
        [VisibilityRule("Version", PlugInRuleOperator.NotEqualTo, "TFS2008")]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.NotEqualTo, "IgnoreBranches")]
        [DisabledRule("IncludeRelativeFolder", PlugInRuleOperator.EqualTo, "true", SetDisabledValue="true")]
        public bool IncludeBranchPath { get; set; }

        /// <summary>
        /// Sent to the helper as given, in every branch mode. In branch modes it also switches on
        /// the two options above.
        /// </summary>
        [PlugInProperty("Location", "Include relative folder", Description = "Tick to include the relative folder path in addition to any branch path and any relative folder under branch path when exporting source from repository.", Group = "Paths", Order = 810, RequiresReset = true,
            Protected = "Changing settings relating how the source is exported from TFS will cause a repository cache reset.",
            Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool IncludeRelativeFolder { get; set; }

        [PlugInProperty("Branches", "Use case-sensitive branch matching", Default = "False", Type=PlugInPropertyType.Boolean, Group="Branches", RequiresReset = true, Protected = "Changing this option will cause a repository cache reset", Order = 811)]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.NotEqualTo, "AllBranches")]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.NotEqualTo, "IgnoreBranches")]
        public override bool CaseSensitiveBranchMatching { get; set; }

        /// <summary>
        /// Zero disables the age limit.
        /// </summary>
        [PlugInProperty("Branches", "Maximum Active Branch Age (days)", Description = "Branches with commits or builds older than the specified number of days will be hidden from Start Build and Trigger dialogs. Enter 0 to ignore branch age.", Default="0", Order = 812, Group= "Branch Options", IsRequired=true)]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches")]
        public override int MaximumBranchAgeInDays { get; set; }

        [PlugInProperty("Branches", "Manual Branch Selection Filter", Description = "Branches matching the specified regular expression will be hidden from the Queue Options dialog. Leave blank to show all branches.", Order = 813, PlaceHolderText="", Group= "Branch Options", IsRequired=false)]
        [VisibilityRule("TFSBranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches")]
        public override string ManualBranchFilter { get; set; }

        [PlugInProperty("Changeset Details", "Write changeset details to file", Group = "Options",
            Description = "Tick to write changeset details to the file \"_CI_ChangesetDetails.xml\" after checking out each changeset.",
            HoverInformation = "Note that this happens on checkout - so the \"Checkout files to workspace\" option must be ticked before the changeset details file is generated.",
            Type = PlugInPropertyType.Boolean, Order = 900)]
        public override bool ChangesetDetailsFileRequired { get; set; }

        [PlugInProperty("Changeset Details", "Include list of changed files in changeset details file", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True", Order = 901)]
        [VisibilityRule("ChangesetDetailsFileRequired", PlugInRuleOperator.EqualTo, "True")]
        public override bool IncludeFileListInChangesetDetailsFile { get; set; }
        #endregion

        #region Action Methods
        /// <summary>
        /// Fixed text; it does not depend on any setting.
        /// </summary>
        public override string GetDescription()
        {
            return "Team Foundation Server plugin";
        }

        public override string GetRepoTypeName()
        {
            return "Team Foundation Server";
        }

        private string GetServerUri()
        {
            var server = Server.Trim();
            server = server.AddTrailingPathDelimiter("/");
            if (_urlWithDefaultTFSFolderButNoCollection.IsMatch(server))
                server = server + "DefaultCollection/";
            return server;

        }

        public override string GetRepoUrl()
        {
            return (GetServerUri() + RepoPath.Substring(2)).RemoveTrailingPathDelimiter();
        }

        /// <summary>
        /// Checks the settings by running the helper with the validate action. A non-zero exit code
        /// or a launch failure is raised as a ValidationException with a readable message, so the
        /// method returns false only when base validation fails.
        /// </summary>
        public override bool Validate(IRepositoryExecutionContext context)
        {
            // Base validation runs first. A false result stops here without starting the helper.
            if (!base.Validate(context))
                return false;

            if (String.IsNullOrEmpty(RepoPath))
                throw new ValidationException("The repository path is required");

            ProcessArguments args = new ProcessArguments();
            string serverUri = GetServerUri();
            if (!String.IsNullOrWhiteSpace(serverUri))
                args.AddWithValue("--server", serverUri.Trim(), QuoteType.Always);
            if (!String.IsNullOrWhiteSpace(RepoPath))
                args.AddWithValue("--repositoryPath", RepoPath.Trim(), QuoteType.Always);
            // Null stays null here so that the blank check below can turn it into "/".
            var relativeFolder = RelativeFolder == null ? null : RelativeFolder.Trim();

            // Only ByPattern and AllBranches modes use ExcludeNonBranch. With a root default
            // branch, every default-branch change would resolve to "/" and then be excluded by the
            // same option.
            if (TFSBranchMonitorType != TFSBranchMonitorType.IgnoreBranches && TFSBranchMonitorType != TFSBranchMonitorType.SingleBranch && ExcludeNonBranch)
            {
                if (String.IsNullOrWhiteSpace(DefaultBranch) || DefaultBranch == "/")
                    throw new ValidationException("You cannot exclude non-branch changesets if you are using the root folder as your default branch");
            }

            if (String.IsNullOrWhiteSpace(relativeFolder))
                relativeFolder = "/";

            args.AddWithValue("--relativeFolder", relativeFolder, QuoteType.Always);
            // For TFS2017, any method other than Windows counts as basic, including a personal
            // access token. For older versions only the legacy flag counts. The result is the text
            // "True" or "False".
            var useBasicAuth = Version == TFSVersion.TFS2017
                ? (AuthenticationMethod != TFSAuthenticationMethod.WindowsAuthentication).ToString()
                : ((UseBasicAuthentication.HasValue && UseBasicAuthentication.Value).ToString());

            args.AddWithValue("--useBasicAuth", useBasicAuth, QuoteType.Never);
            // Reused below as the helper's folder name, so the argument and the executable path
            // always agree on the version.
            var tfsVersion = ((int)Version).ToString();
            args.AddWithValue("--tfsVersion", tfsVersion, QuoteType.Never);
            args.AddWithValue("--action", "validate", QuoteType.Never);
            // May throw ValidationException when basic authentication is in effect without a user
            // name.
            AddCredentials(context, args);

            // A branch is checked only in SingleBranch mode with a non-blank branch. The getter's
            // leading slash turns "main" into "/main".
            if (TFSBranchMonitorType == TFSBranchMonitorType.SingleBranch && !String.IsNullOrWhiteSpace(Branch))
                args.AddWithValue("--branch", Branch.Trim(), QuoteType.IfBreakCharacters);

            string commandPath = PathUtilities.Combine(Constants.ApplicationDirectoryPath, "TFS", tfsVersion, ExecutableFileName);
            int returnCode;
            string output;
            try
            {
                // When a cancel source exists, its wait handle lets cancelling the context stop
                // the helper.
                var terminationWaitHandle = context.CancelTokenSource == null ? null : context.CancelTokenSource.Token.WaitHandle;
                returnCode = ProcessRunner.RunProcess(commandPath, args, terminationWaitHandle, null, out output, null, null, 30, -1, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Wraps any launch failure so that callers see a single exception type that
                // includes the command line.
                throw new ValidationException(string.Format("Running {0} with arguments \"{1}\" failed and threw exception: \"{2}\"", commandPath, args, ex.Message), ex);
            }

            // ParseErrors maps known failure text to a friendly message.
            if (returnCode != 0) throw new ValidationException(ParseErrors(output));
            return true;
        }

        /// <summary>
        /// Adds --userName and --password to args. In personal-access-token mode (TFS2017 only) the
        /// token is the password and the user name is always "access_token". Otherwise Password and
        /// UserName are used. Both values are expanded as query expressions through the context.
        /// </summary>
        private void AddCredentials(IRepositoryExecutionContext context, ProcessArguments args)
        {
            var useAccessToken = Version == TFSVersion.TFS2017 &&
                                 AuthenticationMethod == TFSAuthenticationMethod.PersonalAccessToken;

            var password = useAccessToken ? PersonalAccessToken : Password;
            var userName = useAccessToken ? "access_token" : UserName;


            // The value is decrypted before expansion, so expressions stored inside the encrypted
            // value are expanded in plain text.
            if (!String.IsNullOrEmpty(password))
                password = password.Decrypt();

            if (!String.IsNullOrEmpty(password))
                password = context.ExpandQueryExpression(password, true);

            if (!String.IsNullOrEmpty(userName))
                userName = context.ExpandQueryExpression(userName.Trim(), true);

            // Example: TFS2017 with BasicAuthentication and a blank UserName throws.
            // Personal-access-token mode never throws here, because the user name is fixed.
            if (!String.IsNullOrWhiteSpace(userName))
                args.AddWithValue("--userName", userName, QuoteType.Always);
            else if ((Version == TFSVersion.TFS2017 && AuthenticationMethod != TFSAuthenticationMethod.WindowsAuthentication) || (UseBasicAuthentication.HasValue && UseBasicAuthentication.Value))
                throw new ValidationException("A username is required when using basic authentication");

            if (!String.IsNullOrWhiteSpace(password))
                args.AddWithValue("--password", password, QuoteType.Always, true);
        }

        /// <summary>
        /// Nothing needs preparing; the helper fetches straight into the cache folder.
        /// </summary>
        public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            return true;
        }

        public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            // Checks only that the cache folder exists, not what it contains.
            return Alphaleonis.Win32.Filesystem.Directory.Exists(cache.Folder);
        }

        /// <summary>
        /// Fetches one revision into the cache folder. No branch is passed when branches are
        /// ignored or the changeset has no branch. The helper output is used only for log routing.
        /// A failure surfaces as a ProcessException from Run, so the method always returns true
        /// when it returns.
        /// </summary>
        public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
        {
            string branch = IgnoreBranches || changeset.Branch == null ? String.Empty : changeset.Branch.Path;
            var operationString = "Checking out changeset with revision " +
                                  changeset.VCSRevision;
            if (!String.IsNullOrEmpty(branch))
            {
                operationString += " on branch " + branch;
            }
            context.SetCurrentOperation(operationString);
            // allowTermination is false, so cancelling the context does not interrupt a checkout
            // once it has started.
            var output = Run(context, changeset.VCSRevision, cache.Folder, branch, false);
            ParseTFSOutputMessages(output);
            return true;
        }

        /// <summary>
        /// Polls for changesets newer than context.LastChangeSetID. A value of -1 means nothing has
        /// been seen yet. Parsing raises LastChangeSetID to the highest version returned, and the
        /// base class filter then applies the branch mode to the result.
        /// </summary>
        public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            string currentOperation;
            if (context.LastChangeSetID == -1)
            {
                currentOperation = "Getting the latest changeset";
                if (TFSBranchMonitorType == TFSBranchMonitorType.SingleBranch && !String.IsNullOrWhiteSpace(Branch))
                {
                    currentOperation += " for branch " + Branch;
                }
                else
                {
                    currentOperation += " for all branches";
                }
            }
            else
            {
                currentOperation = "Getting a list of new changesets";
            }
            context.SetCurrentOperation(currentOperation);
            // Passes no working directory, which selects the check action, and a null branch,
            // which makes Run use the configured Branch in SingleBranch mode. On the first poll
            // the revision sent is "-1".
            string output = Run(context, context.LastChangeSetID.ToString(), null, null);
            output = ParseTFSOutputMessages(output);

            var changesets = ParseGetChangesetsOutput(output, context, cache.Folder);
            var results = FilterChangesetsByBranchMonitorType(changesets);
            return results;
        }

        /// <summary>
        /// Builds the helper command line and runs it, returning the raw output. A null
        /// workingDirectory selects check (poll); any other value selects get (fetch into that
        /// folder). A null branch means polling and uses the configured Branch. A non-null branch,
        /// even empty, comes from a changeset and controls --excludebranchchanges.
        /// </summary>
        protected virtual string Run(IRepositoryExecutionContext context, string revision, string workingDirectory = null, string branch = null, bool allowTermination = true)
        {
            if (String.IsNullOrEmpty(RepoPath))
                throw new ValidationException("The repository path is required");

            ProcessArguments args = new ProcessArguments();
            string serverUri = GetServerUri();
            if (!String.IsNullOrWhiteSpace(serverUri))
                args.AddWithValue("--server", serverUri.Trim(), QuoteType.Always);
            if (!String.IsNullOrWhiteSpace(RepoPath))
                args.AddWithValue("--repositoryPath", RepoPath.Trim(), QuoteType.Always);
            // Blank folders are sent as "/" so that the helper always receives a value.
            var relativeFolder = String.IsNullOrWhiteSpace(RelativeFolder) ? "/" : RelativeFolder.Trim();
            args.AddWithValue("--relativeFolder", relativeFolder, QuoteType.Always);
            var relativeFolderUnderBranch = String.IsNullOrWhiteSpace(RelativeFolderUnderBranch) ? "/" : RelativeFolderUnderBranch.Trim();
            args.AddWithValue("--relativeFolderUnderBranch", relativeFolderUnderBranch, QuoteType.Always);
            // Omitted when blank, leaving the helper without a starting revision.
            if (!String.IsNullOrWhiteSpace(revision))
            {
                args.AddWithValue("--revision", revision, QuoteType.Never);
            }

            var useBasicAuth = Version == TFSVersion.TFS2017
                ? (AuthenticationMethod != TFSAuthenticationMethod.WindowsAuthentication).ToString()
                : ((UseBasicAuthentication.HasValue && UseBasicAuthentication.Value).ToString());

                args.AddWithValue("--useBasicAuth", useBasicAuth, QuoteType.Never);
            var tfsVersion = ((int)Version).ToString();

            args.AddWithValue("--tfsVersion", tfsVersion, QuoteType.Never);
            // Sends the logger's current level name so the helper can emit matching "[debug]"
            // lines for ParseTFSOutputMessages to route.
            args.AddWithValue("--logLevel", Enum.GetName(typeof(Level), Log.Write.Level), QuoteType.Never);
            if (workingDirectory == null)
            {
                args.AddWithValue("--action", "check", QuoteType.Never);
            }
            else
            {
                var includeRelativeFolder = IncludeRelativeFolder;
                // Worked values: with IncludeRelativeFolder ticked in AllBranches mode, all three
                // include flags become true. In IgnoreBranches mode only includeRelativeFolder can
                // be true.
                var includeBranchPath = TFSBranchMonitorType != TFSBranchMonitorType.IgnoreBranches && (IncludeBranchPath || includeRelativeFolder);

                var includeRelativeFolderOnly = TFSBranchMonitorType != TFSBranchMonitorType.IgnoreBranches && (IncludeRelativeFolderOnly || includeBranchPath);

                args.AddWithValue("--action", "get", QuoteType.Never);
                if (!String.IsNullOrWhiteSpace(workingDirectory))
                    args.AddWithValue("--workingDirectory", workingDirectory.Trim(), QuoteType.Always);
                args.AddWithValue("--includeBranchPath", includeBranchPath.ToString(), QuoteType.Never);
                args.AddWithValue("--includeRelativeFolder", includeRelativeFolder.ToString(), QuoteType.Never);
                args.AddWithValue("--includeRelativeFolderUnderBranch", includeRelativeFolderOnly.ToString(), QuoteType.Never);
            }

            AddCredentials(context, args);

            if (branch != null)
            {
                // Don't exclude anything when polling whole repository
                branch = branch.Trim();
                if (!String.IsNullOrWhiteSpace(branch))
                {
                    args.AddWithValue("--branch", branch, QuoteType.IfBreakCharacters);
                }
                // A SingleBranch target that is blank or made only of slashes, such as "/", is the
                // project root. Changes inside branches are then always excluded.
                if (TFSBranchMonitorType == TFSBranchMonitorType.SingleBranch && String.IsNullOrWhiteSpace(branch.Trim(new[] { '/', '\\' })))
                {
                    args.AddWithValue("--excludebranchchanges", true.ToString(), QuoteType.Never);
                }
                else if (TFSBranchMonitorType == TFSBranchMonitorType.IgnoreBranches)
                {
                    // In IgnoreBranches mode the user's ExcludeBranchChanges setting is forwarded
                    // as it is.
                    args.AddWithValue("--excludebranchchanges", ExcludeBranchChanges.ToString(), QuoteType.Never);
                }
            }
            else if (TFSBranchMonitorType == TFSBranchMonitorType.SingleBranch && !String.IsNullOrWhiteSpace(Branch))
                args.AddWithValue("--branch", Branch.Trim(), QuoteType.IfBreakCharacters);

            // Left null when allowTermination is false, so no cancellation signal reaches the
            // helper.
            WaitHandle terminationWaitHandle = null;
            if (allowTermination && context.CancelTokenSource != null)
                terminationWaitHandle = context.CancelTokenSource.Token.WaitHandle;

            string commandPath = PathUtilities.Combine(Constants.ApplicationDirectoryPath, "TFS", tfsVersion, ExecutableFileName);

            Stopwatch timer = Stopwatch.StartNew();

            string output;

            int returnCode = ProcessRunner.RunProcess(commandPath, args, terminationWaitHandle, null, out output, null, null, 3600, -1, Encoding.UTF8, null, null, false, true, true, Log.Write);
            // Logged at debug level after every run, whether or not it succeeded.
            Log.Write.Debug("TFS", $"Time taken = {timer.ElapsedMilliseconds}ms");

            // The message repeats the command line and up to 2000 characters of the parsed error.
            if (returnCode != 0)
            {
                string error = ParseErrors(output);
                throw new ProcessException(String.Format("Running {0} with arguments \"{1}\" failed with return code {2} and error output: \"{3}\"", commandPath, args, returnCode, error.Snip(2000)));
            }
            return output;
        }

        /// <summary>
        /// Splits the output on CR and LF and drops empty lines. Lines starting with "[debug]",
        /// "[error]" or "[warning]", in any case, go to the logger with everything after the first
        /// "]" trimmed. For example "[Debug] Connected" logs "Connected". All other lines are
        /// joined back with AppendLine. Blank input is returned unchanged.
        /// </summary>
        private static string ParseTFSOutputMessages(string output)
        {
            if (String.IsNullOrWhiteSpace(output)) return output;

            var outputBuilder = new StringBuilder();
            var strings = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in strings)
            {
                var lower = s.ToLower();
                if (lower.StartsWith("[debug]"))
                {
                    var debugOutput = s.GetRestAfterFirst("]").Trim();
                    Log.Write.Debug("TFS Repository", debugOutput);
                }
                else if (lower.StartsWith("[error]"))
                {
                    var errorOutput = s.GetRestAfterFirst("]").Trim();
                    Log.Write.Error("TFS Repository", errorOutput);
                }
                else if (lower.StartsWith("[warning]"))
                {
                    var warningOutput = s.GetRestAfterFirst("]").Trim();
                    Log.Write.Warning("TFS Repository", warningOutput);
                }
                else
                {
                    outputBuilder.AppendLine(s);
                }
            }
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Reads XML of the form changes/change, with user, date, version and branch attributes, a
        /// comment element and files/file entries that carry an action. Each change becomes a
        /// changeset. Entries with the same revision and branch path are merged through the
        /// dictionary key. Any exception, including parse failures, is rethrown as
        /// UnexpectedApplicationOutputException with up to 2000 characters of the output.
        /// </summary>
        private List<IChangeset> ParseGetChangesetsOutput(string output, IRepositoryExecutionContext context, string workingDirectory)
        {
            Dictionary<string, IChangeset> changesetCollection = new Dictionary<string, IChangeset>();
            try
            {
                // Blank output gives an empty list and leaves context.LastChangeSetID unchanged.
                if (String.IsNullOrWhiteSpace(output)) return changesetCollection.Values.ToList();

                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(output);
                }
                catch (Exception ex)
                {
                    Log.Write.Debug("TFS Repository",
                        "An error occurred while parsing XML output from TFS {0}. Details: {0}. Output: {1}",
                        ex.Message, output.Snip(2000));
                    Log.Write.Debug("TFS Repository", "Attempting to extract XML and reparse");
                    // Handles output with text before or after the XML. It throws FormatException
                    // when no XML is found, and the outer catch wraps that.
                    ExtractAndLoadXml(output, doc);
                }
                
                // True only in ByPattern or AllBranches mode with ExcludeNonBranch ticked and a
                // non-root default branch. Changes that resolve to "/" are then skipped.
                var excludeBranch = (TFSBranchMonitorType != TFSBranchMonitorType.IgnoreBranches) &&
                                    (TFSBranchMonitorType != TFSBranchMonitorType.SingleBranch) &&
                                    !String.IsNullOrWhiteSpace(DefaultBranch) && DefaultBranch != "/" && ExcludeNonBranch;
        // In IgnoreBranches mode this follows ExcludeBranchChanges. In SingleBranch mode it is
        // true when the branch is root. In other modes it is false. When true, changes with a
        // non-root branch are skipped.
        var excludeMainProject =  (TFSBranchMonitorType == TFSBranchMonitorType.IgnoreBranches) ? ExcludeBranchChanges : 
            (TFSBranchMonitorType == TFSBranchMonitorType.SingleBranch) && (String.IsNullOrWhiteSpace(Branch) || Branch == "/");

                // For example "src" becomes "/src". This folder is stripped from branch paths and
                // prefixed when matching the folder under each branch.
                var branchLevelRelativeFolder = String.IsNullOrWhiteSpace(RelativeFolder)
                        ? "/"
                        : RelativeFolder.AddLeadingPathDelimiter("/");

                var nodes = doc.SelectNodes("/changes/change");
                var changesetFactory = context.ChangesetFactory;
                foreach (XmlNode node in nodes)
                {
                    var changeElement = node as XmlElement;
                    if (changeElement != null)
                    {
                        var user = changeElement.GetAttribute("user");
                        DateTime date;
                        var dateString = changeElement.GetAttribute("date");
                        // A date that cannot be parsed falls back to the current UTC time. A
                        // parsed date without an offset is treated as local time by
                        // ToUniversalTime.
                        DateTime created = DateTime.TryParse(dateString, out date) ? date.ToUniversalTime() : DateTime.UtcNow;
                        var changesetId = changeElement.GetAttribute("version");
                        var commentElement = changeElement.SelectSingleNode("comment");
                        var comment = commentElement == null ? string.Empty : commentElement.InnerText;
                        var changeBranch = changeElement.GetAttribute("branch");
                        // Example: RepoPath "$/Proj", RelativeFolder "src" and branch
                        // "$/Proj/src/feature-x". Stripping RepoPath gives "/src/feature-x", and
                        // stripping "/src" gives "/feature-x". A branch equal to "$/Proj" becomes
                        // "" and then "/".
                        if (IgnoreBranches || String.IsNullOrWhiteSpace(changeBranch))
                        {
                            changeBranch = "/";
                        }
                        else
                        {
                            // Always remove RepoPath for change path
                            if (changeBranch.StartsWith(RepoPath, StringComparison.OrdinalIgnoreCase))
                                changeBranch = changeBranch.Substring(RepoPath.Length);

                            if (String.IsNullOrWhiteSpace(changeBranch))
                            {
                                changeBranch = "/";
                            }
                            else
                            {
                                if (changeBranch.StartsWith(branchLevelRelativeFolder, StringComparison.OrdinalIgnoreCase))
                                    changeBranch = changeBranch.Substring(branchLevelRelativeFolder.Length);

                                if (String.IsNullOrWhiteSpace(changeBranch))
                                    changeBranch = "/";
                            }
                        }

                        string path;

                        // Root changes are labelled "(no branch)" for display.
                        if (changeBranch == "/")
                        {
                            if (excludeBranch) continue;
                            path = "(no branch)";
                        }
                        else
                        {
                            if (excludeMainProject) continue;
                            // The display name has no slashes; for example "/feature-x" shows as
                            // "feature-x".
                            path = changeBranch.RemoveBothPathDelimiters("/"); 
                        }

                        // Normalised to a leading slash without a trailing one, so "/feature-x/"
                        // and "feature-x" both become "/feature-x" for the branch and for the
                        // merge key.
                        changeBranch = changeBranch.RemoveTrailingPathDelimiter("/").AddLeadingPathDelimiter("/");

                        IRepositoryBranch branch = context.BranchFactory.Create(changeBranch, path);
                        IChangeset changeset = changesetFactory.Create(branch, user, created, changesetId, comment);

                        // In IgnoreBranches mode the folder under each branch is never used to
                        // filter.
                        var relativeFolderUnderBranch = TFSBranchMonitorType == TFSBranchMonitorType.IgnoreBranches ? String.Empty : RelativeFolderUnderBranch;

                        // Starts true when there is no folder filter. Otherwise it becomes true
                        // once any file lies under the filter folder.
                        bool includeChangeset = String.IsNullOrWhiteSpace(relativeFolderUnderBranch);

                        foreach (var node2 in node.SelectNodes("files/file"))
                        {
                            var fileElement = node2 as XmlElement;
                            if (fileElement != null)
                            {
                                var action = fileElement.GetAttribute("action");
                                RepositoryAction repositoryAction = ParseAction(action);
                                
                                var filePath = fileElement.InnerText;
                                // Makes the path repository-relative; for example
                                // "$/Proj/src/feature-x/a.cs" becomes "/src/feature-x/a.cs".
                                if (filePath.StartsWith(RepoPath))
                                    filePath = filePath.Replace(RepoPath, String.Empty);

                                if (!includeChangeset)
                                {
                                    // Example: "/src", "/feature-x" and "lib" give
                                    // "/src/feature-x/lib/". The file "/src/feature-x/lib/a.cs"
                                    // becomes "/src/feature-x/lib/a.cs/" and matches. The trailing
                                    // slashes stop "/lib2/" from matching "/lib/".
                                    var relativeFolderRooted = (branchLevelRelativeFolder.AddTrailingPathDelimiter("/") + changeBranch.RemoveLeadingPathDelimiter()).AddTrailingPathDelimiter("/") + relativeFolderUnderBranch.RemoveLeadingPathDelimiter().AddTrailingPathDelimiter("/");
                                    if (filePath.AddBothPathDelimiters("/").StartsWith(relativeFolderRooted, StringComparison.OrdinalIgnoreCase))
                                        includeChangeset = true;
                                }

                                var fullPath = PathUtilities.GetDirectoryName(filePath);
                                var filename = PathUtilities.GetFileName(filePath);

                                // Every file is attached, even when the changeset is later dropped
                                // for not matching the folder filter.
                                IChangesetFile changesetFile = changesetFactory.CreateFile(changeset, workingDirectory, fullPath, filename, created, changesetId, repositoryAction, action, user);

                                changeset.AddFile(changesetFile);

                                // If we're dealing with a deletion of the entire branch then flag the changeset
                                if (filePath == changeBranch && repositoryAction == RepositoryAction.Deleted)
                                {
                                    // Set when a deleted item's path equals the normalised branch
                                    // path. For example, with RepoPath "$/Proj" and no relative
                                    // folder, deleting "$/Proj/feature-x" flags branch
                                    // "/feature-x".
                                    changeset.IsBranchDeletion = true;
                                }
                            }
                        }

                        if (includeChangeset)
                        {
                            // Group changesets which are in the same folder and have the same changeset ID into the same group
                            var changesetCollectionKey = String.Format("{0}_{1}", changeset.VCSRevision, changeset.Branch.Path);
                            // A repeated revision and branch gets its files moved onto the first
                            // changeset, with each file's back-reference updated. The comment,
                            // user and created time come from whichever entry is dated later. The
                            // deletion flag is carried over only together with that newer data.
                            if (changesetCollection.ContainsKey(changesetCollectionKey))
                            {
                                var existingChangeset = changesetCollection[changesetCollectionKey];
                                foreach (var file in changeset.ChangesetFiles)
                                {
                                    file.Changeset = existingChangeset;
                                    existingChangeset.AddFile(file);
                                }

                                if (changeset.Created > existingChangeset.Created)
                                {
                                    existingChangeset.Created = changeset.Created;
                                    existingChangeset.RepositoryUserName = changeset.RepositoryUserName;
                                    existingChangeset.Comment = changeset.Comment;
                                    existingChangeset.IsBranchDeletion = existingChangeset.IsBranchDeletion ||
                                                                         changeset.IsBranchDeletion;
                                }
                            }
                            else
                            {
                                changesetCollection.Add(changesetCollectionKey, changeset);
                            }
                        }

                        // The high-water mark is raised for every change, including excluded ones,
                        // so they are not fetched again. A non-numeric version throws here, and
                        // the outer catch wraps it.
                        var changesetID = int.Parse(changesetId);
                        if (context.LastChangeSetID < changesetID)
                            context.LastChangeSetID = changesetID;
                    }
                }
            }
            catch (Exception e)
            {
                throw new UnexpectedApplicationOutputException("An error occurred while parsing output. Details: " + e.Message + ". Output: " + output.Snip(2000), e);
            }
            var changesets = changesetCollection.Values.ToList();
            return changesets;
        }

        /// <summary>
        /// Keeps the text from the first "&lt;?xml" to the end of the last "&lt;/changes&gt;", or
        /// of "&lt;changes /&gt;" when there is no closing tag. For example "noise&lt;?xml
        /// ...?&gt;&lt;changes&gt;…&lt;/changes&gt;trailer" loses "noise" and "trailer". It throws
        /// FormatException when either end cannot be found.
        /// </summary>
        private static void ExtractAndLoadXml(string output, XmlDocument xml)
        {
            // Extract just the XML
            var startIndex = output.IndexOf("<?xml");
            if (startIndex < 0)
            {
                throw new FormatException("TFS output does not contain XML declaration (<?xml)");
            }
            var endIndex = output.LastIndexOf("</changes>");
            if (endIndex > -1)
            {
                endIndex += "</changes>".Length;
            }
            else
            {
                endIndex = output.LastIndexOf("<changes />");
                if (endIndex > -1) endIndex += "<changes />".Length;
            }
            if (endIndex < 0)
            {
                throw new FormatException("TFS output does not contain changes end tag (</changes> or <changes />)");
            }

            output = output.SafeSubstring(startIndex, endIndex - startIndex);
            xml.LoadXml(output);
        }

        /// <summary>
        /// Matches exact, case-sensitive names only. For example "edit" or "Branch" both map to
        /// Unknown.
        /// </summary>
        private static RepositoryAction ParseAction(string actionName)
        {
            switch (actionName)
            {
                case "Add":
                    return RepositoryAction.Added;
                case "Edit":
                    return RepositoryAction.Modified;
                case "Delete":
                    return RepositoryAction.Deleted;
                case "Rename":
                    return RepositoryAction.Moved;
                default:
                    return RepositoryAction.Unknown;
            }
        }
        #endregion

       
        public override string GetPassword()
        {
            // Returns the stored Password in plain text after decryption.
            return Password.Decrypt();
        }

        public string GetPersonalAccessToken()
        {
            return PersonalAccessToken.Decrypt();
        }

        /// <summary>
        /// Returns the stored, still-encrypted values of Password and PersonalAccessToken, matching
        /// names without regard to case. Any other name is handed to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
            {
                value = Password;
                return true;
            }
            if (propertyName.Equals("PersonalAccessToken", StringComparison.OrdinalIgnoreCase))
            {
                value = PersonalAccessToken;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Encrypts the plain value before storing it. The names are compared with the default
        /// case-sensitive Equals, so "password" falls through to the base class.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals("Password"))
            {
                Password = value.Encrypt();
                return true;
            }
            if (propertyName.Equals("PersonalAccessToken"))
            {
                PersonalAccessToken = value.Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        /// <summary>
        /// Turns helper output into a user-facing message. The first matching phrase wins, so
        /// output containing both "You are not authorized" and "Team project" gives the
        /// authentication message. "Team project" errors are passed through unchanged. Anything
        /// else is prefixed with generic advice.
        /// </summary>
        private static string ParseErrors(string output)
        {
            string error;
            if (output.Contains("You are not authorized"))
                error = "Failed to authenticate with server, please check username and password";
            else if (output.Contains("The remote name could not be resolved"))
                error = "Cannot find server, please check server URL";
            else if (output.Contains("Unable to connect to this Team Foundation Server"))
                error = "Cannot connect with TFS on the server, please check server URL";
            else if (output.Contains("Team project"))
            {
                error = output;
            }
            else
                error = "Error communicating with TFS server, please check all fields and try again. Error details: " +
                        output;
            return error;
        }

        /// <summary>
        /// A changeset with no branch counts as root "/". The default branch is compared without
        /// regard to case, whatever the matching setting. The pattern is tested unanchored against
        /// the slash-prefixed path, so "feature-.*" matches "/feature-x".
        /// </summary>
        protected override bool CheckForBranchMatch(Regex branchPatternRegex, IChangeset changeset, string defaultBranch)
        {
            string candidateBranch = changeset.Branch == null ? "/" : changeset.Branch.Path.AddLeadingPathDelimiter("/");
            defaultBranch = defaultBranch.AddLeadingPathDelimiter("/");
            return String.Equals(defaultBranch, candidateBranch, StringComparison.OrdinalIgnoreCase) || branchPatternRegex.IsMatch(candidateBranch);
        }

        public override string DefaultBranchDisplayName
        {
            get
            {
                // Strips both slashes for display; for example "/main" shows as "main".
                return DefaultBranch.RemoveBothPathDelimiters("/");
            }
        }

        /// <summary>
        /// Escapes expression characters in the password, token and user name so they are not
        /// expanded later. Encrypted values are decrypted, escaped and re-encrypted only when
        /// escaping changed them. The method returns true if any of the three was rewritten.
        /// </summary>
        public override bool EscapeExpressionsInCredentialsFields()
        {
            var updated = false;
            var pass = GetPassword();
            if (!String.IsNullOrWhiteSpace(pass))
            {
                var pass2 = ExpressionUtils.EscapeExpressionChars(pass);
                if (pass2 != pass)
                {
                    Password = pass2.Encrypt();
                    updated = true;
                }
            }

            var pat = GetPersonalAccessToken();
            if (!String.IsNullOrWhiteSpace(pat))
            {
                var pat2 = ExpressionUtils.EscapeExpressionChars(pat);
                if (pat2 != pat)
                {
                    PersonalAccessToken = pat2.Encrypt();
                    updated = true;
                }
            }

            var userName = UserName;
            if (!String.IsNullOrWhiteSpace(userName))
            {
                var userName2 = ExpressionUtils.EscapeExpressionChars(userName);
                if (userName2 != userName)
                {
                    UserName = userName2;
                    updated = true;
                }
            }

            return updated;
        }

        /// <summary>
        /// A FormatException from Decrypt is taken to mean the value is stored in plain text, and
        /// it is encrypted in place. The method returns true when either the password or the token
        /// was rewritten.
        /// </summary>
        public override bool ReEncryptDecryptedRepositoryPasswordFields()
        {
            var updated = false;

            try
            {
                Password.Decrypt();
            }
            catch (FormatException)
            {
                Password = Password.Encrypt();
                updated = true;
            }

            try
            {
                PersonalAccessToken.Decrypt();
            }
            catch (FormatException)
            {
                PersonalAccessToken = PersonalAccessToken.Encrypt();
                updated = true;
            }

            return updated;
        }
    }
}
