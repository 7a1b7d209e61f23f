/*
 * Holds the settings and fixed tables of a Git version-control plugin. Attributed properties
 * describe each field for the plugin UI: its group, its order, when it is shown, whether changing
 * it forces a cache reset, and which permission it needs. Getters derive values from those
 * settings: the authentication mode is inferred from the URL and usernames, the repository URL is
 * normalised, and tag handling flags come from the tag mode. Private constants and compiled
 * regexes cover git log markers, fetch summary labels, ref-name rules, localized git error text
 * and changed-file lines. A cached dictionary holds the environment variables for git child
 * processes.
 */
namespace Continua.Modules.Builds.Repositories {
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Linq;
	using System.Xml.Serialization;
	using System.Text.RegularExpressions;

	using LibGit2Sharp;

	using Continua.API.PlugIns;
	using Continua.Modules.Builds.API.Repositories;
	using Continua.Modules.Builds.Enums;

	/// <summary>
	/// A Git repository plugin which is compatible with the Git API through libgit2.
	/// </summary>
	[Serializable()]

	[PlugInGroupOrder("Git", 1)]
	[PlugInGroupOrder("Credentials", 2)]
	[PlugInGroupOrder("Proxy", 3)]
	[PlugInGroupOrder("Branches", 5)]
	[PlugInGroupOrder("Branch Options", 6)]
	[PlugInGroupOrder("Tags", 7)]
	[PlugInGroupOrder("Scripts", 8)]
	[PlugInGroupOrder("Options", 9)]

	[PlugInCategoryDescription(
		name: "Scripts",
		description: "A post-checkout script can be used to write information about the Git working folder status to a file which will be included with the changeset source files and available to each build. "
	)]

	[PlugIn(
		category: "Version Control",
		name: "Git",
		HelpUrlKey = "GitRepositoryPlugInHelp",
		HelpUrlResource = "Continua.Modules.Builds.Repositories.Resources"
	)]
	public sealed partial class GitRepositoryPlugIn : BranchAwareVersionControlPlugIn, ITagAwareRepositoryPlugIn, IOrderedChangesetRepositoryPlugIn, ICaseSensitiveRepositoryPlugIn, IFileAwareRepositoryPlugIn {

		/// <summary>
		/// Marks where each commit starts in formatted log text. Together with the message-end
		/// marker below, it must never appear in real commit text, or one commit's message would be
		/// split in the wrong place.
		/// </summary>
		private const string _gitLogCommitStartDelimiter = "<[ɕ---COMMIT-START---ɔ]>";

		/// <summary>
		/// Marks where a commit message ends and the rest of that commit's output begins.
		/// </summary>
		private const string _gitLogCommitMessageEndDelimiter = "<[ʩ---MSG-END---ɱ]>";

		/// <summary>
		/// Number of leading hash characters treated as an ordering revision. This constant feeds
		/// both _commitRegEx and OrderingRevisionLength, so changing it changes both together.
		/// </summary>
		private const int _orderingRevisionLength = 12;

		/// <summary>
		/// Backing store for RepositoryURL. Values only reach it through the setter, so a non-null
		/// value here is always trimmed and has already had the UNC rewrite applied.
		/// </summary>
		private string _repositoryURL;

		/// <summary>
		/// A key to be used when a revision can't be found for the branch.
		/// </summary>
		public const string GitRevisionNotFoundKey = "git revision not found";

		/// <summary>
		/// Null means no mode has been set explicitly, and the Authentication getter then infers
		/// one from the URL and usernames. Once any value is assigned, that value always wins.
		/// </summary>
		private GitAuthenticationMode? _authentication;

		/// <summary>
		/// A cached dictionary of environment variables to use along with the initial
		/// environment space inherited from this process. This is avoid creating a
		/// dictionary every time a git command is run.
		/// </summary>
		private Dictionary<string, string> _environmentVars;

		/// <summary>
		/// Labels that git fetch prints beside a ref in its update summary, used to recognise refs
		/// that were newly created.
		/// </summary>
		private const string _NewBranchLabel = "* [new branch]";
		private const string _NewTagLabel = "* [new tag]";
		private const string _NewRefLabel = "* [new ref]";

		/// <summary>
		/// A tag update can show up behind different one-character flags in fetch output, so each
		/// variant is kept as its own label.
		/// </summary>
		private const string _UpdatedTagLabel = "- [tag update]";
		private const string _UpdatedTagLabel2 = "t [tag update]";
		private const string _UpdatedTagLabel3 = "+ [tag update]";

		/// <summary>
		/// A deleted ref can likewise show up behind two different flags.
		/// </summary>
		private const string _DeletedTagLabel = "x [deleted]";
		private const string _DeletedTagLabel2 = "- [deleted]";

		/// <summary>
		/// Follows git's ref-name rules. The lookaheads reject "/." anywhere, "..", a leading "/",
		/// "//", "@{" and any backslash. The character class bars a set of characters that includes
		/// ~ ^ : ? * [. The lookbehinds reject names ending in ".lock", "/" or ".". For example,
		/// "release/1.0" matches, while "v1..2" and "tags/x.lock" do not.
		/// </summary>
		private const string tagNamePattern = @"^(?!.*/\.)(?!.*\.\.)(?!/)(?!.*//)(?!.*@\{)(?!.*\\)[^\040\177 ~^:?*[]+(?<!\.lock)(?<!/)(?<!\.)$";

		/// <summary>
		/// Captures the first two dotted parts of git's version banner. For "git version 2.43.0",
		/// major is "2" and minor is "43". A dot must follow the minor part, so a banner of just
		/// "git version 2.43" does not match.
		/// </summary>
		private readonly Regex _gitVersionRegex = new Regex(
			@"git\s+version\s+(?<major>[^\.]+)\.(?<minor>[^\.]+)\.",
			RegexOptions.Compiled
		);

		// In other languages git may output different error messages for the same scenarios.
		private readonly string[] _referenceIsNotTreeInDifferentLanguages = new string[] {
			"reference is not a tree", // English, Czech, Polish
			"указателят не сочи към обект-дърво", // Bulgarian
			"la referència no és un arbre", // Catalán
			"Referenz ist kein \"Tree\"-Objekt", // German
			"la referencia no es n arbol", // Spanish
			"a referência não é uma árvore", // Portuguese
			"в дереве нет такой ссылки", // Russian
			"referensen är inte ett träd", // Swedish
			"tham chiếu không phải là một cây", // Vietnamese
			"引用不是一个树" // Simplified Chinese
		};
		/// <summary>
		/// Fragments of git's pathspec error message in several languages. The English word covers
		/// every language whose translation keeps it.
		/// </summary>
		private readonly string[] _pathspecInDifferentLanguages = new string[] {
			"pathspec", // English, German, Spanish, Italian, Russian, Turkish
			"пътят", // Bulgarian
			"l'especificació de camí", // Catalán
			"Pfadspezifikation", // German
			"ruta especificada", // Spanish
			"le chemin", // French
			"경로명세가 어떤 파일과도 일치하지 않습니다", // Korean
			"o especificador de caminho", // Portuguese	
			"спецификатор пути", // Russian
			"sökvägsangivelsen", // Swedish
			"đặc tả đường dẫn", // Vietnamese
			"路径规格", // Simplified Chinese
		};
		/// <summary>
		/// Fragments of git's "unable to read tree" error message in several languages.
		/// </summary>
		private readonly string[] _unabletoReadTreeInDifferentLanguages = new string[] {
			"unable to read tree", // English, Polish
			"트리를 읽을 수 없습니다", // Korean
			"impossible de lire l'arborescence", // French
			"Baum konnte nicht gelesen werden", // German
			"no se puede leer el árbol", // Spanish
			"ツリーを読み取れません", // Japanese
			"无法读取树对象", // Simplified Chinese
			"не удаётся прочитать дерево", // Russian
			"impossibile leggere l'albero", // Italian
			"não é possível ler a árvore", // Portuguese
			"kan boom niet lezen", // Dutch
			"nie można odczytać drzewa", // Polish
			"nelze přečíst strom", // Czech, Slovak
			"ağaç okunamıyor", // Turkish
			"nem lehet beolvasni a fát", // Hungarian
			"kan inte läsa trädet", // Swedish
			"puun lukeminen epäonnistui", // Finnish
			"kan ikke læse træet", // Norwegian, Danish
		};

		/// <summary>
		/// The tripled braces escape the quantifier in string.Format, giving "^[0-9a-f]{12}$". The
		/// anchors mean only a string of exactly 12 hex characters matches, in either case. A full
		/// 40-character hash fails.
		/// </summary>
		private readonly Regex _commitRegEx = new Regex(
			string.Format("^[0-9a-f]{{{0}}}$", _orderingRevisionLength),
			RegexOptions.IgnoreCase | RegexOptions.Compiled
		);

		/// <summary>
		/// Captures a change-status code and the path that follows its tab. R may carry a number,
		/// so "R100\told.cs\tnew.cs" gives "R100" and "old.cs", because the path stops at the next
		/// tab. "M\tsrc/a.cs" gives "M" and "src/a.cs".
		/// </summary>
		private readonly Regex _fileRegex = new Regex(
			@"(A|M|D|R\d*|C)\t([^\r\n\t]*)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled
		);

		/// <summary>
		/// Sets starting values for instances built with this constructor. The attributes on each
		/// property carry their own separate Default strings.
		/// </summary>
		public GitRepositoryPlugIn() {
			FetchOtherRefs = false;
			NoOutputTimeoutInSeconds = 20; // 20 seconds
		}

		/// <summary>
		/// Credential, proxy and push-related visibility rules all test this URL against an http or
		/// https prefix.
		/// </summary>
		[PlugInProperty (
			category: "Remote",
			name: "Repository URL",
			Order = 800,
			IsRequired = true,
			IsIdentifyingUrl = true,
			RequiresReset = true,
			Protected = "Changing the port or scheme of the Repository URL will require a repository cache reset. Other changes will result in creating a new repository in the database - the old repository and any changesets associated with it will be archived. <span class=\"lockedWarningOption\"><b>Skip creation of new repository:</b> <input type=\"checkbox\" name=\"protection_OverrideIdentityChange\" id=\"protection_OverrideIdentityChange\" value=\"true\"> <span class=\"hint\">Tick this only if the new URL points to the same repository or an identical clone.<span><span>"
		)]
		public string RepositoryURL {
			get {
				return _repositoryURL;
			}
			// Passing through ReplaceUNCPath means the stored URL is trimmed and rewritten the
			// same way however it is assigned.
			set {
				_repositoryURL = ReplaceUNCPath(value);
			}
		}

		private string ReplaceUNCPath(string path) {

			// Null passes through, so RepositoryURL can still hold null.
			if(path == null)
				return null;

			path = path.Trim();

			// Replace would leave a non-matching string alone anyway. The Match test only skips
			// the replacement call.
			if(_uncPathRegEx.Match(path).Success) { 
				path = _uncPathRegEx.Replace(path, @"file://\\\");
			}
			return path;
		}

		/// <summary>
		/// The Default string applies to the UI. The getter below can still infer a different mode
		/// for a plugin whose mode was never stored.
		/// </summary>
		[PlugInProperty (
			category: "Remote",
			name: "Authentication Method",
			Description = "Choose the mode for authenticating with Git server",
			Default = "BuiltInCredentialHelper",
			HoverInformation = @"<dl>
											<dt>Built-in credential helper <i>(recommended)</i>:</dt>
											<dd>The specified username and password are passed securely to Git when requested by the credentials API.<br /><br /></dd>
											<dt>None:</dt>
											<dd>No username and password are passed to Git. If the repository requires credentials then Git will request them at a command line prompt and wait for a response. Only use this option if a credentials manager such as Git Credential Manager for Windows is installed and the required credentials are already stored under the profile of the user account running the Server service otherwise the Git repository may stall for several seconds before timing out.<br /><br /></dd>
											<dt>Embed username and password in URL:</dt>
											<dd>The username and password are passed as part of the Git repository URL. This option is insecure and <b>not recommended</b>. It is only available for only backwards compatibility.</dd>
										</dl>",
			Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
			Order = 850
		)]

		[VisibilityRule("RepositoryURL", PlugInRuleOperator.MatchesRegEx, @"(?i)^ *https?://")]

		public GitAuthenticationMode Authentication {
			get {

				if(_authentication != null) // Left here for backwards compatibility
					return _authentication.Value;

				// With no URL to inspect, the built-in helper is the answer, matching the UI
				// default.
				if(string.IsNullOrWhiteSpace(RepositoryURL))
					return GitAuthenticationMode.BuiltInCredentialHelper;

				// Check for embedded credentials in URL
				string repoUrl = RepositoryURL.Trim();
				if(!repoUrl.Contains("//") || repoUrl.StartsWith("ssh:", StringComparison.OrdinalIgnoreCase))
					return GitAuthenticationMode.None;
					
				// PushUserName counts too, so credentials entered only for pushing tags still
				// select the embedded mode.
				if(string.IsNullOrWhiteSpace(UserName) && string.IsNullOrWhiteSpace(PushUserName))
					return GitAuthenticationMode.None;

				return GitAuthenticationMode.EmbedUsernameAndPasswordInUrl;
			}
			// Assigning any value makes it fixed, and the inference above no longer runs.
			set {
				_authentication = value;
			}
		}

		/// <summary>
		/// Visible only for http or https URLs; the pattern allows leading spaces and any letter
		/// case.
		/// </summary>
		[PlugInProperty (
			category: "Remote",
			name: "Proxy",
			Default = "NoProxy",
			Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
			Order = 851
		)]
		[VisibilityRule("RepositoryURL", PlugInRuleOperator.MatchesRegEx, @"(?i)^ *https?://")]
		public GitProxyType ProxyType { get; set; }


		/// <summary>
		/// Shown only for http or https URLs and only when Authentication is not None. Changing it
		/// forces a repository cache reset.
		/// </summary>
		[PlugInProperty (
			category: "Remote",
			name: "Username",
			Group = "Credentials",
			IsUserNameField = true,
			RequiresReset = true,
			Expandable = true,
			Order = 801,
			Protected = "Changing the Username will cause a repository cache reset",
			Description = "The username to connect to the remote Git repository."
		)]

		[VisibilityRule("RepositoryURL", PlugInRuleOperator.MatchesRegEx, @"(?i)^ *https?://")]
		[VisibilityRule("Authentication", PlugInRuleOperator.NotEqualTo, "None")]
		public string UserName { get; set; }


		[PlugInProperty (
			category: "Remote",
			name: "Password",
			Group = "Credentials",
			HasAssociatedUserNameField = true,
			RequiresReset = true,
			Expandable = true,
			Order = 802,
			Protected = "Changing the Password will cause a repository cache reset",
			Type = PlugInPropertyType.Password,
			Description = "The password (or personal access token) to connect to the remote Git repository."
		)]

		[VisibilityRule("RepositoryURL", PlugInRuleOperator.MatchesRegEx, @"(?i)^ *https?://")]
		[VisibilityRule("Authentication", PlugInRuleOperator.NotEqualTo, "None")]
		public string Password { get; set; }


		/// <summary>
		/// When ticked, submodules are fetched with the same authentication settings as the main
		/// repository.
		/// </summary>
		[PlugInProperty (
			"Location",
			Description = "Include submodules when fetching source files.",
			Type = PlugInPropertyType.Boolean,
			HoverInformation = "Note that all submodules requiring authentication must use the same authentication method and credentials as the main repository.",
			Order = 803
		)]
		public bool Recursive { get; set; }


		/// <summary>
		/// Only offered when several branches are monitored, either by pattern or as all branches.
		/// </summary>
		[PlugInProperty (
			category: "References",
			name: "Fetch other remote refs",
			Description = "Fetch other refs from remote.",
			Type = PlugInPropertyType.Boolean,
			Order = 804
		)]
		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches" )]
		public bool FetchOtherRefs { get; set; }


		/// <summary>
		/// Shown only when several branches are monitored and FetchOtherRefs is ticked. The default
		/// refspec maps merge refs under refs/pull onto remote-tracking refs under origin/pr.
		/// </summary>
		[PlugInProperty (
			category: "References",
			name: "Other Refs",
			Description = "Refspec for other remote references to fetch.",
			Type = PlugInPropertyType.Memo,
			Default = "+refs/pull/*/merge:refs/remotes/origin/pr/*",
			HoverInformation = @"<p>Use these refspecs to fetch pull request changesets from the following services:</p>
							<dl>
							  <dt>GitHub</dt>
							  <dd><i>+refs/pull/*/head:refs/remotes/origin/pr/*</i><br />
							  or <i>+refs/pull/*/merge:refs/remotes/origin/pr/*</i><br /><br /></dd>
							  <dt>BitBucket Server</dt>
							  <dd><i>+refs/pull-requests/*/from:refs/remotes/origin/pr/*</i><br /><br /></dd>
							  <dt>GitLab</dt>
							  <dd><i>+refs/merge-requests/*/head:refs/remotes/origin/mr/*</i><br />
								or <i>+refs/merge-requests/*/merge:refs/remotes/origin/mr/*</i><br /><br /></dd>
							</dl>",
			Order = 805,
			MaxLength = 10240,
			IsRequired = false
		)]
		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches" )]

		[VisibilityRule("FetchOtherRefs", PlugInRuleOperator.EqualTo, "true" )]
		public string OtherRefs { get; set; }


		[PlugInProperty (
			category: "Options",
			name: "Use author name",
			Description = "Use the author name instead of committer name as changeset user.",
			Group = "Options",
			Type = PlugInPropertyType.Boolean,
			Order = 806
		)]
		public bool UseAuthorName { get; set; }


		/// <summary>
		/// A three-way setting; Default defers to the server-wide property named in the
		/// description. Changing it forces a cache reset.
		/// </summary>
		[PlugInProperty (
			category: "Options",
			name: "Blobless clone",
			Description = "Set to true to hold off fetching blobs during initialisation until they are needed at checkout. The default is set by the server property Server.Git.UseBloblessClone.",
			HoverInformation = "If the repository contains a lot of large files, then selecting this option will speed up the initial clone. If, however, it contains a lot of branches, pull requests and tags, it will take much longer to get the read the initial list of changesets.",
			Group = "Options",
			Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
			Default = "Default",
			
			Order = 806,
			UseSmallInputBox = true,
			RequiresReset = true,
			Protected = "Changing this setting will cause a repository cache reset."
		)]
		public TrueFalseDefault BloblessClone { get; set; }


		/// <summary>
		/// Used only in SingleBranch mode. The default is expanded from a server property, and
		/// changing it forces a cache reset.
		/// </summary>
		[PlugInProperty (
			category: "Branches",
			name: "Branch Name",
			Description = "The name of the branch to monitor.",
			Group = "Branches",
			Default = "${Server.Git.DefaultBranchName}",
			Order = 810,
			IsRequired = true,
			RequiresReset = true,
			Protected = "Changing this setting will cause a repository cache reset."
		)]
		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.EqualTo, "SingleBranch" )]
		public override string Branch { get; set; }


		/// <summary>
		/// Counterpart of Branch for pattern and all-branch monitoring, where it picks the branch
		/// used when no feature branch is being built.
		/// </summary>
		[PlugInProperty (
			category: "Branches",
			name: "Default Branch",
			Description = "Branch to use when not performing a feature branch build.",
			Group = "Branches",
			Default = "${Server.Git.DefaultBranchName}",
			Order = 811,
			IsRequired = true
		)]
		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches" )]
		public override string DefaultBranch { get; set; }


		[PlugInProperty (
			category: "Tags",
			name: "Tag Changes",
			Description = "Choose the mode for dealing with tag changes. You can either ignore tag completely, detect and show tags next to changesets, or additionally create a new changeset for the tag change. This new changeset can be used to trigger a build.",
			Group = "Tags",
			Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
			Default = "Detect",
			Order = 820
		)]
		public TagsMode TagMonitoringMode { get; set; }


		/// <summary>
		/// Hidden when TagMonitoringMode is Ignore. Changing it forces a cache reset.
		/// </summary>
		[PlugInProperty (
			category: "Tags",
			name: "Load any older changesets which have been tagged",
			Group = "Tags",
			HoverInformation = "Normally only the latest changeset on each branch is loaded into the database when the repository is initialised. When this option is ticked earlier changesets which are the source of a tag are also loaded during initialisation. All tags are then available to be selected when starting a build.",
			Type = PlugInPropertyType.Boolean,
			Order = 821,
			Default = "True",
			RequiresReset = true,
			Protected = "Changing this option will cause a repository cache reset"
		)]

		[VisibilityRule("TagMonitoringMode", PlugInRuleOperator.In, "Detect,DetectAndListAsNewChangeset" )]
		public bool LoadOldTaggedChangesets { get; set; }


		/// <summary>
		/// Optional. Per the description, RepositoryURL is used when this is left blank.
		/// </summary>
		[PlugInProperty (
			category: "Tags",
			name: "Push Repository URL",
			Description = "The URL for pushing tag changes to the remote Git repository. This is optional - Repository URL will be used if this is not provided.",
			Group = "Tags",
			Order = 822
		)]
		public string PushRepositoryURL { get; set; }


		/// <summary>
		/// Besides being the push credential, a non-blank value here also steers the inferred
		/// Authentication mode.
		/// </summary>
		[PlugInProperty (
			category: "Tags",
			name: "Push Username",
			Description = "The username for pushing tag changes to the remote Git repository. This is optional - Username will be used if this is not provided.",
			Group = "Tags",
			IsUserNameField = true,
			Order = 823,
			Expandable = true
		)]
		public string PushUserName { get; set; }


		[PlugInProperty (
			category: "Tags",
			name: "Push Password",
			Description = "The password for pushing tag changes to the remote Git repository. This is optional - Password will be used if this is not provided.",
			Group = "Tags",
			HasAssociatedUserNameField = true,
			Type = PlugInPropertyType.Password,
			Order = 824,
			Expandable = true
		)]        
		public string PushPassword { get; set; }


		[PlugInProperty (
			category: "SSL",
			name: "Allow insecure certificates",
			Description = "Allow insecure (such as self-signed) SSL certificates.",
			Group = "Options",
			Type = PlugInPropertyType.Boolean,
			Default = "False",
			Order = 825
		)]        
		public bool AllowInsecureCertificates { get; set; }


		/// <summary>
		/// Changing this script requires the ManageServerSideScripts permission, as do all the
		/// script settings below.
		/// </summary>
		[PlugInProperty (
			category: "Scripts",
			name: "Post-Checkout Script",
			Description = "The path to a Bash shell script file to execute in the repository working folder directly after each changeset is checked out. Relative paths are rooted in the repository cache working folder.",
			Group = "Scripts",
			Order = 826,
			Type = PlugInPropertyType.Text,
			PermissionsRequired = "Administration.ManageServerSideScripts",
			Expandable = true
		)] 
		public string PostCheckoutScript { get; set; }


		/// <summary>
		/// The settings that follow split by this flag: the output paths apply only when it is
		/// ticked, and the shell options and arguments only when it is cleared.
		/// </summary>
		[PlugInProperty (
			category: "Scripts",
			name: "Run as Git hook",
			Description = "Tick to copy the script file to the Git hooks folder to be triggered by the Git post-checkout event.",
			HoverInformation = "A script running as a Git post-checkout hook has access to the arguments passed in by Git, including refs of previous and new HEAD and flag indicating checkout type. Note however that the working folder may contain untracked files, which are cleaned up after checkout. Leave this cleared to run the script directly after untracked files are cleaned up.",
			Group = "Scripts",
			Type = PlugInPropertyType.Boolean,
			Order = 827,
			Default = "False",
			Expandable = true,
			PermissionsRequired = "Administration.ManageServerSideScripts"
		)]
		public bool RunAsGitHook { get; set; }

		/// <summary>
		/// Patterns allowed. Matching files are spared from the untracked-file clean-up.
		/// </summary>
		[PlugInProperty (
			category: "Scripts",
			name: "Post Checkout Output Paths",
			Description = "Specify the path(s) of your script output files to ensure that any new files created by the script are added to the repository cache.",
			Group = "Scripts",
			Type = PlugInPropertyType.Memo,
			Order = 828,
			Patternable = true,
			Expandable = true,
			HoverInformation = "Untracked files are cleaned up after the Git checkout command is run. Paths listed here are excluded from the clean up. If using a pattern, be specific to avoid including unrelated files.",
			PermissionsRequired = "Administration.ManageServerSideScripts"
		)]
		[VisibilityRule("RunAsGitHook", PlugInRuleOperator.EqualTo, "true" )]
		public string[] PostCheckoutOutputPaths { get; set; }


		/// <summary>
		/// Each of the three shell options below maps to one shell command-line switch, as its
		/// hover text states.
		/// </summary>
		[PlugInProperty (
			category: "Scripts",
			name: "Run shell login files",
			Group = "Scripts",
			Default = "True",
			HoverInformation = "Use the --login shell command option to execute login shell startup files.",
			Type = PlugInPropertyType.Boolean,
			Order = 829,
			Expandable = true,
			PermissionsRequired = "Administration.ManageServerSideScripts"
		)]
		[VisibilityRule("RunAsGitHook", PlugInRuleOperator.EqualTo, "false" )]
		public bool RunShellLoginFiles { get; set; }


		[PlugInProperty (
			category: "Scripts",
			name: "Restricted shell",
			Group = "Scripts",
			Default = "False",
			HoverInformation = "Use the --restricted shell command option to start a restricted shell environment.",
			Type = PlugInPropertyType.Boolean,
			Order = 830,
			Expandable = true,
			PermissionsRequired = "Administration.ManageServerSideScripts"
		)]
		[VisibilityRule("RunAsGitHook", PlugInRuleOperator.EqualTo, "false" )]
		public bool RestrictedShell { get; set; }


		[PlugInProperty (
			category: "Scripts",
			name: "Use POSIX standard",
			Group = "Scripts",
			Default = "False",
			HoverInformation = "Use the --posix shell command option to change the behaviour to match the POSIX standard.",
			Type = PlugInPropertyType.Boolean,
			Order = 831,
			Expandable = true,
			PermissionsRequired = "Administration.ManageServerSideScripts"
		)]
		[VisibilityRule("RunAsGitHook", PlugInRuleOperator.EqualTo, "false" )]
		public bool UserPosixStandard { get; set; }


		[PlugInProperty (
			category: "Scripts",
			name: "Script Arguments",
			Description = "Arguments to pass to the post-checkout script.",
			Group = "Scripts",
			Type = PlugInPropertyType.Text,
			PermissionsRequired = "Administration.ManageServerSideScripts",
			Order = 832,
			Expandable = true
		)] 

		[VisibilityRule("RunAsGitHook", PlugInRuleOperator.EqualTo, "false" )]
		public string ScriptArguments { get; set; }


		/// <summary>
		/// All four proxy fields are hidden while ProxyType is NoProxy.
		/// </summary>
		[PlugInProperty (
			category: "Proxy",
			name: "Hostname",
			Group = "Proxy",
			Type = PlugInPropertyType.Text,
			Default = "",
			
			Order = 840
		)]

		[VisibilityRule("ProxyType", PlugInRuleOperator.NotEqualTo, "NoProxy" )]
		public string ProxyHostName { get; set; }


		[PlugInProperty (
			category: "Proxy",
			name: "Port",
			Group = "Proxy",
			Type = PlugInPropertyType.Numeric,
			Expandable = true,
			Default = "21",
			Order = 841
		)]

		[VisibilityRule("ProxyType", PlugInRuleOperator.NotEqualTo, "NoProxy" )]
		public int ProxyPort { get; set; }


		[PlugInProperty (
			category: "Proxy",
			name: "Username",
			Group = "Proxy",
			Type = PlugInPropertyType.Text,
			
			IsUserNameField = true,
			Default = "",
			Order = 842
		)]

		[VisibilityRule("ProxyType", PlugInRuleOperator.NotEqualTo, "NoProxy" )]
		public string ProxyUserName { get; set; }


		[PlugInProperty (
			category: "Proxy",
			name: "Password",
			Group = "Proxy",
			Type = PlugInPropertyType.Password,
			HasAssociatedUserNameField = true,
			Expandable = true,
			
			Order = 843
		)]

		[VisibilityRule("ProxyType", PlugInRuleOperator.NotEqualTo, "NoProxy" )]
		public string ProxyPassword { get; set; }


		[PlugInProperty (
			category: "Changeset Details",
			name: "Write changeset details to file",
			Description = "Tick to write changeset details to the file \"_CI_ChangesetDetails.xml\" after checking out each changeset.",
			HoverInformation = "Note that this happens on checkout - so the \"Checkout files to workspace\" option must be ticked before the changeset details file is generated.",
			Group = "Options",
			Type = PlugInPropertyType.Boolean,
			Order = 900
		)]
		public override bool ChangesetDetailsFileRequired { get; set; }


		[PlugInProperty (
			category: "Changeset Details",
			name: "Include list of changed files in changeset details file",
			Group = "Options",
			Type = PlugInPropertyType.Boolean,
			Default = "True",
			Order = 901
		)]
		[VisibilityRule("ChangesetDetailsFileRequired", PlugInRuleOperator.EqualTo, "True" )]
		public override bool IncludeFileListInChangesetDetailsFile { get; set; }


		[PlugInProperty (
			category: "Branches",
			name: "Manual Branch Selection Filter",
			Description = "Branches matching the specified regular expression will be hidwideden from the Queue Options dialog. Leave blank to show all branches.", 
			Group = "Branch Options",
			Order = 813,
			IsRequired = false,
			PlaceHolderText = "^pr/"
		)]
		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches" )]
		public override string ManualBranchFilter { get; set; }


		/// <summary>
		/// Validation accepts zero or any positive integer.
		/// </summary>
		[PlugInProperty (
			category: "Options",
			name: "Authentication Prompt Timeout (in seconds)",
			Description = "How long to wait for Git command methods which require authentication (e.g. clone, fetch, push) to respond with output before timing out.",
			HoverInformation = "Depending on the authentication method, the Git command line may prompt for a username or password. This cannot be detected, therefore we need to timeout if there is no output from the command line after a specified time period. Increase this value if you see timeout errors with correct authentication settings. Minimum value is 5 seconds.",
			Group = "Options",
			Default = "60",
			IsRequired = false,
			UseSmallInputBox = true,
			
			Validation = PluginValidationType.PositiveIntegerOr0,
			Order = 902
		)]
		public int NoOutputTimeoutInSeconds { get; set; }



		/// <summary>
		/// True only in DetectAndListAsNewChangeset mode, where tag changes become changesets of
		/// their own.
		/// </summary>
		public bool PersistTagChangeChangesets {
			get {
				return this.TagMonitoringMode == TagsMode.DetectAndListAsNewChangeset;
			}
		}

		/// <summary>
		/// Only Ignore mode turns tag detection off, while both Detect modes leave it on.
		/// </summary>
		public bool IgnoreTags {
			get {
				return this.TagMonitoringMode == TagsMode.Ignore;
			}
		}

		/// <summary>
		/// Fixed capability answers for this plugin: deleting a branch creates no changeset, tag
		/// names are compared case-insensitively, tags can be updated, and existing tag changes
		/// cannot be tagged.
		/// </summary>
		public override bool ChangsetIsCreatedOnBranchDeletion {
			get {
				return false;
			}
		}

		public bool TagNamesAreCaseSensitive {
			get {
				return false;
			}
		}
		public bool CanUpdateTags {
			get {
				return true;
			}
		}

		public bool CanTagExistingTagChanges {
			get {
				return false;
			}
		}

		/// <summary>
		/// Name of the git executable to run.
		/// </summary>
		public override string ExecutableFileName {
			get {
				return "git.exe";
			}
		}

		/// <summary>
		/// Matches any name beginning with "git.".
		/// </summary>
		public override string PropertyCollectorPattern {
			get {
				return @"^git\..*";
			}
		}

		/// <summary>
		/// The key is the revision string and the value is the index 0-based index of the
		/// changeset when ordered by the revision number as a base 10 number.
		/// </summary>
		[XmlIgnore()]
		public Dictionary<string, int> ChangesetOrderingUpdates { get; private set; }


		/// <summary>
		/// Used to treat the first 12 characters of the commit hash as a valid revision overriding ToString().
		/// </summary>
		[XmlIgnore()]
		public int OrderingRevisionLength {
			// Exposes the same 12 that _commitRegEx is built from.
			get {
				return _orderingRevisionLength;
			}
		}

		/// <summary>
		/// The repo url without a suffix of ".git"
		/// </summary>
		public override string GetNormalisedRepoUrl() {
			// Returns null or empty URLs unchanged.
			string repoUrl = this.RepositoryURL;
			// EndsWith guarantees that the last ".git" is the suffix, so the cut removes only that
			// suffix. For example, "team/app.GIT" becomes "team/app", while "team/app.git.old"
			// stays as it is.
			if(!string.IsNullOrEmpty(repoUrl) && repoUrl.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) {
				return repoUrl.Substring(0, repoUrl.LastIndexOf(".git", StringComparison.OrdinalIgnoreCase));
			}
			return repoUrl;

		}


		/// <summary>
		/// Returns the stored, already trimmed URL as it is, suffix and all.
		/// </summary>
		public override string GetRepoUrl() {
			return RepositoryURL;
		}

		public override string GetDescription() {
			return "Git plugin";
		}

		public override string GetRepoTypeName() {
			return "Git";
		}

		/// <summary>
		/// Used to omit Git files and folders from the cache directory files listing
		/// </summary>
		public override List<string> GetCacheIgnorePatterns() {
			// The first pattern covers .git entries at the cache root and the second covers them
			// at any depth. That catches the .git folder and files such as .gitignore and
			// .gitmodules.
			return new List<string> { ".git*", @"**\.git*" };
		}

		/// <summary>
		/// Gets a cached dictionary of environment variables to use along with the initial
		/// environment space inherited from this process. This is to avoid creating a
		/// dictionary every time a git command is run.
		/// </summary>
		private Dictionary<string, string> EnvironmentVars {
			// The dictionary is created once and then reused, but the entries below are written
			// again on every read.
			get {
				if(_environmentVars == null) {
					_environmentVars = new Dictionary<string, string>();
				}
				// GIT_TERMINAL_PROMPT=0 makes git fail rather than wait for input at a terminal,
				// and GCM_INTERACTIVE=never asks Git Credential Manager not to prompt.
				_environmentVars["GIT_TERMINAL_PROMPT"] = "0";
				_environmentVars["GCM_INTERACTIVE"] = "never";

				// Turns off git's SSL certificate verification for every process that uses this
				// dictionary.
				if(this.AllowInsecureCertificates) {
					_environmentVars["GIT_SSL_NO_VERIFY"] = "true";
				}

				return _environmentVars;
			}
		}
	}
}
