/*
 * Converts variable prompts, permission assignments and access control list entries into
 * ExpandoObject models for export, leaving out each optional value that equals the one on a newly
 * constructed instance unless _emitDefaults is set. The default instances are created on first use
 * and cached in fields, so every later call compares against the same objects. The ACL entry
 * conversion calls the permission assignment conversion for each of its permissions. The prompt
 * conversion calls another ToDynamicModel overload for each of its validation expressions.
 */
using System;
using System.Dynamic;
using System.Linq;

using Continua.Common.Enums;
using Continua.Common.Expressions;
using Continua.Common.Membership;
using Continua.Common.SharedResources;
using Continua.Core.Entities;
using Continua.Membership;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Metrics;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Extensions;
using Continua.StateMachine;

using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Continua.Modules.Builds.ImportExport.Export
{
    public partial class ExportModelConverter
    {
        private dynamic ToDynamicModel(VariablePrompt variablePrompt)
        {
            dynamic promptModel = new ExpandoObject();

            // Built once and reused. A value is written only when it differs from this instance's
            // value. For example, if a new VariablePrompt had Required false, a required prompt
            // would export Required and an optional one would omit it.
            if (_defaultVariablePrompt == null)
            {
                _defaultVariablePrompt = new VariablePrompt();
            }

            if (_emitDefaults || variablePrompt.DisplayOrder != _defaultVariablePrompt.DisplayOrder)
            {
                promptModel.DisplayOrder = variablePrompt.DisplayOrder;
            }

            if (_emitDefaults || variablePrompt.PromptType != _defaultVariablePrompt.PromptType)
            {
                promptModel.PromptType = variablePrompt.PromptType;
            }

            // Option lists are not compared with the default prompt. They are written whenever the
            // IsNullOrEmpty extension reports them as having content.
            if (_emitDefaults || !variablePrompt.OptionListValues.IsNullOrEmpty(true))
            {
                promptModel.OptionListValues = variablePrompt.OptionListValues;
            }
            
            if (_emitDefaults || !variablePrompt.OptionListLabels.IsNullOrEmpty(true))
            {
                promptModel.OptionListLabels = variablePrompt.OptionListLabels;
            }

            // Always written, even when defaults are suppressed. The null-conditional gives a null
            // key when the prompt has no linked variable.
            promptModel.VariableKey = variablePrompt.Variable?.Key;

            if (_emitDefaults || variablePrompt.Required != _defaultVariablePrompt.Required)
            {
                promptModel.Required = variablePrompt.Required;
            }

            if (_emitDefaults || variablePrompt.ExpandExpressionsInOptions !=
                _defaultVariablePrompt.ExpandExpressionsInOptions)
            {
                promptModel.ExpandExpressionsInOptions = variablePrompt.ExpandExpressionsInOptions;
            }

            if (_emitDefaults || variablePrompt.ReadOnlyOnPromotion !=
                _defaultVariablePrompt.ReadOnlyOnPromotion)
            {
                promptModel.ReadOnlyOnPromotion = variablePrompt.ReadOnlyOnPromotion;
            }

            if (_emitDefaults || variablePrompt.ReadOnly != _defaultVariablePrompt.ReadOnly)
            {
                promptModel.ReadOnly = variablePrompt.ReadOnly;
            }

            if (_emitDefaults || !variablePrompt.ValidationExpressions.IsNullOrEmpty(false))
            {
                // Each expression goes through its own overload, and any null results are dropped
                // from the list.
                promptModel.ValidationExpressions =
                    variablePrompt.ValidationExpressions.Select(x => ToDynamicModel(x)).Where(x => x != null)
                        .ToList();
            }

            return promptModel;
        }

        private dynamic ToDynamicModel(PermissionAssignment permissionAssignment)
        {
            dynamic assignmentModel = new ExpandoObject();

            // Cached the same way as the default prompt, so AssignmentType is compared against one
            // shared instance.
            if (_defaultPermissionAssignment == null)
            {
                _defaultPermissionAssignment = new PermissionAssignment();
            }

            // Permission identifies the assignment, so it is emitted unconditionally. Only
            // AssignmentType is subject to default suppression.
            assignmentModel.Permission = permissionAssignment.Permission;

            if (_emitDefaults || permissionAssignment.AssignmentType != _defaultPermissionAssignment.AssignmentType)
            {
                assignmentModel.AssignmentType = permissionAssignment.AssignmentType;
            }

            return assignmentModel;
        }

        private dynamic ToDynamicModel(AccessControlListEntry aclEntry)
        {
            dynamic aclEntryModel = new ExpandoObject();

            // The entity is checked as a Group first and then as a User. Type records which one
            // matched so both kinds can be told apart by name.
            Group group = aclEntry.Entity as Group;
            if (group != null)
            {
                aclEntryModel.Type = "Group";
                aclEntryModel.Name = group.Name;
            }
            else
            {
                User user = aclEntry.Entity as User;
                // An entity that is neither a Group nor a User yields an empty model with no Type,
                // Name, Permissions or Roles.
                if (user == null) return aclEntryModel;
                aclEntryModel.Type = "User";
                aclEntryModel.Name = user.Name;
            }

            if (_emitDefaults || !aclEntry.Permissions.IsNullOrEmpty(false))
            {
                // Sorting by Permission gives a stable exported order, whatever order the
                // assignments are stored in.
                aclEntryModel.Permissions =
                    aclEntry.Permissions.OrderBy(p=>p.Permission).Select(x=> ToDynamicModel(x)).Where(x => x != null).ToList();
            }

            if (_emitDefaults || !aclEntry.Roles.IsNullOrEmpty(false))
            {
                // Roles are exported by name only, not as nested models.
                aclEntryModel.Roles = aclEntry.Roles.Select(x => x.Name).ToList();
            }

            return aclEntryModel;
        }
    }
}
