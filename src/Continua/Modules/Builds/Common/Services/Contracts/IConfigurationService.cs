using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    /// <summary>
    /// Main service contract for configuration operations.
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IConfigurationService
    {
        /// <summary>
        /// Adds the configuration based on the passed in parameter
        /// </summary>
        /// <param name="configurationDTO">Configuration DTO with</param>
        /// <returns>New configuration DTO with modifications as appropriate.</returns>
        [OperationContract]
        ConfigurationDTO AddConfiguration(ConfigurationDTO configurationDTO);

        /// <summary>
        /// Add a configuration with details
        /// </summary>
        /// <returns>The configuration slug</returns>
        [OperationContract]
        string AddConfigurationDetails(ConfigurationDetailsDTO configurationDetailsDTO);

        /// <summary>
        /// Save a configuration's details.  Will create if it doesn't exist.
        /// </summary>
        /// <returns>The configuration slug</returns>
        [OperationContract]
        string SaveConfigurationDetails(ConfigurationDetailsDTO configurationDetailsDTO);

        /// <summary>
        /// Deletes a Configuration
        /// </summary>
        /// <param name="id">The Id of the configuration to delete</param>
        [OperationContract]
        void DeleteConfiguration(Guid id);

        /// <summary>
        /// Deletes a Configuration by its name
        /// </summary>
        /// <param name="projectId">The project identifier</param>
        /// <param name="name">The name of the configuration to delete</param>
        [OperationContract]
        void DeleteConfigurationByName(Guid projectId, string name);

        /// <summary>
        /// Gets a paged list of existing configurations for a project
        /// </summary>
        /// <param name="projectId">The identifier for the project to get the configurations for.</param>
        /// <param name="paging">The pagging class</param>
        /// <returns>Pageable enumeration of configuration DTOs object.</returns>
        [OperationContract]
        PageableEnumeration<ConfigurationDTO> GetConfigurationsForProjectPaged(Guid projectId, Paging paging);

        /// <summary>
        /// Gets a list of existing configurations for a project
        /// </summary>
        /// <param name="currentProjectId">The identifier for the project to get the configurations for.</param>
        /// <param name="enforcePermissions">Indicates whether permission rules should be applied to the configuration list</param>
        /// <returns>a list of configuration DTOs object.</returns>
        [OperationContract]
        IList<ConfigurationDTO> GetConfigurationsForProject(Guid currentProjectId, bool enforcePermissions);

        /// <summary>
        /// Gets a list of existing configurations for a project
        /// </summary>
        /// <param name="projectId">The identifier for the project to get the configurations for.</param>
        /// <param name="enforcePermissions">Indicates whether permission rules should be applied to the configuration list</param>
        /// <returns>a list of configuration DTOs object.</returns>
        [OperationContract]
        IList<SecurableEntityDTO> GetSecurableConfigurationEntitiesForProject(Guid projectId, bool enforcePermissions);

        /// <summary>
        /// Gets a list of related repositories and provides context on how they are related for a given list of Configurations
        /// <param name="projectId">Id of the projectIds that contain configurationIds</param>
        /// <param name="configurationIds">List of configuration Ids for which to find related repositories</param>
        /// </summary>
        /// <returns>A list of Repository Scope DTOs that include definitions of how they are related to the configurations.</returns>
        [OperationContract]
        IList<RepositoryScopeDTO> GetRelatedRepositories(Guid projectId, IList<Guid> configurationIds);

        /// <summary>
        /// Gets a list of related Variables and provides context on how they are related for a given list of Configurations
        /// <param name="projectId">Id of the projectIds that contain configurationIds</param>
        /// <param name="configurationIds">List of configuration Ids for which to find related Variables</param>
        /// </summary>
        /// <returns>A list of Variable Description DTOs that include definitions of how they are related to the configurations.</returns>
        [OperationContract]
        IList<VariableDescriptionDTO> GetRelatedVariables(Guid projectId, List<Guid> configurationIds);

        /// <summary>
        /// Gets a list of related Shared Resources that are used within a project's configs and provides context on how they are related for a given list of Configurations
        /// <param name="projectId">Id of the projectIds that contain configurationIds</param>
        /// <param name="configurationIds">List of configuration Ids for which to find related Shared Resources</param>
        /// </summary>
        /// <returns>A list of Shared Resource Description DTOs that include definitions of how they are related to the configurations.</returns>
        [OperationContract]
        IList<SharedResourceDescriptionDTO> GetRelatedSharedResources(Guid projectId, List<Guid> configurationIds);

        /// <summary>
        /// Gets a list of existing configurations for a project that are overriding versioning.
        /// </summary>
        /// <param name="projectId">The id of the project to get configurations for</param>
        /// <returns>a list of configuration names.</returns>
        [OperationContract]
        IList < EntityDTO> GetOverridingConfigurationsForProject(Guid projectId);

        /// <summary>
        /// Gets a list of existing configurations for a given project that are overriding versioning.
        /// </summary>
        /// <param name="projectId">The id of the project to get configurations for</param>
        /// <returns>a list of configuration names.</returns>
        [OperationContract]
        IList <EntityDTO> ClearVersioningOverridesForProject(Guid projectId);

        /// <summary>
        /// Return all configurations
        /// </summary>
        /// <returns>a list of configuration DTOs object.</returns>
        [OperationContract]
        IList<ConfigurationDTO> GetConfigurations();

        /// <summary>
        /// Returns all configurations as light-weight objects
        /// </summary>
        /// <param name="projectId">Optionally specify a project id to filter by only configs in that project</param>
        /// <returns>A list of Viewable configuration lite objects</returns>
        [OperationContract]
        IList<ViewableConfigDTO> GetConfigurationsLite(Guid? projectId);

        /// <summary>
        /// Gets the config by name.
        /// </summary>
        /// <param name="projectId">The identifier for the project that the config belongs to.</param>
        /// <param name="name">The name of the configuration to get.</param>
        /// <param name="includeStages">if set to <c>true</c> include stages in the DTO.</param>
        /// <param name="includeBuildEventHandlers">if set to <c>true</c> include BuildEventHandlers  in the DTO</param>
        /// <param name="markOverriddenVariables">if set to <c>true</c> Defaults to false, the default behavior of the method is to mark any overridden variables at the current stage, set this to true to clear this marking.</param>
        /// <returns>The DTO that was passed in with all data server generated data added.</returns>
        [OperationContract]
        ConfigurationDTO GetConfigurationByName(Guid projectId, string name, bool includeStages = false, bool includeBuildEventHandlers = false, bool markOverriddenVariables = false);

        /// <summary>
        /// Enables the configuration.
        /// </summary>
        /// <param name="configId">The id of the configuration to enable.</param>
        [OperationContract]
        void EnableConfiguration(Guid configId);

        /// <summary>
        /// Disables the configuration.
        /// </summary>
        /// <param name="configId">The id of the configuration to disable.</param>
        [OperationContract]
        void DisableConfiguration(Guid configId);

        /// <summary>
        /// Saves the configuration based on passed in DTO
        /// </summary>
        /// <param name="configurationDTO">configurationDTO holds the data needed to save or overwrite a configuration.</param>
        /// <returns>A Configuration DTO with details updated to match server data (such as build numbers, etc.)</returns>
        [OperationContract]
        ConfigurationDTO SaveConfiguration(ConfigurationDTO configurationDTO);

        /// <summary>
        /// Gets a configuration based on configuration ID
        /// </summary>
        /// <param name="configurationId">configurationId is Guid value which represents configuration ID</param>
        /// <param name="includeStages">if set to true, configuration stages will be included in the results</param>
        /// <param name="hidePrivateActionFields">if set to true, fields marked Private for each action will not be populated in the returned DTO</param>
        /// <param name="includeBuildEventHandlers">if set to true, BuildEventHandlers will be included in the results</param>
        /// <returns>A configuration DTO object.</returns>
        [OperationContract]
        ConfigurationDTO GetConfigurationById(Guid configurationId, bool includeStages = false, bool hidePrivateActionFields = false, bool includeBuildEventHandlers = false);

        /// <summary>
        /// Get a paged list of triggers
        /// </summary>
        /// <param name="projectId">optonal id of the project to filter on</param>
        /// <param name="paging">The paging information</param>
        /// <param name="enabledOnly">optionally also filter on enabled/disabled</param>
        /// <returns>The list of triggers</returns>
        [OperationContract]
        PageableEnumeration<TriggerDTO> GetTriggersPaged(Guid? projectId, Paging paging, bool? enabledOnly = null);

        /// <summary>
        /// Enables/Disables a trigger
        /// </summary>
        /// <param name="triggerId">The identifier for the trigger</param>
        /// <param name="enabled">wether the trigger should be enabled or disabled</param>
        /// <returns>The trigger DTO with its enabled status modified</returns>
        [OperationContract]
        TriggerDTO SetTriggerEnabled(Guid triggerId, bool enabled);

        /// <summary>
        /// Saves a trigger
        /// </summary>
        /// <param name="projectId">the id of the project</param>
        /// <param name="configName">The config for which the trigger will start a build (Target name)</param>
        /// <param name="triggerDTO">The trigger dto</param>
        /// <returns>The trigger saved to the database (with coherent data)</returns>
        [OperationContract]
        TriggerDTO SaveTrigger(Guid projectId, string configName, TriggerDTO triggerDTO);

        /// <summary>
        /// Retrieves a trigger by Id
        /// </summary>
        /// <param name="triggerId">The trigger Id</param>
        /// <returns>The trigger with the corresponding Id</returns>
        [OperationContract]
        TriggerDTO GetTrigger(Guid triggerId);

        /// <summary>
        /// Deletes a trigger
        /// </summary>
        /// <param name="triggerId">the trigger Id</param>
        /// <returns>The deleted trigger object</returns>
        [OperationContract]
        TriggerDTO DeleteTrigger(Guid triggerId);

        /// <summary>
        /// Saves the buildEventHandler based on the passed in parameter
        /// </summary>
        /// <param name="projectId">the project identifier</param>
        /// <param name="configName">the configuration name</param>
        /// <param name="buildEventHandlerDTO">data transfer object containing the information needed to save a buildEventHandler.</param>
        /// <returns>A Trigger DTO with details updated to match server data</returns>
        [OperationContract]
        BuildEventHandlerDTO SaveBuildEventHandler(Guid projectId, string configName, BuildEventHandlerDTO buildEventHandlerDTO);

        /// <summary>
        /// Gets a buildEventHandler by its CloneId which is the primary key in the DB
        /// </summary>
        /// <param name="buildEventHandlerCloneId">The cloneId of the buildEventHandler to retrieve</param>
        /// <param name="configId">The configuration identifier on which to look for the buildEventHandler.</param>
        /// <returns>The DTO that was found or null if none was found</returns>
        [OperationContract]
        BuildEventHandlerDTO GetBuildEventHandlerByCloneId(Guid buildEventHandlerCloneId, Guid configId);

        /// <summary>
        /// Deletes the build event handler by its cloneId
        /// </summary>
        /// <param name="buildEventHandlerCloneId">The identifier of the buildEventHandler to delete</param>
        /// <param name="configId">The configuration identifier on which to look for the buildEventHandler to delete.</param>
        /// <returns>The DTO that was deleted or null if none was deleted</returns>
        [OperationContract]
        BuildEventHandlerDTO DeleteBuildEventHandler(Guid buildEventHandlerCloneId, Guid configId);

        /// <summary>
        /// Gets the supported tagging action types.
        /// </summary>
        /// <param name="repositoryId">The repository id from which to get the list of supported tagging actions</param>
        /// <returns>A list of TaggingActionTypeDescriptions corresponding to the supported tagging actions types supported by a version control repository.</returns>
        [OperationContract]
        List<TaggingActionType> GetSupportedTaggingActionTypes(Guid repositoryId);

        /// <summary>
        /// returns true if the repository type tagging action handler supports tagging existing tag changes, false otherwise.
        /// </summary>
        /// <param name="repositoryId">The repository id from which to get the list of supported tagging actions</param>
        /// <returns>a boolean indicating if this repository's type's tagging action handlers support tagging existing tag changes.</returns>
        [OperationContract]
        bool CanTagExistingTagChanges(Guid repositoryId);

        /// <summary>
        /// Gets the actions that are available for configurations to use.
        /// </summary>
        /// <param name="configurationId">The config identifier.</param>
        /// <returns>A list of PlugInDescriptions corresponding to the available actions to a configuration.</returns>
        [OperationContract]
        IList<Continua.API.PlugIns.PlugInDescription> GetActions(Guid configurationId);

        /// <summary>
        /// Gets a list of all the action descriptions supported
        /// </summary>
        /// <param name="configurationId">Specify either a configuration id to filter out actions not applicable to this config</param>
        /// <returns>A list of plugin descriptions for actions that are applicable for the given configuration</returns>
        [OperationContract]
        IList<Continua.API.PlugIns.PlugInDescriptionSlim> GetActionDescriptionsSlim(Guid configurationId);

        /// <summary>
        /// Gets an action by name
        /// </summary>
        /// <param name="configurationId">Specify either a configuration id to filter out actions not applicable to this config</param>
        /// <param name="name">The name of the action</param>
        /// <returns>The action plugindescription</returns>
        [OperationContract]
        Continua.API.PlugIns.PlugInDescription GetActionByName(Guid configurationId, string name);

        /// <summary>
        /// Save a report definition for a configuration
        /// </summary>
        /// <param name="report">The report definition dto with new data</param>
        /// <param name="configuration">The configuration to receive the related configuration report</param>
        /// <returns>The verified report DTO.</returns>
        [OperationContract]
        BuildReportDefinitionDTO SaveReportDefinition(BuildReportDefinitionDTO report, ConfigurationDTO configuration);

        /// <summary>
        /// Delete a report definition by its Id
        /// </summary>
        /// <param name="reportId">The identifier of the report definition to delete</param>
        /// <returns>Whether or not the delete was successful</returns>
        [OperationContract]
        bool DeleteReportDefinition(Guid reportId);

        /// <summary>
        /// Gets the report definition given the configuration it is on and the report name unique to that configuration.
        /// </summary>
        /// <param name="configurationId">The id of the configurations on which the report definition resides</param>
        /// <param name="reportName">The name of the report</param>
        /// <returns>The report definition dto</returns>
        [OperationContract]
        BuildReportDefinitionDTO GetReportDefinitionByName(Guid configurationId, string reportName);

        /// <summary>
        /// Save a condition on a configuration
        /// </summary>
        /// <param name="projectId">The parent project's Id</param>
        /// <param name="configurationId">The id of the configuration down which to save the condition</param>
        /// <param name="conditionDTO">The configuration conditione definition dto with new data</param>
        /// <returns>The verified condition DTO.</returns>
        [OperationContract]
        ConfigurationConditionDTO SaveConfigurationCondition(Guid projectId, Guid configurationId, ConfigurationConditionDTO conditionDTO);

        /// <summary>
        /// Delete a configuration condition by its Id
        /// </summary>
        /// <param name="projectId">The project's id</param>
        /// <param name="configurationId">The id of the configuration down which the condition hangs</param>
        /// <param name="conditionId">The identifier of the condition to delete</param>
        /// <returns>The deleted configuration condition if it existed</returns>
        [OperationContract]
        ConfigurationConditionDTO DeleteConfigurationCondition(Guid projectId, Guid configurationId, Guid conditionId);

        /// <summary>
        /// Get suggestions based on the variables and currently selected plugins for a query
        /// </summary>
        /// <param name="projectId">project whose variable suggestions to retrieve (optional)</param>
        /// <param name="configurationId">The id of the current configuration whose variables to get - and if we're on the server (ie ths is a call by the client to the server side ILazyQueryHandler) also what plugins are active (optional)."</param>
        /// <param name="suggestionsFor">Describes the sources for the suggestions. Example: Both = Variable names and Repo repositories names.</param>
        /// <param name="query">The current condition to parse suggestions from</param>
        /// <returns>a list of suggestions</returns>
        [OperationContract]
        IList<Suggestion> GetQuerySuggestions(Guid? projectId, Guid? configurationId, QuerySuggestionFor suggestionsFor, string query);

        /// <summary>
        /// Gets a the list of repo file paths a the designated spec (optionally limited to repositories specified on the configuration dto
        /// </summary>
        /// <param name="configurationId">The configuration id designating the repos to scan</param>
        /// <param name="filespec">The fileSpec Pattern to search with</param>
        /// <returns>The list of file path matches.</returns>      
        [OperationContract]
        IList<string> GetRepoFileList(Guid configurationId, string filespec);

        /// <summary>
        /// Assigns the given list of repositories to the configuration
        /// </summary>
        /// <param name="configId">The Id of configuration to assign repositories</param>
        /// <param name="repositoryDTOs">List of Repository DTOs</param>
        /// <returns>A confirmation object that tells the client which config names were borrowed</returns>
        [OperationContract]
        ConfigurationDTO AssignRepositoriesToConfig(Guid configId, IEnumerable<EntityDTO> repositoryDTOs);

        /// <summary>
        /// Update Repository Assignments to the configurations (may include interactions with inherited config)
        /// </summary>
        /// <param name="configId">The id of configuration to update association with a repository</param>
        /// <param name="repositoryId">The id of repository whose assignment to the configuration is to be updated</param>
        /// <param name="updateIsAddition">Whether or not the change in assignment is just an addition or not</param>
        [OperationContract]
        void UpdateRepositoryConfigurationAssignment(Guid configId, Guid repositoryId, bool updateIsAddition);

        /// <summary>
        /// Adds the variable to the given configuration
        /// </summary>
        /// <param name="cVarDTO">A ConfigurationVariableDTO containing the variable definition data</param>
        /// <param name="configId">The ID of the configuration to which this variable belongs</param>
        /// <param name="configName">The name of the configuration to which this variable belongs</param>
        /// <returns>A ConfigurationVariableDTO that matches the cVarDTO parameter but has a "CreationSaved" property</returns>
        [OperationContract]
        ConfigurationVariableDTO AddConfigurationVariable(ConfigurationVariableDTO cVarDTO, Guid configId, string configName);

        /// <summary>
        /// Updates the variable to the given configuration
        /// </summary>
        /// <param name="cVarDTO">A ConfigurationVariableDTO containing the variable definition data</param>
        /// <param name="configId">The ID of the configuration to which this variable belongs</param>
        /// <param name="configName">The name of the configuration to which this variable belongs</param>
        /// <returns>A ConfigurationVariableDTO that matches the cVarDTO parameter but has a "CreationSaved" property</returns>
        [OperationContract]
        ConfigurationVariableDTO UpdateConfigurationVariable(ConfigurationVariableDTO cVarDTO, Guid configId, string configName);

        /// <summary>
        /// Deletes a configuration variable from the given configuration.
        /// </summary>
        /// <param name="variableId">The ID of the variable to delete</param>
        /// <param name="configurationId">The ID of the configuration from which the variable will be deleted</param>
        [OperationContract]
        void DeleteConfigurationVariable(Guid variableId, Guid configurationId);

        /// <summary>
        /// Update existing Stages for a given Configuration
        /// </summary>
        /// <param name="id">Id of an existing configuration</param>
        /// <param name="stages">List of StageDefinitionDTOs (does not create new stages)</param>
        /// <returns>The slug of the configuration</returns>
        [OperationContract]
        string UpdateStagesForConfig(Guid id, StageDefinitionDTO[] stages);

        /// <summary>
        /// Clones the configuration based on the origination configuration and the desired changes define in the
        /// RepositoryCloneActionDTO collection.
        /// </summary>
        /// <param name="slug">the slug of the configuration to clone</param>
        /// <param name="configName">the given name of the configuration to clone</param>
        /// <param name="newConfigurationName">the new name of the configuration to clone to.</param>
        /// <param name="projectId">the new projectId of the configuration to clone to default is current</param>
        /// <param name="repositoryCloneActions">Collection of RepositoryCloneActions that detail the
        /// repository and associated actions for the cloned configuration.</param>
        /// <param name="clonePermissions">indicates whether permissions should be cloned onto the new configuration from the original configuration</param>
        /// <returns>The newly cloned configuration.</returns>
        [OperationContract]
        ConfigurationDTO CloneConfiguration(string slug, string configName, string newConfigurationName, Guid projectId, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions);

        /// <summary>
        /// Gets tags for a particular configuration
        /// </summary>
        /// <param name="projectId">the id of the project whose configuration contains the tags</param>
        /// <param name="configName">the specific name of the configuration to retrieve tags from</param>
        /// <returns>A list of build tag DTOs</returns>
        [OperationContract]
        List<BuildTagDTO> GetTagsForConfiguration(Guid projectId, string configName);

        /// <summary>
        /// Gets the permissions that are available for configurations.  Will filter out "gated" permissions if the user
        /// does not have them.  Plus, this will "pre-filter" only permission combinations that are available for selection
        /// (e.g. Modify include View, Consume includes Modify)
        /// </summary>
        /// <param name="getCreate">Indicates if we're only looking for Create Permissions</param>
        /// <returns>List of combinations for selection.</returns>
        [OperationContract]
        IList<PermissionDTO> GetPermissionsForConfigurations(bool getCreate = true);

        /// <summary>
        /// Validates any defined workspace rules for a particular configuration
        /// </summary>
        /// <param name="rules">A comma-sepearted list of rules</param>
        /// <returns>A collection of WorkspaceRuleDTOs that contains those rules that were not valid.</returns>
        [OperationContract]
        IList<WorkspaceRuleDTO> ValidateWorkspaceRules(Guid id, string rules);

        /// <summary>
        /// Validates any defined workspace repository rules for a particular configuration
        /// </summary>
        /// <param name="rules">A comma-separated list of rules</param>
        /// <returns>A collection of WorkspaceRuleDTOs that contains those rules that were not valid.</returns>
        [OperationContract]
        IList<WorkspaceRuleDTO> ValidateWorkspaceRepositoryRules(Guid id, string rules);

        /// <summary>
        /// Validates any defined artifact rules for a particular configuration
        /// </summary>
        /// <param name="rules">A comma-separated list of rules</param>
        /// <returns>A collection of ArtifactRuleDTOs that contains those rules that were not valid.</returns>
        [OperationContract]
        IList<ArtifactRuleDTO> ValidateArtifactRules(Guid id, string rules);

        /// <summary>
        /// Gets a value indicating whether a configuration is allowed to use a specific plugin as an action.
        /// </summary>
        /// <param name="plugin">The plugin to validate against</param>
        /// <param name="configurationId">The identifier of the configuration</param>
        /// <returns>Whether or not the configuration is allowed to use the action</returns>
        [OperationContract]
        bool ValidateAction(PlugInDTO plugin, Guid configurationId);

        /// <summary>
        /// Gets branch default mappings (if mapping for repo doesn't exist) and repository branch mappings
        /// </summary>
        /// <param name="configurationId">Id of the configuration that contains these mappings</param>
        /// <param name="repositoryId">Id of the repository that contains these mappings</param>
        /// <returns>ConfigurationRepositoryBranchMappingsDTO of mappings for a given repository/configuration</returns>
        [OperationContract]
        ConfigurationRepositoryBranchMappingsDTO GetRepositoryBranchDefaultsAndMappings(Guid configurationId, Guid repositoryId);

        /// <summary>
        /// Saves branch and tag mappings 
        /// </summary>
        /// <returns>ConfigurationRepositoryBranchMappingsDTO with recounciled data from saved mapping</returns>
        [OperationContract]
        ConfigurationRepositoryBranchMappingsDTO SaveRepositoryBranchMappings(ConfigurationRepositoryBranchMappingsDTO configRepoBranchMappingsDTO);

        /// <summary>
        /// Gets information on how to route a given branch path or tag name from a given repository within a given configuration
        /// </summary>
        /// <param name="configurationId">the id of the configuration on which the mappings belong</param>
        /// <param name="repositoryId">The id of the repository expecting the path or tag to be translated</param>
        /// <param name="branchPath">the full name of either a tag or branch path to look for a translation</param>
        /// <returns>a list of RepositoryBranchDTOs that provide a translation for the requested path or tag</returns>
        [OperationContract]
        List<RepositoryBranchDTO> GetRepositoryBranchMappingsForBranch(Guid configurationId, Guid repositoryId, string branchPath);

        /// <summary>
        /// Gets a list of the branches and tags of a repository that have a mapping from our custom branch list / server list.
        /// </summary>
        /// <param name="configurationId">the id of the configuration on which the mappings belong</param>
        /// <param name="repositoryId">The id of the repository of which to find the list of mapped branches</param>
        /// <param name="branchList">A list of branches to limit the mapping seach on</param>
        /// <returns>A list of 'targetable branch names' provided a list of upstream can_have_child branches (defaults to all repo branches)</returns>
        [OperationContract]
        List<string> GetMappedRepositoryBranches(Guid configurationId, Guid repositoryId, List<string> branchList);

        /// <summary>
        /// Gets a paged result of builds associated with a changeset
        /// </summary>
        /// <param name="changesetId">the identifier for the changeset to get builds for</param>
        /// <param name="paging">the paging object</param>
        /// <returns>the builds associated with a changeset</returns>
        [OperationContract]
        IList<BuildDTO> GetAllBuildsForChangeset(Guid changesetId, Paging paging);

        /// <summary>
        /// Gets a paged result of builds associated with a changeset for a configuration
        /// </summary>  
        /// <param name="configurationId">the identifier for the configuration to get builds for</param>
        /// <param name="changesetId">the identifier for the changeset to get builds for</param>
        /// <param name="paging">the paging object</param>
        /// <param name="successfulBuildsOnly">Defaults to true, set to false when looking for builds by wwcId when you want to include all builds except failed builds</param>
        /// <param name="builtBuildsOnly">Set to false if you want to include all builds even if they were abandoned, defaults to true.</param>
        /// <returns>the builds associated with a changeset</returns>
        [OperationContract]
        IList<BuildDTO> GetConfigurationBuildsForChangeset(Guid configurationId, Guid changesetId, Paging paging, bool successfulBuildsOnly = true, bool builtBuildsOnly = true);

        /// <summary>
        /// Gets a paged result of the changesets associated with a build
        /// </summary>
        /// <param name="buildId">the identifier for the build to get changesets for</param>
        /// <param name="paging">the paging object</param>
        /// <returns>the changesets associated with the build</returns>
        [OperationContract]
        PageableEnumeration<ChangesetDTO> GetChangesetsForBuild(int buildId, Paging paging);

        /// <summary>
        /// Deletes build based on query, excluding pinned builds (optional).
        /// </summary>
        /// <param name="projectSlug">The project slug.</param>
        /// <param name="name">The name of the configuration to reset, which should match the name of argument passed to the client, we don't support aliases.</param>
        /// <param name="includePinnedBuilds">A value indicating whether pinned builds should be included or not</param>
        /// <param name="resetVersionCounter">A value indicating whether to reset the version counter to zero after build deletion</param>
        /// <returns>The total count of builds deleted</returns>
        [OperationContract]
        int ResetConfigurationByName(string projectSlug, string name, bool includePinnedBuilds, bool resetVersionCounter);

        /// <summary>
        /// Gets the project, config, and security info for a given config builds URL
        /// </summary>
        /// <param name="configurationId">the configuration ID</param>
        /// <returns>The project, config, and security info</returns>
        [OperationContract]
        SecurableEntityWithProjectDTO GetConfigurationSecurableWithProject(Guid configurationId);

        /// <summary>
        /// Gets the project, config, and security info for a given config builds URL
        /// </summary>
        /// <param name="projectId">The project identifier.</param>
        /// <param name="configurationName">The name of the configuration.</param>
        /// <returns>The project, config, and security info</returns>
        [OperationContract]
        SecurableEntityWithProjectDTO GetConfigurationSecurableWithProjectByName(Guid projectId, string configurationName);

        /// <summary>
        /// Gets the configuration that a stage belongs to
        /// </summary>
        /// <param name="stageId">The stage identifier.</param>
        /// <returns>The configuration DTO for the stage id</returns>
        [OperationContract]
        ConfigurationDTO GetConfigurationByStageId(Guid stageId);
    }
}
