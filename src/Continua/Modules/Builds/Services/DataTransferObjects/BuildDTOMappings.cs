/*
 * Registers, in one static Configure call, the delegates that copy build-module entities field by
 * field into transfer objects, and for many pairs copy edited values back. The entities covered
 * include configurations, stages, builds, repositories, triggers, event handlers, agents,
 * changesets, cleanup policies, unit tests and rules. Each delegate is handed to Mapping<TSource,
 * TTarget>.Configure, and many of them call Mapping<…>.Map for nested members. Those nested calls
 * sit inside the lambdas, so they only run when a mapping is used, and the registration order
 * inside Configure does not matter. Configure must have run before any of these pairs is mapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API;
using Continua.API.PlugIns;
using Continua.Common;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.Comments;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Plugins.DTO;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.EventHandlers.Entities;
using Continua.Modules.Builds.Metrics;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Shared.Expressions;
using Continua.Modules.Configurations;
using Continua.Modules.Builds.BuildUI;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Triggers;
using Continua.Modules.Builds.UnitTests;

namespace Continua.Modules.Builds.Services.DataTransferObjects
{
    public static class BuildDTOMappings
    {
        /// <summary>
        /// Only registers the delegates below; no entity is read or mapped during the call itself.
        /// </summary>
        public static void Configure()
        {
            // Full configuration view: the scalar settings plus nested statistics, project,
            // conditions, repositories, live triggers, report definitions, and variables with
            // their prompt settings. Version carries NextBuildNumber, and the
            // ConfigurationDTO→Configuration mapping below writes Version back into
            // NextBuildNumber.
            Mapping<Configuration, ConfigurationDTO>.Configure((c, dto) =>
            {
                dto.Id = c.Id;
                dto.Name = c.Name;
                dto.Description = c.Description;
                dto.VersionFormat = c.VersionFormat;
                dto.Statistics = Mapping<ConfigurationStatistics, ConfigurationStatisticsDTO>.Map(c.Statistics);
                dto.Project = Mapping<Project, SecurableEntityDTO>.Map(c.Project);
                dto.Version = c.NextBuildNumber;
                dto.Conditions = Mapping<ConfigurationCondition, ConfigurationConditionDTO>.Map(c.Conditions);
                // Repositories are reduced to EntityDTO, whose TypeId depends on each repository's
                // plug-in (see the Repository→EntityDTO mapping further down).
                dto.Repositories = Mapping<Repository, EntityDTO>.Map(c.Repositories).ToList();
                // Archived triggers are filtered out, so they never appear in this view.
                dto.Triggers = Mapping<Trigger, TriggerDTO>.Map(c.Triggers.Where(x => !x.Archived));
                // Archived report definitions are dropped, and the rest are ordered by RunOrder
                // with Created breaking ties. For example, RunOrder values 1, 1 and 2 list the two
                // RunOrder-1 definitions oldest first, then the RunOrder-2 one.
                dto.BuildReportDefinitions = Mapping<BuildReportDefinition, BuildReportDefinitionDTO>.Map(
                    c.BuildReportDefinitions.Where(x => !x.Archived).OrderBy(r => r.RunOrder).ThenBy(r => r.Created));

                // Each variable in the configuration's namespace gets one
                // ConfigurationVariableDTO, and prompt settings are layered on only for variables
                // that have a prompt.
                var vars = new List<ConfigurationVariableDTO>();
                foreach (var variable in c.VariableNamespace.Variables)
                {
                    var configVar = new ConfigurationVariableDTO();
                    // The base variable fields are mapped straight into the
                    // ConfigurationVariableDTO instance, so the prompt fields set below sit on top
                    // of them.
                    Mapping<Continua.Shared.Variables.Variable, Continua.Variables.Common.DataTransferObjects.VariableDTO>.Map(variable, configVar);
                    // Prompts are matched by variable Id. If several prompts name the same
                    // variable, only the first one found is used, and a variable with no prompt
                    // keeps the DTO's default prompt settings.
                    var variablePrompt = c.VariablePrompts.FirstOrDefault(x => x.Variable.Id == variable.Id);
                    if (variablePrompt != null)
                    {
                        configVar.PromptType = variablePrompt.PromptType;
                        configVar.OptionListValues = variablePrompt.OptionListValues;
                        configVar.OptionListLabels = variablePrompt.OptionListLabels;
                        configVar.DisplayOrder = variablePrompt.DisplayOrder;
                        configVar.Required = variablePrompt.Required;
                        configVar.ReadOnlyOnPromotion = variablePrompt.ReadOnlyOnPromotion;
                        configVar.ReadOnly = variablePrompt.ReadOnly;
                        configVar.ExpandExpressionsInOptions = variablePrompt.ExpandExpressionsInOptions;
                        // The list is emptied before it is filled, so it ends up holding exactly
                        // this prompt's validation expressions and nothing left over from the base
                        // mapping.
                        configVar.ValidationExpressions.Clear();
                        // ToList takes a snapshot of the prompt's expressions before the loop
                        // walks them.
                        foreach (var validationExpression in variablePrompt.ValidationExpressions.ToList())
                        {
                            var validationExpressionDto = new VariablePromptValidationExpressionDTO(
                                validationExpression.Id,
                                validationExpression.Message,
                                validationExpression.Expression,
                                validationExpression.Operator);
                            configVar.ValidationExpressions.Add(validationExpressionDto);
                        }
                    }
                    vars.Add(configVar);
                }
                // Variables are sorted by Name with the default string comparer, whatever their
                // order in the namespace.
                dto.Variables = vars.OrderBy(x => x.Name).ToList();
                dto.Enabled = c.Enabled;
                dto.EnableQueueBuildButton = c.EnableQueueBuildButton;
                dto.EnableQuickStartBuildButton = c.EnableQuickStartBuildButton;
                dto.EnableRequeueBuildButton = c.EnableRequeueBuildButton;
                dto.DecrementBuildNumberOnDiscard = c.DecrementBuildNumberOnDiscard;
                dto.DailyBuildNumberResetNumber = c.DailyBuildNumberResetNumber;
                dto.DefaultChangesetAssociation = c.DefaultChangesetAssociation;
                dto.DefaultForceRepositoryCheck = c.DefaultForceRepositoryCheck;
                dto.DefaultAccumulateChanges = c.DefaultAccumulateChanges;
                // VariableNamespace is dereferenced here and in the loop above, so a configuration
                // must have a namespace to be mapped.
                dto.VariableNamespaceId = c.VariableNamespace.Id;
            });

            // Lighter configuration view with the same scalar settings as ConfigurationDTO. It
            // reads no statistics, conditions, repositories, triggers, reports or variables.
            Mapping<Configuration, ConfigurationDetailsDTO>.Configure((c, dto) =>
            {
                dto.Id = c.Id;
                dto.Name = c.Name;
                dto.Description = c.Description;
                dto.VersionFormat = c.VersionFormat;
                dto.Project = Mapping<Project, SecurableEntityDTO>.Map(c.Project);
                dto.Version = c.NextBuildNumber;
                dto.Enabled = c.Enabled;
                dto.EnableQueueBuildButton = c.EnableQueueBuildButton;
                dto.EnableQuickStartBuildButton = c.EnableQuickStartBuildButton;
                dto.EnableRequeueBuildButton = c.EnableRequeueBuildButton;
                dto.DecrementBuildNumberOnDiscard = c.DecrementBuildNumberOnDiscard;
                dto.DailyBuildNumberResetNumber = c.DailyBuildNumberResetNumber;
                dto.DefaultChangesetAssociation = c.DefaultChangesetAssociation;
                dto.DefaultForceRepositoryCheck = c.DefaultForceRepositoryCheck;
                dto.DefaultAccumulateChanges = c.DefaultAccumulateChanges;
            });

            // Export view: identity, enabled flag, and each repository with the scope it is
            // defined at.
            Mapping<Configuration, ConfigurationExportDetailsDTO>.Configure((c, dto) =>
            {
                dto.Id = c.Id;
                dto.Name = c.Name;
                dto.Enabled = c.Enabled;
                dto.Repositories = Mapping<Repository, RepositoryScopeDTO>.Map(c.Repositories);
            });

            // List summary: identity, button flags, description, project and statistics, without
            // the scalar build-number settings.
            Mapping<Configuration, ConfigurationSummaryDTO>.Configure((c, dto) =>
            {
                dto.Id = c.Id;
                dto.Name = c.Name;
                dto.Enabled = c.Enabled;
                dto.EnableQueueBuildButton = c.EnableQueueBuildButton;
                dto.EnableQuickStartBuildButton = c.EnableQuickStartBuildButton;
                dto.EnableRequeueBuildButton = c.EnableRequeueBuildButton;
                dto.Description = c.Description;
                dto.Project = Mapping<Project, SecurableEntityDTO>.Map(c.Project);
                dto.Statistics = Mapping<ConfigurationStatistics, ConfigurationStatisticsDTO>.Map(c.Statistics);
            });

            // ViewableConfig already holds the project fields flattened, so the project EntityDTO
            // is built from them directly instead of by mapping a Project. Name comes from
            // ConfigurationName.
            Mapping<Continua.Modules.Configurations.ViewableConfig, ViewableConfigDTO>.Configure((c, dto) =>
            {
                dto.Id = c.Id;
                dto.Name = c.ConfigurationName;
                dto.SortCode = c.ConfigurationSortCode;
                dto.Enabled = c.Enabled;
                dto.Project = new EntityDTO { Id = c.ProjectId, Name = c.ProjectName, Slug = c.SlugName, SortCode = c.ProjectSortCode };
            });

            // Writes edited settings back onto an existing configuration. Only scalar settings
            // move; the entity's conditions, repositories, triggers, report definitions and
            // variables are left as they are.
            Mapping<ConfigurationDTO, Configuration>.Configure((dto, c) =>
            {
                c.Name = dto.Name;
                c.Description = dto.Description;
                c.VersionFormat = dto.VersionFormat;
                c.NextBuildNumber = dto.Version;
                // Enabled is nullable on the DTO. Null leaves the configuration's current state
                // unchanged, while true or false overwrites it.
                if (dto.Enabled.HasValue)
                    c.Enabled = dto.Enabled.Value;
                c.EnableQueueBuildButton = dto.EnableQueueBuildButton;
                c.EnableQuickStartBuildButton = dto.EnableQuickStartBuildButton;
                c.EnableRequeueBuildButton = dto.EnableRequeueBuildButton;
                c.DecrementBuildNumberOnDiscard = dto.DecrementBuildNumberOnDiscard;
                c.DailyBuildNumberResetNumber = dto.DailyBuildNumberResetNumber;
                c.DefaultChangesetAssociation = dto.DefaultChangesetAssociation;
                c.DefaultForceRepositoryCheck = dto.DefaultForceRepositoryCheck;
                c.DefaultAccumulateChanges = dto.DefaultAccumulateChanges;
            });

            // Same write-back as for ConfigurationDTO, including the nullable Enabled rule, but
            // sourced from the lighter details DTO.
            Mapping<ConfigurationDetailsDTO, Configuration>.Configure((dto, c) =>
            {
                c.Name = dto.Name;
                c.Description = dto.Description;
                c.VersionFormat = dto.VersionFormat;
                c.NextBuildNumber = dto.Version;
                if (dto.Enabled.HasValue)
                    c.Enabled = dto.Enabled.Value;
                c.EnableQueueBuildButton = dto.EnableQueueBuildButton;
                c.EnableQuickStartBuildButton = dto.EnableQuickStartBuildButton;
                c.EnableRequeueBuildButton = dto.EnableRequeueBuildButton;
                c.DecrementBuildNumberOnDiscard = dto.DecrementBuildNumberOnDiscard;
                c.DailyBuildNumberResetNumber = dto.DailyBuildNumberResetNumber;
                c.DefaultChangesetAssociation = dto.DefaultChangesetAssociation;
                c.DefaultForceRepositoryCheck = dto.DefaultForceRepositoryCheck;
                c.DefaultAccumulateChanges = dto.DefaultAccumulateChanges;
            });

            // Reference form of a configuration. Slug is taken from the owning project, so Project
            // must not be null here. TypeId 2001 is the same value used by the other configuration
            // reference forms below.
            Mapping<Configuration, EntityDTO>.Configure((c, dto) =>
                {
                    dto.Id = c.Id;
                    dto.Name = c.Name;
                    dto.Slug = c.Project.Slug;
                    dto.TypeId = 2001;
                }
            );

            // Unlike the EntityDTO form, this one accepts a configuration with no project: Project
            // simply stays unset.
            Mapping<Configuration, EntityWithProjectDTO>.Configure((c, dto) =>
            {
                dto.Id = c.Id;
                dto.Name = c.Name;
                if (c.Project != null)
                    dto.Project = new EntityDTO { Id = c.Project.Id, Name = c.Project.Name, Slug = c.Project.Slug };
                dto.TypeId = 2001;
            }
            );

            // Project is read for Slug before it is mapped, so a missing project fails here just
            // as in the EntityDTO form.
            Mapping<Configuration, SecurableEntityWithProjectDTO>.Configure((c, dto) =>
                {
                    dto.Id = c.Id;
                    dto.Name = c.Name;
                    dto.Slug = c.Project.Slug;
                    dto.TypeId = 2001;
                    dto.Project = Mapping<Project, SecurableEntityDTO>.Map(c.Project);
                }
            );

            // Same fields as the EntityDTO form, typed as SecurableEntityDTO; it likewise needs a
            // non-null Project for Slug.
            Mapping<Configuration, SecurableEntityDTO>.Configure((c, dto) =>
                {
                    dto.Id = c.Id;
                    dto.Name = c.Name;
                    dto.Slug = c.Project.Slug;
                    dto.TypeId = 2001;
                }
            );

            Mapping<ConfigurationStatistics, ConfigurationStatisticsDTO>.Configure((s, dto) =>
                                                                                       {
                                                                                           dto.Total = s.Total;
                                                                                           dto.Completed = s.Completed;
                                                                                           dto.Failure = s.Failure;
                                                                                           dto.FailStreak = s.FailStreak;
                                                                                           dto.Success = s.Success;
                                                                                       });

            // Expressions and SharedResourceLocks are appended with AddRange and no Clear first,
            // so this expects a DTO whose lists start empty. A reused DTO would accumulate
            // entries.
            Mapping<ConfigurationCondition, ConfigurationConditionDTO>.Configure((c, dto) =>
                                                                                     {
                                                                                         dto.Id = c.Id;
                                                                                         dto.Behaviour = c.Behaviour;
                                                                                         dto.AppliedTo = c.AppliedTo;
                                                                                         dto.ExpressionLogic = c.ExpressionLogic;
                                                                                         dto.Expressions.AddRange(Mapping<Expression, ExpressionDTO>.Map(c.Expressions));
                                                                                         dto.Type = c.Type;
                                                                                         dto.Enabled = c.Enabled;
                                                                                         dto.HoldSharedResourceLocksWhileWaitingPromotion = c.HoldSharedResourceLocksWhileWaitingPromotion;
                                                                                         dto.CleanupBuildOnDiscard = c.CleanupBuildOnDiscard;
                                                                                         dto.SharedResourceLocks.AddRange(Mapping<SharedResourceLock, SharedResourceLockDTO>.Map(c.SharedResourceLocks));
                                                                                     }

                );

            // Write-back replaces the condition's expressions wholesale (Clear, then AddRange).
            // Shared resource locks and Id are not written back by this mapping and stay as the
            // entity has them.
            Mapping<ConfigurationConditionDTO, ConfigurationCondition>.Configure(
                (dto, c) =>
                    {
                        c.Behaviour = dto.Behaviour;
                        c.AppliedTo = dto.AppliedTo;
                        c.ExpressionLogic = dto.ExpressionLogic;
                        c.Expressions.Clear();
                        c.Expressions.AddRange(Mapping<ExpressionDTO, Expression>.Map(dto.Expressions));
                        c.Type = dto.Type;
                        c.Enabled = dto.Enabled;
                        c.HoldSharedResourceLocksWhileWaitingPromotion = dto.HoldSharedResourceLocksWhileWaitingPromotion;
                        c.CleanupBuildOnDiscard = dto.CleanupBuildOnDiscard;
                    }
                );

            // A lock points either at one item of a shared resource or at a whole resource with an
            // expression. Label is the item's label when an item is set, otherwise the lock's
            // Expression.
            Mapping<SharedResourceLock, SharedResourceLockDTO>.Configure(
                (srl, dto) =>
                    {
                        dto.Id = srl.Id;
                        dto.LockType = srl.LockType;
                        dto.NumberRequired = srl.NumberRequired;
                        dto.Operation = srl.Operation;
                        dto.Label = srl.SharedResourceItem == null ? srl.Expression : srl.SharedResourceItem.Label;

                        // The resource comes through the item when there is one, otherwise from
                        // the lock itself. If neither is set, every SharedResource field on the
                        // DTO keeps its default.
                        var sr = srl.SharedResourceItem != null ? srl.SharedResourceItem.SharedResource : srl.SharedResource;
                        if (sr != null)
                        {
                            dto.SharedResourceId = sr.Id;
                            dto.SharedResourceFullName = sr.FullNameWithType;
                            dto.SharedResourceFullNameWithType = sr.FullNameWithType;
                            // The type is shown as the enum member's name passed through
                            // DeCamelCase, not as the raw value.
                            dto.SharedResourceType = Enum.GetName(typeof(Continua.Common.SharedResources.SharedResourceType), sr.Type).DeCamelCase();
                            // LabelCount counts every item of the resource, not only the one this
                            // lock points at.
                            dto.SharedResourceLabelCount = sr.Items.Count;
                        }
                    });

            // Stage definition editor view. Every expression list and the lock list is cleared
            // before being filled, so mapping into a reused DTO does not double the entries.
            Mapping<StageDefinition, StageDefinitionDTO>.Configure((s, dto) =>
            {
                dto.Name = s.Name;

                dto.Description = s.Description;
                dto.Id = s.Id;
                dto.StageOrder = s.StageOrder;
                dto.AutomaticallyTimeoutStagePromotion = s.AutomaticallyTimeoutStagePromotion;
                dto.AutomaticTimeoutStagePromotionDuration = s.AutomaticTimeoutStagePromotionDuration;
                // StageEditId falls back to the stage's own Id when it is Guid.Empty, so the DTO
                // carries a non-empty edit id as long as Id is set.
                dto.StageEditId = s.StageEditId == Guid.Empty ? s.Id : s.StageEditId;
                dto.WorkspaceRules = s.WorkspaceRules;
                dto.WorkspaceRepositoryRules = s.WorkspaceRepositoryRules;
                dto.ArtifactRules = s.ArtifactRules;
                dto.LogWorkspaceFiles = s.LogWorkspaceFiles;
                dto.LogRepositoryFiles = s.LogRepositoryFiles;
                dto.LogArtifactFiles = s.LogArtifactFiles;
                dto.RegisterArtifactsForResults = s.RegisterArtifactsForResults;
                dto.ReversePriorityOrder = s.ReversePriorityOrder;
                dto.PriorityOverridesCapacity = s.PriorityOverridesCapacity;
                dto.AutomaticallyPromote = s.AutomaticallyPromote;
                dto.Enabled = s.Enabled;
                dto.RequeueEnabled = s.RequeueEnabled;
                dto.SkipConditionsLogic = s.SkipConditionsLogic;
                dto.PromoteConditionsLogic = s.PromoteConditionsLogic;
                dto.GateConditionsLogic = s.GateConditionsLogic;
                dto.GateConditions.Clear();
                dto.GateConditions.AddRange(Mapping<Expression, ExpressionDTO>.Map(s.GateConditions));
                dto.AgentRequirements.Clear();
                dto.AgentRequirements.AddRange(Mapping<Expression, ExpressionDTO>.Map(s.AgentRequirements));
                dto.AgentPriorityExpression = s.AgentPriorityExpression;
                dto.PromoteConditions.Clear();
                dto.PromoteConditions.AddRange(Mapping<Expression, ExpressionDTO>.Map(s.PromoteConditions));
                dto.SkipConditions.Clear();
                dto.SkipConditions.AddRange(Mapping<Expression, ExpressionDTO>.Map(s.SkipConditions));
                dto.SharedResourceLocks.Clear();
                dto.SharedResourceLocks.AddRange(Mapping<SharedResourceLock, SharedResourceLockDTO>.Map(s.SharedResourceLocks));

                // Null or empty Actions become an empty string on the DTO, never null.
                if (String.IsNullOrEmpty(s.Actions))
                {
                    dto.Actions = string.Empty;
                }
                else
                {
                    try
                    {
                        // Actions is deserialized and serialized again, so the DTO holds the form
                        // ActionSerializer produces now. That text can differ from the stored
                        // string.
                        dto.Actions = ActionSerializer.Serialize(ActionSerializer.Deserialize(s.Actions));
                    }
                    catch
                    {
                        // Any exception from the round trip falls back to the stored text as it
                        // is. The failure is logged with the stage name instead of aborting the
                        // whole mapping.
                        dto.Actions = s.Actions;
                        Log.Write.Error("Actions", "Couldn't apply redirects for actions in stage {0}.", s.Name);
                    }
                }
            });

            // Write-back from the editor DTO touches only the name, the description and the
            // promotion timeout pair. Every other stage setting on the entity is left unchanged by
            // this mapping.
            Mapping<StageDefinitionDTO, StageDefinition>.Configure((dto, s) =>
            {
                s.Name = dto.Name;
                s.Description = dto.Description;
                s.AutomaticTimeoutStagePromotionDuration = dto.AutomaticTimeoutStagePromotionDuration;
                s.AutomaticallyTimeoutStagePromotion = dto.AutomaticallyTimeoutStagePromotion;
            });

            // Reference form of a stage definition. Slug holds the stage order as text (StageOrder
            // 3 gives Slug "3"), and TypeId is 2003.
            Mapping<StageDefinition, EntityDTO>.Configure((s, dto) =>
            {
                dto.Id = s.Id;
                dto.Name = s.Name;
                dto.Slug = s.StageOrder.ToString();
                dto.TypeId = 2003;
            });

            // The full build mapping is handed off whole to BuildMapper.Map, with the same source
            // and target.
            Mapping<Build, BuildDTO>.Configure((build, buildDto) => BuildMapper.Map(build, buildDto));

            Mapping<BuildTag, BuildTagDTO>.Configure((bt, dto) =>
            {
                dto.Name = bt.Name;
                // Type is sent as the enum member's name rather than its number. The summary
                // mappings below build BuildTagDTO directly from a stored type string instead.
                dto.Type = Enum.GetName(typeof(BuildTagType), bt.Type);
            });

            Mapping<BuildStatus, BuildStatusDTO>.Configure((s, dto) =>
            {
                dto.Id = s.Id;
                dto.Date = s.Date;
                dto.State = s.State;
                dto.Message = s.Message;
            });

            // The service sets CommentCount from the build.
            Mapping<Comment, CommentDTO>.Configure((c, dto) =>
            {
                // Both the author and the last editor are reduced to EntityDTO, whose Name is the
                // user's full name.
                dto.Hash = c.Hash;
                dto.User = Mapping<User, EntityDTO>.Map(c.User);
                dto.PostDate = c.PostDate;
                dto.LastEditedDate = c.LastEditedDate;
                dto.LastEditedBy = Mapping<User, EntityDTO>.Map(c.LastEditedBy);
                dto.Message = c.Message;
            });

            // Builds a BuildDTO from a flattened summary row rather than a Build entity. Names,
            // the first tag and the starter arrive as separate columns and are assembled here.
            Mapping<BuildSummary, BuildDTO>.Configure((b, dto) =>
            {
                dto.Id = b.Id;
                dto.BuildNumber = b.BuildNumber;
                dto.Version = b.Version;
                dto.Started = b.Started;
                dto.Created = b.Created;
                dto.Finished = b.Finished;
                dto.TimeOnQueue = b.TimeOnQueue;
                dto.Configuration = new SecurableEntityDTO { Id = b.ConfigurationId, Name = b.ConfigurationName };
                dto.Pinned = b.Pinned;
                // Pin user name: a blank or whitespace-only last name gives the first name alone;
                // otherwise the two are joined by a space. For example, "A" and "B" give "A B",
                // while "A" and "" give "A".
                if (b.PinUserId.HasValue)
                {
                    var fullName = string.IsNullOrWhiteSpace(b.PinLastName) ? b.PinFirstName : b.PinFirstName + " " + b.PinLastName;
                    dto.PinUser = new EntityDTO(b.PinUserId.Value, fullName);
                }
                dto.PinComment = b.PinComment;
                // Only the first tag travels in the summary, with type "User" when none is stored.
                // TagCount reports the full number, so Tags can hold one entry while TagCount is
                // larger.
                if (b.FirstTagName != null)
                {
                    var tagDto = new BuildTagDTO(b.FirstTagName, b.FirstTagType ?? "User");
                    dto.Tags.Add(tagDto);
                }
                // TagCount falls back to 0 when TotalTags is null.
                dto.TagCount = 0;
                if (b.TotalTags != null)
                    dto.TagCount = b.TotalTags.Value;
                dto.ChangesetCount = b.ChangesetCount;
                dto.ArtifactCount = b.ArtifactCount;
                dto.SummaryState = b.SummaryState;
                // Branches arrives as a JSON string and is deserialized into a list of
                // BranchesForBuild.
                dto.Branches = ObjectToJson.FromJson<IList<BranchesForBuild>>(b.Branches);
                dto.State = b.BuildState;
                // StartedBy gets only a FullName, built with the same blank-last-name rule as the
                // pin user.
                dto.StartedBy = new UserInformationDTO { FullName = string.IsNullOrWhiteSpace(b.LastName) ? b.FirstName : b.FirstName + " " + b.LastName };
                // StartedByTrigger is set only for a non-empty trigger name; otherwise the DTO's
                // default stays.
                if (!string.IsNullOrEmpty(b.TriggerName))
                    dto.StartedByTrigger = b.TriggerName;

                // Build the stage history for this build summary
                var stages = new List<StageDTO>();
                // Stages form a chain: start at the stage flagged IsFirst and follow NextStageId.
                // With no IsFirst stage the list stays empty. The chain has to end in a stage
                // whose NextStageId matches no stage, or the loop does not exit.
                var nextStageView = b.Stages.FirstOrDefault(x => x.IsFirst);
                var currentStageOrder = 0;
                // Example: chain A(RequeueCount 0) → B(0) → B'(1) → C(0). A is kept because the
                // next stage, B, has 0. B is dropped because the next one, B', is a requeue. B' is
                // kept, and C is kept as the last stage. The result is A, B', C with Order 0, 1,
                // 2.
                while (nextStageView != null)
                {
                    // The current stage is mapped first. nextStageView then moves on, and the test
                    // below looks at that following stage, not the one just mapped.
                    var stageDto = Mapping<StageView, StageDTO>.Map(nextStageView);
                    nextStageView = b.Stages.FirstOrDefault(x => x.Id == nextStageView.NextStageId);

                    // Don't show null (eg skipped) stages, and don't show stages that have been requeued.
                    // Requeued stages will hold the details of all requeues, so the one we want to show is the current one.
                    if (nextStageView == null || nextStageView.RequeueCount < 1)
                    {
                        stageDto.Order = currentStageOrder++; //nextStageView is now the next stage, so stageDto.Order should refer to the previous stage and so be used before incrementing the stage counter
                        stages.Add(stageDto);
                    }
                }
                // Order values run consecutively from 0 over the kept stages only, so dropped
                // stages leave no gaps.
                dto.Stages = stages;
                dto.QuietPeriodExpiry = b.QuietPeriodExpiry;
            });

            // Same assembly as the BuildSummary mapping, but from a history row. Here PinUser is
            // mapped from a User object, and StartedBy always joins first and last name with a
            // space.
            Mapping<BuildSummaryHistory, BuildDTO>.Configure((b, dto) =>
            {
                dto.Id = b.Id;
                dto.Version = b.Version;
                dto.BuildNumber = b.BuildNumber;
                dto.Started = b.Started;
                dto.Created = b.Created;
                dto.Finished = b.Finished;
                dto.TimeOnQueue = b.TimeOnQueue;
                dto.Configuration = new SecurableEntityDTO {Id = b.ConfigurationId, Name = b.ConfigurationName};
                dto.Pinned = b.Pinned;
                // PinUser goes through User→EntityDTO, so its Name is the user's FullName.
                dto.PinUser = Mapping<User, EntityDTO>.Map(b.PinUser);
                dto.PinComment = b.PinComment;
                if (b.FirstTagName != null)
                {
                    var tagDto = new BuildTagDTO(b.FirstTagName, b.FirstTagType ?? "User");
                    dto.Tags.Add(tagDto);
                }
                dto.TagCount = 0;
                if (b.TotalTags != null)
                    dto.TagCount = b.TotalTags.Value;
                dto.ChangesetCount = b.ChangesetCount;
                dto.ArtifactCount = b.ArtifactCount;
                dto.SummaryState = b.SummaryState;
                dto.Branches = ObjectToJson.FromJson<IList<BranchesForBuild>>(b.Branches);
                dto.State = b.BuildState;
                dto.StartedBy = new UserInformationDTO {FullName = b.FirstName + " " + b.LastName};
                if (!string.IsNullOrEmpty(b.TriggerName))
                    dto.StartedByTrigger = b.TriggerName;

                // Build the stage history for this build summary
                var stages = new List<StageDTO>();
                // Same chain walk and requeue filtering as in the BuildSummary mapping above.
                var nextStageView = b.Stages.FirstOrDefault(x => x.IsFirst);
                var currentStageOrder = 0;
                while (nextStageView != null)
                {
                    var stageDto = Mapping<StageView, StageDTO>.Map(nextStageView);
                    nextStageView = b.Stages.FirstOrDefault(x => x.Id == nextStageView.NextStageId);

                    // Don't show null (eg skipped) stages, and don't show stages that have been requeued.
                    // Requeued stages will hold the details of all requeues, so the one we want to show is the current one.
                    if (nextStageView == null || nextStageView.RequeueCount < 1)
                    {
                        stageDto.Order = currentStageOrder++; //nextStageView is now the next stage, so stageDto.Order should refer to the previous stage and so be used before incrementing the stage counter
                        stages.Add(stageDto);
                    }
                }
                dto.Stages = stages;
                dto.QuietPeriodExpiry = b.QuietPeriodExpiry;
            });

            // Ordering by RunOrder and Created is left to the caller, as the ConfigurationDTO
            // mapping does it.
            Mapping<BuildReportDefinition, BuildReportDefinitionDTO>.Configure((b, dto) =>
            {
                dto.Id = b.Id;
                dto.Name = b.Name;
                dto.Description = b.Description;
                dto.Filename = b.Filename;
                dto.Archived = b.Archived;
                dto.Enabled = b.Enabled;
                dto.RunOrder = b.RunOrder;
                // A report definition without a creation time is given
                // Continua.Shared.Constants.Constants.MinSqlDateTimeUtc. These definitions then sort first
                // when ordered by Created.
                dto.Created = b.Created ?? Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
                dto.IncludeFiles = b.IncludeFiles;
            });

            // Write-back copies Id as well as the editable fields. Created is not written back, so
            // the entity keeps its own creation time.
            Mapping<BuildReportDefinitionDTO, BuildReportDefinition>.Configure((dto, b) =>
            {
                b.Id = dto.Id;
                b.Name = dto.Name;
                b.Description = dto.Description;
                b.Filename = dto.Filename;
                b.Archived = dto.Archived;
                b.Enabled = dto.Enabled;
                b.RunOrder = dto.RunOrder;
                b.IncludeFiles = dto.IncludeFiles;
            });

            Mapping<Artifact, ArtifactDTO>.Configure((a, dto) =>
            {
                dto.Id = a.Id;
                dto.FileName = a.FileName;
                dto.FileSize = a.FileSize;
                dto.Hash = a.Hash;
                dto.RelativePath = a.RelativePath;
                dto.Created = a.Created;
                dto.Deleted = a.Deleted;
                dto.ViewerType = a.ViewerType;
                // Metadata is stored as a JSON string and deserialized into a string dictionary
                // for the DTO.
                dto.Metadata = ObjectToJson.FromJson<IDictionary<string, string>>(a.MetaData);
            });

            // Slim artifact form without hash, deletion flag, viewer type or metadata.
            Mapping<Artifact, BuildArtifactDTO>.Configure((a, dto) =>
            {
                dto.Id = a.Id;
                dto.FileName = a.FileName;
                dto.FileSize = a.FileSize;
                dto.RelativePath = a.RelativePath;
                dto.Created = a.Created;
            });

            // MetricTotal maps both ways field for field. BuildsMetric shares the same DTO, so
            // both kinds of metric look alike to callers.
            Mapping<MetricTotal, MetricTotalDTO>.Configure((m, dto) =>
            {
                dto.Category = m.Category;
                dto.Name = m.Name;
                dto.Value = m.Value;
                dto.Type = m.Type;
            });

            Mapping<MetricTotalDTO, MetricTotal>.Configure((dto, m) =>
            {
                m.Category = dto.Category;
                m.Name = dto.Name;
                m.Value = dto.Value;
                m.Type = dto.Type;
            });

            Mapping<BuildsMetric, MetricTotalDTO>.Configure((m, dto) =>
            {
                dto.Category = m.Category;
                dto.Name = m.Name;
                dto.Value = m.Value;
                dto.Type = m.Type;
            });

            // The next three mappings copy history, duration and unit-test trend points unchanged.
            Mapping<BuildHistoryItem, BuildHistoryItemDTO>.Configure((m, dto) =>
            {
                dto.Entry = m.Entry;
                dto.Failed = m.Failed;
                dto.Succeeded = m.Succeeded;
            });

            Mapping<BuildDurationItem, BuildDurationItemDTO>.Configure((m, dto) =>
            {
                dto.Finished = m.Finished;
                dto.Duration = m.Duration;
                dto.TimeOnQueue = m.TimeOnQueue;
                dto.BuildSuccess = m.BuildSuccess;
                dto.Version = m.Version;
            });

            Mapping<BuildUnitTestItem, BuildUnitTestItemDTO>.Configure((m, dto) =>
            {
                dto.BuildId = m.BuildId;
                dto.Finished = m.Finished;
                dto.CaseCount = m.CaseCount;
                dto.Error = m.Error;
                dto.Passed = m.Passed;
                dto.Version = m.Version;
                dto.Failed = m.Failed;
                dto.FixedTests = m.FixedTests;
                dto.NewFailures = m.NewFailures;
                dto.Shelved = m.Shelved;
            });

            // StageView is the light stage row used by the summary chain walk above. It carries
            // RequeueCount but no agent, metrics or requeue settings.
            Mapping<StageView, StageDTO>.Configure((s, dto) =>
            {
                dto.Id = s.Id;
                dto.DefinitionId = s.StageDefinitionId;
                dto.Name = s.Name;
                dto.Started = s.Started;
                dto.Finished = s.Finished;
                dto.HasWarnings = s.HasWarnings;
                dto.State = s.State;
                dto.PreviousDuration = s.PreviousDuration;
                dto.AgentName = s.AgentName;
                dto.RequeueCount = s.RequeueCount;
            });

            // Full stage view. StageDefinition is dereferenced for DefinitionId and
            // RequeueEnabled, so a stage must have its definition loaded. The agent, metrics and
            // promoting or requeuing user go through their own pairs.
            Mapping<Stage, StageDTO>.Configure((s, dto) =>
            {
                dto.Id = s.Id;
                dto.DefinitionId = s.StageDefinition.Id;
                dto.Name = s.Name;
                dto.Started = s.Started;
                dto.Finished = s.Finished;
                dto.HasWarnings = s.HasWarnings;
                dto.State = s.State;
                dto.AgentName = s.AgentName;
                dto.PreviousDuration = s.PreviousDuration;
                dto.Agent = Mapping<RegisteredAgent, EntityDTO>.Map(s.ReservedAgent);
                dto.Metrics = Mapping<MetricTotal, MetricTotalDTO>.Map(s.Metrics);
                dto.PromotedBy = Mapping<User, LightweightUserDTO>.Map(s.PromotedBy);
                dto.RequeuedBy = Mapping<User, LightweightUserDTO>.Map(s.RequeuedBy);
                dto.RequeueCount = s.RequeueCount;
                dto.RequeueEnabled = s.StageDefinition.RequeueEnabled;
            });

            // Reference form with Id and Name only; no TypeId is set, unlike the other reference
            // forms here.
            Mapping<Stage, EntityDTO>.Configure((s, dto) =>
                {
                    dto.Id = s.Id;
                    dto.Name = s.Name;
                }
            );

            // Repository editor view, including the live status flags and the plug-in's name and
            // property values.
            Mapping<Repository, RepositoryDTO>.Configure((r, dto) =>
                                                             {
                                                                 dto.Id = r.Id;
                                                                 dto.ShortId = r.ShortId;
                                                                 dto.Name = r.Name;
                                                                 dto.Description = r.Description;
                                                                 dto.Interval = r.Interval;
                                                                 dto.Project = Mapping<Project, EntityDTO>.Map(r.Project);
                                                                 dto.Configuration = Mapping<Configuration, EntityDTO>.Map(r.Configuration);
                                                                 dto.IsErrored = r.IsErrored;
                                                                 // A missing cache time is reported as
                                                                 // Continua.Shared.Constants.Constants.MinSqlDateTimeUtc, not
                                                                 // null. RepoData itself is dereferenced here, so it
                                                                 // must not be null at this point.
                                                                 dto.LatestCachedUpdate = r.RepoData.LatestCachedUpdate ?? Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
                                                                 dto.ChangesetExcludePatterns = r.ChangesetExcludePatterns;
                                                                 dto.PathExcludePatterns = r.PathExcludePatterns;
                                                                 dto.PathIncludePatterns = r.PathIncludePatterns;
                                                                 dto.SkipValidation = r.SkipValidation;
                                                                 dto.Enabled = r.Enabled;
                                                                 dto.CheckoutFiles = r.CheckoutFiles;
                                                                 dto.Timeout = r.Timeout;
                                                                 dto.IsInitialized = r.IsInitialised;
                                                                 dto.IsInDowntimePeriod = r.IsInDowntimePeriod;
                                                                 dto.IsBusy = r.IsBusy;
                                                                 dto.Status = r.Status;
                                                                 dto.CurrentOperation = r.CurrentOperation;
                                                                 dto.DisabledTimes = Mapping<RepositoryDisabledTime, RepositoryDisabledTimeDTO>.Map(r.DisabledTimes);
                                                                 // IssueTrackerName is cleared first, so a repository
                                                                 // without a connector reports null.
                                                                 dto.IssueTrackerName = null;
                                                                 if (r.IssueConnector != null)
                                                                     dto.IssueTrackerName = r.IssueConnector.Name;

                                                                 // A new PlugInManager is made for each mapping. With
                                                                 // no plug-in, the DTO gets the name "Missing" and an
                                                                 // empty property array instead of failing.
                                                                 var repositoryManager = new PlugInManager<Continua.Modules.Builds.API.Repositories.RepositoryPlugIn>();
                                                                 var plugIn = r.PlugIn;
                                                                 var plugInDescription = plugIn == null ? null : repositoryManager.GetPlugInDescriptionFromInstance(plugIn);
                                                                 // Each key/value pair read from the plug-in instance
                                                                 // becomes a PlugInPropertyDTO, in the order the
                                                                 // manager returns them.
                                                                 var properties = (plugIn == null ? new Dictionary<string, string>() : repositoryManager.GetPlugInPropertiesFromInstance(plugIn, null, false, false))
                                                                     .Select(p => new PlugInPropertyDTO(p.Key, p.Value))
                                                                     .ToArray();
                                                                 dto.PlugIn = new PlugInDTO(plugInDescription?.Name ?? "Missing", properties);

                                                                 // IsBranchAware is a type test on the instance, so a
                                                                 // missing plug-in gives false.
                                                                 dto.IsBranchAware = plugIn is Continua.Modules.Builds.API.Repositories.BranchAwareVersionControlPlugIn;

                                                                 dto.LastChecked = r.RepoData?.LastChecked;
                                                             });

            // Status-only view: flags, status, current operation and last check time, without
            // names, patterns or plug-in data.
            Mapping<Repository, RepositoryStatusDTO>.Configure((r, dto) =>
            {
                dto.Id = r.Id;
                dto.IsErrored = r.IsErrored;
                dto.Enabled = r.Enabled;

                dto.IsInitialized = r.IsInitialised;
                dto.IsInDowntimePeriod = r.IsInDowntimePeriod;
                dto.IsBusy = r.IsBusy;
                dto.Status = r.Status;
                dto.CurrentOperation = r.CurrentOperation;
                dto.LastChecked = r.RepoData?.LastChecked;
            });

            // Reference form whose TypeId tells tag-aware repositories apart. It is 2005 when the
            // plug-in implements ITagAwareRepositoryPlugIn, and 2002 otherwise, including when
            // there is no plug-in.
            Mapping<Repository, EntityDTO>.Configure((repository, dto) =>
            {
                dto.Id = repository.Id;
                dto.Name = repository.Name;
                var plugIn = repository.PlugIn;
                var isTagAware = plugIn != null && typeof(Continua.Modules.Builds.API.Repositories.ITagAwareRepositoryPlugIn).IsAssignableFrom(plugIn.GetType());
                dto.TypeId = isTagAware ? 2005 : 2002;
            });

            // Scope is the narrowest owner that is set. A repository with a configuration is
            // Configuration scope, one with only a project is Project scope, and one with neither
            // is Global.
            Mapping<Repository, RepositoryScopeDTO>.Configure((r, dto) =>
            {
                dto.Id = r.Id;
                dto.Name = r.Name;
                dto.Scope = r.Configuration == null
                                ? r.Project == null ? ScopeType.Global : ScopeType.Project
                                : ScopeType.Configuration;
            });

            // Write-back of the editable repository fields. Plug-in changes apply only when the
            // DTO carries a plug-in; otherwise the current instance stays.
            Mapping<RepositoryDTO, Repository>.Configure((dto, repository) =>
                {
                    repository.Name = dto.Name;
                    repository.Interval = dto.Interval;
                    repository.ChangesetExcludePatterns = dto.ChangesetExcludePatterns;
                    repository.PathIncludePatterns = dto.PathIncludePatterns;
                    repository.PathExcludePatterns = dto.PathExcludePatterns;
                    repository.SkipValidation = dto.SkipValidation;
                    repository.CheckoutFiles = dto.CheckoutFiles;
                    repository.Enabled = dto.Enabled;
                    repository.Timeout = dto.Timeout;
                    if (dto.PlugIn != null)
                    {
                        // This manager is built with a
                        // RepositoryCollectorPropertyValueOptionsGetterFactory, unlike the
                        // read-side manager above.
                        var repositoryManager = new PlugInManager<Continua.Modules.Builds.API.Repositories.RepositoryPlugIn>(new RepositoryCollectorPropertyValueOptionsGetterFactory());
                        var properties = new Dictionary<string, string>();
                        // Property names must be unique, because Dictionary.Add throws
                        // ArgumentException on a repeated name.
                        foreach (var p in dto.PlugIn.Properties)
                        {
                            properties.Add(p.Name, p.Value);
                        }
                        var plugin = repository.PlugIn;
                        PlugInDescription description;
                        // A repository without a plug-in gets a new instance of the plug-in the
                        // DTO names, built with the given properties.
                        if (plugin == null)
                        {
                            description = repositoryManager.GetPlugInDescription(dto.PlugIn.Name, false);
                            plugin = repositoryManager.CreateInstance(description, properties);
                        }
                        else
                        {
                            description = repositoryManager.GetPlugInDescriptionFromInstance(plugin);
                            // An existing plug-in is updated only when the DTO names the same
                            // plug-in, ignoring case. If the names differ, the current instance
                            // and its properties stay unchanged.
                            if (description.Name.Equals(dto.PlugIn.Name, StringComparison.OrdinalIgnoreCase))
                                repositoryManager.UpdateInstanceProperties(plugin, properties);
                        }
                        // Both branches leave plugin set, so the repository ends up holding
                        // whichever instance was chosen above.
                        repository.PlugIn = plugin;
                    }
                }
            );

            // User and repository are reduced to EntityDTO. The repository's TypeId follows the
            // tag-aware rule above.
            Mapping<RepositoryUserMap, RepositoryUserMapDTO>.Configure((m, dto) =>
            {
                dto.Id = m.Id;
                dto.Username = m.Username;
                dto.RepositoryType = m.RepositoryType;
                dto.User = Mapping<User, EntityDTO>.Map(m.User);
                dto.Repository = Mapping<Repository, EntityDTO>.Map(m.Repository);
            });

            Mapping<RepositoryDisabledTime, RepositoryDisabledTimeDTO>.Configure((d, dto) =>
            {
                dto.Id = d.Id;
                dto.FromTime = d.FromTime;
                dto.ToTime = d.ToTime;
                dto.DisabledDays = d.DisabledDays;
            });

            // Id is copied too, so the entity's identity comes from the DTO.
            Mapping<RepositoryDisabledTimeDTO, RepositoryDisabledTime>.Configure((dto, d) =>
            {
                d.Id = dto.Id;
                d.FromTime = dto.FromTime;
                d.ToTime = dto.ToTime;
                d.DisabledDays = dto.DisabledDays;
            });

            Mapping<RepositoryBranchLinkage, RepositoryBranchLinkageDTO >.Configure((rbl, dto) =>
            {
                // Both sides of the linkage map through the RepositoryBranch pair below.
                dto.TriggeringRepositoryBranch = Mapping<RepositoryBranch, RepositoryBranchDTO>.Map(rbl.TriggeringRepositoryBranch);
                dto.OtherRepositoryBranch = Mapping<RepositoryBranch, RepositoryBranchDTO>.Map(rbl.OtherRepositoryBranch);
            });

            Mapping<RepositoryBranch, RepositoryBranchDTO>.Configure((rb, dto) =>
            {
                dto.Id = rb.Id;
                dto.DisplayName = rb.DisplayName;
                dto.Path = rb.Path;
                dto.LastCommitDate = rb.LastCommitDate;
                // RepositoryId keeps its default when the branch has no repository.
                if (rb.Repository != null)
                {
                    dto.RepositoryId = rb.Repository.Id;
                }
            });

            Mapping<BuildRepository, BuildRepositoryDTO>.Configure((buildRepository, buildRepositoryDTO) =>
            {
                // BuildRepositoryDTO is filled in two passes. First, every repository field is
                // written through the Repository→RepositoryDTO pair onto this same object. Then
                // the build-specific fields below are added; none of them overlaps the first pass.
                // The build repository's Repository and Build must both be set.
                Mapping<Repository, RepositoryDTO>.Map(buildRepository.Repository, buildRepositoryDTO);
                buildRepositoryDTO.CacheRevision = buildRepository.CacheRevision;
                buildRepositoryDTO.BuildId = buildRepository.Build.Id;
                buildRepositoryDTO.Branch = buildRepository.Branch;
                buildRepositoryDTO.TagName = buildRepository.TagName;
                buildRepositoryDTO.BranchDisplayName = buildRepository.BranchDisplayName;
                buildRepositoryDTO.CommitsSinceLatestBranchTag = buildRepository.CommitsSinceLatestBranchTag;
                if (buildRepository.LatestBranchTag != null)
                {
                    buildRepositoryDTO.LatestBranchTag = Mapping<ChangesetTag, ChangesetTagDTO>.Map(buildRepository.LatestBranchTag);
                }
                // Only version-control plug-ins supply the namespace, URL and type. With any other
                // plug-in, those fields keep their defaults.
                var versionControlPlugInInstance = buildRepository.Repository.PlugIn as Continua.Modules.Builds.API.Repositories.VersionControlPlugIn;

                if (versionControlPlugInInstance != null)
                {
                    buildRepositoryDTO.PropertyNamespace = versionControlPlugInInstance.PropertyNamespace;
                    buildRepositoryDTO.RepositoryUrl = versionControlPlugInInstance.GetRepoUrl();

                    var normalisedUrl = versionControlPlugInInstance.GetNormalisedRepoUrl();
                    // NormalisedRepositoryUrl is null when it equals RepositoryUrl, so it is
                    // present only when normalising changed the URL. == compares ordinally, so a
                    // difference in letter case alone keeps it.
                    buildRepositoryDTO.NormalisedRepositoryUrl = normalisedUrl == buildRepositoryDTO.RepositoryUrl ? null : normalisedUrl;

                    buildRepositoryDTO.RepositoryType = versionControlPlugInInstance.GetRepoTypeName();
                }
            });

            // Trigger editor view. The plug-in is read without a null check, so a trigger must
            // have a plug-in instance to be mapped.
            Mapping<Trigger, TriggerDTO>.Configure((t, dto) =>
            {
                dto.Id = t.Id;
                dto.Name = t.Name;
                dto.Description = t.Description;
                
                dto.LastExecuted = t.LastExecuted;
                dto.LastModified = t.LastModified;
                dto.Enabled = t.Enabled;
                dto.Deleted = t.Archived;
                dto.Priority = t.Priority;
                dto.ForceRepositoryCheck = t.ForceRepositoryCheck;
                dto.AccumulateChangesets = t.AccumulateChangesets;
                dto.OverrideRepositoryBranchMappings = t.OverrideRepositoryBranchMappings;
                dto.Configuration = Mapping<Configuration, EntityDTO>.Map(t.Configuration);
                // OverriddenVariables is a fresh dictionary; two trigger variables with the same
                // name make Add throw ArgumentException.
                dto.OverriddenVariables = new Dictionary<string, string>();
                
                foreach (var ov in t.TriggerVariables)
                {
                    dto.OverriddenVariables.Add(ov.Name, ov.Value);
                }
                dto.TriggerConditions.Clear();
                dto.TriggerConditions.AddRange(Mapping<Expression, ExpressionDTO>.Map(t.TriggerConditions));

                var manager = new PlugInManager<Continua.Modules.Builds.API.Triggers.TriggerPlugIn>();
                var plugIn = t.PlugIn;
                var plugInDescription = manager.GetPlugInDescriptionFromInstance(plugIn);
                var properties = manager.GetPlugInPropertiesFromInstance(plugIn, null, false, false)
                    .Select(p => new PlugInPropertyDTO(p.Key, p.Value))
                    .ToArray();
                // Repository branch keys are Guids written in the "D" format (32 hex digits in
                // hyphen-separated groups). The TriggerDTO→Trigger mapping parses them back with
                // new Guid.
                dto.RepoBranches.Clear();
                foreach (var kv in t.RepoBranches)
                {
                    var key = kv.Key.ToString("D");
                    dto.RepoBranches.Add(key, kv.Value);
                }
                dto.PlugIn = new PlugInDTO(plugInDescription.Name, properties);
            });

            // Lets a trigger fill a user slot: its name goes into both FullName and UserName.
            Mapping<Trigger, LightweightUserDTO>.Configure((t, dto) =>
            {
                dto.Id = t.Id;
                dto.FullName = t.Name;
                dto.UserName = t.Name;
            });

            // Same substitution for the fuller user information DTO.
            Mapping<Trigger, UserInformationDTO>.Configure((t, dto) =>
            {
                dto.Id = t.Id;
                dto.FullName = t.Name;
                dto.UserName = t.Name;
            });

            // The users that start, pin, promote and requeue builds, as the build DTOs show them.
            Mapping<User, UserInformationDTO>.Configure((u, dto) =>
            {
                dto.Id = u.Id;
                dto.UserName = u.UserName;
                dto.FirstName = u.FirstName;
                dto.LastName = u.LastName;
                dto.FullName = u.FullName;
                dto.EmailAddress = u.Email;
            });

            Mapping<User, LightweightUserDTO>.Configure((u, dto) =>
            {
                dto.Id = u.Id;
                dto.UserName = u.UserName;
                dto.FullName = u.FullName;
            });

            // Reference form of a user; Name is the full name, not UserName.
            Mapping<User, EntityDTO>.Configure((u, dto) =>
            {
                dto.Id = u.Id;
                dto.Name = u.FullName;
            });

            // Write-back of a trigger. PlugIn is dereferenced without a check, so the DTO must
            // carry one. The trigger's plug-in is always replaced with the result of
            // CreatePlugInInstance for the named plug-in and the given properties.
            Mapping<TriggerDTO, Trigger>.Configure((dto, t) =>
            {
                t.Id = dto.Id;
                t.Name = dto.Name;
                t.Archived = dto.Deleted;
                t.Enabled = dto.Enabled;
                t.Priority = dto.Priority;
                t.ForceRepositoryCheck = dto.ForceRepositoryCheck;
                t.AccumulateChangesets = dto.AccumulateChangesets;
                t.OverrideRepositoryBranchMappings = dto.OverrideRepositoryBranchMappings;
                // RepoBranches is cleared even when the DTO has none, so a null dictionary leaves
                // the trigger with no branch mappings.
                t.RepoBranches.Clear();
                if (dto.RepoBranches != null)
                {
                    foreach (var kv in dto.RepoBranches)
                    {
                        // Each key must parse as a Guid; a malformed key throws FormatException.
                        var key = new Guid(kv.Key);
                        t.RepoBranches.Add(key, kv.Value);
                    }
                }
                var properties = new Dictionary<string, string>();
                foreach (var p in dto.PlugIn.Properties)
                {
                    properties.Add(p.Name, p.Value);
                }
                // Trigger conditions are replaced wholesale by the DTO's list.
                t.TriggerConditions.Clear();
                t.TriggerConditions.AddRange(Mapping<ExpressionDTO, Expression>.Map(dto.TriggerConditions));
                t.PlugIn = PlugInManager<Continua.Modules.Builds.API.Triggers.TriggerPlugIn>.CreatePlugInInstance(dto.PlugIn.Name, properties);
            });
            
            // Minimal reverse form: only Id and Name are set on the trigger.
            Mapping<EntityDTO, Trigger>.Configure((dto, t) =>
                                                      {
                                                          t.Id = dto.Id;
                                                          t.Name = dto.Name;
                                                      });

            // Event handler view. As with the trigger view, the plug-in is read without a null
            // check.
            Mapping<BuildEventHandler, BuildEventHandlerDTO>.Configure((eventHandler, dto) =>
                {
                    dto.Id = eventHandler.Id;
                    dto.Enabled = eventHandler.Enabled;
                    dto.RunOrder = eventHandler.RunOrder;
                    // CloneId falls back to the handler's own Id when it is Guid.Empty. The
                    // reverse mapping copies CloneId back as given.
                    dto.CloneId = eventHandler.CloneId == Guid.Empty ? eventHandler.Id : eventHandler.CloneId;
                    dto.Name = eventHandler.Name;
                    dto.Archived = eventHandler.Archived;
                    dto.Description = eventHandler.Description;
                    dto.BuildStatusDescription = eventHandler.BuildStatusDescription;
                    dto.BuildEventDescription = eventHandler.BuildEventDescription;

                    var manager = new PlugInManager<Continua.Modules.Builds.API.EventHandlers.BuildEventHandlerPlugIn>();
                    var plugIn = eventHandler.PlugIn;
                    var plugInDescription = manager.GetPlugInDescriptionFromInstance(plugIn);
                    var properties = manager.GetPlugInPropertiesFromInstance(plugIn, null, false, false).Select(
                        p => new PlugInPropertyDTO(p.Key, p.Value)).ToArray();

                    dto.EventConditions.Clear();
                    dto.EventConditions.AddRange(Mapping<Expression, ExpressionDTO>.Map(eventHandler.BuildEventConditions));

                    dto.PlugIn = new PlugInDTO(plugInDescription.Name, properties);
                }
            );

            // Write-back of an event handler. Conditions are replaced wholesale, and plug-in
            // changes apply only when the DTO carries a plug-in.
            Mapping<BuildEventHandlerDTO, BuildEventHandler>.Configure((dto, eventHandler) =>
                {
                    eventHandler.Id = dto.Id;
                    eventHandler.Archived = dto.Archived;
                    eventHandler.RunOrder = dto.RunOrder;
                    eventHandler.CloneId = dto.CloneId;
                    eventHandler.Enabled = dto.Enabled;
                    eventHandler.Description = dto.Description;
                    eventHandler.Name = dto.Name;
                    eventHandler.BuildStatusDescription = dto.BuildStatusDescription;
                    eventHandler.BuildEventDescription = dto.BuildEventDescription;
                    eventHandler.BuildEventConditions.Clear();
                    eventHandler.BuildEventConditions.AddRange(Mapping<ExpressionDTO, Expression>.Map(dto.EventConditions));

                    if (dto.PlugIn != null)
                    {
                        var manager = new PlugInManager<Continua.Modules.Builds.API.EventHandlers.BuildEventHandlerPlugIn>(
                            new BuildEventHandlerPluginPropertyValueOptionsGetterFactory());
                        // The description is looked up before it is known whether it is needed;
                        // only the new-instance branch uses it.
                        var description = manager.GetPlugInDescription(dto.PlugIn.Name, false);
                        var properties = new Dictionary<string, string>();
                        foreach (var p in dto.PlugIn.Properties)
                        {
                            properties.Add(p.Name, p.Value);
                        }
                        var plugin = eventHandler.PlugIn;
                        // Same rule as for repositories. A handler without a plug-in gets a new
                        // one, and an existing one is updated only when the names match ignoring
                        // case; otherwise it stays as it is.
                        if (plugin == null)
                        {
                            plugin = manager.CreateInstance(description, properties);
                        }
                        else if (manager.GetPlugInDescriptionFromInstance(plugin).Name.Equals(dto.PlugIn.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            manager.UpdateInstanceProperties(plugin, properties);
                        }
                        eventHandler.PlugIn = plugin;
                    }
                }
            );

            Mapping<ChangesetTag, ChangesetTagDTO>.Configure((t, dto) =>
            {
                dto.Id = t.Id;
                dto.Name = t.Name;
                dto.TaggerEmail = t.TaggerEmail;
                dto.TaggerName = t.TaggerName;
                dto.Message = t.Message;
                dto.Modified = t.Modified;
                // The tag's Changeset must be set, since its Id is read directly.
                dto.ChangesetId = t.Changeset.Id;
                // This replaces the raw TaggerName copied above, so the DTO ends up with the
                // display form from FixSystemUserNameForDisplay.
                dto.TaggerName = RepositoryUserNameUtils.FixSystemUserNameForDisplay(t.TaggerName);
            });

            Mapping<SourceFile, SourceFileDTO>.Configure((s, dto) =>
                                                             {
                                                                 dto.Id = s.Id;
                                                                 dto.Name = s.Name;
                                                                 dto.Action = s.Action;
                                                                 dto.ActionName = s.ActionName;
                                                                 dto.Date = s.Date;
                                                                 // RelativePath stays null when the source has none.
                                                                 // Otherwise each doubled backslash collapses to a
                                                                 // slash, then every slash becomes a backslash. For
                                                                 // example, src\\lib/x.cs with a doubled backslash
                                                                 // comes out as src\lib\x.cs, and a single backslash
                                                                 // is left as it is.
                                                                 dto.RelativePath = null;
                                                                 if (s.RelativePath != null)
                                                                 {
                                                                     // set RelativePath for light-weight version control system plugins
                                                                     dto.RelativePath = s.RelativePath.Replace("\\\\", "/").Replace("/", "\\");
                                                                 }
                                                                 dto.RepositoryPath = s.RepositoryPath;
                                                                 dto.UserName = s.Username;
                                                                 dto.Version = s.Version;
                                                                 // The file's Changeset must be set, since its Id is
                                                                 // read directly.
                                                                 dto.ChangesetId = s.Changeset.Id;
                                                                 dto.RelativePathAndFile = s.RelativePathAndFile;
                                                             }
                );

            // Changeset view. Optional parts (issues, repository and plug-in details, user, tags,
            // tag change info, branch) are copied only when present and otherwise leave the DTO
            // defaults.
            Mapping<Changeset, ChangesetDTO>.Configure(
                (c, dto) =>
                    {
                        dto.Id = c.Id;
                        dto.Created = c.Created;
                        dto.OrderNumber = c.OrderNumber;
                        // RepositoryChangeId carries the changeset's VCS revision.
                        dto.RepositoryChangeId = c.VCSRevision;
                        dto.RepositoryUserName = c.RepositoryUserName;
                        dto.Comment = c.Comment;
                        dto.ErrorMessage = c.ErrorMessage;
                        dto.Parents = c.Parents;
                        dto.TriggerBuild = c.TriggerBuild;
                        dto.CacheRevision = c.CacheRevision;

                        if (c.Issues != null)
                        {
                            dto.Issues = Mapping<Issue, IssueDTO>.Map(c.Issues);
                        }

                        dto.IssueConnector = Mapping<IssueConnector, IssueConnectorDTO>.Map(c.IssueConnector);

                        if (c.Repository != null)
                        {
                            dto.RepositoryId = c.Repository.Id;
                            dto.RepositoryName = c.Repository.Name;
                            // Repository type, placeholders and file-listing support come from the
                            // repository's plug-in, so all three stay unset when there is none.
                            if (c.Repository.PlugIn != null)
                            {
                                dto.RepositoryType = c.Repository.PlugIn.GetRepoTypeName();
                                dto.PlaceholdersAndValues = new Dictionary<string, string>();
                                dto.PlaceholdersAndValues = c.Repository.PlugIn.GetPlaceholdersAndValues();
                                dto.SupportsListingAllChangesetFiles = c.Repository.PlugIn.SupportsListingAllChangesetFiles;
                            }
                        }

                        if (c.User != null)
                        {
                            dto.UserId = c.User.Id;
                            dto.UserName = c.User.UserName;
                            dto.FirstName = c.User.FirstName;
                            dto.LastName = c.User.LastName;
                        }

                        if (c.Tags != null)
                        {
                            dto.Tags = Mapping<ChangesetTag, ChangesetTagDTO>.Map(c.Tags);
                        }
                        dto.TagCount = c.TagCount;
                        // FirstTagName is never null on the DTO; a missing name becomes an empty
                        // string.
                        dto.FirstTagName = c.FirstTagName ?? string.Empty;
                        dto.FileCount = c.FileCount;
                        dto.IssueCount = c.IssueCount;
                        dto.IsTagChange = c.IsTagChange;
                        dto.HasFileCommits = c.HasFileCommits;
                        dto.IsBranchDeletion = c.IsBranchDeletion;

                        if (c.TagChangeInfo != null)
                        {
                            dto.ChangedTagName = c.TagChangeInfo.Name;
                            dto.TagChangeType = c.TagChangeInfo.ChangeType;
                        }

                        if (c.Branch != null)
                        {
                            dto.Branch = c.Branch.Path;
                            dto.BranchDisplayName = c.Branch.DisplayName;
                        }
                    });

            // Slim agent view. It gives counts of conditions, faults and shared resources rather
            // than the condition list, though the fault list is included too.
            Mapping<RegisteredAgent, RegisteredAgentSlimDTO>.Configure((a, dto) =>
            {
                dto.AgentId = a.Id;
                dto.Address = a.Address;
                dto.Hostname = a.Hostname;
                dto.Port = a.Port;
                dto.Version = a.Version;
                dto.LastActive = a.LastActive;
                dto.Status = a.Status;
                dto.MaxConcurrentStages = a.ConcurrentStageLimit;

                // Authorization is mapped only for licensed agents; an unlicensed agent leaves it
                // at the DTO default.
                if (a.Licensed)
                    dto.Authorization = Mapping<Authorization, AuthorizationDTO>.Map(a.Authorization);

                dto.ConditionsEnabled = a.ConditionsEnabled;
                dto.ConditionCount = a.Conditions.Count;
                // Counts shared resources where some item grants this agent a quota above zero. A
                // resource whose items give this agent quota 0 and another agent quota 2 is not
                // counted, while one item giving this agent quota 1 makes it count. Null item or
                // quota lists count as none.
                dto.SharedResourceCount = a.SharedResources.Count(sr => sr.Items != null && sr.Items.Any(i => i.Quotas != null && i.Quotas.Any(q => q.AgentId == a.Id && q.Quota > 0)));
                dto.FaultCount = a.Faults.Count;
                dto.Faults = Mapping<AgentFault, AgentFaultDTO>.Map(a.Faults);
            });

            // Full agent view. The condition list is included, and ConditionCount and FaultCount
            // are taken from the mapped DTO lists rather than from the entity.
            Mapping<RegisteredAgent, RegisteredAgentDTO>.Configure((a, dto) =>
            {
                dto.AgentId = a.Id;
                dto.Address = a.Address;
                dto.Hostname = a.Hostname;
                dto.Port = a.Port;
                dto.Version = a.Version;
                dto.LastActive = a.LastActive;
                dto.Status = a.Status;
                dto.MaxConcurrentStages = a.ConcurrentStageLimit;

                if (a.Licensed)
                    dto.Authorization = Mapping<Authorization, AuthorizationDTO>.Map(a.Authorization);

                dto.Conditions = Mapping<Expression, ExpressionDTO>.Map(a.Conditions);
                dto.ConditionsEnabled = a.ConditionsEnabled;
                dto.ConditionCount = dto.Conditions.Count;
                dto.Faults = Mapping<AgentFault, AgentFaultDTO>.Map(a.Faults);
                dto.FaultCount = dto.Faults.Count;
                dto.SharedResourceCount = a.SharedResources.Count(sr => sr.Items != null && sr.Items.Any(i => i.Quotas != null && i.Quotas.Any(q => q.AgentId == a.Id && q.Quota > 0)));
            });

            // Only the concurrent stage limit is written back from the slim DTO.
            Mapping<RegisteredAgentSlimDTO, RegisteredAgent>.Configure((dto, a) =>
            {
                a.ConcurrentStageLimit = dto.MaxConcurrentStages;
            });

            Mapping<RegisteredAgentDTO, RegisteredAgent>.Configure((dto, a) =>
            {
                // Conditions are cleared and then mapped into the agent's existing collection, so
                // the DTO list replaces them.
                a.Conditions.Clear();
                Mapping<ExpressionDTO, Expression>.Map(dto.Conditions, a.Conditions);
                a.ConditionsEnabled = dto.ConditionsEnabled;
                a.ConcurrentStageLimit = dto.MaxConcurrentStages;
            });

            // Agents, live or cached, are referenced by Id with the host name as Name.
            Mapping<RegisteredAgent, EntityDTO>.Configure((a, dto) =>
                                                              {
                                                                  dto.Id = a.Id;
                                                                  dto.Name = a.Hostname;
                                                              }
                );

            Mapping<CachedAgent, EntityDTO>.Configure((a, dto) =>
            {
                dto.Id = a.Id;
                dto.Name = a.Hostname;
            }
);

            Mapping<AgentFault, AgentFaultDTO>.Configure((a, dto) =>
                                                             {
                                                                 dto.Id = a.Id;
                                                                 dto.Message = a.Message;
                                                             }
                );

            Mapping<Authorization, AuthorizationDTO>.Configure((a, dto) =>
            {
                dto.Id = a.Id;
                dto.Date = a.Date;
                // The authorizing user goes through the User→UserDTO pair.
                dto.User = Mapping<User, UserDTO>.Map(a.User);
            });

            // Agent property view. Key is copied to the DTO but not back; the reverse mapping
            // takes Id from the DTO.
            Mapping<AgentProperty, PropertyDTO>.Configure((p, dto) =>
                                                              {
                                                                  dto.Id = p.Id;
                                                                  dto.Namespace = p.Namespace;
                                                                  dto.PropertyName = p.Name;
                                                                  dto.Value = p.Value;
                                                                  dto.DefaultOrCollectedValue = p.DefaultOrCollectedValue;
                                                                  dto.Key = p.Key;
                                                                  dto.PropertyType = p.ElementType;
                                                                  dto.IsUserCreated = p.IsUserCreated;
                                                                  dto.ReadOnly = p.ReadOnly;
                                                                  dto.Description = p.Description;
                                                                  dto.CollectorId = p.CollectorId;
                                                              }

                );

            // The names differ across the pair: PropertyName maps to Name, and PropertyType maps
            // to ElementType.
            Mapping<PropertyDTO, AgentProperty>.Configure((dto, p) =>
                                                              {
                                                                  p.Id = dto.Id;
                                                                  p.Namespace = dto.Namespace;
                                                                  p.Name = dto.PropertyName;
                                                                  p.Value = dto.Value;
                                                                  p.DefaultOrCollectedValue = dto.DefaultOrCollectedValue;
                                                                  p.ElementType = dto.PropertyType;
                                                                  p.IsUserCreated = dto.IsUserCreated;
                                                                  p.ReadOnly = dto.ReadOnly;
                                                                  p.Description = dto.Description;
                                                                  p.CollectorId = dto.CollectorId;
                                                              }

                );

            // ServerURL and Regex on the DTO correspond to ServerUrl and RegEx on the entity, in
            // both directions.
            Mapping<IssueConnector, IssueConnectorDTO>.Configure((i, dto) =>
                {
                    dto.Id = i.Id;
                    dto.Name = i.Name;
                    dto.ServerURL = i.ServerUrl;
                    dto.Regex = i.RegEx;
                }
                );

            Mapping<IssueConnectorDTO, IssueConnector>.Configure((dto, i) =>
                                                                     {
                                                                         i.Id = dto.Id;
                                                                         i.Name = dto.Name;
                                                                         i.ServerUrl = dto.ServerURL;
                                                                         i.RegEx = dto.Regex;
                                                                     }
                );

            Mapping<Issue, IssueDTO>.Configure((i, dto) =>
                                                   {
                                                       dto.Name = i.Name;
                                                       dto.Params = i.Params;
                                                   }
                );


            // Policy view, including the owning project and configuration ids.
            Mapping<BuildCleanupPolicy, BuildCleanupPolicyDTO>.Configure(
                (p, dto) =>
                    {
                        dto.Id = p.Id;
                        dto.ProjectId = p.ProjectId;
                        dto.ConfigurationId = p.ConfigurationId;
                        dto.HourToExecute = p.HourToExecute;
                        dto.OnBuildCompleteCleanupOptions = p.OnBuildCompleteCleanupOptions;
                    });

            // Only the schedule hour and the on-complete options are written back; the owning ids
            // stay as the entity has them.
            Mapping<BuildCleanupPolicyDTO, BuildCleanupPolicy>.Configure(
                (dto, p) =>
                    {
                        p.Id = p.Id;
                        p.HourToExecute = dto.HourToExecute;
                        p.OnBuildCompleteCleanupOptions = dto.OnBuildCompleteCleanupOptions;
                    });

            Mapping<BuildCleanupPolicyRule, BuildCleanupPolicyRuleDTO>.Configure(
                (pr, dto) =>
                    {
                        dto.Id = pr.Id;
                        dto.Enabled = pr.Enabled;
                        dto.ProjectId = pr.ProjectId;
                        dto.ConfigurationId = pr.ConfigurationId;
                        dto.ExpiryType = pr.ExpiryType;
                        dto.ExpiryCount = pr.ExpiryCount;
                        dto.MaximumBuilds = pr.MaximumBuilds;
                        dto.MinimumBuilds = pr.MinimumBuilds;
                        dto.CleanupOptions = pr.CleanupOptions;
                        dto.OverridesPolicyRuleId = pr.OverridesPolicyRuleId;
                        dto.OverridesProjectPolicyRule = pr.OverridesProjectPolicyRule;
                    });

            // Rule write-back copies the owning project and configuration ids as well as the
            // expiry and size settings. OverridesProjectPolicyRule is not written back.
            Mapping<BuildCleanupPolicyRuleDTO, BuildCleanupPolicyRule>.Configure(
                (dto, pr) =>
                    {
                        pr.Id = pr.Id;
                        pr.Enabled = dto.Enabled;
                        pr.ExpiryType = dto.ExpiryType;
                        pr.ExpiryCount = dto.ExpiryCount;
                        pr.MaximumBuilds = dto.MaximumBuilds;
                        pr.MinimumBuilds = dto.MinimumBuilds;
                        pr.CleanupOptions = dto.CleanupOptions;
                        pr.OverridesPolicyRuleId = dto.OverridesPolicyRuleId;
                        pr.ConfigurationId = dto.ConfigurationId;
                        pr.ProjectId = dto.ProjectId;
                    });

            // Unit test view over the shared base type, where HasMessage depends on the concrete
            // type.
            Mapping<UnitTestEntityBase, UnitTestDTO>.Configure((u, dto) =>
            {
                dto.Id = u.Id;
                dto.BuildId = u.BuildId;
                dto.ConfigurationId = u.ConfigurationId;
                dto.StageId = u.StageId;
                dto.AssemblyName = u.AssemblyName;
                dto.Namespace = u.Namespace;
                dto.Fixture = u.Fixture;
                dto.Name = u.Name;
                dto.Success = u.Success;
                dto.Result = u.Result;
                dto.Executed = u.Executed;
                dto.TestTime = u.TestTime;
                dto.TestResultChanged = u.TestResultChanged;
                // HasMessage starts false and is settled by the type test below.
                dto.HasMessage = false;
                dto.IsNew = u.IsNew;
                dto.Shelved = u.Shelved;
                dto.FirstFailedBuildId = u.FirstFailedBuildId;
                dto.FirstFailedBuildVersion = u.FirstFailedBuildVersion;

                var unitTestResult = u as UnitTest;
                if (unitTestResult != null)
                {
                    // A UnitTest records HasMessage itself, so its stored value is used as is.
                    dto.HasMessage = unitTestResult.HasMessage;
                }
                else
                {
                    // Other test rows derive it: the test failed and Result is exactly "Failure"
                    // or "Error", compared case-sensitively. Success false with Result "Error"
                    // gives true, while Result "Ignored", or Success true, gives false.
                    dto.HasMessage = !u.Success && (u.Result == "Failure" || u.Result == "Error");
                }
            });

            // Plain copy of the per-summary counts and of the assembly, namespace and fixture they
            // group.
            Mapping<UnitTestSummary, UnitTestSummaryDTO>.Configure((u, dto) =>
            {
                dto.Id = u.Id;
                dto.BuildId = u.BuildId;
                dto.Errors = u.Errors;
                dto.NotRun = u.NotRun;
                dto.Failed = u.Failed;
                dto.Fixed = u.Fixed;
                dto.NewFailures = u.NewFailures;
                dto.Passed = u.Passed;
                dto.TestTime = u.TestTime;
                dto.Total = u.Total;
                dto.Inconclusive = u.Inconclusive;
                dto.Shelved = u.Shelved;
                dto.SummaryIsShelved = u.SummaryIsShelved;
                dto.AssemblyName = u.AssemblyName;
                dto.Namespace = u.Namespace;
                dto.Fixture = u.Fixture;
            });

            // Shelve record, with project, configuration and shelving user reduced to EntityDTO.
            Mapping<UnitTestShelve, UnitTestShelveDTO>.Configure((u, dto) =>
            {
                dto.Id = u.Id;
                dto.Project = Mapping<Project, EntityDTO>.Map(u.Project);
                dto.Configuration = Mapping<Configuration, EntityDTO>.Map(u.Configuration);
                dto.ShelvedBy = Mapping<User, EntityDTO>.Map(u.ShelvedBy);
                dto.ShelvedOn = u.ShelvedOn;
                dto.ShelvedFor = u.ShelvedFor;
                dto.Comment = u.Comment;
            });

            // Workspace rule view. Error and warning codes are translated to text through
            // WorkspaceRuleHelper.WorkspaceMessage. A code with no entry is skipped, so the DTO
            // lists can be shorter than the source lists.
            Mapping<WorkspaceRule, WorkspaceRuleDTO>.Configure((w, dto) =>
                {
                    dto.AgentPattern = w.AgentPattern;
                    dto.IsExclude = w.IsExclude;
                    dto.IsValid = w.IsValid;
                    dto.Line = w.Line;
                    dto.Operator = w.Operator;
                    dto.PreservePaths = w.PreservePaths;
                    dto.ServerPattern = w.ServerPattern;
                    dto.CleanTargetDirectory = w.CleanTargetDirectory;
                    dto.ServerIsArchive = w.ServerIsArchive;
                    dto.ServerFilter = w.ServerFilter;
                    // New lists are created each time, so nothing carries over from a reused DTO.
                    dto.ErrorMessage = new List<string>();
                    foreach (var errorMessage in w.ErrorMessages)
                    {
                        if (WorkspaceRuleHelper.WorkspaceMessage.ContainsKey(errorMessage))
                        {
                            dto.ErrorMessage.Add(WorkspaceRuleHelper.WorkspaceMessage[errorMessage]);
                        }
                    }
                    dto.WarningMessage = new List<string>();
                    foreach (var warningMessage in w.WarningMessages)
                    {
                        if (WorkspaceRuleHelper.WorkspaceMessage.ContainsKey(warningMessage))
                        {
                            dto.WarningMessage.Add(WorkspaceRuleHelper.WorkspaceMessage[warningMessage]);
                        }
                    }
                });

            // Artifact rule view. Every error code must have an entry in
            // ArtifactRuleMessage.ArtifactMessage, because the indexer throws KeyNotFoundException
            // for an unknown code. The workspace rule mapping skips such codes instead.
            Mapping<ArtifactRule, ArtifactRuleDTO>.Configure((a, dto) =>
                {
                    dto.Line = a.Line;
                    dto.IsValid = a.IsValid;
                    dto.Pattern = a.Pattern;
                    dto.ViewerType = a.ViewerType;
                    dto.ErrorMessage = new List<string>();
                    foreach (var errorMessage in a.ErrorMessages)
                    {
                        dto.ErrorMessage.Add(ArtifactRuleMessage.ArtifactMessage[errorMessage]);
                    }
                });
        }
    }
}
