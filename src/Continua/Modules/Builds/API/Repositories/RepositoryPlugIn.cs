using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using Continua.Modules.Builds.API.Common;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.API.PlugIns;

namespace Continua.Modules.Builds.API.Repositories {
	#region Using

	#endregion

	/// <summary>
	/// This is the base for all repository plug-ins. The defaults below allow everything and store
	/// nothing until a subclass overrides them.
	/// </summary>
	[Serializable]
	public abstract class RepositoryPlugIn : IPlugIn {
		#region Methods

		/// <summary>
		/// Gets a description of this Repository PlugIn.
		/// </summary>
		/// <returns>A description</returns>
		public abstract string GetDescription();

		public abstract string GetRepoTypeName();

		public abstract IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache);

		public abstract bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache);

		public abstract bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset);

		public abstract string GetRepoUrl();

		public virtual bool IsValidWorkingCopy(IRepositoryExecutionContext context, IRepositoryCache cache) {
			return true;
		}

		/// <summary>
		/// True while the repository has not finished its first full load, so it is checked again.
		/// </summary>
		public virtual bool PartiallyInitialised(IRepositoryExecutionContext context) {
			return false;
		}

		#region Changeset details and timestamps

		public virtual bool ChangesetDetailsFileRequired { get; set; }

		public virtual bool IncludeFileListInChangesetDetailsFile { get; set; }

		public virtual bool PreserveFileTimestamps { get; set; }

		/// <summary>
		/// The last write times of the files under rootDirectory keyed by relative path; null when
		/// the plug-in keeps none.
		/// </summary>
		public virtual Dictionary<string, DateTime> GetFileLastWriteTimeDictionary(IRepositoryExecutionContext context, string rootDirectory) {
			return null;
		}

		/// <summary>
		/// Extra details of a changeset written to the changeset details file; null when there
		/// are none.
		/// </summary>
		public virtual XDocument GetSpecificChangesetDetails(IRepositoryExecutionContext context, IChangeset changeset, string cacheFolder) {
			return null;
		}

		/// <summary>
		/// Removes what scripts run during checkout left in the cache folder.
		/// </summary>
		public virtual void CleanScriptOutputs(IRepositoryExecutionContext context, string cacheFolder) {
		}

		#endregion

		public virtual bool SupportsDelayedCacheCommit => true;

		public virtual bool SupportsListingAllChangesetFiles => true;

		public virtual List<string> GetCacheIgnorePatterns() {
			return new List<string>();
		}

		public virtual bool UseBranch => false;

		#region Validation & Authentication

		/// <summary>
		/// Determines whether or not the repository is ready for communication
		/// </summary>
		public virtual bool Validate(IRepositoryExecutionContext context) {
			return true;
		}

		public virtual string GetPassword() {
			return "";
		}

		#endregion

		#region Get & Set Properties

		public virtual bool SetProtectedPropertyValue(string propertyName, string value) {
			return false;
		}

		public virtual bool GetEncryptedPropertyValue(string propertyName, out string value) {
			value = null;
			return false;
		}

		public bool GetProtectedPropertyValue(string propertyName, out string value) {
			if (GetEncryptedPropertyValue(propertyName, out string encryptedValue)) {
				// A stored secret is never shown; any value reads back as a mask.
				value = string.IsNullOrEmpty(encryptedValue) ? string.Empty : "**********";
				return true;
			}
			value = null;
			return false;
		}

		public bool GetDecryptedPropertyValue(string propertyName, out string value) {
			if (GetEncryptedPropertyValue(propertyName, out string encryptedValue)) {
				value = string.IsNullOrEmpty(encryptedValue) || !encryptedValue.TryDecrypt(out string decryptedValue, out string _) ? encryptedValue : decryptedValue;
				return true;
			}
			value = null;
			return false;
		}

		/// <summary>
		/// Escapes expression characters in the stored credentials; true when a field changed.
		/// </summary>
		public virtual bool EscapeExpressionsInCredentialsFields() {
			return false;
		}

		/// <summary>
		/// Encrypts again any password field stored decrypted; true when a field changed.
		/// </summary>
		public virtual bool ReEncryptDecryptedRepositoryPasswordFields() {
			return false;
		}

		public virtual IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors() {
			return new PropertyCollectorDefinition[0];
		}

		#endregion

		#region Identifying Properties

		/// <summary>
		/// A property is added once for every identifying PlugInPropertyAttribute on it, so several
		/// such attributes would add duplicates.
		/// </summary>
		public List<PropertyInfo> GetIdentifyingProperties() {
			var identifying = new List<PropertyInfo>();
			var reflectionProperties = GetPlugInProperties();
			foreach (var prop in reflectionProperties) {
				var attributes = prop.GetCustomAttributes(true);
				foreach (var attribute in attributes) {
					var plugInPropertyAttribute = attribute as PlugInPropertyAttribute;
					if (plugInPropertyAttribute != null && plugInPropertyAttribute.IsIdentifying) {
						identifying.Add(prop);
					}
				}
			}
			return identifying;
		}

		/// <summary>
		/// The plug-in properties that need permissions to change, identify the repository or need a reset when changed.
		/// </summary>
		public List<SpecialPluginProperty> GetSpecialPluginProperties() {
			var special = new List<SpecialPluginProperty>();
			foreach (var prop in GetPlugInProperties()) {
				foreach (PlugInPropertyAttribute attribute in prop.GetCustomAttributes(typeof(PlugInPropertyAttribute), true)) {
					var permissions = attribute.PermissionsRequired;
					if (!string.IsNullOrWhiteSpace(permissions) || attribute.IsIdentifying || attribute.IsIdentifyingUrl || attribute.RequiresReset) {
						special.Add(new SpecialPluginProperty { PropertyInfo = prop, PermissionsRequired = permissions, Identifying = attribute.IsIdentifying,
							IdentifyingUrl = attribute.IsIdentifyingUrl, RequiresReset = attribute.RequiresReset });
					}
				}
			}
			return special;
		}

		#endregion

		#region IPlugIn

		protected PropertyInfo[] GetPlugInProperties() {
			Type t = GetType();
			// Only public instance and static properties are returned, including inherited ones.
			return t.GetProperties();
		}

		public virtual void Loaded(bool deserialized) {
			// Do nothing
		}

		#endregion

		#endregion

		public string GetRepoHost() {
			var urlString = GetRepoUrl();
			Uri uri = null;
			// When the URL is not absolute, the raw string is returned instead of a host, so
			// non-URL repository locations still give a value.
			if (!Uri.TryCreate(urlString, UriKind.Absolute, out uri))
				return urlString;

			return uri.Host;
		}

		public string GetRepoSubDomain() {

			var urlString = GetRepoUrl();
			Uri uri = null;
			if (!Uri.TryCreate(urlString, UriKind.Absolute, out uri))
				return urlString;

			var result = uri.Host;
			var subDomain = result;
			// The last two labels are dropped only when the host has more than two labels. For
			// example, "a.b.example.com" gives "a.b", while "example.com" is returned whole.
			if (result.Split('.').Length > 2) {
				int lastIndex = result.LastIndexOf(".");
				int index = result.LastIndexOf(".", lastIndex - 1);
				subDomain = result.Substring(0, index);
			}

			return subDomain;
		}

		/// <summary>
		/// The repository URL in the form used to compare repositories and build links.
		/// </summary>
		public virtual string GetNormalisedRepoUrl() {
			return GetRepoUrl();
		}

		/// <summary>
		/// The values of the {repo.*} placeholders in issue connector URLs.
		/// </summary>
		public Dictionary<string, string> GetPlaceholdersAndValues() {
			return new Dictionary<string, string> {
				{ "repo.url", GetNormalisedRepoUrl() },
				{ "repo.host", GetRepoHost() },
				{ "repo.subdomain", GetRepoSubDomain() },
				{ "repo.path", GetRepoPathAndQuery()?.Trim('/') }
			};
		}

		public string GetRepoPathAndQuery() {
			var urlString = GetRepoUrl();
			Uri uri = null;
			if (!Uri.TryCreate(urlString, UriKind.Absolute, out uri))
				return urlString;

			return uri.PathAndQuery;
		}

	}
}
