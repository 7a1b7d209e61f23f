using System;
using System.Collections.Generic;
using System.Reflection;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories.Caching;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Properties;
using Continua.Shared.Extensibility.PlugIn;

namespace Continua.Modules.Builds.Repositories {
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

		public abstract IEnumerable<Changeset> GetNewChangesets(IRepositoryExecutionContext context, RepositoryCache cache, IChangesetFactory factory);

		public abstract bool InitialiseRepository(IRepositoryExecutionContext context, RepositoryCache cache);

		public abstract bool UpdateToChangeset(IRepositoryExecutionContext context, RepositoryCache cache, Changeset changeset);

		public abstract string GetRepoUrl();

		public virtual bool IsValidWorkingCopy(IRepositoryExecutionContext context, RepositoryCache cache) {
			return true;
		}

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

		public virtual bool SetPropertyValue(string propertyName, string value) {
			return false;
		}

		public virtual bool GetPropertyValue(string propertyName, out string value) {
			value = null;
			return false;
		}

		public virtual IEnumerable<PropertyCollector> GetDefaultCollectors() {
			return new PropertyCollector[0];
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

		public string GetRepoPathAndQuery() {
			var urlString = GetRepoUrl();
			Uri uri = null;
			if (!Uri.TryCreate(urlString, UriKind.Absolute, out uri))
				return urlString;

			return uri.PathAndQuery;
		}

	}
}
