/*
 * Turns build-related entities into ExpandoObject models for export. When defaults are omitted, a
 * property is written only if its value differs from the same property on a default-constructed
 * instance of that entity type. Each default instance is created on the first conversion of its
 * type, cached in a field, and reused for every later call. Text comparisons treat null and empty
 * as the same value.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Continua.API.PlugIns;
using Continua.Common;

#pragma warning disable 1591

namespace Continua.Modules.Builds.ImportExport.Export
{
	public partial class ExportModelConverter
	{
		/// <summary>
		/// Set once by the constructor and not changed afterwards.
		/// </summary>
		private readonly bool _includeEncryptedSensitiveVariables;
		private readonly bool _emitDefaults;
		/// <summary>
		/// Each field holds a default-constructed instance of one entity type. It is created by the
		/// matching ToDynamicModel on first use and supplies the values that properties are
		/// compared with when defaults are omitted.
		/// </summary>
		private Shared.Expressions.Expression _defaultExpression;
		private SharedResourceLocks.SharedResourceLock _defaultSharedResourceLock;
		private ConfigurationCondition _defaultConfigurationCondition;
		private BuildReportDefinition _defaultBuildReportDefinition;
		private EventHandlers.Entities.BuildEventHandler _defaultBuildEventHandler;
		private StageDefinition _defaultStageDefinition;
		private Repositories.RepositoryDisabledTime _defaultRepositoryDisabledTime;
		private Repositories.Repository _defaultRepository;
		private SharedResources.SharedResource _defaultSharedResource;
		private SharedResources.SharedResourceItemQuota _defaultSharedResourceItemQuota;
		private SharedResources.SharedResourceItem _defaultSharedResourceItem;
		private Shared.Variables.Variable _defaultVariable;
		private Triggers.Trigger _defaultTrigger;
		private VariablePrompt _defaultVariablePrompt;
		private Continua.Common.Membership.PermissionAssignment _defaultPermissionAssignment;
		private VariablePromptValidationExpression _defaultVariablePromptValidationExpression;
		private ConfigurationRepositoryDefaultBranch _defaultConfigurationRepositoryDefaultBranch;
		private Configuration _defaultConfiguration;
		private Core.Entities.Project _defaultProject;
		private Stepping.Common.SurrogateAction _defaultSteppingAction;
		private Dictionary<string, dynamic> _issueConnectorModels;
		private Dictionary<string, PlugInDescription> _typePlugInDescriptionDictionary;
		private Dictionary<string, IPlugIn> _typePlugInDefaultInstanceDictionary;
		private Action<string> _addStatusMessage;

		public ExportModelConverter(bool includeEncryptedSensitiveVariables, bool omitDefaults)
		{
			this._includeEncryptedSensitiveVariables = includeEncryptedSensitiveVariables;
			// Stored inverted so every check reads as emit-or-differs. When true, each guarded
			// property is written whatever its value.
			this._emitDefaults = !omitDefaults;
		}

		private bool IsNotEquivalentText(string value, string defaultValue)
		{
			return !IsEquivalentText(value, defaultValue);
		}

		private bool IsEquivalentText(string value, string defaultValue)
		{
			// Null and empty are treated as equal, so null compared with "" is equivalent. "abc"
			// compared with null is not.
			return (value ?? string.Empty) == (defaultValue ?? string.Empty);
		}

		private dynamic ToDynamicModel(Shared.Expressions.Expression expression)
		{
			dynamic expressionModel = new ExpandoObject();

			// Created only on the first expression conversion, then reused for later ones.
			_defaultExpression = _defaultExpression ?? new Shared.Expressions.Expression();

			if (_emitDefaults || expression.CaseSensitiveComparison != _defaultExpression.CaseSensitiveComparison)
				expressionModel.CaseSensitiveComparison = expression.CaseSensitiveComparison;

			// Left and Operator have no default check, so they are present in every expression
			// model.
			expressionModel.Left = expression.Left;
			expressionModel.Operator = expression.Operator;

			if (_emitDefaults || IsNotEquivalentText(expression.Right, _defaultExpression.Right))
				expressionModel.Right = expression.Right;

			return expressionModel;
		}

		private dynamic ToDynamicModel(SharedResourceLocks.SharedResourceLock sharedResourceLock)
		{
			dynamic sharedResourceLockModel = new ExpandoObject();

			_defaultSharedResourceLock = _defaultSharedResourceLock ?? new SharedResourceLocks.SharedResourceLock();

			if (_emitDefaults || sharedResourceLock.HoldWhileWaitingPromotion != _defaultSharedResourceLock.HoldWhileWaitingPromotion)
				sharedResourceLockModel.HoldWhileWaitingPromotion = sharedResourceLock.HoldWhileWaitingPromotion;

			if (_emitDefaults || sharedResourceLock.LockType != _defaultSharedResourceLock.LockType)
				sharedResourceLockModel.LockType = sharedResourceLock.LockType;

			if (_emitDefaults || sharedResourceLock.NumberRequired != _defaultSharedResourceLock.NumberRequired)
				sharedResourceLockModel.NumberRequired = sharedResourceLock.NumberRequired;

			if (_emitDefaults || sharedResourceLock.Operation != _defaultSharedResourceLock.Operation)
				sharedResourceLockModel.Operation = sharedResourceLock.Operation;

			// This is a reference comparison, so any item object other than the default's own is
			// converted, even if its contents match. The nested model comes from the two-argument
			// overload.
			if (_emitDefaults || !ReferenceEquals(sharedResourceLock.SharedResourceItem, _defaultSharedResourceLock.SharedResourceItem))
				sharedResourceLockModel.SharedResourceItem = ToDynamicModel(sharedResourceLock.SharedResourceItem, true);

			// Only the resource's key is exported, not the resource itself. When defaults are
			// omitted, a null resource leaves SharedResourceKey out of the model.
			if (_emitDefaults || (sharedResourceLock.SharedResource != null && IsNotEquivalentText(sharedResourceLock.SharedResource.Key, _defaultSharedResource.Key)))
				sharedResourceLockModel.SharedResourceKey = sharedResourceLock.SharedResource?.Key;

			// The expression object is assigned directly rather than converted through the
			// Expression overload.
			if (_emitDefaults || sharedResourceLock.Expression != _defaultSharedResourceLock.Expression)
				sharedResourceLockModel.Expression = sharedResourceLock.Expression;

			return sharedResourceLockModel;
		}
	}
}
