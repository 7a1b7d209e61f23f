/*
 * Replaces or merges a configuration's queue conditions, build report definitions and build event
 * handlers with imported data, inside the import session held by the rest of this class.
 * Conditions are fully replaced: old conditions and their children are deleted, then each imported
 * one is parsed, validated, inserted, and given either expressions or shared resource locks.
 * Report definitions and event handlers are matched by name and overwritten, or added when no
 * match exists. Event handler plugin properties first have their link keys resolved to ids and
 * their encrypted values decrypted before a plugin instance is built. Every invalid field either
 * throws an ImportException when the action on validation error is Abort, or posts an Errored
 * status message and skips that item.
 */
using System;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport
{
	public partial class ImportManager : IImportManager
	{
		/// <summary>
		/// Replaces every condition of the configuration with the imported set. Each condition is
		/// built in memory, validated, added and inserted, and only then gets its expressions or
		/// locks, because those children need the saved parent. Sets _itemsImported only for
		/// conditions that pass both validation checks.
		/// </summary>
		void ImportConfigurationConditions(System.Collections.Generic.IList<Continua.Modules.Builds.ImportExport.Import.ImportedConfigurationCondition>? importedConfigurationConditions, Configuration configuration)
		{
			// A null or empty import returns at once, so the configuration's existing conditions
			// are kept rather than cleared.
			if (importedConfigurationConditions is null || !importedConfigurationConditions.Any())
				return;

			// Always takes index 0 because each pass removes that condition, shifting the rest
			// down until the list is empty. Children go first: expressions are detached and locks
			// deleted before the condition row itself is deleted.
			while (configuration.Conditions.Count > 0)
			{
				ConfigurationCondition configurationCondition = configuration.Conditions[0];

				while (configurationCondition.Expressions.Count > 0)
				{
					Continua.Shared.Expressions.Expression expression = configurationCondition.Expressions[0];
					configurationCondition.Expressions.Remove(expression);
				}

				while (configurationCondition.SharedResourceLocks.Count > 0)
				{
					Continua.Modules.Builds.SharedResourceLocks.ConfigurationSharedResourceLock configurationSharedResourceLock = configurationCondition.SharedResourceLocks[0];
					// The lock row is deleted from the database before it leaves the collection,
					// so it is not left behind once its condition is deleted.
					_session.Database.Delete(configurationSharedResourceLock);
					configurationCondition.SharedResourceLocks.Remove(configurationSharedResourceLock);
				}

				_session.Database.Delete(configurationCondition);
				configuration.Conditions.Remove(configurationCondition);
			}

			foreach (Continua.Modules.Builds.ImportExport.Import.ImportedConfigurationCondition importedConfigurationCondition in importedConfigurationConditions)
			{
				ConfigurationCondition configurationCondition = new ConfigurationCondition();
				// Shared prefix for all four enum parse errors below, giving messages of the form
				// "<prefix>: <reason>".
				string errorMessagePrefix = $"Cannot import configuration condition for configuration '{configuration.Name}' as it has invalid fields";
				_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Importing configuration condition for configuration '{configuration.Name}'");

				// Enum.TryParse is case sensitive here and returns false for null; a numeric
				// string such as "7" parses even if no member has that value. Each of the four
				// parses either throws on Abort or records an Errored message and skips only this
				// condition.
				if (!Enum.TryParse(importedConfigurationCondition.AppliedTo, out Continua.Modules.Builds.Common.ConfigurationConditionAppliedTo appliedToValue))
				{
					string validationError = $"'Applied to' value '{importedConfigurationCondition.AppliedTo}' is not valid";

					if (_actionOnValidationError == Continua.Modules.Builds.Common.Enums.ActionOnImportValidationError.Abort)
					{
						throw new Continua.Shared.Exceptions.ImportException($"{errorMessagePrefix}: {validationError}");
					}

					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Errored, $"{errorMessagePrefix}: {validationError}");
					continue;
				}

				if (!Enum.TryParse(importedConfigurationCondition.Behaviour, out Continua.Modules.Builds.Common.ConfigurationConditionBehaviour behaviourValue))
				{
					string validationError = $"Behaviour value '{importedConfigurationCondition.Behaviour}' is not valid";

					if (_actionOnValidationError == Continua.Modules.Builds.Common.Enums.ActionOnImportValidationError.Abort)
					{
						throw new Continua.Shared.Exceptions.ImportException($"{errorMessagePrefix}: {validationError}");
					}

					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Errored, $"{errorMessagePrefix}: {validationError}");
					continue;
				}

				if (!Enum.TryParse(importedConfigurationCondition.ExpressionLogic, out Continua.Modules.Builds.Common.ConditionExpressionLogic expressionLogicValue))
				{
					string validationError = $"Expression logic value '{importedConfigurationCondition.ExpressionLogic}' is not valid";

					if (_actionOnValidationError == Continua.Modules.Builds.Common.Enums.ActionOnImportValidationError.Abort)
					{
						throw new Continua.Shared.Exceptions.ImportException($"{errorMessagePrefix}: {validationError}");
					}

					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Errored, $"{errorMessagePrefix}: {validationError}");
					continue;
				}

				if (!Enum.TryParse(importedConfigurationCondition.Type, out Continua.Modules.Builds.Common.Enums.ConfigurationQueueConditionType conditionTypeValue))
				{
					string validationError = $"Condition type '{importedConfigurationCondition.Type}' is not valid";

					if (_actionOnValidationError == Continua.Modules.Builds.Common.Enums.ActionOnImportValidationError.Abort)
					{
						throw new Continua.Shared.Exceptions.ImportException($"{errorMessagePrefix}: {validationError}");
					}

					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Errored, $"{errorMessagePrefix}: {validationError}");
					continue;
				}

				// Fields are copied only after all four enum parses succeed, so a half-filled
				// condition never reaches validation.
				configurationCondition.AppliedTo = appliedToValue;
				configurationCondition.Behaviour = behaviourValue;
				configurationCondition.Enabled = importedConfigurationCondition.Enabled;
				configurationCondition.ExpressionLogic = expressionLogicValue;
				configurationCondition.CleanupBuildOnDiscard = importedConfigurationCondition.CleanupBuildOnDiscard;
				configurationCondition.HoldSharedResourceLocksWhileWaitingPromotion = importedConfigurationCondition.HoldSharedResourceLocksWhileWaitingPromotion;
				configurationCondition.Type = conditionTypeValue;

				// First validation gate: only a condition that passes it is attached to the
				// configuration and inserted.
				if (ValidateOrThrowOrWarn(configurationCondition, errorMessagePrefix))
				{
					configuration.Conditions.Add(configurationCondition);
					_session.Database.Insert(configurationCondition);

					// Exactly one kind of child is imported. Expression conditions get their
					// expressions; every other type gets shared resource locks, and imported
					// expressions for it are ignored.
					if (conditionTypeValue == Continua.Modules.Builds.Common.Enums.ConfigurationQueueConditionType.Expression)
					{
						// Any behaviour other than Queue is labelled "discard" in the description
						// passed on to expression import messages.
						string queueOrDiscardText = behaviourValue == Continua.Modules.Builds.Common.ConfigurationConditionBehaviour.Queue ? "queue" : "discard";
						configurationCondition.Expressions = ImportExpressions(importedConfigurationCondition.Expressions, configuration.Name, $"{queueOrDiscardText} condition");
					}
					else
					{
						ImportConfigurationSharedResourceLocks(configurationCondition, importedConfigurationCondition.SharedResourceLocks, configuration.Name);
					}

					// The condition is already inserted here; this second check, run with its
					// children attached, decides only whether the success message is posted and
					// _itemsImported is set.
					if (ValidateOrThrowOrWarn(configurationCondition, errorMessagePrefix))
					{
						_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Imported configuration condition for configuration '{configuration.Name}'");
						_itemsImported = true;
					}
				}
			}

			_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Finished importing configuration conditions for configuration '{configuration.Name}'");
		}

		/// <summary>
		/// Builds locks for one saved condition, resolving each imported lock to a shared resource
		/// in the database and optionally one of its items. Lookup order is: item by mapped import
		/// id, then resource by the item's key (mapped import key first, then raw key), then
		/// resource by the lock's own key. Locks with no resolvable resource are skipped via
		/// ThrowOrWarn.
		/// </summary>
		void ImportConfigurationSharedResourceLocks(ConfigurationCondition configurationCondition, System.Collections.Generic.IList<Continua.Modules.Builds.ImportExport.Import.ImportedSharedResourceLock>? importedSharedResourceLocks, string configurationName)
		{
			if (importedSharedResourceLocks is null || !importedSharedResourceLocks.Any())
				return;

			// Only database-held shared resources are candidates; this one list feeds every lookup
			// map below.
			System.Collections.Generic.IEnumerable<Continua.SharedResources.SharedResource> sharedResources = _sharedResourceManager.GetSharedResources(Continua.Common.Enums.SharedResourceLocation.Database);

			// The following is to cache the dictionaries used to find shared resources/items should they be necessary
			System.Collections.Generic.Dictionary<System.Guid, Continua.SharedResources.SharedResource>? sharedResourceMapById = null;
			// The three maps start null and are built on first use, so imports that never need a
			// given lookup skip building it. ToDictionary throws if two resources share a key or
			// id.
			System.Collections.Generic.Dictionary<string, Continua.SharedResources.SharedResource>? sharedResourceMapByKey = null;
			// Deferred LINQ query; it is enumerated only when the item id map is built below.
			System.Collections.Generic.IEnumerable<Continua.SharedResources.SharedResourceItem> allSharedResourceItems = sharedResources.SelectMany((sr) => sr.Items);
			System.Collections.Generic.Dictionary<System.Guid, Continua.SharedResources.SharedResourceItem>? sharedResourceItemMapById = null;

			foreach (Continua.Modules.Builds.ImportExport.Import.ImportedSharedResourceLock importedSharedResourceLock in importedSharedResourceLocks)
			{
				Continua.Modules.Builds.ImportExport.Import.ImportedSharedResourceItem? importedSharedResourceItem = importedSharedResourceLock.SharedResourceItem;
				string sharedResourceKey = importedSharedResourceLock.SharedResourceKey;

				// A lock needs either an item or a resource key; with neither there is nothing to
				// match, so it is skipped (or ThrowOrWarn throws).
				if (importedSharedResourceItem is null && string.IsNullOrWhiteSpace(sharedResourceKey))
				{
					ThrowOrWarn($"Cannot import shared resource lock with imported id '{importedSharedResourceLock.ImportId}' for condition of configuration '{configurationName}' as the shared resource was missing.", "shared resource lock");
					continue;
				}

				Continua.SharedResources.SharedResourceItem? sharedResourceItem = null;

				// Import ids are translated through _sharedResourceItemImportIdMap to the id of
				// the item as it now exists in the database; Guid.Empty and unmapped ids skip this
				// lookup.
				if (!(importedSharedResourceItem is null) && importedSharedResourceItem.ImportId != System.Guid.Empty && _sharedResourceItemImportIdMap.ContainsKey(importedSharedResourceItem.ImportId))
				{
					System.Guid sharedResourceItemId = _sharedResourceItemImportIdMap[importedSharedResourceItem.ImportId];

					if (sharedResourceItemMapById is null)
					{
						sharedResourceItemMapById = allSharedResourceItems.ToDictionary(i => i.Id, i => i);
					}

					sharedResourceItemMapById.TryGetValue(sharedResourceItemId, out sharedResourceItem);
				}

				Continua.SharedResources.SharedResource? sharedResource = null;

				// When the imported item names a resource key, that key is used to find the
				// resource. Example: key "BuildAgents" with a mapped import key first resolves
				// through _sharedResourceImportKeyMap to a new id; otherwise the raw key
				// "BuildAgents" is looked up directly.
				if (!string.IsNullOrWhiteSpace(importedSharedResourceItem?.SharedResourceKey))
				{
					// The mapped key lookup is tried only when no item was found by import id.
					if (sharedResourceItem is null && _sharedResourceImportKeyMap.ContainsKey(importedSharedResourceItem!.SharedResourceKey))
					{
						System.Guid sharedResourceId = _sharedResourceImportKeyMap[importedSharedResourceItem.SharedResourceKey];

						if (sharedResourceMapById is null)
						{
							sharedResourceMapById = sharedResources.ToDictionary(sr => sr.Id, sr => sr);
						}

						sharedResourceMapById.TryGetValue(sharedResourceId, out sharedResource);
					}

					if (sharedResource is null)
					{
						if (sharedResourceMapByKey is null)
						{
							sharedResourceMapByKey = sharedResources.ToDictionary(sr => sr.Key, sr => sr);
						}

						sharedResourceMapByKey.TryGetValue(importedSharedResourceItem!.SharedResourceKey, out sharedResource);
					}

					// Once a resource is found here, the item is re-chosen as its first non-agent
					// item with the imported label, replacing any item found by import id, and
					// becomes null if no label matches.
					if (sharedResource is not null)
					{
						sharedResourceItem = sharedResource.Items.FirstOrDefault(i => !i.ForAgent && i.Label == importedSharedResourceItem!.Label);
					}
				}

				// The lock's own key is a fallback: both lookups inside run only when no resource
				// was found through the imported item.
				if (!string.IsNullOrWhiteSpace(sharedResourceKey))
				{
					if (sharedResource is null && _sharedResourceImportKeyMap.ContainsKey(sharedResourceKey))
					{
						System.Guid sharedResourceId = _sharedResourceImportKeyMap[sharedResourceKey];

						if (sharedResourceMapById is null)
						{
							sharedResourceMapById = sharedResources.ToDictionary(sr => sr.Id, sr => sr);
						}

						sharedResourceMapById.TryGetValue(sharedResourceId, out sharedResource);
					}

					if (sharedResource is null)
					{
						if (sharedResourceMapByKey is null)
						{
							sharedResourceMapByKey = sharedResources.ToDictionary(sr => sr.Key, sr => sr);
						}

						sharedResourceMapByKey.TryGetValue(sharedResourceKey, out sharedResource);
					}
				}

				// Even a lock whose item was found by import id is skipped when no resource is
				// found. The logged key prefers the item's key and falls back to the lock's key.
				if (sharedResource is null)
				{
					string sharedResourceKeyToLog = string.IsNullOrWhiteSpace(importedSharedResourceItem?.SharedResourceKey) ? sharedResourceKey : importedSharedResourceItem!.SharedResourceKey;
					ThrowOrWarn($"Cannot import shared resource lock with imported id '{importedSharedResourceLock.ImportId}' for condition of configuration '{configurationName}' as a matching shared resource with key '{sharedResourceKeyToLog}' cannot be found.", "shared resource lock");
					continue;
				}

				// Prefix shared by the operation and lock type parse errors that follow.
				string errorMessagePrefix = $"Cannot import configuration stage resource lock with imported id '{importedSharedResourceLock.ImportId}' for condition of configuration '{configurationName}' as it has invalid fields";

				if (!Enum.TryParse(importedSharedResourceLock.Operation, out Continua.Common.SharedResources.SharedResourceLockOperation operationType))
				{
					string validationError = $"Operation '{importedSharedResourceLock.Operation}' is not valid";

					if (_actionOnValidationError == Continua.Modules.Builds.Common.Enums.ActionOnImportValidationError.Abort)
					{
						throw new Continua.Shared.Exceptions.ImportException($"{errorMessagePrefix}: {validationError}");
					}

					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Errored, $"{errorMessagePrefix}: {validationError}");
					continue;
				}

				if (!Enum.TryParse(importedSharedResourceLock.LockType, out Continua.Common.SharedResources.SharedResourceLockType lockType))
				{
					string validationError = $"Lock type '{importedSharedResourceLock.LockType}' is not valid";

					if (_actionOnValidationError == Continua.Modules.Builds.Common.Enums.ActionOnImportValidationError.Abort)
					{
						throw new Continua.Shared.Exceptions.ImportException($"{errorMessagePrefix}: {validationError}");
					}

					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Errored, $"{errorMessagePrefix}: {validationError}");
					continue;
				}

				// The item may still be null here, giving a lock on the resource as a whole; the
				// resource itself is never null at this point.
				Continua.Modules.Builds.SharedResourceLocks.ConfigurationSharedResourceLock configurationSharedResourceLock = new Continua.Modules.Builds.SharedResourceLocks.ConfigurationSharedResourceLock(configurationCondition, sharedResourceItem, sharedResource, operationType, lockType, importedSharedResourceLock.NumberRequired, importedSharedResourceLock.Expression) {
					HoldWhileWaitingPromotion = importedSharedResourceLock.HoldWhileWaitingPromotion
				};

				// Valid locks are inserted before being added to the condition's collection;
				// invalid ones are neither saved nor attached.
				if (ValidateOrThrowOrWarn(configurationSharedResourceLock, errorMessagePrefix))
				{
					_session.Database.Insert(configurationSharedResourceLock);
					configurationCondition.SharedResourceLocks.Add(configurationSharedResourceLock);
				}
			}
		}

		/// <summary>
		/// Merges imported report definitions by name into the configuration's non-archived
		/// definitions. A matching definition has its fields overwritten; a missing one is created
		/// and inserted only if it validates. Definitions absent from the import are left
		/// untouched.
		/// </summary>
		void ImportBuildReportDefinitions(System.Collections.Generic.IList<Continua.Modules.Builds.ImportExport.Import.ImportedBuildReportDefinition>? importedBuildReportDefinitions, Configuration configuration)
		{
			if (importedBuildReportDefinitions is null || !importedBuildReportDefinitions.Any())
				return;

			// Archived definitions are excluded, so an imported name matching only an archived
			// definition creates a new one. ToDictionary throws if two non-archived definitions
			// share a name.
			System.Collections.Generic.Dictionary<string, BuildReportDefinition> existingBuildReportDefinitionsByName = configuration.BuildReportDefinitions.Where(x => !x.Archived).ToList().ToDictionary(brd => brd.Name, brd => brd);

			foreach (Continua.Modules.Builds.ImportExport.Import.ImportedBuildReportDefinition importedBuildReportDefinition in importedBuildReportDefinitions)
			{
				// The map is not updated when a definition is added, so two imported entries with
				// the same new name would each create a definition.
				existingBuildReportDefinitionsByName.TryGetValue(importedBuildReportDefinition.Name, out BuildReportDefinition? buildReportDefinition);

				bool addingBuildReportDefinition = false;

				if (buildReportDefinition is null)
				{
					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Adding new build report definition '{importedBuildReportDefinition.Name}' for configuration '{configuration.Name}'");
					// The new definition is built with the imported Created value and is not yet
					// in the database; insertion waits for validation.
					buildReportDefinition = new BuildReportDefinition(configuration, importedBuildReportDefinition.Name, importedBuildReportDefinition.Description, importedBuildReportDefinition.Filename, importedBuildReportDefinition.Enabled, false, importedBuildReportDefinition.RunOrder, importedBuildReportDefinition.IncludeFiles) {
						Created = importedBuildReportDefinition.Created
					};
					addingBuildReportDefinition = true;
				}
				else
				{
					// Existing definitions are changed in place before validation, so their fields
					// hold the imported values even when validation fails.
					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Overwriting build report definition '{importedBuildReportDefinition.Name}' for configuration '{configuration.Name}'");
					buildReportDefinition.Description = importedBuildReportDefinition.Description;
					buildReportDefinition.Enabled = importedBuildReportDefinition.Enabled;
					buildReportDefinition.Filename = importedBuildReportDefinition.Filename;
					buildReportDefinition.RunOrder = importedBuildReportDefinition.RunOrder;
					buildReportDefinition.IncludeFiles = importedBuildReportDefinition.IncludeFiles;
					buildReportDefinition.Created = importedBuildReportDefinition.Created;
				}

				if (ValidateOrThrowOrWarn(buildReportDefinition, $"Cannot import build report definition '{importedBuildReportDefinition.Name}' for configuration '{configuration.Name}' as it has invalid fields"))
				{
					// Only new definitions need an insert and collection add; overwritten ones are
					// already attached to the configuration.
					if (addingBuildReportDefinition)
					{
						_session.Database.Insert(buildReportDefinition);
						configuration.BuildReportDefinitions.Add(buildReportDefinition);
					}

					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Imported build report definition '{importedBuildReportDefinition.Name}' for configuration '{configuration.Name}'");
					_itemsImported = true;
				}
			}

			_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Finished importing build report definitions for configuration '{configuration.Name}'");
		}

		/// <summary>
		/// Returns a new dictionary in which each value matching _encryptedValueRegex is replaced
		/// by its decrypted form. Null values and values that do not match are copied unchanged. A
		/// property whose DecryptImportedValue result is null is left out of the result entirely. A
		/// null input is returned as is.
		/// </summary>
		static System.Collections.Generic.IDictionary<string, string>? DecryptPlugInPropertyValues(System.Collections.Generic.IDictionary<string, string>? properties, string description, Continua.Modules.Builds.Common.Services.DataTransferObjects.EncryptionDetailsDTO? encryptionDetails = default, System.Guid? userId = default, Continua.Modules.Builds.Interfaces.IImportExportSessionManager? importExportSessionManager = default)
		{
			if (properties is null)
				return properties;

			System.Collections.Generic.Dictionary<string, string?> newProperties = new System.Collections.Generic.Dictionary<string, string?>();

			foreach (string propertyName in properties.Keys)
			{
				string? propertyValue = properties[propertyName];
				string? decryptedValue;

				if (propertyValue is null)
				{
					newProperties[propertyName] = propertyValue;
					continue;
				}

				System.Text.RegularExpressions.Match match = _encryptedValueRegex.Match(propertyValue);

				// Groups.Count includes the whole match as group 0, so a count below 2 means there
				// is no captured part to decrypt and the value is kept as written.
				if (!match.Success || match.Groups.Count < 2)
				{
					newProperties[propertyName] = propertyValue;
					continue;
				}

				// The match is passed along so decryption can reuse its captured groups; the
				// description names the property in any status message.
				if ((decryptedValue = DecryptImportedValue(propertyValue, $"property {propertyName} of {description}", match, encryptionDetails, userId, importExportSessionManager)) is not null)
				{
					newProperties[propertyName] = decryptedValue;
				}
			}

			return newProperties!;
		}

		/// <summary>
		/// Instance overload that supplies this import session's encryption details, user id and
		/// session manager to the static version.
		/// </summary>
		System.Collections.Generic.IDictionary<string, string>? DecryptPlugInPropertyValues(System.Collections.Generic.IDictionary<string, string>? properties, string description)
		{
			return DecryptPlugInPropertyValues(properties, description, _encryptionDetails, _userId, _importExportSessionManager);
		}

		/// <summary>
		/// Turns one "&lt;name&gt;-LinkKey" property into an "&lt;name&gt;Id" property holding the
		/// matched item's id. Example: name "TargetConfiguration", type "Configuration", value
		/// "old::Nightly", slugs "old" to "new": the value becomes "new::Nightly", and if it maps
		/// to a guid, "TargetConfigurationId" is added with that guid and
		/// "TargetConfiguration-LinkKey" is removed.
		/// </summary>
		void MatchAndUpdateLinkKeyForType(System.Collections.Generic.IDictionary<string, string> properties, string importedPropertyName, string importedPropertyValue, string typeName, System.Collections.Generic.Dictionary<string, System.Guid> existingItemsByLinkKey, string currentItemDescription, System.Collections.Generic.IDictionary<string, string>? itemRenameNameMap = default, string? importedProjectSlug = default, string? newProjectSlug = default)
		{
			// The suffix check ignores case, so one caller can try each type name and only the
			// matching one acts.
			if (!importedPropertyName.EndsWith(typeName, System.StringComparison.OrdinalIgnoreCase))
				return;

			// Strips the type name and re-appends it in its canonical casing, so
			// "targetconfiguration" becomes "targetConfigurationId".
			string newPropertyName = importedPropertyName.Substring(0, importedPropertyName.Length - typeName.Length);
			newPropertyName = newPropertyName + typeName + "Id";

			// If this belongs to a renamed item, switch the reference to use the new key
			if (itemRenameNameMap is not null && itemRenameNameMap.ContainsKey(importedPropertyValue))
				importedPropertyValue = itemRenameNameMap[importedPropertyValue];

			// If we are copying between projects, make sure the configuration key has the new project slug, and not the old one
			if (!string.IsNullOrEmpty(importedProjectSlug) && importedProjectSlug != newProjectSlug && importedPropertyValue.StartsWith((importedProjectSlug + "::"), System.StringComparison.OrdinalIgnoreCase))
			{
				// Replaces only the slug prefix; Substring keeps the "::" separator and the rest
				// of the key.
				importedPropertyValue = newProjectSlug + importedPropertyValue.Substring(importedProjectSlug!.Length);
			}

			if (!existingItemsByLinkKey.TryGetValue(importedPropertyValue, out System.Guid itemId))
			{
				// An unresolved reference is still written, as Guid.Empty, with an Errored status
				// message rather than a throw.
				itemId = System.Guid.Empty;
				_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Errored, $"Cannot find a matching {typeName} with the name {importedPropertyValue} for property {newPropertyName} of {currentItemDescription}");
			}

			// Add throws if a property with the new "Id" name already exists.
			properties.Add(newPropertyName, itemId.ToString());
			properties.Remove(importedPropertyName + "-LinkKey");
		}

		/// <summary>
		/// Resolves every "-LinkKey" property to an id property for configurations, repositories
		/// and stage definitions. Only configuration keys get the rename map and the project slug
		/// rewrite; repositories use only their rename map and stage definitions neither.
		/// </summary>
		void MatchAndUpdateLinkKeyProperties(System.Collections.Generic.IDictionary<string, string> properties, string currentItemDescription, string? importedProjectSlug = default, string? newProjectSlug = default, System.Collections.Generic.Dictionary<string, System.Guid>? existingConfigurationsByKey = default, System.Collections.Generic.Dictionary<string, System.Guid>? existingRepositoriesByName = default, System.Collections.Generic.Dictionary<string, System.Guid>? existingStageDefinitionsByName = default)
		{
			// Iterates over a copy because MatchAndUpdateLinkKeyForType adds and removes entries
			// in properties, which would break enumeration of the live dictionary.
			foreach (System.Collections.Generic.KeyValuePair<string, string> kvp in new System.Collections.Generic.Dictionary<string, string>(properties))
			{
				string propertyName = kvp.Key;

				if (!propertyName.EndsWith("-LinkKey"))
					continue;

				// 8 is the length of "-LinkKey"; "Repo-LinkKey" becomes "Repo".
				propertyName = propertyName.Substring(0, propertyName.Length - 8);

				MatchAndUpdateLinkKeyForType(properties, propertyName, kvp.Value, "Configuration", existingConfigurationsByKey!, currentItemDescription, _configurationRenameNameMap!, importedProjectSlug, newProjectSlug);
				MatchAndUpdateLinkKeyForType(properties, propertyName, kvp.Value, "Repository", existingRepositoriesByName!, currentItemDescription, _repositoryRenameNameMap!);
				MatchAndUpdateLinkKeyForType(properties, propertyName, kvp.Value, "StageDefinition", existingStageDefinitionsByName!, currentItemDescription);
			}
		}

		/// <summary>
		/// Imports event handlers into a configuration version, merging by name. Each handler's
		/// plugin properties are link-key resolved, decrypted, turned into a plugin instance and
		/// validated before the handler is matched, updated or created. Handlers not in the import
		/// are left untouched.
		/// </summary>
		void ImportBuildEventHandlers(System.Collections.Generic.IList<Continua.Modules.Builds.ImportExport.Import.ImportedBuildEventHandler>? importedBuildEventHandlers, ConfigurationVersion configurationVersion, System.Collections.Generic.Dictionary<string, System.Guid> existingRepositoriesByName, System.Collections.Generic.Dictionary<string, System.Guid> existingStageDefinitionsByName)
		{
			if (importedBuildEventHandlers is null || !importedBuildEventHandlers.Any())
				return;

			// The name may be null when the version has no configuration; it is used only in
			// messages.
			string? configurationName = configurationVersion.Configuration?.Name;

			// Built lazily, once per call, from the version's handlers; it is not updated as
			// handlers are added, so duplicate imported names each create a handler.
			System.Collections.Generic.Dictionary<string, Continua.Modules.Builds.EventHandlers.Entities.BuildEventHandler>? existingBuildEventHandlersByName = null;

			foreach (Continua.Modules.Builds.ImportExport.Import.ImportedBuildEventHandler importedBuildEventHandler in importedBuildEventHandlers)
			{
				_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Importing build event handler '{importedBuildEventHandler.Name}' for configuration '{configurationName}'");

				// A handler needs a plugin with a non-blank name and a properties dictionary;
				// otherwise it is skipped (or ThrowOrWarn throws).
				if (importedBuildEventHandler.PlugIn is null || string.IsNullOrWhiteSpace(importedBuildEventHandler.PlugIn.Name) || importedBuildEventHandler.PlugIn.Properties is null)
				{
					ThrowOrWarn($"Cannot import build event handler '{importedBuildEventHandler.Name}' for configuration '{configurationName}' as plugin details are missing", "build event handler");
					continue;
				}

				// Rewrites the imported properties in place. The configuration map is empty and no
				// slugs are given, so any Configuration link key resolves to Guid.Empty with an
				// Errored message.
				MatchAndUpdateLinkKeyProperties(importedBuildEventHandler.PlugIn.Properties, $"build event handler '{importedBuildEventHandler.Name}' for configuration '{configurationName}'", null, null, new System.Collections.Generic.Dictionary<string, System.Guid>(), existingRepositoriesByName, existingStageDefinitionsByName);

				Continua.API.PlugIns.PlugInManager<Continua.Modules.Builds.API.EventHandlers.BuildEventHandlerPlugIn> plugInManager = new Continua.API.PlugIns.PlugInManager<Continua.Modules.Builds.API.EventHandlers.BuildEventHandlerPlugIn>();

				// Decrypt encrypted plugin properties
				System.Collections.Generic.IDictionary<string, string>? propertyValues = DecryptPlugInPropertyValues(importedBuildEventHandler.PlugIn.Properties, $"build event handler '{importedBuildEventHandler.Name}' for configuration '{configurationName}'");
				// Cache key prefixed by plugin kind; the cache is a field, so each plugin
				// description is created at most once across handlers and calls.
				string plugInDescriptionKey = "BuildEventHandlerPlugIn::" + importedBuildEventHandler.PlugIn.Name;

				if (!_plugInDescriptionCache.ContainsKey(plugInDescriptionKey))
				{
					_plugInDescriptionCache[plugInDescriptionKey] = plugInManager.CreatePlugInDescription(importedBuildEventHandler.PlugIn.Name, false);
				}

				Continua.API.PlugIns.PlugInDescription plugInDescription = _plugInDescriptionCache[plugInDescriptionKey];

				// Builds the plugin from the decrypted properties and the cached description; a
				// null result means the plugin type could not be created.
				Continua.Modules.Builds.API.EventHandlers.BuildEventHandlerPlugIn? buildEventHandlerPlugin = plugInManager.CreateDefaultInstance(importedBuildEventHandler.PlugIn.Name, propertyValues, Continua.API.PlugIns.MultiSelectArrayFormat.Standard, true, true, plugInDescription);

				if (buildEventHandlerPlugin is null)
				{
					ThrowOrWarn($"Could not import build event handler '{importedBuildEventHandler.Name}' for configuration '{configurationName}' the plugin type is invalid or missing", "build event handler");
					continue;
				}

				// Plugin validation runs before any handler entity is touched, so an invalid
				// plugin leaves an existing handler unchanged.
				if (!ValidatePlugInOrThrowOrWarn(buildEventHandlerPlugin, $"Cannot import plugin for build event handler '{importedBuildEventHandler.Name}' for configuration '{configurationName}' as it has invalid fields"))
				{
					continue;
				}

				bool addingBuildEventHandler = false;

				if (existingBuildEventHandlersByName is null)
				{
					existingBuildEventHandlersByName = configurationVersion.BuildEventHandlers.ToDictionary(beh => beh.Name, beh => beh);
				}

				if (!existingBuildEventHandlersByName.TryGetValue(importedBuildEventHandler.Name!, out Continua.Modules.Builds.EventHandlers.Entities.BuildEventHandler? buildEventHandler))
				{
					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Adding new build event handler '{importedBuildEventHandler.Name}' for configuration '{configurationName}'");
					buildEventHandler = new Continua.Modules.Builds.EventHandlers.Entities.BuildEventHandler(configurationVersion, importedBuildEventHandler.Name!, buildEventHandlerPlugin);
					addingBuildEventHandler = true;
				}
				else
				{
					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Overwriting existing build event handler '{buildEventHandler.Name}' for configuration '{configurationName}'");
					// Overwriting replaces the whole plugin instance rather than merging
					// properties.
					buildEventHandler.PlugIn = buildEventHandlerPlugin;
				}

				buildEventHandler.Enabled = importedBuildEventHandler.Enabled;
				buildEventHandler.RunOrder = importedBuildEventHandler.RunOrder;
				// Conditions are rebuilt from scratch; this happens before validation, so an
				// existing handler keeps the new condition list even if validation below fails.
				buildEventHandler.BuildEventConditions.Clear();

				foreach (Continua.Modules.Builds.ImportExport.Import.ImportedExpression importedBuildEventCondition in importedBuildEventHandler.BuildEventConditions)
				{
					// A bad operator throws on Abort, otherwise it drops only this condition and
					// the handler import continues with the rest.
					if (!Enum.TryParse(importedBuildEventCondition.Operator, out Continua.Common.Expressions.Operator operatorType))
					{
						string errorMessagePrefix = $"Cannot import condition for build event handler '{importedBuildEventHandler.Name}' for configuration '{configurationName}' as it has invalid fields";
						string validationError = $"Expression operator '{importedBuildEventCondition.Operator}' is not valid";

						if (_actionOnValidationError == Continua.Modules.Builds.Common.Enums.ActionOnImportValidationError.Abort)
						{
							throw new Continua.Shared.Exceptions.ImportException($"{errorMessagePrefix}: {validationError}");
						}

						_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Errored, $"{errorMessagePrefix}: {validationError}");
						continue;
					}

					Continua.Shared.Expressions.Expression expression = new Continua.Shared.Expressions.Expression(importedBuildEventCondition.Left, operatorType, importedBuildEventCondition.Right);
					buildEventHandler.BuildEventConditions.Add(expression);
				}

				if (ValidateOrThrowOrWarn(buildEventHandler, $"Cannot import build event handler '{importedBuildEventHandler.Name}' for configuration '{configurationName}' as it has invalid fields"))
				{
					// Only new handlers need inserting and adding to the version; existing ones
					// are already attached.
					if (addingBuildEventHandler)
					{
						_session.Database.Insert(buildEventHandler);
						configurationVersion.BuildEventHandlers.Add(buildEventHandler);
					}

					_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Imported build event handler '{importedBuildEventHandler.Name}' for configuration '{configurationName}'");
					_itemsImported = true;
				}
			}

			_importExportSessionManager.AddStatusMessage(_userId, Continua.Modules.Builds.Enums.ImportStatus.Importing, $"Finished importing build event handlers for configuration '{configurationName}'");
		}
	}
}
