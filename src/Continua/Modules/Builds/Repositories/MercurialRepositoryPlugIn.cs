using System;
using Alphaleonis.Win32.Filesystem;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Modules.Builds.Repositories
{
	/// <summary>
	/// Provides some tooling and methods for building against projects hosted in Mercurial repositories.
	/// </summary>
	[PlugIn("Version Control", "Mercurial", HelpUrlKey = "MercurialRepositoryPlugInHelp", HelpUrlResource = "Continua.Modules.Builds.Repositories.Resources")] // need to use full strings so resgen can find them
	[PlugInGroupOrder("Mercurial", 1)]
	[PlugInGroupOrder("Branches", 2)]
	[PlugInGroupOrder("Branch Options", 3)]
	[PlugInGroupOrder("Tags", 4)]
	[PlugInGroupOrder("SSH", 5)]
	[PlugInGroupOrder("Options", 6)]
	[Serializable]
	public class MercurialRepositoryPlugIn : BranchAwareVersionControlPlugIn, ITagAwareRepositoryPlugIn, IFileAwareRepositoryPlugIn
	{
		private Uri _sourceUri;
		private bool _allowInsecureCertificates;
		private int? _codePage;
		private bool? _useUtf8;
		private int _sshPortNumber;
		private int _minimumSSHServerRSAKeySize;
		private int _minimumSSHServerDFPrimeSize;
		private List<IRevisionTag> _tags;
		/// <summary>
		/// Allows any non-empty tag name without a colon, carriage return or line feed. Colons
		/// would clash with Mercurial's "revision:hash" notation, and line breaks would break the
		/// one-tag-per-line format of .hgtags.
		/// </summary>
		private const string _tagNamePattern = @"^[^:\r\n]+$";

		/// <summary>
		/// Initializes a new instance of the <see cref="MercurialRepositoryPlugIn"/> class.
		/// </summary>
		public MercurialRepositoryPlugIn()
		{
			SSHCommand = "\"#PLink# -ssh -2 -batch -C -i \"\"#PrivateKeyFile#\"\"\"";
		}

		private Mercurial GetMercurial(IRepositoryExecutionContext context)
		{
			// The constructor values are placeholders. The code page, UTF-8 flag, certificate
			// option and timeout are all overwritten from the plug-in settings immediately below.
			var mercurial = new Mercurial(null, 1252, false);

			mercurial.CodePage = CodePage;
			mercurial.UseUTF8 = UseUTF8;
			mercurial.AllowInsecureCertificates = AllowInsecureCertificates;
			mercurial.TimeoutSeconds = context.RepositoryTimeout;

			SetExePath(context, mercurial);

			// Sets _sourceUri as a side effect. SetupPathsAndCommands later reads its Scheme and
			// Host, but it also reassigns the field through BuildRepoURL, so later calls depend on
			// that call having run.
			if (!Uri.TryCreate(SourcePath, UriKind.Absolute, out _sourceUri))
			{
				throw new ValidationException("Source Path is not a valid URI: '" + SourcePath + "'");
			}

			if (_sourceUri.Scheme == "ssh")
			{
				mercurial.SSHCommand = BuildSSHCommand(context);
			}
			return mercurial;
		}

		#region VersionControlPlugIn Members


		/// <summary>
		/// Gets the name of the repository executable.
		/// </summary>
		/// <value>The name of the executable.</value>
		public override string ExecutableFileName
		{
			get { return "hg.exe"; }
		}

		/// <summary>
		/// A regular expression pattern used to find the executable to use for this SCM using a property collector.
		/// </summary>
		public override string PropertyCollectorPattern
		{
			get { return @"^mercurial\..*"; }
		}

		/// <summary>
		/// Build a URL for the source repository
		/// </summary>
		/// <returns></returns>
		public override string GetRepoUrl()
		{
			return SourcePath;
		}
		#endregion

		#region ITagAwareRepositoryPlugIn Members

		/// <summary>
		/// Gets a value indicating whether any new code tag changes should be persit to the database as changesets.
		/// </summary>
		/// <value><c>true</c> if you should persit tag change changesets; otherwise, <c>false</c> if you should only add them to the TagChangeInfo property on Changesets.</value>
		public bool PersistTagChangeChangesets
		{
			get { return (TagMonitoringMode == TagsMode.DetectAndListAsNewChangeset); }
		}

		/// <summary>
		/// Gets a value indicating whether you should ignore any code tag changes from this repository.
		/// </summary>
		/// <value><c>true</c> if you should ignore tags; otherwise, <c>false</c>.</value>
		public bool IgnoreTags
		{
			get { return TagMonitoringMode == TagsMode.Ignore; }
		}

		/// <summary>
		/// Gets a value indicating whether tag names are case sensitive or not. This is used when matching branches when monitoring tags.
		/// </summary>
		public bool TagNamesAreCaseSensitive
		{
			get { return true; }
		}

		/// <summary>
		/// Gets a value indicating whether this repository supports updating of a tag by moving it to a new chagneset.
		/// </summary>
		/// <value><c>true</c> if this repository supports updating of a tag by moving it to a new changeset; otherwise, <c>false</c>.</value>
		public bool CanUpdateTags
		{
			get { return true; }
		}

		/// <summary>
		/// Gets a value indicating whether this repository supports tagging an existing changeset that was impacted by a tag change.
		/// </summary>
		/// <value><c>true</c> if this repository support tagging existing changesets impacted by tag changes; otherwise, <c>false</c>.</value>
		public bool CanTagExistingTagChanges
		{
			get { return true; }
		}

		#endregion

		#region IPlugIn Members

		[PlugInProperty("Location", "Source URL", Order = 701, Group = "Mercurial", IsRequired = true, RequiresReset = true, IsIdentifyingUrl = true,
			Protected = "Changing the port or scheme of the Source URL will require a repository cache reset. Other changes " +
				"will result in creating a new repository in the database - the old repository and any changesets associated with it will be archived. " +
				"<span class=\"lockedWarningOption\"><b>Skip creation of new repository:</b> " +
				"<input type=\"checkbox\" name=\"protection_OverrideIdentityChange\" id=\"protection_OverrideIdentityChange\" value=\"true\"> " +
				"<span class=\"hint\">Tick this only if the new URL points to the same repository or an identical clone.<span><span>")]
		public string SourcePath { get; set; }

		[PlugInProperty("Credentials", "Username", Description = "The username for hg repository.", Order = 703, Expandable = true,
			IsUserNameField = true, Group = "Mercurial")]
		public string UserName { get; set; }

		[PlugInProperty("Credentials", Description = "The password for hg repository.", Order = 704, Group = "Mercurial",
			HasAssociatedUserNameField = true, Expandable = true, Type = PlugInPropertyType.Text | PlugInPropertyType.Password)]
		public string Password { get; set; }

		[PlugInProperty("SSL", "Allow insecure certificates", Description = "Allow insecure (such as self-signed) SSL certificates.", Order = 705, Group = "Options", Default = "False", Type = PlugInPropertyType.Boolean)]
		public bool AllowInsecureCertificates
		{
			get { return _allowInsecureCertificates; }
			set { _allowInsecureCertificates = value; }
		}

		[PlugInProperty("Encoding", "Code Page", Description = "The code page to use when running hg commands. Leave blank to use default Windows code page.", Order = 706, Group = "Options", Default = "", UseSmallInputBox = true, Type = PlugInPropertyType.Numeric)]
		[VisibilityRule("UseUTF8", PlugInRuleOperator.EqualTo, "false")]
		public int CodePage
		{
			// A null or zero code page means "use the console's current Windows code page". The
			// getter resolves this at read time, so the value depends on the process that reads
			// it.
			get { return !_codePage.HasValue || _codePage == 0 ? System.Console.OutputEncoding.WindowsCodePage : _codePage.Value; }
			// Zero is replaced at assignment time as well, so once the setter runs, the stored
			// value is never 0.
			set { _codePage = value == 0 ? System.Console.OutputEncoding.WindowsCodePage : value; }
		}
		
		[PlugInProperty("Encoding", "Use UTF8", Description = "Use UTF8 when running hg commands.", Order = 707, Group = "Options", Default = "False", Type = PlugInPropertyType.Boolean)]
		public bool UseUTF8
		{
			get { return _useUtf8.GetValueOrDefault(); }
			set { _useUtf8 = value; }
		}

		#endregion

		#region VersionControlPlugIn overrides

		[PlugInProperty("Branches", "Branch Name", Description = "The name of the branch to monitor.", Order = 802, Group = "Branches", Default = "${Server.Mercurial.DefaultBranchName}", IsRequired = true)]
		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.EqualTo, "SingleBranch")]
		public override string Branch { get; set; }

		[PlugInProperty("Branches", "Default Branch", Description = "Branch to use when not performing a feature branch build.", Default = "${Server.Mercurial.DefaultBranchName}", Group = "Branches", Order = 803, IsRequired = true)]
		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.NotEqualTo, "ByPattern,AllBranches")]
		public override string DefaultBranch { get; set; }

		[PlugInProperty("Branches", "Hide inactive branches.", Description = "Tick to hide inactive branches from Start Build and Trigger dialogs.", HoverInformation = "Inactive branches are those which have been merged into another branch and therefore have no head.", Order = 812, Default = "False", Group = "Branch Options", Type = PlugInPropertyType.Boolean)]
		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.NotEqualTo, "ByPattern,AllBranches")]
		public override bool HideInactiveBranches { get; set; }

		#endregion

		#region tag properties

		[PlugInProperty("Tags", "Tag Changes", Description = "Choose the mode for dealing with tag changes. You can either ignore tag completely, detect and show tags next to changesets, or additionally create a new changeset for the tag change. This new changeset can be used to trigger a build.", Default = "DetectAndListAsNewChangeset", Group = "Tags", Order = 850, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public TagsMode TagMonitoringMode { get; set; }

		[PlugInProperty("Tags", "Load any older changesets which have been tagged", Group = "Tags",
			HoverInformation = "Normally only the latest changeset on each branch is loaded into the database when the repository is initialised. "
				+ "When this option is ticked earlier changesets which are the source of a tag are also loaded during initialisation. "
				+ "All tags are then available to be selected when starting a build.", Order = 851, Default = "True", RequiresReset = true,
			Protected = "Changing this option will cause a repository cache reset",
			Type = PlugInPropertyType.Boolean)]
		[VisibilityRule("TagMonitoringMode", PlugInRuleOperator.NotEqualTo, "Detect,DetectAndListAsNewChangeset")]
		public bool LoadOldTaggedChangesets { get; set; }

		[PlugInProperty("Credentials", "Commit Username", Description = "The username for committing tag changes to the hg repository.", Order = 853, Expandable = true,
			IsUserNameField = true, Group = "Tags")]
		public string CommitUserName { get; set; }

		[PlugInProperty("Credentials", "Commit Password", Description = "The password for committing tag changes to the hg repository.", Order = 854, Group = "Tags", Expandable = true,
			HasAssociatedUserNameField = true, Type = PlugInPropertyType.Text | PlugInPropertyType.Password)]
		public string CommitPassword { get; set; }

		#endregion

		#region ssh properties

		[PlugInProperty("SSH", "Private Key File", Order = 901, Description = "The private key file to use when connecting over SSH.",
			 Group = "SSH", Type = PlugInPropertyType.Text, PlaceHolderText = @"C:\ProgramData\RentaRel\Continua\Myprivatekey.ppk")]
		public string PrivateKeyFile { get; set; }

		[PlugInProperty("SSH", "SSH Command", Order = 902, Description = "A template for the SSH command to use when running hg. #PLink# will be replaced with path to the selected PLink executable. #PrivateKeyFile# will be replaced by the path entered in the Private Key File field.",
			 Group = "SSH", Type = PlugInPropertyType.Text, Default = "\"#PLink# -ssh -2 -batch -C -i \"\"#PrivateKeyFile#\"\"\"")]
		public string SSHCommand { get; set; }

		[PlugInProperty("SSH", "PLink Version", Type = PlugInPropertyType.Selection,
			Description = "The version of PLink to use.", Default = "Server.Plink.Default", Group = "SSH", Order = 903,
			ValueOptionsGetterType = typeof(PlinkCollectorPropertyValueOptionsGetterType))]
		public string PLinkVersion { get; set; }

		[PlugInProperty("SSH", "SSH Port Number", Order = 904, Group = "SSH", Default = "22", UseSmallInputBox = true, Type = PlugInPropertyType.Numeric)]
		public int SSHPortNumber
		{
			// An unset (0) port falls back to 22. Negative values pass through unchanged and are
			// rejected in SetupPathsAndCommands when verifying SSH.
			get { return _sshPortNumber == 0 ? 22 : _sshPortNumber; }
			set { _sshPortNumber = value; }
		}

		[PlugInProperty("SSH", "Minimum RSA Key Size",  Order = 905, Description = "The minimum allowed size (in bits) for the server's RSA key.", Group = "SSH", Default = "4096", UseSmallInputBox = true, Type = PlugInPropertyType.Numeric)]
		public int MinimumSSHServerRSAKeySize
		{
			// An unset (0) value means 4096 bits, matching the property's declared default.
			get { return _minimumSSHServerRSAKeySize == 0 ? 4096 : _minimumSSHServerRSAKeySize; }
			set { _minimumSSHServerRSAKeySize = value; }
		}

		[PlugInProperty("SSH", "Minimum Diffie-Hellman Prime Size", Order = 906, Description = "The minimum allowed size (in bits) for the server's ephemeral Diffie-Hellman prime.", Group = "SSH", Default = "4096", UseSmallInputBox = true, Type = PlugInPropertyType.Numeric)]
		public int MinimumSSHServerDFPrimeSize
		{
			// An unset (0) value means 4096 bits, matching the property's declared default.
			get { return _minimumSSHServerDFPrimeSize == 0 ? 4096 : _minimumSSHServerDFPrimeSize; }
			set { _minimumSSHServerDFPrimeSize = value; }
		}

		#endregion

		#region ISharedRepositoryPlugIn Members

		/// <summary>
		/// Gets or sets a value indicating whether a changeset details file is required.
		/// </summary>
		/// <value><see langword="true"/> if a changeset details file is required; otherwise, <see langword="false"/>.</value>
		[PlugInProperty("Changeset Details", "Write changeset details to file",
			Group = "Options",
			Description = "Tick to write changeset details to the file \"_CI_ChangesetDetails.xml\" after checking out each changeset.",
			HoverInformation = "Note that this happens on checkout - so the \"Checkout files to workspace\" option must be ticked before the changeset details file is generated.",
			Type = PlugInPropertyType.Boolean, Order = 904)]
		public override bool ChangesetDetailsFileRequired { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether to list changed files in the description field of the changeset in the file written to the root of the working copy when building.
		/// </summary>
		/// <value><see langword="true"/> if the list of changed files should be included in the changeset details file; otherwise, <see langword="false"/>.</value>
		[PlugInProperty("Changeset Details", "Include list of changed files in changeset details file",
			Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True", Order = 905)]
		[VisibilityRule("ChangesetDetailsFileRequired", PlugInRuleOperator.EqualTo, "True")]
		public override bool IncludeFileListInChangesetDetailsFile { get; set; }

		#endregion

		/// <summary>
		/// Builds the URL handed to hg. For http(s), credentials are embedded as
		/// user:password@host. The commit credentials are used instead of the read credentials when
		/// commitRequired is true.
		/// </summary>
		private string BuildRepoURL(IRepositoryExecutionContext context, bool commitRequired = false)
		{
			if (string.IsNullOrWhiteSpace(SourcePath))
			{
				throw new ValidationException("Source Path is empty");
			}

			string sourcePath = SourcePath.Trim().RemoveTrailingPathDelimiter();

			Uri sourceUri;
			if (!Uri.TryCreate(sourcePath, UriKind.Absolute, out sourceUri))
			{
				throw new ValidationException("Source Path is not a valid URI: '" + sourcePath + "'");
			}

			string source;
			if (sourceUri.Scheme == "https" || sourceUri.Scheme == "http")
			{
				var sslPort = string.Empty;

				// The port is written out only when it differs from the scheme's default. For
				// example, https on 8443 becomes "host:8443", while https on 443 becomes just
				// "host".
				if(sourceUri.Scheme == "https" && sourceUri.Port != 443)
				{
					sslPort = string.Format(":{0}", sourceUri.Port);
				}

				if (sourceUri.Scheme == "http" && sourceUri.Port != 80)
				{
					sslPort = string.Format(":{0}", sourceUri.Port);
				}

				//we want to use the properties, not the username and password passed in so default to those.
				var userName = commitRequired ? CommitUserName : UserName;
				var password = commitRequired ? CommitPassword : Password;

				// The stored password is encrypted, so it is decrypted before any expression
				// expansion.
				if (!string.IsNullOrEmpty(password))
				{
					password = password.Decrypt();
				}

				if (!string.IsNullOrEmpty(userName))
				{
					userName = context.ExpandQueryExpression(userName, true);
				}

				if (!string.IsNullOrEmpty(password))
				{
					password = Uri.EscapeDataString(context.ExpandQueryExpression(password, true));
				}

				// Credentials typed into the URL itself are used only to fill gaps. A configured
				// username or password always wins over the one in the URL.
				if (!string.IsNullOrEmpty(sourceUri.UserInfo))
				{
					if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
					{
						// Only the first colon separates the username from the password. Any later
						// colon splits the password again, and everything after it is dropped.
						var userNamePassword = sourceUri.UserInfo.Split(':');

						//if we still don't have a user name then see if we got a user name from the url.
						if (userNamePassword.Length > 0 && string.IsNullOrEmpty(userName))
						{
							userName = userNamePassword[0];
						}

						//if we still don't have a password then see if we got a password from the url.
						if (userNamePassword.Length > 1 && string.IsNullOrEmpty(password))
						{
							password = userNamePassword[1];
						}
					}
				}

				string partialPassword = string.IsNullOrEmpty(password) ? string.Empty : ":" + password;

				// The configured password is percent-escaped above, and one taken from the URL
				// keeps its URL form. If there is no username, the password is left out
				// entirely.
				string partialUserName = string.IsNullOrEmpty(userName) ? string.Empty : (Uri.EscapeDataString(userName) + partialPassword + "@");

				// Rebuilding the URL from its parts drops any URI fragment and any user info that
				// was in SourcePath.
				source = sourceUri.Scheme + "://" + partialUserName + sourceUri.Host + sslPort + sourceUri.PathAndQuery;
			}
			else
			{
				// Non-http schemes such as ssh or file are passed through trimmed and without a
				// trailing delimiter. Their credentials come from the SSH command instead.
				source = sourcePath;
			}

			_sourceUri = sourceUri;

			return source;
		}

		/// <summary>
		/// Expands the SSH command template. The placeholders are matched case-insensitively.
		/// #PLink# is only replaced when the selected PLink version exists as a server property;
		/// otherwise the placeholder is left in the command.
		/// </summary>
		private string BuildSSHCommand(IRepositoryExecutionContext context)
		{
			string sshCommand = SSHCommand;

			sshCommand = sshCommand.Replace("#PrivateKeyFile#", PrivateKeyFile, StringComparison.OrdinalIgnoreCase);

			string userName = UserName;
			string password = Password;
			if (!string.IsNullOrEmpty(password))
			{
				password = password.Decrypt();
			}

			if (!string.IsNullOrEmpty(userName))
			{
				userName = context.ExpandQueryExpression(userName, true);
			}

			if (!string.IsNullOrEmpty(password))
			{
				password = context.ExpandQueryExpression(password, true);
			}

			sshCommand = sshCommand.Replace("#UserName#", userName, StringComparison.OrdinalIgnoreCase);
			sshCommand = sshCommand.Replace("#Password#", password, StringComparison.OrdinalIgnoreCase);

			string plinkPath;
			if (context.ServerProperties.TryGetValue(PLinkVersion.ToLower(), out plinkPath))
			{
				// The PLink path is wrapped in doubled quotes because the whole command is itself
				// quoted when passed to hg.
				sshCommand = sshCommand.Replace("#PLink#", "\"\"" + plinkPath + "\"\"", StringComparison.OrdinalIgnoreCase);
			}

			// Guarantees the whole command is wrapped in one pair of outer quotes, even if the
			// user's template omits them.
			if (!sshCommand.StartsWith("\""))
			{
				sshCommand = "\"" + sshCommand;
			}

			if (!sshCommand.EndsWith("\""))
			{
				sshCommand = sshCommand + "\"";
			}

			return sshCommand;
		}

		/// <summary>
		/// Checks the cache state against the operation and returns the remote URL. Without a
		/// cache, only the source path and URL are checked. When initialising, a cache must be
		/// supplied, because cache.Folder is read without a null check.
		/// </summary>
		private string SetupPathsAndCommands(IRepositoryExecutionContext context, IRepositoryCache cache = null, bool verifySSH = false, bool initialising = false, bool committing = false)
		{
			if (string.IsNullOrEmpty(SourcePath))
			{
				throw new RepositoryPlugInExecutionException("A SourcePath for the repository was not specified");
			}

			// An existing operation needs an existing clone, and initialising needs the .hg folder
			// to be absent. This stops a fresh clone from landing on top of an old one.
			if (cache != null && !initialising && !Directory.Exists(Path.Combine(cache.Folder, ".hg")))
			{
				throw new RepositoryPlugInExecutionException("The cache folder does not contain a .hg subfolder");
			}

			if (initialising && Directory.Exists(Path.Combine(cache.Folder, ".hg")))
			{
				throw new RepositoryPlugInExecutionException("The Mercurial repository cache folder already contains a .hg subfolder");
			}

			string remoteRepo;

			try
			{
				remoteRepo = BuildRepoURL(context, committing);
			}
			catch (Exception ex)
			{
				// ContinuaException messages are already user-facing. Anything else is logged in
				// full detail.
				string msg = ex is ContinuaException ? ex.Message : ex.ToDetailedString();
				throw new RepositoryPlugInExecutionException("An error occurred while building the Mercurial repository URL: " + msg, ex);
			}

			if (_sourceUri.Scheme == "ssh")
			{
				if (verifySSH)
				{
					bool accepted;
					string error;
					try
					{
						// Inside the try block, this exception is caught below and reported as a
						// thumbprint error together with its message.
						if (SSHPortNumber < 1)
						{
							throw new ValidationException("The SSH Port Number is invalid. It must be greater than zero.");
						}
						accepted = Git.SSHThumbprintAcceptor.AcceptServerThumbprint(_sourceUri.Host, SSHPortNumber, out error);
					}
					catch (Exception ex)
					{
						accepted = false;
						error = ex.ToDetailedString();
					}

					if (!accepted)
					{
						throw new ValidationException("Error checking SSH Server thumbprint:\r\n " + error);
					}
				}
			}
			return remoteRepo;
		}

		private string LogSince(Mercurial mercurial, string workingDirectory, string revision)
		{
			// Only a single-branch setup narrows the log. For the other monitor types, all
			// branches are fetched and filtered afterwards.
			string branchToMonitor = BranchMonitorType == BranchMonitorType.SingleBranch ? Branch : null;

			return mercurial.LogSince(workingDirectory, revision, branchToMonitor);
		}

		private IList<IChangeset> ParseLogXML(IRepositoryExecutionContext context, string workingDirectory, string xml, out int? newTipRevision)
		{
			newTipRevision = null;
			int maxRevisionValue = 0;
			var changesetList = new List<IChangeset>();
			if (String.IsNullOrWhiteSpace(xml))
			{
				return changesetList;
			}

			var document = new XmlDocument();

			try
			{
				document.LoadXml(xml);
			}
			catch (XmlException ex)
			{
				throw new UnexpectedApplicationOutputException("The output from Mercurial was not in the format expected.", ex, xml);
			}

			// walk each node
			foreach (XmlNode node in document.SelectNodes("/log/logentry"))
			{
				var vcsRevision = String.Empty;
				var message = String.Empty;
				var timeStamp = Constants.MinSqlDateTimeUtc;
				// A missing or non-numeric revision attribute throws here. The attribute is
				// treated as mandatory in hg's XML log output.
				int rev = int.Parse(node.Attributes["revision"].Value);
				if (rev > maxRevisionValue)
				{
					maxRevisionValue = rev;
				}

				if (node.Attributes["node"] != null)
				{
					vcsRevision = node.Attributes["node"].Value;
				}

				var author = node.SelectSingleNode("author");
				var committer = author == null ? String.Empty : author.InnerText;

				var branch = node.SelectSingleNode("branch");
				// hg leaves out the branch element for the default branch, so a missing element
				// means "default".
				var branchName = branch == null ? "default" : branch.InnerText;

				var msg = node.SelectSingleNode("msg");

				if (msg != null)
				{
					message = msg.InnerText;
				}

				var date = node.SelectSingleNode("date");
				if (date != null)
				{
					// The parsed date is normalised to UTC. When the element is missing, the
					// minimum SQL-safe date is kept as the placeholder.
					timeStamp = DateTime.Parse(date.InnerText).ToUniversalTime();
				}

				string actualParentHash = null;
				foreach (XmlNode parent in node.SelectNodes("parent"))
				{
					// Merge changesets have two parent elements. These are joined as
					// "hash1,hash2", and a single parent is kept as-is.
					actualParentHash = String.IsNullOrEmpty(actualParentHash) ? parent.InnerText : actualParentHash + "," + parent.InnerText;
				}

				var repositoryBranch = context.BranchFactory.Create(branchName);
				var changeset = context.ChangesetFactory.Create(repositoryBranch, committer, timeStamp, vcsRevision, message, actualParentHash);

				var paths = node.SelectNodes("paths/path");


				bool tagsFileChanged = false;
				foreach (XmlNode path in paths)
				{
					string changeSetPath = path.InnerText;
					// Every path element must carry an action attribute, or this throws.
					string rawAction = path.Attributes["action"].Value;
					var action = ParseActionName(rawAction);

					// A commit that changes only .hgtags never sets HasFileCommits, so a pure
					// tagging commit can be told apart from a code change.
					if (changeSetPath == ".hgtags")
					{
						tagsFileChanged = true;
					}
					else
					{
						changeset.HasFileCommits = true;
					}

					changeset.AddFile(context.ChangesetFactory.CreateFile(changeset, workingDirectory, changeSetPath.GetDirectoryName(), changeSetPath.GetFileName(), timeStamp, vcsRevision, action, rawAction, committer));
				}
				if (tagsFileChanged)
				{
					// This only runs when .hgtags changed, so a message that merely mentions a tag
					// on an unrelated commit is never parsed as a tag change.
					var matches = _tagCommentRegex.Match(message);
					if(matches.Success)
					{
						var tagName = matches.Groups["tagname"].Value;
						//lets remove any quotes
						tagName = tagName.Trim('\'');
						var actionString = matches.Groups["action"].Value.ToLower();
						// "removed" and "deleted" mean deletion and "updated" means update. Every
						// other matched verb (added, inserted, moved) starts as Created, and may
						// be promoted to Updated by the checks below.
						var tagChangeType = actionString == "removed" || actionString == "deleted" ? ChangesetTagChangeType.Delete : actionString == "updated" ? ChangesetTagChangeType.Update : ChangesetTagChangeType.Insert;
						var referenceHash = matches.Groups["hash"].Value;

						// A "(from changeset H)" suffix means the tag already pointed somewhere
						// else, so the change is an update whatever verb was used.
						if(!string.IsNullOrWhiteSpace(matches.Groups["fromhash"]?.Value))
						{
							tagChangeType = ChangesetTagChangeType.Update;
						}

						// A tag name captured as "v1.0, 12" is really the tag "v1.0" with a
						// trailing revision number. When the part after ", " parses as an int, it
						// is cut off and the change is treated as an update; otherwise the full
						// text is kept as the name.
						var revision = tagName.IndexOf(", ");
						if(revision != -1)
						{
							int actualRevision;
							if(int.TryParse(tagName.SafeSubstring(revision + 2), out actualRevision))
							{
								tagName = tagName.SafeSubstring(0, revision).Trim();
								tagChangeType = ChangesetTagChangeType.Update;
							}
						}

						var tagInfo = context.TagInfoFactory.CreateTagInfo(tagName, timeStamp, message, tagChangeType);
						tagInfo.Hash = vcsRevision;
						tagInfo.ReferenceHash = referenceHash;
						tagInfo.TaggerName = committer;

						changeset.TagChangeInfo = tagInfo;
						changeset.TagInformationType = TagInfoType.Correct;
						
					}
					else
					{
						//we don't know anything about the tag, so just use the information we have about the changeset / repository commit.
						var tagInfo = context.TagInfoFactory.CreateTagInfo(string.Empty, timeStamp, message, ChangesetTagChangeType.Update);
						tagInfo.Hash = vcsRevision;
						tagInfo.TaggerName = committer;

						changeset.TagChangeInfo = tagInfo;
						changeset.TagInformationType = TagInfoType.Estimated;
					}

				}

				changesetList.Add(changeset);
			}
			// LastChangeSetID only ever moves forward. An empty log, or one holding only older
			// revisions, leaves newTipRevision null.
			if (maxRevisionValue > context.LastChangeSetID)
			{
				newTipRevision = maxRevisionValue;
			}

			return changesetList;
		}

		/// <summary>
		/// Maps hg's single-letter status codes. Anything other than A, M or R, including an empty
		/// code, becomes Unknown.
		/// </summary>
		private RepositoryAction ParseActionName(string rawAction)
		{
			RepositoryAction action = RepositoryAction.Unknown;
			if (string.IsNullOrEmpty(rawAction))
			{
				return action;
			}

			switch (rawAction)
			{
					case "A":
					action = RepositoryAction.Added;
					break;
					case "M":
					action = RepositoryAction.Modified;
					break;
					case "R":
					action = RepositoryAction.Deleted;
					break;
					default:
					action = RepositoryAction.Unknown;
					break;
			}
			return action;
		}

		private void SetExePath(IRepositoryExecutionContext context, Mercurial mercurial)
		{
			if (context == null)
			{
				throw new Exception("The impossible has happened - context is null");
			}

			var mercurialPath = GetExePathFromProperty(context);

			if (string.IsNullOrEmpty(mercurialPath))
			{
				throw new ToolNotFoundException("The Mercurial executable was not found on the Continua server. Check that the server has a Mercurial property collector that points to the Mercurial executable.");
			}

			Log.Write.Debug("Mercurial", "Got mercurial path : {0}", mercurialPath);
			mercurial.ExecutablePath = PathUtilities.Combine(mercurialPath, this.ExecutableFileName);
			if (!File.Exists(mercurial.ExecutablePath))
			{
				throw new ToolNotFoundException("The Mercurial executable '" + mercurial.ExecutablePath + "' cannot be found on the server. Check that the server has a Mercurial property collector that points to the Mercurial executable.");
			}
			mercurial.CaCertPath = null;
		}

		private List<IRevisionTag> ParseTagList(ITagFactory factory, string output) 
		{
			var tags = new List<IRevisionTag>();
			// Splitting on both '\r' and '\n' with empty entries removed handles either
			// line-ending style.
			var tagList = output.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			foreach (var tagString in tagList)
			{
				var matches = _tagRegex.Match(tagString);
				if(matches.Success)
				{
					var tagName = matches.Groups["tagname"].Value.Trim();
					// Mercurial always lists "tip" as a pseudo-tag for the newest revision, so it
					// is excluded.
					if(tagName == "tip") //special tag meaning latest revision - not actually a tag.
					{
						continue;
					}
					var vcsRevision = matches.Groups["hash"].Value;
					var tag = factory.CreateTag(tagName.Trim(), vcsRevision.Trim());
					tags.Add(tag);
				}
			}
			return tags;
		}

		/// <summary>
		/// Gets the type of the repository.
		/// </summary>
		/// <returns></returns>
		public override string GetRepoTypeName()
		{
			return "Mercurial";
		}

		/// <summary>
		/// Gets the description, which can be used in the UI, otherwise the type name is used.
		/// </summary>
		/// <returns>A human friendly description of this plug-in. Returns <see langword="null"/> to allow the UI to use the type name in place of a description.</returns>
		public override string GetDescription()
		{
			return "Hg plugin";
		}

		/// <summary>
		/// Returns an array of I/O handlers used to respond to prompts that would normally come from hg.
		/// </summary>
		/// <param name="context">The repository execution context.</param>
		/// <returns>
		/// An array of <see cref="ProcessRunnerIOHandler" />.
		/// </returns>
		public override ProcessRunnerIOHandler[] GetIOHandlers(IRepositoryExecutionContext context)
		{
			// Answers "y" when PLink asks to cache an unknown host key, so the batch run does not
			// hang waiting for input.
			var cacheRespond = new ProcessRunnerIOHandler(new Regex("Store key in cache"), "y");

			return new[] { cacheRespond };
		}

		/// <summary>
		/// Gets the default property collectors for the plug-in.
		/// </summary>
		/// <returns></returns>
		public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
		{
			var collectors = new PropertyCollectorDefinition[]
				{
					new PropertyCollectorDefinition(new Guid("{2F72F8DD-AC4E-42CD-8FE5-A8233A479210}"), 
						"Mercurial.Default", "Default property collector for Mercurial DVCS.", 
						new PathFinderPlugIn
							{
								Executable = "hg.exe",
								PropertyName = "Path",
								SearchPaths = new[] { "%PATH%",
										     @"%PROGRAMFILES%\Mercurial",
										     @"%PROGRAMFILES(x86)%\Mercurial",
										     @"%PROGRAMFILES%\TortoiseHg",
										     @"%PROGRAMFILES(x86)%\TortoiseHg",
										     @"%PROGRAMFILES%\TortoiseHg\bin",
										     @"%PROGRAMFILES(x86)%\TortoiseHg\bin",
											 @"%PROGRAMFILES%\RentaRel Technologies\ContinuaCI\Server\hg",
											 @"%PROGRAMFILES(x86)%\RentaRel Technologies\ContinuaCI\Server\hg"
									}
							}, 
						PropertyCollectorRunOn.Server, 
						new PathFinderPlugIn
							{
								Executable = "hg.exe",
								PropertyName = "Path",
								SearchPaths = new[] { "%PATH%",
										     @"%PROGRAMFILES%\Mercurial",
										     @"%PROGRAMFILES(x86)%\Mercurial",
										     @"%PROGRAMFILES%\TortoiseHg\bin",
										     @"%PROGRAMFILES(x86)%\TortoiseHg\bin"
									}
							}, false),
					new PropertyCollectorDefinition(new Guid("{4300D450-C6B5-4C81-A89D-94F287185B61}"), 
						"Mercurial.Default", "Default property collector for Mercurial DVCS.", 
						new PathFinderPlugIn
							{
								Executable = "hg.exe",
								PropertyName = "Path",
								SearchPaths = new[] { "%PATH%",
										     @"%PROGRAMFILES%\Mercurial",
										     @"%PROGRAMFILES(x86)%\Mercurial",
										     @"%PROGRAMFILES%\TortoiseHg",
										     @"%PROGRAMFILES(x86)%\TortoiseHg",
										     @"%PROGRAMFILES%\TortoiseHg\bin",
										     @"%PROGRAMFILES(x86)%\TortoiseHg\bin",
											 @"%PROGRAMFILES%\RentaRel Technologies\ContinuaCI Agent\hg",
											 @"%PROGRAMFILES(x86)%\RentaRel Technologies\ContinuaCI Agent\hg"
									}
							}, 
						PropertyCollectorRunOn.Agent, 
						new PathFinderPlugIn
							{
								Executable = "hg.exe",
								PropertyName = "Path",
								SearchPaths = new[] { "%PATH%",
										     @"%PROGRAMFILES%\Mercurial",
										     @"%PROGRAMFILES(x86)%\Mercurial",
										     @"%PROGRAMFILES%\TortoiseHg\bin",
										     @"%PROGRAMFILES(x86)%\TortoiseHg\bin"
									}
							}, false)
				};
			return collectors;
		}

		/// <summary>
		/// Used to easily retrieve an unencrypted version of the repository password.
		/// </summary>
		/// <returns></returns>
		public override string GetPassword()
		{
			return Password.Decrypt();
		}

		/// <summary>
		/// Used to easily retrieve an unencrypted version of the commit password.
		/// </summary>
		/// <returns></returns>
		public string GetCommitPassword()
		{
			return CommitPassword.Decrypt();
		}

		/// <summary>
		/// Gets the encrypted property value, if plug-in stores a property as an encrypted value.
		/// </summary>
		/// <param name="propertyName"></param>
		/// <param name="value"></param>
		/// <returns><see langword="true" /> if plug-in has the property, <see langword="false" /> if plug-in does not encrypt the property.</returns>
		public override bool GetEncryptedPropertyValue(string propertyName, out string value)
		{
			if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
			{
				value = Password;
				return true;
			}
			if (propertyName.Equals("CommitPassword", StringComparison.OrdinalIgnoreCase))
			{
				value = CommitPassword;
				return true;
			}
			return base.GetEncryptedPropertyValue(propertyName, out value);
		}

		/// <summary>
		/// Sets an encrypted property value, if the plug-in supports the property as encrypted.
		/// </summary>
		/// <param name="propertyName">The name of the property.</param>
		/// <param name="value">The value.</param>
		/// <returns><see langword="true" /> if plug-in has the property, <see langword="false" /> if plug-in does not encrypt the property.</returns>
		public override bool SetProtectedPropertyValue(string propertyName, string value)
		{
			if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
			{
				Password = value.Encrypt();
				return true;
			}
			if (propertyName.Equals("CommitPassword", StringComparison.OrdinalIgnoreCase))
			{
				CommitPassword = value.Encrypt();
				return true;
			}
			return base.SetProtectedPropertyValue(propertyName, value);
		}
		/// <summary>
		/// Validates this plug-in instance's properties.
		/// </summary>
		/// <returns><see langword="true"/> if the settings have been successfully validated, otherwise false.</returns>
		/// <exception cref="ValidationException">Thrown when the settings are not valid.</exception>
		public override bool Validate(IRepositoryExecutionContext context)
		{
			if (!base.Validate(context))
			{
				return false;
			}

			var mercurial = GetMercurial(context);

			string remoteRepo;

			try
			{
				remoteRepo = SetupPathsAndCommands(context, verifySSH: true);
			}
			catch (RepositoryPlugInExecutionException ex)
			{
				throw new ValidationException(ex.Message, ex);
			}

			// we also check if we can get a remote default, which is an indication that we have a good remote
			try
			{
				// A failure to reach the remote's default head is treated as an invalid source or
				// invalid credentials.
				mercurial.IdentifyRemote(remoteRepo);
			}
			catch (Exception ex)
			{

				// hg prefixes errors with a localised "abort:" word. Stripping any of the known
				// forms leaves only the underlying message for the user.
				var langs = string.Join("|", mercurial.AbortInDifferentLanguages);

				var pattern = "^(" + langs + ") *";

				//https://stackoverflow.com/questions/12462724/javaregex-how-to-use-escape-character-in-regular-expressions
				pattern = pattern.Replace(@"??:", @"\?{2,}:");

				throw new ValidationException(Regex.Replace(ex.Message, pattern, String.Empty));
			}

			return true;
		}

		/// <summary>
		/// Initialises a repository cache.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="cache">The repository cache object representing the cache to update.</param>
		/// <returns><see langword="true"/> if any branch data was updated; otherwise, <see langword="false"/>.</returns>
		public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache)
		{
			var mercurial = GetMercurial(context);

			var remoteRepo = SetupPathsAndCommands(context, cache, false, true);

			// Initialising always starts from an empty folder, and a failed clone is cleaned up
			// too, so the next attempt passes the "no .hg" check.
			if (Directory.Exists(cache.Folder))
			{
				context.SetCurrentOperation("Cleaning working folder");
				cache.Clean(false);
			}

			cache.CreateFolderIfMissing();
			try
			{
				context.SetCurrentOperation("Cloning");
				mercurial.Clone(remoteRepo, cache.Folder);
			}
			catch
			{
				context.SetCurrentOperation("Cleaning working folder after cloning error");
				cache.Clean(false);
				throw;
			}

			return true;
		}

		/// <summary>
		/// Determines if the given cache folder contains a valid working copy for this repository.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="cache">The repository cache object representing the cache to check.</param>
		/// <returns><see langword="true" /> if the cache folder contains a valid working copy, <see langword="false" /> otherwise.</returns>
		public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, IRepositoryCache cache)
		{
			return Directory.Exists(cache.Folder) && Directory.Exists(Path.Combine(cache.Folder, ".hg"));
		}

		/// <summary>
		/// Updates the given cache folder to the specified changeset. 
		/// </summary>
		/// <param name="context"></param>
		/// <param name="cache">The repository cache object representing the cache to update.</param>
		/// <param name="changeset">The changeset.</param>
		/// <returns><see langword="true"/> if any branch data was updated; otherwise, <see langword="false"/>.</returns>
		/// <remarks>
		/// Changes in the Continua 1.1 release mean that unless the "Checkout to workspace" option is ticked this method should only
		/// update any details about branch changes for the given repository. It should not change the state of the working directory, because
		/// unlike Subversion and Git this plug-in cannot update directly from the remote, only from the local cache.
		/// </remarks>
		public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
		{
			return true;
		}

		/// <summary>
		/// Gets the new changesets for the repository since the last changeset id known to Continua.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="cache">The repository cache object representing the cache to update.</param>
		/// <returns>A list of changesets</returns>
		public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache)
		{
			//make sure we don't have any tags associated (cached) with this clone.
			_tags = null;

			var mercurial = GetMercurial(context);

			string remoteRepo = SetupPathsAndCommands(context, cache);

			context.SetCurrentOperation("Pulling changes");
			mercurial.Pull(cache.Folder, remoteRepo);

			if (VersionControlPlugIn.CheckForCancellation(context, false))
			{
				return new List<IChangeset>();
			}

			// -1 means no changeset is known yet. Instead of the whole history, only each branch's
			// head, plus optionally the tagged changesets, are loaded.
			if (context.LastChangeSetID == -1)
			{
				context.SetCurrentOperation("Getting latest revision");
				var revisionInfo = mercurial.GetTipRevision(cache.Folder);
				if (string.IsNullOrWhiteSpace(revisionInfo))
				{
					var repoLink = Link.Tag(2002, context.RepositoryId, context.RepositoryName);
					Log.Write.Warning("Repository", "Could not get initial changesets for Mercurial repository " + repoLink + ": No tip revision found");
					return new IChangeset[0];
				}
				// Only the first line of the tip output is used as the numeric revision.
				var strRev = revisionInfo.SplitOnFirstMatch("\n", out _);
				int rev;
				if (!int.TryParse(strRev, out rev))
				{
					var repoLink = Link.Tag(2002, context.RepositoryId, context.RepositoryName);
					Log.Write.Warning("Repository", "Could not get initial changesets for Mercurial repository " + repoLink + ": Tip revision can not be determined. Output from hg log command was: " + revisionInfo);
					return new IChangeset[0];
				}

				context.LastChangeSetID = rev;

				var dict = new Dictionary<string, IChangeset>();

				//need to get the latest changeset(s) on each branch.
				context.SetCurrentOperation("Listing branches");
				var branches = mercurial.Branches(cache.Folder);
				foreach (var branch in branches)
				{
					if (BranchMonitorType == BranchMonitorType.SingleBranch)
					{
						// respect the Branch and BranchMonitorType setting
						if (branch != Branch)
						{
							continue;
						}
					}

					if (VersionControlPlugIn.CheckForCancellation(context, false))
					{
						return new IChangeset[0];
					}
					context.SetCurrentOperation("Getting latest changeset for branch " + branch);
					var branchTip = mercurial.GetRevisionInfo(cache.Folder, branch);

					IList<IChangeset> changesets = null;
					if (!string.IsNullOrWhiteSpace(branchTip))
					{
						int? x;
						changesets = ParseLogXML(context, cache.Folder, branchTip, out x);
					}

					// A branch with no resolvable head aborts the whole initialisation, so a
					// partial branch set is never recorded. LastChangeSetID has already been set
					// by this point, though.
					if (changesets == null || changesets.Count < 1 || !(changesets.FirstOrDefault() is IChangeset changeset))
					{
						var repoLink = Link.Tag(2002, context.RepositoryId, context.RepositoryName);
						Log.Write.Error("Repository", "Could not get initial changesets for Mercurial repository " + repoLink + ": No tip revision found for branch '" + branch + "'");
						return new IChangeset[0];
					}

					changeset.TriggerBuild = false; //by default, do not trigger build for these. The new repository function may set to true for the latest changeset of the branch being built.

					// Keyed by hash so that a changeset heading several branches, or also carrying
					// tags, appears only once.
					dict[changeset.VCSRevision] = changeset;
				}

				if (LoadOldTaggedChangesets && TagMonitoringMode != TagsMode.Ignore)
				{
					//we also want to query the tags, and use the changesets they refer to.
					context.SetCurrentOperation("Listing tags");
					var tagString = mercurial.Tags(cache.Folder);
					_tags = ParseTagList(context.RevisionTagFactory, tagString);

					//lets get all the changasets for the tags
					var batches = _tags
						.Where(t => !string.IsNullOrWhiteSpace(t.VCSRevision))
						  .Select(t => t.VCSRevision.SafeSubstring(0, 12))
						  .Distinct()
						  .Batch(300)
						  .ToList();

					var counter = 1;
					foreach (var batch in batches)
					{
						if (VersionControlPlugIn.CheckForCancellation(context, false))
						{
							return new IChangeset[0];
						}

						var list = batch.ToList();
						context.SetCurrentOperation($"Getting list of changesets for {list.Count} tags (batch {counter} of {batches.Count})");
						var tagResults = mercurial.GetInfoForListOfRevisions(cache.Folder, batch);
						int? x;
						var tagChangesets = ParseLogXML(context, cache.Folder, tagResults, out x);

						foreach (var changeset in tagChangesets)
						{
							// A tagged changeset that is already a branch head keeps its head
							// entry and only gains the tag. New entries from tags never trigger
							// builds.
							if (dict.ContainsKey(changeset.VCSRevision))
							{
								var existingChangeset = dict[changeset.VCSRevision];
								foreach (var tag in changeset.GetTags())
								{
									existingChangeset.AddOrUpdateTag(tag);
								}

								continue;
							}
							dict[changeset.VCSRevision] = changeset;
							changeset.TriggerBuild = false;
						}

						counter++;
					}
				}

				if (VersionControlPlugIn.CheckForCancellation(context, false))
				{
					return new IChangeset[0];
				}

				return FilterChangesetsByBranchMonitorType(dict.Values.ToList());
			}

			context.SetCurrentOperation("Getting list of new changesets");
			string log = LogSince(mercurial, cache.Folder, context.LastChangeSetID.ToString());
			int? newTipRevision;
			var changesetList = ParseLogXML(context, cache.Folder, log, out newTipRevision);
			if (newTipRevision != null)
			{
				context.LastChangeSetID = newTipRevision.Value;
			}

			return FilterChangesetsByBranchMonitorType(changesetList);
		}

		/// <summary>
		/// Gets a list of tags contained in the repository.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="factory">The tag factory.</param>
		/// <param name="cacheFolder">The repository cache folder.</param>
		/// <returns>
		/// An array of <see cref="IRevisionTag"/> - or <see langword="null" /> if tags are ignored for this repository.
		/// </returns>
		public List<IRevisionTag> GetTags(
			IRepositoryExecutionContext context,
			ITagFactory factory,
			string cacheFolder
			)
		{
			if (IgnoreTags)
			{
				return null;
			}

			//check if GetChangesets has retrieved tag information
			if (_tags != null) 
			{
				return _tags;
			}

			var mercurial = GetMercurial(context);

			var tagString = mercurial.Tags(cacheFolder);
			return ParseTagList(factory, tagString);
		}

		/// <summary>
		/// Gets a list of open branches, and whether they are inactive or not. Only called if UsesBranches returns <see langword="true" />.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="cacheFolder">The repository cache folder.</param>
		/// <returns>
		/// A dictionary specifying the state of each branch.
		/// </returns>
		/// <remarks>
		/// <para>
		/// <see cref="OpenBranchInfo.IsInactive" /> will be <see langword="true" /> if the branch has been inactivated 
		/// via the <c>hg &lt;rev&gt; --close-branch</c> command for Mercurial repositories, or if it has been
		/// merged into creating two heads on the main branch and thus not part of the primary lineage.
		/// <c>hg branches --inactive</c>. Please refer to the Mercurial documentation for more information.
		/// </para>
		/// <para>The Git repository plug-in will always return false for <see cref="OpenBranchInfo.IsInactive" />.</para>
		/// </remarks>
		///<exception cref="RepositoryPlugInExecutionException">Thrown if there is a recoverable execution error. This exception makes it safe to disable the repository and inform the user of the problem.</exception>
		/// <exception cref="PlugInExecutionException">Thrown for unrecoverable exceptions.</exception>
		public override Dictionary<string, OpenBranchInfo> GetOpenBranchesIfChanged(IRepositoryExecutionContext context, string cacheFolder)
		{
			var mercurial = GetMercurial(context);
			var branches = mercurial.Branches(cacheFolder, false);
			var inactiveBranches = mercurial.Branches(cacheFolder, true);
			var dict = new Dictionary<string, OpenBranchInfo>();
			foreach (var branch in branches)
			{
				dict[branch] = new OpenBranchInfo(inactiveBranches.Contains(branch));
			}

			// Returns null when the branch set and inactive flags hash the same as last time, so
			// callers can skip the update.
			var hash = dict.GetSequenceHashCode();
			if (hash == context.OpenBranchListHashCode)
			{
				return null; //no change since last build/tags/changesets retrieval
			}
			return dict;
		}

		#region ITagAwareRepositoryPlugIn Members

		/// <summary>
		/// Create a new tag with the specified name at the given changeset.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="cache">The repository cache object representing the cache to update.</param>
		/// <param name="tagName">Name of the tag.</param>
		/// <param name="comment">The comment to associate with the new tag.</param>
		/// <param name="username">The tagger's name.</param>
		/// <param name="changesetToTag">The changeset to tag.</param>
		/// <param name="updateExisting">A value indicating whether to update the tag if it already exists on another changeset.</param>
		/// <returns>
		/// A new changeset representing the change made to add a commit which alters the codes tags, or
		/// <see langword="null" /> if no changeset is created (i.e. for git).
		/// </returns>
		/// <exception cref="RepositoryPlugInExecutionException">Thrown if there is a recoverable execution error. This exception makes it safe to disable the repository and inform the user of the problem.</exception>
		/// <exception cref="PlugInExecutionException">Thrown for unrecoverable exceptions.</exception>
		public IChangeset CreateTag(IRepositoryExecutionContext context,
			IRepositoryCache cache, 
			string tagName,
			string comment,
			string username,
			IChangeset changesetToTag,
			bool updateExisting)
		{
			var mercurial = GetMercurial(context);

			var changeset = changesetToTag.VCSRevision;

			Log.Write.Debug("Tagging", "Tagging changeset with revision '{0}' in Mercurial repository at '{1}' with the tag '{2}' and comment '{3}'", changeset, SourcePath, tagName, comment);

			var remoteRepo = SetupPathsAndCommands(context, cache, committing: true);

			// The working copy is switched to the target changeset's branch first, so the .hgtags
			// commit lands on that branch. The push happens only if hg reports that a tag commit
			// was made.
			var branch = mercurial.IdentifyBranch(cache.Folder, changeset);

			//need to be on that branch.
			mercurial.Update(cache.Folder, null, branch);

			if (mercurial.CreateTag(remoteRepo, cache.Folder, tagName, comment, username, changeset, updateExisting, false))
			{
				mercurial.Push(cache.Folder, remoteRepo);
			}

			// No changeset is returned; the tag commit arrives through the next GetNewChangesets
			// pull instead.
			return null; //mercurial will pull the tags change changeset as part of getting new changesets.
		}

		/// <summary>
		/// Deletes the tag with the given name and creates a new changeset.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="cache">The repository cache object representing the cache to update.</param>
		/// <param name="tagName">Name of the tag.</param>
		/// <param name="comment">The comment to associate with the tag deletion (only actually used for Mercurial repos).</param>
		/// <param name="username">The username of the committer (only actually used for Mercurial repos).</param>
		/// <returns>
		/// A new changeset representing the change made to add a commit which alters the codes tags, or
		/// <see langword="null" /> if no changeset is created (i.e. for git).
		/// </returns>
		/// <exception cref="RepositoryPlugInExecutionException">Thrown if there is a recoverable execution error. This exception makes it safe to disable the repository and inform the user of the problem.</exception>
		/// <exception cref="PlugInExecutionException">Thrown for unrecoverable exceptions.</exception>
		public IChangeset DeleteTag(IRepositoryExecutionContext context, IRepositoryCache cache,
			string tagName,
			string comment,
			string username)
		{
			var mercurial = GetMercurial(context);

			Log.Write.Debug("Tagging", "Deleting tag '{0}' on Mercurial repository at '{1}' with comment '{2}'", tagName, SourcePath, comment);

			var remoteRepo = SetupPathsAndCommands(context, cache, committing: true);

			//Mercurial can delete the tag without checking out the changest, unlike git.

			var branch = mercurial.IdentifyBranch(cache.Folder, tagName);

			//need to be on that branch.
			mercurial.Update(cache.Folder, null, branch);

			if (mercurial.DeleteTag(remoteRepo, cache.Folder, tagName, comment, username, false))
			{
				mercurial.Push(cache.Folder, remoteRepo);
			}

			return null; //mercurial will pull the tags change changeset as part of getting new changesets.
		}
		#endregion
		/// <summary>
		/// Tag-change commit messages come in two shapes: a removal ("removed tag X"), or an
		/// add/update naming the target changeset with an optional "(from changeset H)" suffix. The
		/// second alternative has no leading anchor, so it can match anywhere in the message.
		/// Because the tagname group is greedy, a name can still carry a trailing ",
		/// &lt;number&gt;" that ParseLogXML strips afterwards.
		/// </summary>
		private static readonly Regex _tagCommentRegex = new Regex(@"^(?<action>(removed|deleted))\s+tag\s+(?<tagname>.+)\s*|(?<action>(added|inserted|updated|moved))\s+tag\s+(?<tagname>.+)\s+(for|to) changeset (?<hash>\w+)(\s*$|\s+\(from changeset (?<fromhash>\w+)\)\s*$)", RegexOptions.IgnoreCase);
		/// <summary>
		/// Matches lines of "hg tags" output such as "release-1.0     42:abc123def456". The name is
		/// separated from "revision:hash" by two or more spaces, so names containing single spaces
		/// survive intact.
		/// </summary>
		private static readonly Regex _tagRegex = new Regex(@"^\s*(?<tagname>.+)\s{2,}(?<revision>\d+):(?<hash>\w+)\s*$", RegexOptions.IgnoreCase);
		private static readonly Regex _tagNameRegex = new Regex(_tagNamePattern);

		/// <summary>
		/// Validates the name of the tag using the supplied validation requirements.
		/// </summary>
		/// <param name="tagName">Name of the tag.</param>
		public void ValidateTagName(string tagName)
		{
			if(!_tagNameRegex.IsMatch(tagName))
			{
				throw new ValidationException("Tag Name is not a valid Mercurial tag. Prohibited characters are line feed, carriage return and colon.");
			}
		}

		/// <summary>
		/// Escapes all expressions in the creds fields.
		/// </summary>
		/// <returns><see langword="true" /> if any creds fields had expressions which needed escaping.</returns>
		public override bool EscapeExpressionsInCredentialsFields()
		{
			var changed = false;

			var password = GetPassword();

			if(!string.IsNullOrWhiteSpace(password))
			{
				var escapedPassword = ExpressionUtils.EscapeExpressionChars(password);

				if(escapedPassword != password)
				{
					Password = escapedPassword.Encrypt();
					changed = true;
				}
			}
			
			var username = UserName;

			if(!string.IsNullOrWhiteSpace(username))
			{
				var escaped = ExpressionUtils.EscapeExpressionChars(username);

				if(escaped != username)
				{
					UserName = escaped;
					changed = true;
				}
			}

			username = CommitUserName;

			if (!string.IsNullOrWhiteSpace(username))
			{
				var escaped = ExpressionUtils.EscapeExpressionChars(username);

				if (escaped != username)
				{
					CommitUserName = escaped;
					changed = true;
				}
			}

			var commitPass = GetCommitPassword();

			if (!string.IsNullOrWhiteSpace(commitPass))
			{
				var escaped = ExpressionUtils.EscapeExpressionChars(commitPass);

				if (escaped != commitPass)
				{
					CommitPassword = escaped.Encrypt();
					changed = true;
				}
			}

			return changed;
		}
		/// <summary>
		/// Re-encrypts all encrypted fields which were specified in an incorrectly decrypted string format into base64 format.
		/// </summary>
		/// <remarks>Some properties are likely to be incorrectly decrypted if calling <see cref="StringExtensionsUtils.Decrypt"/> prior to headless build start being updated on the server.</remarks>
		/// <returns><see langword="true" /> if any fields had to be updated in any way, <see langword="false" /> otherwise.</returns>
		public override bool ReEncryptDecryptedRepositoryPasswordFields()
		{
			bool isDataModified = false;

			try
			{
				// A value that cannot be decrypted (FormatException) is taken to be stored in
				// plain text and is encrypted in place. Any other exception propagates.
				Password.Decrypt();
			}
			catch (FormatException)
			{
				Password = Password.Encrypt();
				isDataModified = true;
			}

			try
			{
				CommitPassword.Decrypt();
			}
			catch (FormatException)
			{
				CommitPassword = CommitPassword.Encrypt();
				isDataModified = true;
			}

			return isDataModified;
		}

		/// <summary>
		/// Reads .hgsubstate into a map from subrepository path to revision hash. Paths compare
		/// case-insensitively, and if a path appears twice, the later line wins. A missing file
		/// yields an empty map.
		/// </summary>
		private static Dictionary<string, string> GetSubrepositoriesFromHgSubstateFile(string cacheFolder)
		{
			var subrepositories = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			var subrepositoryStateFile = cacheFolder.Combine(".hgsubstate");

			if (!File.Exists(subrepositoryStateFile))
			{
				return subrepositories;
			}

			var lines = File.ReadAllLines(subrepositoryStateFile);
			foreach (var l in lines)
			{
				if (string.IsNullOrWhiteSpace(l))
				{
					continue;
				}
				//lines are of format <changeset hash> <details>
				var bits = l.Trim().SplitOnFirstMatch(" ", out var details)?.Trim();
				if (string.IsNullOrWhiteSpace(bits) || string.IsNullOrWhiteSpace(details))
				{
					continue;
				}
				subrepositories[details] = bits;
			}

			return subrepositories;
		}

		/// <summary>
		/// Gets the specific changeset details file contents for the given changeset.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="changeset">The changeset to get changeset details file contents for.</param>
		/// <param name="cacheFolder">The cache folder for the repository the given changeset relates to.</param>
		/// <returns>
		/// An <see cref="System.Xml.Linq.XDocument" /> which will be written to the file <c>&lt;build-root&gt;\_CI_ChangesetDetails.xml</c> if the
		/// <see cref="IRepositoryPlugIn.ChangesetDetailsFileRequired" /> option is set to <see langword="true" />, otherwise <see langword="null" />.
		/// </returns>
		public override XDocument GetSpecificChangesetDetails(IRepositoryExecutionContext context, IChangeset changeset, string cacheFolder)
		{
			var document = new XDocument(
				new XElement("changeset-details")
				);
			if (string.IsNullOrWhiteSpace(cacheFolder))
			{
				return document;
			}

			var mercurial = GetMercurial(context);
			//We need to make sure the .hgsubstate file is the correct version and not modified.
			mercurial.RevertFileToRevision(cacheFolder, changeset.VCSRevision, ".hgsubstate");
			var repositories = new XElement("subrepositories");
			var subrepositories = GetSubrepositoriesFromHgSubstateFile(cacheFolder);
			if (subrepositories == null)
			{
				return document;
			}
			foreach (var kv in subrepositories)
			{
				var subrepository = new XElement("subrepository",
					new XElement("path", kv.Key),
					new XElement("revision", kv.Value)
					);
				repositories.Add(subrepository);
			}
			// The subrepositories element is added only when at least one entry exists, so a
			// repository without subrepositories gets a bare changeset-details root.
			if (repositories.HasElements)
			{
				document.Root.Add(repositories);
			}
			return document;
		}
	}
}
