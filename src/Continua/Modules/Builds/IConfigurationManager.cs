/*
 * Declares the configuration service for the builds module. It covers lookup, creation, saving,
 * cloning and deletion of configurations, along with their triggers, build event handlers, report
 * definitions, variable prompts, statistics, build numbering and repository branch mappings. Many
 * lookups take a checkPermissions or enforcePermissions flag that defaults to true, so results are
 * permission-filtered unless the caller passes false. Several maintenance members, such as the
 * archive, fix and add-missing calls, take no arguments and return nothing. Paged queries take a
 * Paging argument and return IPageableEnumeration, and some also accept a timeout in milliseconds
 * that defaults to -1.
 */
using System;
using System.Collections.Generic;
using Continua.Core.EntityInterfaces;
using Continua.Shared.Messaging;
using EntityDTOs = Continua.Common.Services.DataTransferObjects;
using Shared = Continua.Shared;
using Common = Continua.Modules.Builds.Common;
using DTO = Continua.Modules.Builds.Common.Services.DataTransferObjects;
using BuildEventHandlerEntities = Continua.Modules.Builds.EventHandlers.Entities;
using BuildEventHandlerDTO = Continua.Modules.Builds.Common.Services.DataTransferObjects.BuildEventHandlerDTO;
using Variable = Continua.Shared.Variables.Variable;
using RepoScopeDTO = Continua.Modules.Builds.Common.Services.DataTransferObjects.RepositoryScopeDTO;
using Trigger = Continua.Modules.Builds.Triggers.Trigger;
using Triggers = Continua.Modules.Builds.Triggers;
using Enums = Continua.Modules.Builds.Enums;
using API = Continua.API;
using ExpressionDTOs = Continua.Common.Expressions.DataTransferObjects;
using CommonEnums = Continua.Common.Enums;

namespace Continua.Modules.Builds;

public interface IConfigurationManager
{
	/// <summary>
	/// timeoutInMillisecs defaults to -1, the same default used by every timeout parameter in this
	/// interface.
	/// </summary>
	Shared::IPageableEnumeration<EntityDTOs::EntityDTO> GetProjectEntities(
		Shared::Paging paging,
		int timeoutInMillisecs = -1);

	/// <summary>
	/// Returns only an id, not a Configuration, for a name looked up within one project.
	/// </summary>
	Guid GetConfigurationIdByName(
		Guid projectId,
		String name);

	IList<Repositories.Branches.RepositoryBranchLinkage> GetBranchMappingsForRepo(
		Guid repositoryId);

	IList<ConfigurationRepositoryDefaultBranch> GetConfigurationDefaultBranchesForRepo(
		Guid repositoryId);
	void UpdateStageDefinitionRequirements();
	void ArchiveAnyOrphanedProjectChildEntities();
	/// <summary>
	/// type is optional and defaults to null, and the description is resolved against a
	/// configuration version id rather than a configuration id.
	/// </summary>
	String GetPluginDescription(
		API::PlugIns.IPlugIn plugin,
		Guid configurationVersionId,
		String type = null);

	IList<Continua.Modules.Configurations.ViewableConfig> GetAllViewableConfigs();
	Boolean MatchingConfigurationExists(Configuration configuration);

	Configuration Create(
		Core.Entities.Project project,
		String name,
		String description,
		String versionFormat);

	/// <summary>
	/// The daily reset value is passed with both ids, so the number produced depends on all three
	/// arguments.
	/// </summary>
	Int32 GetNextBuildNumber(
		Guid configId,
		Guid projectId,
		Int32 dailyBuildNumberResetNumber);

	/// <summary>
	/// Takes the current build number and returns a Boolean, so the caller learns whether the
	/// decrement applied to that number.
	/// </summary>
	Boolean DecrementBuildNumber(
		Guid configId,
		Guid projectId,
		Int32 currentBuildNumber);


	IEnumerable<EntityDTOs::NamespacedEntityDTO> FindAllVariableReferences(
		Configuration configuration);

	Shared::IPageableEnumeration<Configuration> GetPagedConfigurations(
		Guid projectId,
		Shared::Paging paging);

	/// <summary>
	/// With no arguments, this enforces permissions and leaves archived configurations out.
	/// </summary>
	IEnumerable<Configuration> GetConfigurations(
		Boolean enforcePermissions = true,
		Boolean includeArchived = false);

	IEnumerable<RepoScopeDTO> GetRelatedRepositories(
		Guid projectId,
		IList<Guid> configurationIds);

	IList<Configuration> GetConfigurationsByProjectId(
		Guid projectId,
		Boolean checkPermissions = true);

	IEnumerable<Configuration> GetConfigurationsByIds(
		IEnumerable<Guid> configIds,
		Boolean checkPermissions = true);

	IEnumerable<Configuration> GetConfigurationsInList(
		List<Guid> configurationIds);

	IEnumerable<Configuration> GetConfigurationsForRepo(
		Repositories.Repository repository);

	/// <summary>
	/// projectId is nullable here, unlike most project lookups; includeArchived defaults to false
	/// and checkPermissions to true.
	/// </summary>
	IEnumerable<Continua.Modules.Configurations.ViewableConfig> GetConfigurationsLite(
		Guid? projectId,
		Boolean includeArchived = false,
		Boolean checkPermissions = true);

	IEnumerable<Configuration> GetOverridingConfigurationsForProject(
		Guid projectId);

	/// <summary>
	/// nextBuildNumber is nullable while the other versioning settings are required, so a call can
	/// supply versioning without a fixed next number.
	/// </summary>
	void UpdateMissingProjectConfigurationVersioning(
		Guid projectId,
		Int32? nextBuildNumber,
		String versionFormat,
		Boolean decrementBuildNumberOnDiscard,
		Int32 dailyBuildNumberResetNumber);

	/// <summary>
	/// Returns the affected configurations as an enumerable instead of void.
	/// </summary>
	IEnumerable<Configuration> ClearVersioningOverridesForProject(
		Guid projectId);

	/// <summary>
	/// Two overloads find a configuration by name, one from a Project entity and one from a project
	/// id, and both check permissions by default.
	/// </summary>
	Configuration GetConfigurationByName(
		Core.Entities.Project project,
		String name,
		Boolean checkPermissions = true);

	Configuration GetConfigurationByName(
		Guid projectId,
		String name,
		Boolean checkPermissions = true);

	/// <summary>
	/// All three flags default to true, so a plain call checks permissions, keeps the
	/// throw-if-missing setting and includes project data; pass false to turn each one off.
	/// </summary>
	Configuration GetConfigurationById(
		Guid configurationId,
		Boolean checkPermissions = true,
		Boolean throwIfMissing = true,
		Boolean includeProjectData = true);

	/// <summary>
	/// The defaults fit a newly created configuration: changeType is Created, enabledChanged is
	/// None, nameChanged is false, and the agent compatibility cache is left alone unless
	/// updateAgentCompatibilityCache is true. A caller saving an edit has to pass the matching
	/// change flags itself.
	/// </summary>
	void SaveConfiguration(Configuration configuration,
			Boolean updateAgentCompatibilityCache = false,
			ChangeType? changeType = ChangeType.Created,
			EnableChangeType enabledChanged = EnableChangeType.None,
			Boolean checkPermissions = true,
			Boolean nameChanged = false);

	/// <summary>
	/// Takes only a configuration id, separate from the optional compatibility update flag on
	/// SaveConfiguration.
	/// </summary>
	void UpdateConfigurationAgentCompatibility(Guid configurationId);

	StageDefinition GetStageDefinitionById(Guid stageDefinitionId);

	/// <summary>
	/// Looks up a stage definition by edit id scoped to a configuration version id, whereas
	/// GetStageDefinitionById takes the id alone.
	/// </summary>
	StageDefinition GetStageDefinitionByEditId(Guid stageDefinitionEditId,
		Guid configurationVersionId);

	/// <summary>
	/// Builds a trigger from a plugin name and string properties, with optional trigger variables
	/// and condition expressions; repoBranches is a string-keyed map paired with the
	/// overrideRepositoryBranchMappings flag.
	/// </summary>
	Trigger CreateTrigger(String name, Boolean enabled, Common::BuildPriority priority,
		Boolean forceRepoCheck,
		Enums::TrueFalseDefault accumulateChangesets, Configuration config,
		String pluginName, Dictionary<String, String> pluginProperties
		, IEnumerable<Triggers::TriggerVariable> triggerVars
		, IList<ExpressionDTOs::ExpressionDTO> triggerConditions,
		Dictionary<String, String> repoBranches, Boolean overrideRepositoryBranchMappings
	);

	Trigger UpdateTrigger(Trigger trigger,
		List<Triggers::TriggerVariable> overrideVariables,
		Configuration config);

	Trigger GetTrigger(Guid triggerId, Boolean checkPermissions = true);

	BuildEventHandlerEntities::BuildEventHandler CreateBuildEventHandler(
		ConfigurationVersion configVersion,
		BuildEventHandlerDTO dto);

	void UpdateBuildEventHandlerDescriptions(
		BuildEventHandlerEntities::BuildEventHandler buildEventHandler);

	/// <summary>
	/// fix defaults to false, and the result of the check comes back as a String.
	/// </summary>
	String CheckBuildEventHandlerStageDefinitions(
		Configuration configuration,
		Boolean fix = false);

	BuildEventHandlerEntities::BuildEventHandler UpdateBuildEventHandler(
		BuildEventHandlerEntities::BuildEventHandler buildEventHandler);

	/// <summary>
	/// Needs both a clone id and a configuration version id to find one handler.
	/// </summary>
	BuildEventHandlerEntities::BuildEventHandler GetBuildEventHandlerByCloneId(
		Guid buildEventHandlerCloneId,
		Guid configVersionId);

	void DeleteBuildEventHandler(
		BuildEventHandlerEntities::BuildEventHandler buildEventHandler);

	/// <summary>
	/// Returns the deleted Trigger instead of void.
	/// </summary>
	Trigger DeleteTrigger(Guid triggerId);

	List<Trigger> GetEnabledTriggersToRun(IEnumerable<Guid> list);

	/// <summary>
	/// With no arguments, configIds is null and returnDisabled is true, so disabled triggers are
	/// included by default.
	/// </summary>
	IList<Trigger> GetTriggers(List<Guid> configIds = null, Boolean returnDisabled = true);
	/// <summary>
	/// enabledOnly is a nullable flag that defaults to null, which gives it a third state besides
	/// true and false; projectId is nullable too.
	/// </summary>
	Shared::IPageableEnumeration<Trigger> GetTriggersPaged(Guid? projectId
		, Shared::Paging paging, Boolean? enabledOnly = null);

	IList<API::PlugIns.PlugInDescription> GetActions(
		Configuration configuration);

	API::PlugIns.PlugInDescription GetActionByName(
		Configuration configuration, String name);

	void DeleteConfiguration(
		Configuration configuration, Boolean enforcePermissions = true);
	/// <summary>
	/// Three overloads update statistics: from one build and its final state, from a configuration
	/// and a list of builds, or from a configuration id and a statistics id.
	/// </summary>
	void UpdateConfigurationStatistics(Build build, Common::BuildState finalState);

	void UpdateConfigurationStatistics(Configuration configuration,
		IList<Build> build);

	void UpdateConfigurationStatistics(Guid configurationId, Guid statisticsId);

	IList<ConfigurationVersion> GetConfigurationVersionsThatDoNotHaveBuilds(Configuration config);

	/// <summary>
	/// There are three GetViewableConfigs overloads: two paged, one of which also reports
	/// hiddenCount through an out parameter, and one unpaged that returns an IEnumerable. All three
	/// default the timeout to -1.
	/// </summary>
	Shared::IPageableEnumeration<Continua.Modules.Configurations.ViewableConfig> GetViewableConfigs(
		Guid? projectId,
		Shared::Paging paging,
		int timeoutInMillisecs = -1);

	Shared::IPageableEnumeration<Continua.Modules.Configurations.ViewableConfig> GetViewableConfigs(
		Guid? projectId,
		Shared::Paging paging,
		out Int32 hiddenCount,
		int timeoutInMillisecs = -1);

	IEnumerable<Continua.Modules.Configurations.ViewableConfig> GetViewableConfigs(
		Guid? projectId,
		int timeoutInMillisecs = -1);

	/// <summary>
	/// Both clone members take repository clone actions and a clonePermissions flag; this one
	/// returns the new Configuration, while CloneProjectConfigurations returns a Project.
	/// </summary>
	Configuration CloneConfiguration(
		Guid configId,
		String newConfigName,
		Guid projectId,
		IEnumerable<DTO::RepositoryCloneActionDTO> repositoryCloneActions,
		Boolean clonePermissions);

	Core.Entities.Project CloneProjectConfigurations(
		Core.Entities.Project oldProject,
		Core.Entities.Project newProject,
		IEnumerable<DTO::RepositoryCloneActionDTO> repositoryCloneActions,
		Boolean clonePermissions);

	IEnumerable<String> GetConfigurationTags(
		Guid configId);

	/// <summary>
	/// Adds or updates the prompt for a variable in a single call, taking option values and labels
	/// as separate arrays, a nullable promptType, display order, flags and validation expressions.
	/// </summary>
	VariablePrompt AddOrUpdateVariablePrompt(
		Configuration configuration,
		Variable variable,
		String[] optionListValues,
		String[] optionListLabels,
		API::PlugIns.PlugInPropertyType? promptType,
		Int32 promptDisplayOrder,
		Boolean required,
		Boolean expandExpressionInOptions,
		Boolean readOnly,
		Boolean readOnlyOnPromotion,
		List<Common::Services.DataTransferObjects.VariablePromptValidationExpressionDTO> validationExpressions);

	/// <summary>
	/// Identifies the prompt to remove by variable id within the given configuration.
	/// </summary>
	void DeleteVariablePrompt(
		Configuration configuration,
		Guid variableId);

	IEnumerable<BuildReportDefinition> GetReportDefinitions(
		Guid configurationId);

	BuildReportDefinition GetReportDefinition(
		Guid reportId);

	BuildReportDefinition GetReportDefinitionByName(
		Guid configurationId,
		String reportName);

	BuildReportDefinition CreateBuildReportDefinition(Configuration configuration,
		String name,
		String description,
		String index,
		Boolean enabled,
		Int32 runOrder,
		String includeFiles);

	BuildReportDefinition UpdateBuildReportDefinition(BuildReportDefinition report);

	void DeleteBuildReportDefinition(BuildReportDefinition report);
	ConfigurationStatistics GetConfigurationStatistics(Guid configId);
	/// <summary>
	/// Returns statistics for many ids at once as a dictionary keyed by Guid.
	/// </summary>
	Dictionary<Guid, ConfigurationStatistics> GetStatisticsForConfigurations(IEnumerable<Guid> nonCachedConfigIds);
	void ArchiveProjectsChildEntities(Guid guid);
	IList<Common::Services.DataTransferObjects.IssueDTO> GetIssuesForBuild(int buildId);
	List<ISecurable> GetConfigurationSecurables(ISecurable securable);
	void AddMissingNameSortCodes();
	void FixBuildEventHandlerStageDefinitionIds();
	/// <summary>
	/// Saves the branch mappings in the DTO for one repository within one configuration.
	/// </summary>
	void SaveRepositoryBranchMappings(Common.Services.DataTransferObjects.ConfigurationRepositoryBranchMappingsDTO configRepoBranchMappingsDTO,
			Configuration configuration, Guid repositoryId);
	IList<EntityDTOs.EntityWithProjectDTO> GetConfigurationsUsingSharedResourceItems(List<Guid> sharedResourceItemIds);
	/// <summary>
	/// The location argument goes with the list of shared resource item ids.
	/// </summary>
	void RemoveSharedResourceItemUsage(List<Guid> sharedResourceItemIds, CommonEnums::SharedResourceLocation sharedResourceLocation);
	void AddStageIsSuccessfulConditionToAllStages();
	/// <summary>
	/// triggerId is nullable, so the check can be made with or without a trigger.
	/// </summary>
	Boolean BuildAlreadyExistsForChangeset(Guid configurationId, String revision, Guid? triggerId);
	Int32 UpdateLastExecutedForPolicyList(List<Guid> policyIds, DateTime lastExecuted);
	/// <summary>
	/// successfulBuildsOnly defaults to true, so unsuccessful builds are left out unless the caller
	/// passes false.
	/// </summary>
	IList<Build> GetConfigurationBuildsForChangesets(Guid configurationId, List<Guid> changesetIds, Boolean successfulBuildsOnly = true);
	/// <summary>
	/// Takes permission names as a string array and returns one Boolean for the whole project.
	/// </summary>
	Boolean DoesAnyProjectConfigurationHavePermissions(Guid projectId, string[] permissions);
	/// <summary>
	/// Like the other maintenance calls, these two take no arguments and return nothing.
	/// </summary>
	void FixIncorrectConfigurationVariableNamespaceParents();
	void FixIncorrectProjectVariableNamespaceParents();

}
