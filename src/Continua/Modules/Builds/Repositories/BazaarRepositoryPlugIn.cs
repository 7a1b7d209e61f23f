/*
 * Drives the bzr command-line client to validate, check out, update and pull a Bazaar repository
 * into a cache folder, and turns `bzr log --xml` output into changesets. GetNewChangesets first
 * pulls into the cache, then logs from the revision after context.LastChangeSetID; ParseLogXML
 * raises that ID as it reads each log entry, so the next call starts after it. Validate, Checkout
 * and Pull take their remote URL from BuildRepoURL, which inserts the expanded username and
 * decrypted password when the URL has a scheme. Checkout, Pull and UpdateToChangeset break a held
 * lock and run once more when bzr reports it could not acquire the lock. The password property
 * holds an encrypted value; the credential methods at the end decrypt, escape and re-encrypt it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds.Repositories
{
	/// <summary>
	/// Version-control plug-in for Bazaar; its state is the serializable properties below, read by
	/// every command it builds.
	/// </summary>
	[Serializable]
	[PlugIn("Version Control", "Bazaar", HelpUrlKey = "BazaarRepositoryPlugInHelp", HelpUrlResource = "Continua.Modules.Builds.Repositories.Resources")]
	public class BazaarRepositoryPlugIn : VersionControlPlugIn, IFileAwareRepositoryPlugIn
	{
		#region Constructor
		public BazaarRepositoryPlugIn()
		{
		}
		#endregion

		/// <summary>
		/// BuildRepoURL only rewrites this value when it contains "//"; a plain local path goes to
		/// bzr as typed, with no credentials.
		/// </summary>
		[PlugInProperty("Location", "Repository URL",
			Description = "URL or path to Bazaar repository.",
			Order = 1,
			PlaceHolderText = "http://bzr-project.example.com/foo.dev/",
			MaxLength = 1024,
			IsRequired = true,
			RequiresReset = true,
			IsIdentifyingUrl = true,
			Protected = "Changing the port or scheme of the Repository URL will require a repository cache reset. "
				+ "Other changes will result in creating a new repository in the database - the old repository and any "
				+ "changesets associated with it will be archived. <span class=\"lockedWarningOption\"><b>"
				+ "Skip creation of new repository:</b> <input type=\"checkbox\" name=\"protection_OverrideIdentityChange\""
				+ " id=\"protection_OverrideIdentityChange\" value=\"true\"> <span class=\"hint\">Tick this only if the "
				+ "new URL points to the same repository or an identical clone.<span><span>")]
		public string RepositoryURL { get; set; }

		[PlugInProperty("Credentials", "Username",
			Order = 2,
			Expandable = true,
			IsUserNameField = true,
			Description = "The username to connect to the remote Bazaar repository.")]
		public string UserName { get; set; }

		/// <summary>
		/// Holds the encrypted form: SetProtectedPropertyValue encrypts on the way in, and
		/// GetPassword and BuildRepoURL decrypt before use.
		/// </summary>
		[PlugInProperty("Credentials",
			Order = 3,
			Expandable = true,
			HasAssociatedUserNameField = true,
			Description = "The password to connect to the remote Bazaar repository.",
			Type = PlugInPropertyType.Password)]
		public string Password { get; set; }

		[PlugInProperty("Changeset Details", "Write changeset details to file",
			Description = "Tick to write changeset details to the file \"_CI_ChangesetDetails.xml\" after "
					+ "checking out each changeset.",
			HoverInformation = "Note that this happens on checkout - so the \"Checkout files to workspace\" option must be "
					+ "ticked before the changeset details file is generated.",
			Type = PlugInPropertyType.Boolean, Order = 4)]
		public override bool ChangesetDetailsFileRequired { get; set; }

		/// <summary>
		/// Visible only while ChangesetDetailsFileRequired is ticked.
		/// </summary>
		[PlugInProperty("Changeset Details", "Include list of changed files in changeset details file",
			Type = PlugInPropertyType.Boolean, Default = "True", Order = 5),
		 VisibilityRule("ChangesetDetailsFileRequired", PlugInRuleOperator.EqualTo, "True")]
		public override bool IncludeFileListInChangesetDetailsFile { get; set; }

		public override string ExecutableFileName
		{
			get { return "bzr.exe"; }
		}

		public override string PropertyCollectorPattern
		{
			get { return @"^bazaar\..*"; }
		}

		public override string GetRepoUrl()
		{
			return RepositoryURL;
		}

		public override string GetDescription()
		{
			return "Bazaar plugin";
		}

		public override string GetRepoTypeName()
		{
			return "Bazaar";
		}

		/// <summary>
		/// Runs `bzr info &lt;url&gt;`. A failed run becomes a ValidationException carrying bzr's
		/// output with its "bzr: " prefixes removed, so this method returns true or throws.
		/// </summary>
		public override bool Validate(IRepositoryExecutionContext context)
		{
			ProcessArguments arguments = new ProcessArguments();
			arguments.Add("info");
			var repoUrl = BuildRepoURL(context);
			// Flags the argument as secret whenever the URL carries a password.
			arguments.Add(repoUrl.Url, secret: repoUrl.HasPass);
			bool success;
			
			try
			{
				string output;
				success = TryRunProcess(context, arguments, out output);
				if (!success)
				{
					// Remove the bzr stuff from the error.
					output = output.Replace("bzr: ", string.Empty);
					throw new ValidationException(output);
				}
			}
			catch (System.ComponentModel.Win32Exception)
			{
				throw new ValidationException("Windows cannot find the executable: " + ExecutableFileName);
			}
			return success;
		}

		/// <summary>
		/// Does nothing when the folder already holds a .bzr directory, so repeated calls keep an
		/// existing working copy. The retrying flag limits lock recovery to one attempt: the
		/// recursive call passes true, so a second lock failure is rethrown.
		/// </summary>
		private void Checkout(IRepositoryExecutionContext context, string workingDirectory, bool retrying = false)
		{
			if (Directory.Exists(Path.Combine(workingDirectory, ".bzr")))
				return;

			if (!Directory.Exists(workingDirectory))
				Directory.CreateDirectory(workingDirectory);

			context.SetCurrentOperation("Checking out to working folder");
			
			var arguments = new ProcessArguments();
			arguments.Add("checkout");
			arguments.Add("-q");
			var repoUrl = BuildRepoURL(context);
			arguments.Add(repoUrl.Url, secret: repoUrl.HasPass);
			arguments.Add(workingDirectory, QuoteType.Double);

			try
			{
				RunProcess(context, arguments);
			}
			catch (ProcessException e)
			{
				// Only a lock error on the first attempt triggers break-lock and a retry; every
				// other failure propagates unchanged.
				if(!retrying && e.Message.Contains("ERROR: Could not acquire lock"))
				{
					BreakLock(context, workingDirectory);
					Checkout(context, workingDirectory, retrying: true);
				}
				else
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Any existing cache folder is cleaned first, then a fresh checkout is made. Always
		/// returns true; failures arrive as exceptions from Checkout.
		/// </summary>
		public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache)
		{
			if (Directory.Exists(cache.Folder))
			{
				context.SetCurrentOperation("Cleaning working folder");
				cache.Clean(true);
			}

			cache.CreateFolderIfMissing();
			Checkout(context, cache.Folder);

			return true;
		}

		/// <summary>
		/// Only checks that the folder and its .bzr subfolder exist; bzr is not run.
		/// </summary>
		public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, IRepositoryCache cache)
		{
			if (!Directory.Exists(cache.Folder))
				return false;

			if (!Directory.Exists(Path.Combine(cache.Folder, ".bzr")))
				return false;

			return true;
		}

		/// <summary>
		/// Runs `bzr update &lt;folder&gt; -r &lt;revision&gt;`, moving the working copy to the
		/// changeset's revision number.
		/// </summary>
		public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
		{
			context.SetCurrentOperation("Updating workspace to changeset with revision '" + changeset.VCSRevision + "'");

			var arguments = new ProcessArguments();
			arguments.Add("update");
			arguments.Add(cache.Folder, QuoteType.Double);
			arguments.Add("-r");
			arguments.Add(changeset.VCSRevision);

			try
			{
				RunProcess(context, arguments);
			}
			catch (ProcessException e)
			{
				// A lock error is handled by breaking the lock and retrying the update once.
				if (e.Message.Contains("ERROR: Could not acquire lock"))
				{
					// The retry sits outside the try block, so a second failure of any kind
					// propagates to the caller.
					BreakLock(context, cache.Folder);
					RunProcess(context, arguments);
				}
				else
				{
					throw;
				}
			}

			return true;
		}

		/// <summary>
		/// Bazaar metadata and the ignore file are excluded from cache comparisons.
		/// </summary>
		public override List<string> GetCacheIgnorePatterns()
		{
			return new List<string>{".bzr", ".bzrignore"};
		}

		/// <summary>
		/// The folder is handed to RunProcess rather than added as a command argument; --force
		/// breaks the lock without prompting.
		/// </summary>
		private void BreakLock(IRepositoryExecutionContext context, string cacheFolder)
		{
			context.SetCurrentOperation("Breaking lock on working folder");

			var arguments = new ProcessArguments();
			arguments.Add("break-lock");
			arguments.Add("--force");
			arguments.Add("-q");

			RunProcess(context, arguments, cacheFolder);
		}

		/// <summary>
		/// Runs `bzr pull -q -d &lt;cache&gt; &lt;url&gt;` to bring remote revisions into the cache
		/// branch before logging. The retrying flag gives the same single lock retry as Checkout.
		/// </summary>
		private void Pull(IRepositoryExecutionContext context, IRepositoryCache cache, bool retrying = false)
		{
			ProcessArguments arguments = new ProcessArguments();
			arguments.Add("pull");
			arguments.Add("-q");
			arguments.AddWithValue("-d", cache.Folder, quote: QuoteType.Double);
			var repoUrl = BuildRepoURL(context);
			arguments.Add(repoUrl.Url, secret: repoUrl.HasPass);

			try
			{
				RunProcess(context, arguments, cache.Folder);
			}
			catch (ProcessException e)
			{
				if(!retrying && e.Message.Contains("ERROR: Could not acquire lock"))
				{
					BreakLock(context, cache.Folder);
					Pull(context, cache, retrying: true);
				}
				else
				{
					throw;
				}
			}
		}

		public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache)
		{
			var changesets = new List<IChangeset>();

			context.SetCurrentOperation("Pulling changes");
			Pull(context, cache, retrying: false);

			ProcessArguments arguments = new ProcessArguments();
			arguments.Add("log");
			// Marked secret whenever a Password value is set, although the argument is the local
			// cache folder.
			arguments.Add(cache.Folder, QuoteType.AutoDouble, secret: Password != null);
			arguments.Add("-v");
			arguments.Add("-q");
			arguments.Add("--xml");
			
			// With no recorded ID (-1), the range "-1" is passed, which bzr reads as the branch's
			// last revision.
			if (context.LastChangeSetID == -1)
			{
				context.SetCurrentOperation("Getting list of all changesets");
				arguments.AddWithValue("-r", "-1");
			}
			else
			{
				context.SetCurrentOperation("Getting list of new changesets");
				string revisionSpecification;

				// Example: LastChangeSetID 41 gives "42..", meaning revision 42 up to the tip.
				revisionSpecification = $"{context.LastChangeSetID + 1}..";

				arguments.AddWithValue("-r", revisionSpecification);
			}

			try
			{
				string output = RunProcess(context, arguments);
				changesets = ParseLogXML(context, cache.Folder, output, context.ChangesetFactory);
			}
			catch (Exception ex)
			{
				// When the start revision is past the tip, for example "42.." with the tip at 41,
				// bzr reports that it does not exist in the branch; that case returns the empty
				// list, and anything else is rethrown.
				if (!ex.Message.Contains("does not exist in branch"))
					throw;
			}

			return changesets;
		}

		/// <summary>
		/// Two collectors with the same name but different GUIDs, one run on the server and one on
		/// agents; each searches PATH and the Program Files Bazaar folders for bzr.exe and stores
		/// it as property "Path".
		/// </summary>
		public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
		{
			return new[]
			{
				new PropertyCollectorDefinition(new Guid("{85B91DDD-09E4-4E71-9A78-4D0F1BF674A8}"), "Bazaar.Default", "Default property collector for Bazaar DVCS.", 
					new Continua.Shared.PropertyCollectors.PlugIns.PathFinderPlugIn {
						  Executable = "bzr.exe",
						  PropertyName = "Path",
						  SearchPaths = new[] { "%PATH%", "%PROGRAMFILES%\\Bazaar", "%PROGRAMFILES(x86)%\\Bazaar", "%PROGRAMFILES%\\Bazaar\\bin", "%PROGRAMFILES(x86)%\\Bazaar\\bin" }
						}, PropertyCollectorRunOn.Server, null, false),
			  new PropertyCollectorDefinition(new Guid("{7C8E1EAD-27EE-4D80-8384-9AC886D912DB}"), "Bazaar.Default", "Default property collector for Bazaar DVCS.",
					  new Continua.Shared.PropertyCollectors.PlugIns.PathFinderPlugIn
					  {
						  Executable = "bzr.exe",
						  PropertyName = "Path",
						  SearchPaths = new[] { "%PATH%", "%PROGRAMFILES%\\Bazaar", "%PROGRAMFILES(x86)%\\Bazaar", "%PROGRAMFILES%\\Bazaar\\bin", "%PROGRAMFILES(x86)%\\Bazaar\\bin" }
				  }, PropertyCollectorRunOn.Agent, null, false)
			};
		}

		/// <summary>
		/// Each /logs/log element becomes one changeset. A missing child element leaves its
		/// default: an empty string, or MinSqlDateTimeUtc for the time. Any failure, including an
		/// unparsable timestamp, is rethrown wrapped as UnexpectedApplicationOutputException.
		/// </summary>
		private List<IChangeset> ParseLogXML(IRepositoryExecutionContext context, string workingDirectory, string xml, 
			IChangesetFactory factory)
		{
			List<IChangeset> changesets = new List<IChangeset>();
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xml);

				foreach (XmlNode node in doc.SelectNodes("/logs/log"))
				{
					var revision = string.Empty;
					var who = string.Empty;
					var comment = string.Empty;
					var when = Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
					var branchName = string.Empty;

					if (node.SelectSingleNode("revno") != null)
					{
						revision = node.SelectSingleNode("revno").InnerText;
					}

					if (node.SelectSingleNode("committer") != null)
					{
						who = node.SelectSingleNode("committer").InnerText;
					}

					if (node.SelectSingleNode("message") != null)
					{
						comment = node.SelectSingleNode("message").InnerText;
						// Angle brackets in the commit message are turned into entities before the
						// message is stored.
						comment = comment.Replace("<", "&lt;");
						comment = comment.Replace(">", "&gt;");
					}

					if (node.SelectSingleNode("timestamp") != null)
					{
						// The timestamp is parsed and then converted to UTC.
						when = DateTime.Parse(node.SelectSingleNode("timestamp").InnerText).ToUniversalTime();
					}

					if (node.SelectSingleNode("branch-nick") != null)
					{
						branchName = node.SelectSingleNode("branch-nick").InnerText;
					}

					var branch = context.BranchFactory.Create(branchName);
					var changeset = factory.Create(branch, who, when, revision, comment, null, true, 0);

					// The file's action comes from its parent element's name. For example, a file
					// inside <affected-files><modified> gives "modified", which maps to
					// RepositoryAction.Modified; the raw name is stored as well.
					foreach (XmlNode fileNode in node.SelectNodes("affected-files//file"))
					{
						string filePath = fileNode.InnerText;
						var actionRaw = fileNode.ParentNode.LocalName;
						RepositoryAction action = ParseActionName(actionRaw);

						string fileName = PathUtilities.GetFileName(filePath);
						string directory = PathUtilities.GetDirectoryName(filePath);
						changeset.AddFile(factory.CreateFile(changeset, workingDirectory, directory, fileName, when, revision, action, actionRaw, who));
					}

					// Dotted revision numbers such as "1.2.3" fail int.TryParse and leave
					// LastChangeSetID unchanged; only whole numbers above the current value raise
					// it.
					changesets.Add(changeset);

					// Keep track of the last Changeset.
					if(int.TryParse(revision, out int changesetId) && changesetId > context.LastChangeSetID)
						context.LastChangeSetID = changesetId;
				}

				return changesets;
			}
			catch (Exception e)
			{
				throw new UnexpectedApplicationOutputException("The output from Bazaar was not in the expected format.", e);
			}
		}

		/// <summary>
		/// Maps bzr's "added", "modified" and "removed" element names to RepositoryAction values;
		/// null or empty input also gives Unknown.
		/// </summary>
		private RepositoryAction ParseActionName(string rawAction)
		{
			RepositoryAction action;

			if (!string.IsNullOrEmpty(rawAction))
			{
				switch (rawAction)
				{
					case "added":
						action = RepositoryAction.Added;
						break;
					case "modified":
						action = RepositoryAction.Modified;
						break;
					case "removed":
						action = RepositoryAction.Deleted;
						break;
					// Unrecognised change kinds are not rejected. They are recorded as
					// RepositoryAction.Unknown.
					default:
						action = RepositoryAction.Unknown;
						break;
				}
			}
			else
			{
				action = RepositoryAction.Unknown;
			}

			return action;
		}

		private (string Url, bool HasPass) BuildRepoURL(IRepositoryExecutionContext context)
		{
			bool hasPass = false;
			var url = RepositoryURL;

			// If the URL contains the // it supports authentication via the URL
			if (url.Contains("//"))
			{
				var match = System.Text.RegularExpressions.Regex.Match(url, "(.+)://(.+)");
				var protocol = match.Groups[1].ToString();
				var remote = match.Groups[2].ToString();

				var password = Password;
				var username = UserName;

				if (!string.IsNullOrWhiteSpace(password))
				{
					// The stored value is decrypted before any expression expansion.
					password = password.Decrypt();
				}

				if(!string.IsNullOrWhiteSpace(password))
				{
					password = context.ExpandQueryExpression(password);
				}

				if (!string.IsNullOrWhiteSpace(username))
				{
					username = context.ExpandQueryExpression(username);
				}

				if (string.IsNullOrWhiteSpace(password))
				{
					password = string.Empty;
				}
				else
				{
					password = $":{Uri.EscapeDataString(password)}";
					hasPass = true;
				}

				// A login part is only written when a username is present; without one the
				// password is left out of the URL.
				var login = string.IsNullOrWhiteSpace(username) ? string.Empty : $"{Uri.EscapeDataString(username)}{password}@";

				url = $"{protocol}://{login}{remote}";
			}

			return (url, hasPass);
		}

		/// <summary>
		/// Decrypts the stored value on every call.
		/// </summary>
		public override string GetPassword()
		{
			return Password.Decrypt();
		}

		/// <summary>
		/// Matches "Password" case-insensitively and returns the stored encrypted value unchanged.
		/// </summary>
		public override bool GetEncryptedPropertyValue(string propertyName, out string value)
		{
			if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
			{
				value = Password;
				return true;
			}

			return base.GetEncryptedPropertyValue(propertyName, out value);
		}

		/// <summary>
		/// Matches "Password" case-sensitively and encrypts the plain value before storing it.
		/// </summary>
		public override bool SetProtectedPropertyValue(string propertyName, string value)
		{
			if (propertyName.Equals("Password"))
			{
				Password = value.Encrypt();
				return true;
			}

			return base.SetProtectedPropertyValue(propertyName, value);
		}

		/// <summary>
		/// Escapes expression characters in the decrypted password and in the username, then writes
		/// back only the values that changed; the password is re-encrypted before it is stored.
		/// Returns true when either value changed.
		/// </summary>
		public override bool EscapeExpressionsInCredentialsFields()
		{
			var changed = false;
			var password = GetPassword();
		
			if (!string.IsNullOrWhiteSpace(password))
			{
				var fixedValue = ExpressionUtils.EscapeExpressionChars(password);
			
				if (fixedValue != password)
				{
					Password = fixedValue.Encrypt();
					changed = true;
				}
			}
		
			var username = UserName;
		
			if (!string.IsNullOrWhiteSpace(username))
			{
				var fixedValue = ExpressionUtils.EscapeExpressionChars(username);
			
				if (fixedValue != username)
				{
					UserName = fixedValue;
					changed = true;
				}
			}

			return changed;
		}

		/// <summary>
		/// Probes the stored value with Decrypt. A FormatException means it is not in encrypted
		/// form, so it is encrypted and true is returned; otherwise nothing changes and the result
		/// is false.
		/// </summary>
		public override bool ReEncryptDecryptedRepositoryPasswordFields()
		{
			try
			{
				Password.Decrypt();
			}
			catch (FormatException)
			{
				// It doesn't decrypt, so assume it's plaintext and encrypt it.
				Password = Password.Encrypt();
				return true;
			}

			return false;
		}
	}
}
