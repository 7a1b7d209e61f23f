using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    /// <summary>
    /// Main service contract for build operations.
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IBuildService
    {
        /// <summary>
        /// Executes operations to get the initial set of variables in a given build stage.  
        /// </summary>
        /// <param name="stageId">The identifier for the stage to get the initial set of variables.</param>
        /// <returns>An initial set of variables for the stage.</returns>
        [OperationContract]
        IList<ConfigurationVariableDTO> GetInitialVariablesForStage(Guid stageId);

        /// <summary>
        /// Executes operations to get all the variables for a build (configuration and stage variables).
        /// </summary>
        /// <param name="buildId">The identifier for the build to get all the variables for.</param>
        /// <param name="configuration">Allows passing in the build's configuration to avoid an extra load</param>
        /// <returns>All the variables for a build (configuration and stage variables).</returns>
        [OperationContract]
        IList<ConfigurationVariableDTO> GetVariablesForBuild(int buildId, ConfigurationDTO configuration = null);

        /// <summary>
        /// Starts a build based on information passed(including configuration id for "which configuration to build" and priority for build request).  If a repository check is being forced, the changes to build are based on the configuration conditions.  Otherwise, the changes to build are pulled from the current changesets associated with the configuration.  If there are no changesets, this counts as a Reason list of Preconditions NOT being met.
        /// </summary>
        /// <param name="configurationId">The config identifier for the build to run.</param>
        /// <param name="priority">Priority given for the build (Normal, High, Low, Critical)</param>
        /// <param name="associationOptions">Options for manual association of changes from a previous queue time.</param>
        /// <param name="forceRepositoryCheck">flag for forcing the repo check (true = force config conditions eval)</param>
        /// <param name="accumulateChanges">flag for ignoring previous changes (true = ignore previous changes)</param>
        /// <param name="skipQueueConditions">flag for skipping config conditions (true = skip queue condition eval)</param>
        /// <param name="comment">A user entered string to describe the build.</param>
        /// <param name="variables">A dictionary of variables that should be used for this build.</param>
        /// <param name="repoBranchesOrTags">A dictionary of repositories that should have changes forced from a certain branch or tag.</param>
        /// <param name="clientIpAddress">The IP address of the requesting client (needed for variable expansion).</param>
        /// <returns>The new build object that has been queued to build.</returns>
        [OperationContract]
        BuildDTO Start(Guid configurationId, BuildPriority priority, BuildChangesetAssociationOptions associationOptions, bool forceRepositoryCheck, bool accumulateChanges, bool skipQueueConditions, string comment, IDictionary<string, string> variables, IDictionary<Guid, ChangesetIdentifier> repoBranchesOrTags, string clientIpAddress);

        /// <summary>
        /// Stops a build with no associated clean up (for queued and in progress builds).  In progress builds will abort immediately, queued builds never start.
        /// </summary>
        /// <param name="buildId">The build identifier</param>
        /// <returns>The build object corresponding to the build id or null if no build.</returns>
        [OperationContract]
        BuildDTO Stop(int buildId);

        /// <summary>
        /// Stops all builds associated with the given configuration
        /// </summary>
        /// <param name="configurationId">The configuration identifier.</param>
        /// <param name="stopBuildAction">According to the stop all builds action, Queued builds will be stopped or a confirmation will be made based upon the value of this parameter</param>
        /// <param name="numberOfBuildsToKeep">The number of most recent most builds that should be kept. If odd, the extra will be when reducing toward an even number of builds.</param>
        /// <returns>An integer value for number of builds successfully stopped.</returns>
        [OperationContract]
        int StopAllBuildsForConfiguration(Guid configurationId, StopAllBuildsActions stopBuildAction, int numberOfBuildsToKeep);

        /// <summary>
        /// Promotes a stage for building and starts the build of the stage object.
        /// </summary>
        /// <param name="stageId">The stage id.</param>
        /// <param name="variables">optional list of strings of variable names.</param>
        /// <returns>In-progress build object.</returns>
        [OperationContract]
        BuildDTO PromoteStage(Guid stageId, Dictionary<string, string> variables);

        /// <summary>
        /// Gets the build data transfer object associated with the build id.
        /// </summary>
        /// <param name="buildId">The build identifier.</param>
        /// <returns>A build data transfer object corresponding to the requested build.</returns>
        [OperationContract]
        BuildDTO GetBuildById(int buildId);

        /// <summary>
        /// Deletes a build.
        /// </summary>
        /// <param name="buildId">The build id.</param>
        /// <param name="decrementVersionCounter">Indicates whether the version will be decremented</param>
        /// <returns>The configuration of the deleted build and whether it was the last build</returns>
        [OperationContract]
        (EntityWithProjectDTO deletedBuildConfiguration, bool lastBuild) DeleteBuild(int buildId, bool decrementVersionCounter);

        /// <summary>
        /// Requeues an existing build without creating a new build
        /// </summary>
        /// <param name="buildId">the id of the build to requeue</param>
        /// <param name="clientIpAddress">The IP address of the client redqesting the build.</param>
        /// <param name="withOptions">indicates whether to use the existing build options or specify new options</param>
        /// <param name="skipQueueConditions">indicates whether to execute the queue conditions or skip them</param>
        /// <param name="ignoreMissingRepos">indicates whether to fail the build if any of the original repos are now non existant or have missing branches or tags</param>
        /// <param name="priority">indicates the build priority</param>
        /// <param name="comment">forwarded to the new build</param>
        /// <param name="variables">forwarded to the new build</param>
        [OperationContract]
        BuildDTO ReQueue(int buildId, string clientIpAddress, bool withOptions = false, bool skipQueueConditions = false, bool ignoreMissingRepos = false, BuildPriority priority = BuildPriority.Normal, string comment = null, Dictionary<string, string> variables = null);

        /// <summary>
        /// Expands the variables for the starting of a configuration using the specified plugIn expanders, including prompt branch/tag variables.
        /// </summary>
        /// <param name="configurationId">The id of the configuration whose variables are to be expanded</param>
        /// <param name="ignorePromptOptions">Set this value to true if you don't want to load options for prompt variables</param>
        /// <returns>A list of variables with expanded values and options for prompt variables</returns>
        [OperationContract]
        IList<ConfigurationVariableDTO> ExpandVariablesForBuildStart(Guid configurationId, bool ignorePromptOptions = false);

        /// <summary>
        ///     Gets the available options for the Variable Prompts on the specified configuration.
        /// </summary>
        /// <param name="configurationId">The id of the configuration whose variables are to be expanded</param>
        /// <returns>A dictionary of name and value pairs for each variable with options.</returns>
        [OperationContract]
        IDictionary<string, List<KeyValuePair<string, string>>> GetExpandedVariablePrompts(Guid configurationId);

        /// <summary>
        /// Returns the configuration DTO given the id of one of its builds.
        /// </summary>
        /// <param name="buildId">The build identifier.</param>
        /// <returns>The configuration DTO for the build id</returns>
        [OperationContract]
        ConfigurationDTO GetConfigurationByBuildId(int buildId);

        /// <summary>
        /// Gets the issues associated with a build and their ids, if any.
        /// </summary>
        /// <param name="buildId">The build id.</param>
        /// <returns>A DTO containing the revision of each Issue identifier.</returns>
        [OperationContract]
        IList<IssueDTO> GetIssuesForBuild(int buildId);

        /// <summary>
        /// Adds a comment DTO to a build
        /// </summary>
        ///  <param name="buildId">The build to which the comment is added to</param>
        /// <param name="message">The comment message</param>
        /// <returns>CommentDTO representing the added comment</returns>
        [OperationContract]
        CommentDTO AddBuildComment(int buildId, string message);

        /// <summary>
        /// Updates a comment DTO to a build
        /// </summary>
        ///  <param name="buildId">The build to which the comment is added to</param>
        /// <param name="commentId">The ID of the comment being updated</param>
        /// <param name="message">The comment message</param>
        /// <returns>Updated CommentDTO representing the added comment</returns>
        [OperationContract]
        CommentDTO UpdateBuildComment(int buildId, string commentId, string message);

        /// <summary>
        /// Deletes a comment DTO given a hash.
        /// </summary>
        /// <param name="buildId">The identifier of the build on which to delete comment.</param>
        /// <param name="hash">The hash of the comment dto to delete. The hash is generated by the server based on the DTO member values when returned to the client. I.e., you have to get your comment DTO from the server, otherwise it won't be deleted</param>
        /// <returns>true or false for whether or not this succeeds - failures to add include no comments present, hash mismatch, etc.</returns>
        [OperationContract]
        bool DeleteBuildComment(int buildId, string hash);

        /// <summary>
        /// Pins a build
        /// </summary>
        /// <param name="buildId">The id of the build that is to be pinned</param>
        /// <param name="pinComment">The (optional) comment that should accompany the pin</param>
        [OperationContract]
        void PinBuild(int buildId, string pinComment);

        /// <summary>
        /// Removes pinned status on a build.
        /// </summary>
        /// <param name="buildid">ID of the build to remove pinned status from.</param>
        [OperationContract]
        void UnpinBuild(int buildid);

        /// <summary>
        /// Tags a build - if tags are null, removes all tags
        /// </summary>
        /// <param name="buildid">Id of a build to be tagged</param>
        /// <param name="tags">An array of string tags containing the new tags which will be set on the build.</param>
        /// <param name="appendTags">Whether to append or replace the tags with the new one</param>
        /// <returns>An array of strings of the actual tags saved</returns>
        [OperationContract]
        string[] TagBuild(int buildid, string[] tags, bool appendTags);

        /// <summary>
        /// Returns tags build by build Id
        /// </summary>
        /// <param name="id">Build Guid</param>
        /// <returns>List of build tags</returns>
        [OperationContract]
        List<BuildTagDTO> GetTagsForBuild(int id);

        /// <summary>
        /// Cancels a quiet period on the specific build, so now the build will be processed by the build processor based on availability of build agents.
        /// </summary>
        /// <param name="buildId">Build guid</param>
        [OperationContract]
        void EndQuietPeriod(int buildId);

        /// <summary>
        /// Skips queue conditions on the specific build, so now the build will be processed by the build processor based on availability of build agents.
        /// </summary>
        /// <param name="buildId">Build Id</param>
        [OperationContract]
        void SkipQueueConditions(int buildId);

        /// <summary>
        /// Requeues the stage.
        /// </summary>
        /// <param name="stageId">The stage identifier.</param>
        /// <param name="configurationVersion">The current configuration version on the client (used for detecting that 
        ///  the client needs to refresh). If the config version is -1 the version check will not be done.</param>
        /// <param name="variables">Variables for expansion.</param>
        /// <returns>A value indicating if the client needs to be refreshed and a message to display to the user.</returns>
        /// <exception cref="EntityFaultException">Build Not Found</exception>
        /// <exception cref="ConflictException">The build cannot be rebuilt.</exception>
        [OperationContract]
        (bool needToRefresh, string message) RequeueStage(Guid stageId, int configurationVersion, Dictionary<string, string> variables);

        /// <summary>
        /// Retrieves the last tab sequence used to start a queued build.
        /// </summary>
        /// <param name="id">Configuration Id</param>
        /// <returns>the last tab sequence used on the queue options dialog</returns>
        [OperationContract]
        string GetQueueOptionsTabSequence(Guid id);

        /// <summary>
        /// Get a DTO containing details of the QueueConfiguration dialog to start a build of a configuration
        /// </summary>
        /// <param name="selectedRepositoryId">Optional If specified the revision field will be populated with the "last used" revision for this repository</param>
        /// <param name="selectedRevision">Optional If specified the revision field will be populated with this revision </param>
        /// <returns>A QueueConfigurationDetailsDTO object</returns>
        [OperationContract]
        QueueConfigurationDetailsDTO GetQueueConfigurationDetailsByName(Guid projectId, string configurationName, Guid? selectedRepositoryId, string selectedRevision);
    }
}
