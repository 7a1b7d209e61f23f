/*
 * Posts a commit status to the GitHub statuses API for each matching git repository of a build.
 * Execute expands the comment, credentials, repository list and link URL, then picks basic or
 * token authentication. For each repository it finds the newest changeset, swaps in the pull
 * request head commit for "pr/" branches through GetPullRequestCommit, and calls PostStatus.
 * Secrets are held twice: plain fields shown masked through Password and AccessToken, and
 * encrypted PrivatePassword and PrivateAccessToken copies that are persisted.
 * SetProtectedProperties decrypts into the plain fields, and UpdatePrivateProperties, also run
 * after deserialization, encrypts them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Stepping.Common;
using RestSharp;
using RestSharp.Authenticators;

namespace Continua.Modules.Builds.Actions
{
	/// <summary>
	/// Registered as a deprecated plug-in; the DataMember Order values below fix the order of the
	/// serialized members.
	/// </summary>
	[PlugIn("Miscellaneous", "Update GitHub Status", HelpUrlKey = "UpdateGitHubStatusActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources", Deprecated = true)]
	[DataContract]
	public class GitHubStatusAction : BuildAction
	{
		/// <summary>
		/// Returned by the getters in place of any real secret, and skipped by
		/// UpdatePrivateProperties so the mask itself is never encrypted over a stored value.
		/// </summary>
		private const string DisplayPasswordMask = "**********";
		/// <summary>
		/// Sentinel that the getters pass through unmasked and that UpdatePrivateProperties and
		/// SetProtectedPropertyValue refuse to store.
		/// </summary>
		private const string DisplayNotCopied = "_ʘʘ_(Not Copied)_ʘʘ_";

		/// <summary>
		/// Plain-text secrets, filled by SetProtectedProperties from the encrypted copies or by the
		/// property setters; they carry no DataMember, so they are not serialized directly.
		/// </summary>
		private string _password;
		private string _accessToken;

		/// <summary>
		/// Used by CreateClient as the base address of every request, so it must parse as an
		/// absolute URI after trimming.
		/// </summary>
		[DataMember(Order = 1)]
		[PlugInProperty("GitHub", "GitHub API Url", Type = PlugInPropertyType.Text, Expandable = true, Validation = PluginValidationType.Required, Description = "GitHub API url, leave default unless using GitHub Enterprise",
			Default = "https://api.github.com", PlaceHolderText = "https://api.github.com")]
		public string GitHubUrl { get; set; }

		[DataMember(Order = 2)]
		[PlugInProperty("GitHub", "Username", Type = PlugInPropertyType.Text, Expandable = true, IsUserNameField = true, Description = "GitHub Username")]
		public string UserName { get; set; }

		/// <summary>
		/// Serialized through its getter, so stored data holds the mask rather than the password;
		/// the real value lives in PrivatePassword.
		/// </summary>
		[DataMember(Order = 3)]
		[PlugInProperty("GitHub", "Password", Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, Expandable = true, Description = "GitHub Password - specify username/password or Access Token")]
		public string Password
		{
			get
			{
				// Null and the sentinel come back as they are, so callers can tell an unset or
				// uncopied value from a real one hidden behind the mask.
				if (_password == null || _password == DisplayNotCopied)
				{
					return _password;
				}

				return DisplayPasswordMask;
			}
			set => _password = value;
		}

		/// <summary>
		/// Encrypted copy that Execute decrypts directly, so a typed password takes effect only
		/// once UpdatePrivateProperties has encrypted it here.
		/// </summary>
		[DataMember(Order = 4)]
		[PrivateField]
		public string PrivatePassword { get; set; }

		[DataMember(Order = 5)]
		[PlugInProperty("GitHub", "Access Token", Type = PlugInPropertyType.Password, Expandable = true, Description = "GitHub API access token")]
		public string AccessToken
		{
			get
			{
				if (_accessToken == null || _accessToken == DisplayNotCopied)
				{
					return _accessToken;
				}

				return DisplayPasswordMask;
			}
			set => _accessToken = value;
		}

		[DataMember(Order = 6)]
		[PrivateField]
		public string PrivateAccessToken { get; set; }

		/// <summary>
		/// The enum name, lower-cased, becomes the "state" field of the JSON body sent by
		/// PostStatus.
		/// </summary>
		[DataMember(Order = 7)]
		[PlugInProperty("GitHub", "Status", Type = PlugInPropertyType.Selection, Default = nameof(GitHubStatus.Success), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public GitHubStatus Status { get; set; }

		/// <summary>
		/// Lines are joined with newlines and expanded, and only the first 140 characters are sent.
		/// </summary>
		[DataMember(Order = 8)]
		[PlugInProperty("GitHub", "Comment", Type = PlugInPropertyType.Memo, Expandable = true, IsRequired = true, Description = "Note, Max 140 characters will be used.",
			Default = "Continua CI Build $Project.Name$::$Configuration.Name$ - $Build.Version$ Completed OK.")]
		public string[] Comment { get; set; }

		/// <summary>
		/// Entries are matched against the names of the build's git repositories; empty entries
		/// between commas are dropped, but entries are not trimmed.
		/// </summary>
		[DataMember(Order = 9)]
		[PlugInProperty("GitHub", "Repositories", Type = PlugInPropertyType.Text, Expandable = true, IsRequired = true, Description = "The Continua Repository names to apply this status to (separated by commas)")]
		public string Repositories { get; set; }

		/// <summary>
		/// Returns true only when GitHub answers 201 Created; a bad API URL, any other status or a
		/// thrown exception gives false, each with an error logged.
		/// </summary>
		protected bool PostStatus(IBuildSteppingContext context, GitHubStatus status, string commit, string owner, string repo, string username, string password, string accesstoken,
			string comment, string maskedComment, string linkUrl)
		{
			var client = CreateClient(context);

			if (client == null)
			{
				return false;
			}

			var request = new RestRequest();

			// A non-empty username selects basic authentication; otherwise the token goes in an
			// Authorization header. Execute clears the username when it chooses the token, so the
			// two paths never mix.
			if (!string.IsNullOrEmpty(username))
			{
				client.Authenticator = new HttpBasicAuthenticator(username, password);
			}
			else
			{
				request.AddHeader("Authorization", "token " + accesstoken);
			}

			// With owner "acme", repo "tools" and commit "abc123" the resource is
			// "/repos/acme/tools/statuses/abc123", resolved against the GitHubUrl base.
			request.Resource = "/repos/" + owner + "/" + repo + "/statuses/" + commit;

			var resultOk = false;
			// The group opened here is closed in the finally block on every exit, including the
			// early failure return and exceptions.
			context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Updating status"));
			try
			{
				context.SendLogMessage(new Message(MessageStatusType.Information, "Owner : " + owner));
				context.SendLogMessage(new Message(MessageStatusType.Information, "Repository : " + repo));
				context.SendLogMessage(new Message(MessageStatusType.Information, "Commit : " + commit));
				// Only the masked comment is logged, while the unmasked one is posted.
				context.SendLogMessage(new Message(MessageStatusType.Information, "Comment : " + maskedComment));
				context.SendLogMessage(new Message(MessageStatusType.Information, "Link : " + linkUrl));

				// create new anonymous object
				// making sure that id producing proper JSON that matches what teh GitHub API is expecting
				var body = new {state = status.ToString().ToLower(), description = comment, target_url = linkUrl};

				// Property names of the anonymous body match GitHub's status fields state,
				// description and target_url.
				request.RequestFormat = DataFormat.Json;
				request.Method = Method.POST;
				request.AddJsonBody(body);

				var response = client.Execute(request);

				// Any other code, including other 2xx codes, counts as a failure.
				if (response.StatusCode != HttpStatusCode.Created)
				{
					// Drill down to all RestSharp response properties for additional error information
					var msg = $"Failed to post status update to GitHub API at {GitHubUrl}. Status: {response.StatusCode}";
					if (!string.IsNullOrWhiteSpace(response.StatusDescription))
					{
						msg += " - " + response.StatusDescription + ".";
					}

					if (!string.IsNullOrWhiteSpace(response.Content))
					{
						msg += " Response: " + response.Content + ".";
					}

					if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
					{
						msg += " Error message: " + response.ErrorMessage;
						// Adds a hint naming the app setting that restricts protocols when the
						// transport layer reports an SSL/TLS error.
						if (response.ErrorMessage.Contains("SSL/TLS"))
						{
							msg += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting" +
									   " in the server configuration file to Tls|Tls11|Tls12";
						}
					}

					context.SendLogMessage(new Message(MessageStatusType.Error, msg));
					Log.Write.Debug("GitHub Status Action", "Error: " + msg);
					return false;
				}

				context.SendLogMessage(new Message(MessageStatusType.Success, "Status updated OK."));
				resultOk = true;

				return true;
			}
			catch (Exception ex)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message));
			}
			finally
			{
				// The closing group status follows resultOk, which is set only after a 201
				// response.
				context.SendLogMessage(new MessageGroup(MessageGroupType.End, resultOk ? MessageStatusType.Success : MessageStatusType.Error, string.Empty));
			}

			return false;
		}

		/// <summary>
		/// Every expansion or lookup failure returns false before any request is sent. Inside the
		/// loop, skipped repositories continue, but a bad URL or a failed post ends the whole
		/// action with false.
		/// </summary>
		public override bool Execute(IBuildSteppingContext context)
		{
			string comment;
			MaskedString maskedComment;
			try
			{
				// ExpandStringWithMask returns both the expanded text and a copy with masked
				// values, which is used only for logging.
				maskedComment = context.ExpandStringWithMask(string.Join(Environment.NewLine, Comment), nameof(Comment));
			}
			catch (Exception ex)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message));
				return false;
			}

			// Both texts are cut the same way, so the logged comment matches what is posted.
			comment = maskedComment.Value.SafeSubstring(0, 140);
			var maskedCommentText = maskedComment.MaskedValue.SafeSubstring(0, 140);

			context.Log.Debug("GitHub Status Action", "comment: {0}", comment);

			string username;
			try
			{
				username = context.ExpandSafeString(UserName, "Username");
			}
			catch (Exception ex)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message));
				return false;
			}

			string password;
			try
			{
				// The stored encrypted password is decrypted first and then expanded; the error
				// message leaves out the exception text.
				password = context.ExpandSafeString(PrivatePassword.Decrypt());
			}
			catch (Exception)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, "Error expanding Password"));
				return false;
			}

			string accessToken;
			try
			{
				accessToken = context.ExpandSafeString(PrivateAccessToken.Decrypt());
			}
			catch (Exception)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, "Error expanding Access Token"));
				return false;
			}

			// Note - must have either username and password or access token - make sure that usernames are empty string in case they are expanded null
			if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
			{
				accessToken = null;
				context.SendLogMessage(new Message(MessageStatusType.Information, "Using username/password authentication."));
			}
			else if (!string.IsNullOrEmpty(accessToken))
			{
				username = null;
				password = null;
				context.SendLogMessage(new Message(MessageStatusType.Information, "Using access token authentication."));
			}
			else
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, "No username/password or access token provided."));
				return false;
			}

			List<string> expandedRepoList;
			try
			{
				var expandedRepos = context.ExpandSafeString(Repositories, nameof(Repositories));

				// "a,,b" gives ["a","b"]; "a, b" gives ["a"," b"], because the spaces are kept.
				expandedRepoList = expandedRepos.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			}
			catch (Exception ex)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, "Error expanding Repositories field {0}", ex.Message));
				return false;
			}

			if (expandedRepoList.Count == 0)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, "No repositories were specified"));
				return false;
			}

			// Keeps git repositories, compared case-insensitively, whose name is in the list and
			// that have a valid remote URL. ToList stops the query from running again on each
			// enumeration.
			var repositories = context.BuildRepositories.Where(r => string.Equals(r.RepositoryType, "git", StringComparison.OrdinalIgnoreCase));
			repositories = repositories.Where(r => r.HasMatchingNameInListAndValidRemoteUrl(expandedRepoList)).ToList();
			if (!repositories.Any())
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, "No GitHub repositories with valid urls were found associated with this build"));
				return false;
			}

			string linkUrl;
			try
			{
				linkUrl = context.ExpandSafeString("$Build.LinkUrl$");
			}
			catch (Exception ex)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, "Error expanding LinkUrl : " + ex.Message));
				return false;
			}

			try
			{
				// Only http and https links are kept; any other scheme, or text that fails to
				// parse, becomes an empty string with at most a warning.
				var targetUri = new Uri(linkUrl);
				if (!(targetUri.Scheme == "http" || targetUri.Scheme == "https"))
				{
					linkUrl = string.Empty;
				}
			}
			catch (Exception ex)
			{
				context.SendLogMessage(new Message(MessageStatusType.Warning, "Error getting target url : {0}", ex.Message));
				linkUrl = string.Empty;
			}

			context.Log.Debug("GitHub Status Action", "target_url: {0}", linkUrl);
			foreach (var repo in repositories)
			{
				context.SendLogMessage(new Message(MessageStatusType.Information, "Processing Continua repository '{0}' ", repo.Name));

				var repositoryString = repo.NormalisedRepositoryUrl.Trim();

				// Each repository's normalised URL must be absolute, or the whole action fails.
				if (!Uri.TryCreate(repositoryString, UriKind.Absolute, out var repoUri))
				{
					context.SendLogMessage(new Message(MessageStatusType.Error, "Repository Url is not a valid uri:  '{0}' \n {1} ", repositoryString));
					return false;
				}

				// Local file repositories are skipped with a warning rather than failing the
				// action.
				if (repoUri.IsFile)
				{
					context.SendLogMessage(new Message(MessageStatusType.Warning, "Repository '{0}' is not a GitHub repository", repo.Name));
					continue;
				}

				string owner;
				string repoName;
				
				try
				{
					var path = repoUri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
					if (path.Length < 2)
					{
						context.SendLogMessage(new Message(MessageStatusType.Error, "The repository url '{0}' is not a valid GitHub url", repositoryString));
						return false;
					}
					
					owner = path[0];
					repoName = path[1];
				}
				catch (Exception ex)
				{
					context.SendLogMessage(new Message(MessageStatusType.Error, "Error in repository url, possibly not GitHub? Details: " + ex.Message));
					return false;
				}
				
				context.Log.Debug("GitHub Status Action", "owner: {0}", owner);
				context.Log.Debug("GitHub Status Action", "repoName: {0}", repoName);
				
				context.Log.Debug("GitHub Status Action", "repoName: {0}", repoName);
				context.SendLogMessage(new Message(MessageStatusType.Information, "Getting last changeset..."));
					
					//get changeset id
				IEnumerable<IChangesetInfo> changes = context.Build.Changesets;
				// Changesets of this repository are ordered by creation time, so LastOrDefault
				// picks the newest one, or null when none exist.
				changes = changes.Where(c => c.RepositoryId == repo.Id).OrderBy(c => c.Created); 

				var changeSetInfo = changes.LastOrDefault();
				if (changeSetInfo == null)
				{
					context.SendLogMessage(new Message(MessageStatusType.Information, "No changesets found for repository {0}", repo.Name));
					continue;
				}
						
				var changeSetId = changeSetInfo.RepositoryChangeId;
						
				// A "pr/" branch is a pull request, and its head commit is posted instead; an
				// empty result skips this repository.
				if (changeSetInfo.Branch.StartsWith("pr/"))
				{
					changeSetId = GetPullRequestCommit(context, owner, repoName, changeSetInfo.Branch, username, password, accessToken);
					if (string.IsNullOrEmpty(changeSetId))
					{
						continue;
					}
				}

				// The first failed post stops the loop, and later repositories are not updated.
				if (!PostStatus(context, Status, changeSetId, owner, repoName, username, password, accessToken, comment, maskedCommentText, string.Empty))
				{
					return false;
				}
			}

			return true;
		}

		private RestClient CreateClient(IBuildSteppingContext context)
		{
			// A new client is built for each call; null is returned when GitHubUrl is blank or not
			// absolute, and both callers treat null as failure.
			var client = new RestClient {UserAgent = "ContinuaCI"};
			string msg;
			if (string.IsNullOrWhiteSpace(GitHubUrl) || !Uri.TryCreate(GitHubUrl.Trim(), UriKind.Absolute, out var uri))
			{
				msg = "The GitHub API Url '" + GitHubUrl + "' is invalid";
				context.SendLogMessage(new Message(MessageStatusType.Error, msg));
				Log.Write.Debug("GitHub Status Action", "Error: " + msg);
				return null;
			}

			client.BaseUrl = uri;
			return client;
		}

		private string GetPullRequestCommit(IBuildSteppingContext context, string owner, string repoName, string branch, string username, string password, string accesstoken)
		{
			// Drops the "pr/" prefix, so "pr/42" becomes "42", the pull request number used in the
			// path.
			branch = branch.SafeSubstring(3);
			context.SendLogMessage(new Message(MessageStatusType.Information, "Getting pull request {0} changeset id for Repository '{1}'",
				branch, repoName));

			var client = CreateClient(context);

			if (client == null)
			{
				return string.Empty;
			}

			var request = new RestRequest {Resource = "/repos/" + owner + "/" + repoName + "/pulls/" + branch};

			// Basic authentication here needs both a username and a password; otherwise the token
			// header is sent.
			if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
			{
				client.Authenticator = new HttpBasicAuthenticator(username, password);
			}
			else
			{
				request.AddHeader("Authorization", "token " + accesstoken);
			}

			// The response is deserialized into PullRequestInfo, and only a 200 answer yields
			// head.sha; anything else logs the response body and returns empty.
			var response = client.Execute<PullRequestInfo>(request);
			if (response.StatusCode == HttpStatusCode.OK)
			{
				return response.Data.head.sha;
			}

			context.SendLogMessage(new Message(MessageStatusType.Warning, "Unable to get pull request changeset id for Repository '{0}'\n {1}", repoName, response.Content));
			return string.Empty;
		}

		public override void SetProtectedProperties()
		{
			// Null encrypted copies leave the plain fields null; otherwise TryDecrypt fills them.
			_password = PrivatePassword == null ? null : PrivatePassword.TryDecrypt();
			_accessToken = PrivateAccessToken == null ? null : PrivateAccessToken.TryDecrypt();
		}

		public override void UpdatePrivateProperties()
		{
			// Null, mask and sentinel values leave the encrypted copy unchanged. A field left
			// masked in the editor arrives here as the mask and is skipped; only a newly typed
			// value is encrypted.
			if (_password != null && _password != DisplayPasswordMask && _password != DisplayNotCopied)
			{
				PrivatePassword = _password.Encrypt();
			}

			if (_accessToken != null && _accessToken != DisplayPasswordMask && _accessToken != DisplayNotCopied)
			{
				PrivateAccessToken = _accessToken.Encrypt();
			}
		}

		// This required for maintaining existing encrypted values (Migrate private fields)
		public override bool GetEncryptedPropertyValue(string propertyName, out string value)
		{
			// Property names match case-insensitively and return the stored encrypted strings
			// unchanged; other names go to the base class.
			if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
			{
				// Send back encrypted value as-is
				value = PrivatePassword;
				return true;
			}

			if (propertyName.Equals(nameof(AccessToken), StringComparison.OrdinalIgnoreCase))
			{
				// Send back encrypted value as-is
				value = PrivateAccessToken;
				return true;
			}

			return base.GetEncryptedPropertyValue(propertyName, out value);
		}

		public override bool SetProtectedPropertyValue(string propertyName, string value)
		{
			// The incoming value is encrypted into the private copy only, and the plain field is
			// left untouched; the sentinel is rejected with false.
			if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
			{
				if (value == DisplayNotCopied)
				{
					return false;
				}

				// Only save the encrypted value here, do not decrypt it
				PrivatePassword = value.Encrypt();
				return true;
			}

			if (propertyName.Equals(nameof(AccessToken), StringComparison.OrdinalIgnoreCase))
			{
				if (value == DisplayNotCopied)
				{
					return false;
				}

				// Only save the encrypted value here, do not decrypt it
				PrivateAccessToken = value.Encrypt();
				return true;
			}

			return base.SetProtectedPropertyValue(propertyName, value);
		}

		public override void OnDeserialized()
		{
			// Password and AccessToken are serialized as the mask, so after deserialization the
			// setters usually hold the mask and nothing changes. A plain value read this way is
			// encrypted into the private copy.
			UpdatePrivateProperties();
		}
	}
}
