/*
 * Saves Subversion external definitions into a repository execution context's string-keyed state
 * dictionary and loads them back. StoreFolderExternals first clears the entries for a relative
 * URL, under both "FolderExt:" and lowercase "FolderExternal:" keys. It then writes each
 * external's string form into a JSON list keyed by "FolderExt:" plus that external's unescaped
 * folder. GetStoredFolderExternals reads those lists, parses each line with
 * SubversionExternal.ParseLine and passes the results through RemoveDuplicateExternals.
 * StoreExternalLastRevision saves a revision number under an "Ext:" key and drops the older
 * "External:" form of that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.API.Repositories;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories
{
	public static class SubversionExternalStore
	{
		/// <summary>
		/// Takes apart the list it is given: items are removed from externals until none are left,
		/// so the caller's list ends up empty. Externals are grouped by local path, ignoring case
		/// and a trailing delimiter, and the result keeps the groups in order of first appearance.
		/// </summary>
		public static List<SubversionExternal> RemoveDuplicateExternals(List<SubversionExternal> externals)
		{
			var resultExternals = new List<SubversionExternal>();

			Log.Write.Debug("SVN", "RemoveDuplicateExternals -> Removing any duplicates from list of {0} externals", externals.Count);

			while (externals.Any())
			{
				var firstExternal = externals.FirstOrDefault();
				var firstExternalLocalPathRelativeToRepository = firstExternal.LocalPathRelativeToRepository.RemoveTrailingPathDelimiter();

				var sameSvnLocationExternals = externals.Where(x =>
					x.LocalPathRelativeToRepository.RemoveTrailingPathDelimiter().Equals(firstExternalLocalPathRelativeToRepository, StringComparison.OrdinalIgnoreCase))
					.ToList();

				SubversionExternal newestExternal;

				if (sameSvnLocationExternals.Count() > 1)
				{
					// Revision decides first and URL length breaks ties. For example, with "lib"
					// at revisions 10 and 12, revision 12 is kept. If both are at revision 12, the
					// one with the longer RepositoryFolderUrl is kept. Because the sort is stable
					// and LastOrDefault is used, a tie on both keys keeps the later item in the
					// list.
					newestExternal = sameSvnLocationExternals.OrderBy(x => x.Revision).ThenBy(x => x.RepositoryFolderUrl.Length).LastOrDefault();
				}
				else
				{
					newestExternal = sameSvnLocationExternals.FirstOrDefault();
				}

				Log.Write.Debug("SVN", "RemoveDuplicateExternals -> Keeping external '{0}'", newestExternal);

				resultExternals.Add(newestExternal);

				// The group always contains firstExternal, because its path equals itself, so each
				// pass shrinks the list and the while loop ends.
				foreach (var external in sameSvnLocationExternals)
				{
					externals.Remove(external);
				}
			}

			return resultExternals;
		}

		/// <summary>
		/// When recursive is false, only the exact "FolderExt:" key is read. When it is true, every
		/// key starting with either prefix is gathered. So for "/trunk", keys such as
		/// "FolderExt:/trunk/src" and lowercase legacy keys are read too.
		/// </summary>
		public static List<SubversionExternal> GetStoredFolderExternals(IRepositoryExecutionContext repositoryContext, string repositoryBaseUrl, string repoBranchFolder, string repositoryRelativeUrl, string repositoryName, bool recursive = true)
		{
			Log.Write.Debug("SVN", "GetStoredFolderAndSubFolderExternals -> Getting external for repository relative url '{0}'", repositoryRelativeUrl);

			var baseKey = $"FolderExt:{Uri.UnescapeDataString(repositoryRelativeUrl)}";
			var legacyBaseKey = $"FolderExternal:{repositoryRelativeUrl.ToLower()}";

			List<string> folderKeys;

			if (!recursive)
			{
				folderKeys = new List<string> { baseKey };
			}
			else
			{
				folderKeys = repositoryContext.RepositoryState.Keys.Where(key => key.StartsWith(baseKey) || key.StartsWith(legacyBaseKey)).ToList();
			}

			Log.Write.Debug("SVN", 
				"GetStoredFolderAndSubFolderExternals -> Number of folder external keys which start with '{0}' is {1}", 
				baseKey, 
				folderKeys.Count);

			var externalDefinitions = new List<SubversionExternal>();

			foreach (var folderKey in folderKeys)
			{
				var json = repositoryContext.RepositoryState[folderKey];

				Log.Write.Debug("SVN", "GetStoredFolderAndSubFolderExternals -> Value of external key '{0}' is {1}", folderKey, json);

				// A key whose JSON deserializes to null adds nothing and is skipped.
				var folderExternals = json.FromJson<List<string>>();

				if (folderExternals != null)
				{
					Log.Write.Debug("SVN", "GetStoredFolderAndSubFolderExternals -> Number of stored externals for key '{0}' is {1}", folderKey, folderExternals.Count);

					foreach (var folderExternal in folderExternals)
					{
						try
						{
							Log.Write.Debug("SVN", 
								"GetStoredFolderAndSubFolderExternals -> Parsing external '{0}' for repository with base url '{1}' and relative url '{2}' ", 
								folderExternal,
								repositoryBaseUrl, repositoryRelativeUrl);

							// ParseLine reports a rejected line by returning null with an error
							// message. Thrown exceptions are caught below, so one bad stored line
							// never stops the remaining lines or keys from loading.
							var externalDefinition = SubversionExternal.ParseLine(folderExternal, repositoryBaseUrl, repoBranchFolder, repositoryRelativeUrl, repositoryName, out var error);

							if (externalDefinition == null)
							{
								Log.Write.Debug("SVN", 
									"GetStoredFolderAndSubFolderExternals -> Ignoring external with definition '{0}' for repository with base url '{1}' and relative url '{2}' due to parsing error: '{3}'.", 
									folderExternal,
									repositoryBaseUrl, 
									repositoryRelativeUrl, 
									error);

								continue;
							}

							Log.Write.Debug("SVN", 
								"GetStoredFolderAndSubFolderExternals -> Adding external '{0}' to list of folder externals", 
								externalDefinition);

							externalDefinitions.Add(externalDefinition);
						}
						catch (Exception e)
						{
							Log.Write.Debug("SVN", "GetStoredFolderAndSubFolderExternals -> Error parsing external '{0}' for repository relative url '{1}'. Details: {2}",
								folderExternal, repositoryRelativeUrl, e.ToDetailedString());

							Log.Write.Warning("Subversion", "Error parsing external '{0}' for repository relative url '{1}'. Details: {2}",
								folderExternal, repositoryRelativeUrl, e.ToDetailedString());
						}
					}
				}
			}

			Log.Write.Debug("SVN", 
				"GetStoredFolderAndSubFolderExternals -> Total of {0} externals found for repository with base url '{1}' and relative url '{2}' ", 
				externalDefinitions.Count,
				repositoryBaseUrl, 
				repositoryRelativeUrl);

			// Lists read from several keys, such as legacy and current keys for the same folder,
			// can hold the same local path more than once; deduplication keeps one per path.
			externalDefinitions = RemoveDuplicateExternals(externalDefinitions);

			Log.Write.Debug("SVN", 
				"GetStoredFolderAndSubFolderExternals -> Returning list of {0} externals for repository with base url '{1}' and relative url '{2}' ", 
				externalDefinitions.Count,
				repositoryBaseUrl, 
				repositoryRelativeUrl);

			return externalDefinitions;
		}

		public static void StoreFolderExternals(IRepositoryExecutionContext repositoryContext, string repositoryRelativeUrl, List<SubversionExternal> externals)
		{
			Log.Write.Debug("SVN", "StoreFolderExternals -> Storing list of {0} externals for repository relative url '{1}'", externals.Count(), repositoryRelativeUrl);

			var legacyBaseKey = $"FolderExternal:{repositoryRelativeUrl.ToLower()}";
			var baseKey = $"FolderExt:{Uri.UnescapeDataString(repositoryRelativeUrl)}";

			Log.Write.Debug("SVN", "StoreFolderExternals -> Removing any items from repository state dictionary where key starts with '{0}'", baseKey);

			// ToList takes a snapshot of the keys, so entries can be removed without changing the
			// collection being enumerated. Matching ignores case, so keys written earlier in
			// either letter case are also cleared.
			foreach (var key in repositoryContext.RepositoryState.Keys.ToList().Where(key => key.StartsWith(baseKey, StringComparison.OrdinalIgnoreCase) || key.StartsWith(legacyBaseKey, StringComparison.OrdinalIgnoreCase)))
			{
				repositoryContext.RepositoryState.Remove(key);
			}

			foreach (var external in externals)
			{
				// The key comes from the external's own folder, not from repositoryRelativeUrl.
				// Externals from different subfolders therefore get separate keys, while externals
				// in the same folder build up in one list across iterations.
				var repoRelativeFolder = Uri.UnescapeDataString(external.RepositoryRelativeFolder);

				var key = $"FolderExt:{repoRelativeFolder}";

				Log.Write.Debug("SVN", "StoreFolderExternals -> Storing external with key '{0}'", key);

				List<string> externalDefinitions;

				// Keys under the base prefix were just cleared, so a value found here comes from
				// an earlier iteration of this loop or from a key outside that prefix.
				if (repositoryContext.RepositoryState.ContainsKey(key))
				{
					var json = repositoryContext.RepositoryState[key];

					Log.Write.Debug("SVN", "StoreFolderExternals -> Found json '{0}' for key '{1}' in repository state dictionary", json, key);

					externalDefinitions = json.FromJson<List<string>>();

					Log.Write.Debug("SVN", "StoreFolderExternals -> Loaded '{0}' externals for key '{1}' from repository state dictionary", externalDefinitions.Count, key);
				}
				else
				{
					externalDefinitions = new List<string>();
				}

				var currentExternal = external.ToString();

				// Skips a string already in the list, so storing identical externals twice leaves
				// a single entry.
				if (!externalDefinitions.Contains(currentExternal))
				{
					Log.Write.Debug("SVN", "StoreFolderExternals -> Adding external definition '{0}' to list of externals for key '{1}'", currentExternal, key);

					externalDefinitions.Add(currentExternal);
				}

				var json2 = externalDefinitions.ToJson();

				Log.Write.Debug("SVN", "StoreFolderExternals -> Storing json '{0}' for key '{1}' in repository state dictionary", json2, key);

				repositoryContext.RepositoryState[key] = json2;
			}

			Log.Write.Debug("SVN", "GetStoredFolderAndSubFolderExternals -> Stored list of {0} externals for repository relative url '{1}'", externals.Count(), repositoryRelativeUrl);
		}

		public static void StoreExternalLastRevision(IRepositoryExecutionContext repositoryContext, string url, string fullBranchPath, int value)
		{
			// The old key form lowercases the URL and leaves it escaped. It is removed so only the
			// "Ext:" form stays in the state.
			var oldInvalidExternalKey = $"External:{url.ToLower()}:{fullBranchPath}";

			if (repositoryContext.RepositoryState.ContainsKey(oldInvalidExternalKey))
			{
				repositoryContext.RepositoryState.Remove(oldInvalidExternalKey);
			}

			var key = $"Ext:{Uri.UnescapeDataString(url)}:{Uri.UnescapeDataString(fullBranchPath)}";

			Log.Write.Debug("SVN", "StoreExternalLastRevision -> Storing last revision '{0}' for external repository url '{1}'", value, url);

			// State values are strings, so the revision is saved as its decimal text.
			repositoryContext.RepositoryState[key] = value.ToString();
		}
	}
}
