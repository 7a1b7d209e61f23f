using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Models;
using Continua.Web.Helpers;
using Continua.Web.Helpers.Security;
using Continua.Web.Models;
using Continua.Web.Security;
using Newtonsoft.Json;

namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController : BuildsModuleController
    {
        /// <summary>
        /// Act as a produced for the Changeset grid to determine the order property to apply
        /// to the result.
        /// </summary>
        /// <param name="value">
        /// A changeset.
        /// </param>
        /// <returns>
        /// An ordered ChangesetDTO enumeration
        /// </returns>
        public IEnumerable<ChangesetDTO> GetChangesetList(BuildDTO value)
        {
            // Builds the list the changeset grid shows: the initialization changeset comes first,
            // then the build's changesets in their own order. A null build gives an empty list.
            IList<ChangesetDTO> changesets = new List<ChangesetDTO>();

            if (value != null)
            {
                if (value.InitializationChangeset != null)
                {
                    changesets.Add(value.InitializationChangeset);
                }

                foreach (ChangesetDTO changeset in value.Changesets)
                {
                    // Changesets are matched by Id, so one that equals the initialization
                    // changeset, or repeats an earlier entry, is added only once. Each check scans
                    // the whole list, so the cost grows with the square of the count.
                    if (changesets.All(x => x.Id != changeset.Id))
                    {
                        changesets.Add(changeset);
                    }
                }
            }

            return changesets;
        }

        /// <summary>
        /// Gets the Change Notes for a specific build.
        /// </summary>
        /// <param name="id">The build ID.</param>
        /// <returns>JsonResult with "ChangeNotes" Property</returns>
        public ActionResult ChangeNotesForBuild(int id)
        {
            var fetchOptions = new BuildSummaryFetchOptions
            {
                FetchType = BuildSummaryFetchType.ChangeNotes
            };

            BuildDTO build = null;
            // Only the change notes are requested, so the rest of the returned build is not used.
            ExecuteServiceCalls<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));

            return Json(new
            {
                ChangeNotes = build.ChangeNotes
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets a build.
        /// </summary>
        /// <param name="id">Id of build to be returned</param>
        /// <returns>ActionResult with build model</returns>
        public ActionResult Build(int id)
        {
            var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.All };

            BuildDTO build = null;
            IEnumerable<IssueDTO> issues = null;

            ExecuteServiceCalls<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));
            // Issues are fetched by build id in a separate service call, independent of the
            // summary.
            ExecuteServiceCalls<IBuildService>(x => issues = x.GetIssuesForBuild(id));

            return View(new BuildModel
            {
                Build = build,
                Issues = issues,
                Threshold = Config.BuildDTO.IncrementalCheckinThreshold
            });
        }

        /// <summary>
        /// Gets a build without any of the batching that the entity collector usually adds. This is only used on the 
        /// "build view" page where everything is loaded in for performance reasons.
        /// </summary>
        /// <remarks>
        /// Do not use this method when collecting lists of entities, such as the "latest builds" grid on the home page.
        /// </remarks>
        /// <param name="id">Id of build to be returned</param>
        /// <returns>ActionResult with build model</returns>
        public ActionResult BuildAllProperties(int id)
        {
            // Every part is fetched non-batched in a single call, which suits one build but not
            // lists of builds.
            var fetchOptions = new BuildSummaryFetchOptions
            {
                FetchType = BuildSummaryFetchType.AllNonBatched
                          | BuildSummaryFetchType.StagesNonBatched
                          | BuildSummaryFetchType.ExecutionsNonBatched
                          | BuildSummaryFetchType.ActionsNonBatched
                          | BuildSummaryFetchType.MessagesNonBatched
            };

            BuildDTO build = null;
            ExecuteServiceCalls<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));

            // The result is not marked AllowGet, so ASP.NET MVC rejects a GET request to this
            // action.
            return Json(build);
        }

        /// <summary>
        /// Gets a build's configuration, resources, issues, custom build progress and packages
        /// </summary>
        /// <param name="id">Id of build to be returned</param>
        /// <returns>Json with build model, its configuration, resource information, issues, custom build progress and packages</returns>
        public ActionResult GetBuildViewInformation(int id)
        {
            // Adds custom build progress and unit test summaries with their count to the full
            // summary.
            var fetchOptions = new BuildSummaryFetchOptions
            {
                FetchType = BuildSummaryFetchType.All | BuildSummaryFetchType.CustomBuildProgress | BuildSummaryFetchType.UnitTestSummariesAndCount
            };

            BuildDTO result = null;
            ExecuteServiceCalls<IBuildUIService>(x => result = x.GetBuildSummaryById(id, fetchOptions));

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets a build's artifacts
        /// </summary>
        /// <param name="id">Id of build to be returned</param>
        /// <param name="paging">Paging object to grab artifacts</param>
        /// <returns>Json with build artifacts information</returns>
        public ActionResult GetBuildArtifacts(int id, Paging paging)
        {
            var fetchOptions = new BuildSummaryFetchOptions
            {
                FetchType = BuildSummaryFetchType.Artifacts
            };

            BuildDTO build = null;
            PageableEnumeration<ArtifactDTO> artifacts = null;

            ExecuteServiceCalls<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));
            // This call uses build.Id from the first call, so the build fetch must come before it.
            ExecuteServiceCalls<IArtifactService>(x => artifacts = x.GetArtifactsForBuild(build.Id, paging));

            return Json((build, artifacts), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets a build's changesets and returns the results with a Json result.
        /// </summary>
        /// <param name="id">Id of build to be returned</param>
        /// <param name="paging">Paging object to get changesets</param>
        /// <returns>Json with build changeset information</returns>
        public ActionResult GetBuildChangesets(int id, Paging paging)
        {
            var fetchOptions = new BuildSummaryFetchOptions
            {
                FetchType = BuildSummaryFetchType.Changesets
            };

            BuildDTO build = null;
            PageableEnumeration<ChangesetDTO> changesets = null;

            ExecuteServiceCalls<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));
            // This call uses build.Id from the first call, so the build fetch must come before it.
            ExecuteServiceCalls<IConfigurationService>(x => changesets = x.GetChangesetsForBuild(build.Id, paging));

            return Json((build, changesets), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns the grid embedded in the Artifacts tab from the Build view
        /// </summary>
        /// <param name="id">Id of the build</param>
        /// <param name="artifactId">The artifact id</param>
        /// <returns>The grid result with the artifact's resources</returns>
        public ActionResult ArtifactFilesFromBuild(int id, Guid artifactId)
        {
            ArtifactDTO artifact = null;
            ExecuteServiceCalls<IArtifactService>(x => artifact = x.GetArtifact(id, artifactId));
            var permissionsHandler = new UiPermissionsGridHandler(UserId, this);
            var rows = permissionsHandler.DecorateRowsWithPermissions(artifact.Resources, SecurityArea.AtomicResource, SecurityUtils.AtomicResource_ViewDeliveryResources, "Api.AtomicResources.ViewDeliveryResources");
            return new UiPermissionsGridResult(gridResult: GridResult(SharedResources.Shared_Common_ActionPermissionsMessage_SeeArtifacts, artifact.Resources.Count(), rows));
        }

        /// <summary>
        /// Gets the collection of files in an artifact
        /// </summary>
        /// <param name="id">Id of build</param>
        /// <param name="artifactId">Id of the artifact</param>
        /// <returns>The files from the artifact</returns>
        [ValidateJsonAntiForgeryToken]
        public ActionResult ArtifactFilesFromBuildGET(int id, Guid artifactId)
        {
            ArtifactDTO artifact = null;
            ExecuteServiceCalls<IArtifactService>(x => artifact = x.GetArtifact(id, artifactId));

            var result = new
            {
                Id = artifact.Id,
                Resources = artifact.Resources
            };

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets all of the resources from a build's artifacts.
        /// </summary>
        /// <param name="id">Id of build.</param>
        /// <param name="artifactId">Artifact ID.</param>
        /// <param name="paging">Paging object to get artifacts.</param>
        /// <returns>GridResult</returns>
        public ActionResult ArtifactDetailsFromBuildGETViewResources(int id, Guid artifactId, Paging paging)
        {
            ArtifactDTO artifact = null;
            ExecuteServiceCalls<IArtifactService>(x => artifact = x.GetArtifact(id, artifactId));

            var resources = artifact.Resources;

            // Page is zero-based. For example, Page 2 with PageSize 20 skips 40 resources and
            // returns rows 41 to 60. The total sent to the grid is the full resource count, not
            // the size of the page.
            return GridResult(SharedResources.Shared_Common_ActionPermissionsMessage_SeeArtifacts, resources.Skip(paging.Page * paging.PageSize).Take(paging.PageSize).ToList(), resources.Count);
        }

        /// <summary>
        /// Adds a comment to a build.
        /// </summary>
        /// <param name="Id">id of build to comment</param>
        /// <param name="message">message to store within the comment</param>
        /// <returns>comment date converted to a string</returns>
        public string AddBuildComment(int Id, string message)
        {
            CommentDTO commentDto = null;
            ExecuteServiceCalls<IBuildService>(x => commentDto = x.AddBuildComment(Id, message));

            // Returns the service's comment date formatted with the server's current culture.
            return commentDto.PostDate.ToString();
        }

        /// <summary>
        /// Updates the comment in the database.
        /// </summary>
        /// <param name="id">The Id.</param>
        /// <param name="commentId">The comment id.</param>
        /// <param name="message">The message.</param>
        /// <returns>The result of the comment date.</returns>
        public string UpdateBuildComment(int id, string commentId, string message)
        {
            CommentDTO commentDto = null;
            ExecuteServiceCalls<IBuildService>(x => commentDto = x.UpdateBuildComment(id, commentId, message));
            // Returns the service's comment date formatted with the server's current culture.
            return commentDto.PostDate.ToString();
        }

        /// <summary>
        /// Delete the build's comment
        /// </summary>
        /// <param name="Id">id of build</param>
        /// <param name="hash">hash for build delete</param>
        /// <returns>Boolean of success</returns>
        public bool DeleteBuildComment(int Id, string hash)
        {
            var success = false;
            // Stays false unless the service call assigns its result.
            ExecuteServiceCalls<IBuildService>(x => success = x.DeleteBuildComment(Id, hash));

            return success;
        }

        /// <summary>
        /// Stops a build.
        /// </summary>
        /// <param name="id">Id of build to stop</param>
        /// <param name="authorizer">Information about who is stopping the build</param>
        /// <returns>ActionResult</returns>
        [ValidateJsonAntiForgeryToken]
        public ActionResult Stop(int id, string authorizer)
        {
            // The authorizer argument is not passed on. Only the build id reaches the service.
            ExecuteServiceCalls<IBuildService>(x => x.Stop(id));

            return new EmptyResult();
        }

        /// <summary>
        /// Stops all of the builds for a configuration
        /// </summary>
        /// <param name="id">ID of the configuration</param>
        /// <param name="stopBuildAction">Represents the ways to stop all builds</param>
        /// <param name="numberOfBuildsToKeep">The number of builds to keep in a NumberOfBuilds prune</param>
        /// <returns>The amount of builds that were stopped</returns>
        public ActionResult StopAllBuilds(Guid id, StopAllBuildsActions stopBuildAction, int numberOfBuildsToKeep)
        {
            var numberOfBuildsStopped = 0;
            // The number returned is the count the service reports as stopped.
            // numberOfBuildsToKeep is passed through to it.
            ExecuteServiceCalls<IBuildService>(x => numberOfBuildsStopped = x.StopAllBuildsForConfiguration(id, stopBuildAction, numberOfBuildsToKeep));

            return Json(numberOfBuildsStopped, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// ReQueues a build
        /// </summary>
        /// <param name="model">Represents the parameters used to requeue the build</param>
        /// <returns>The requeued build</returns>
        public ActionResult ReQueue(QueueBuildModel model)
        {
            var configurationId = model.ConfigurationId;
            var buildId = model.BuildId;
            var skipQueueConditions = model.SkipQueueConditions;
            ConfigurationDTO config = null;
            ExecuteServiceCalls<IConfigurationService>(x => config = x.GetConfigurationById(configurationId, false, false, false));
            var variables = new Dictionary<string, string>();

            // Form variables are read only when at least one configuration variable is marked
            // Required. Otherwise an empty dictionary is passed on.
            if (config.Variables.ContainsAny(x => x.Required))
            {
                variables = ExtractFormVariables(HttpContext.Request);
            }

            BuildDTO build = null;
            // The second argument is true here. RequeueBuild calls the same method with false.
            ExecuteServiceCalls<IBuildService>(x => build = x.ReQueue(buildId, Request.UserHostAddress, true, skipQueueConditions, model.IgnoreMissingRepos, model.Priority, model.Comment, variables));

            // The result is not marked AllowGet, so ASP.NET MVC rejects a GET request to this
            // action.
            return Json(new { redirectUrl = Url.Action("Build", new { id = build.Id }) });
        }

        /// <summary>
        /// Displays a requeue build dialog with all of the information required
        /// </summary>
        /// <param name="buildId">The build ID</param>
        /// <returns>Json with the information that is required to populate a requeue build dialog</returns>
        public ActionResult RequeueBuild(int buildId)
        {
            BuildDTO build = null;
            // The second argument is false, and the method is called with Normal priority, no
            // comment and no variables. Only the build's progress is sent back to populate the
            // dialog.
            ExecuteServiceCalls<IBuildService>(x => build = x.ReQueue(buildId, Request.UserHostAddress, false, false, false, BuildPriority.Normal, null, null));

            return Json(new WaitForBuildToCompleteModel { BuildProgress = build.Progress }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets the queue build model for the build to manual queue
        /// </summary>
        /// <param name="id">The build id</param>
        /// <returns>The queue build model used for queuing the build</returns>
        public ActionResult QueueBuildModal(int id)
        {
            BuildDTO build = null;
            ConfigurationDTO configuration = null;
            var canSkipConditions = false;

            ExecuteServiceCalls<IBuildService>(x =>
            {
                build = x.GetBuildById(id);
                // The configuration is looked up from the build just loaded, so the build must be
                // fetched first.
                ExecuteServiceCalls<IConfigurationService>(c => configuration = c.GetConfigurationById(build.Configuration.Id, false, false, false));
                // Skipping is offered only when an enabled condition of type SkipConditions has
                // Alert behaviour, and the user also holds the Build_SkipConditions permission.
                var hasSkipConditionsAlertType = configuration.Conditions.Any(c => c.Enabled && c.Behaviour == ConfigurationConditionBehaviour.Alert && c.Type == ConfigurationQueueConditionType.SkipConditions);
                canSkipConditions = hasSkipConditionsAlertType && HasPermissions(configuration, SecurityUtils.Build_SkipConditions);

                // The configuration's variables are replaced with the variables for this build
                // before any expansion, so the prompts show that build's values.
                configuration.Variables = x.GetVariablesForBuild(id, configuration);

                // expand any eligible variables
                var expandableVariables = configuration.Variables.Where(v => v.ShouldExpandOptionList());

                if (expandableVariables.Any())
                {
                    // The expanded options are fetched once, and only when some variable needs
                    // expansion. A variable whose name is not among the returned keys keeps its
                    // existing options.
                    var expandedValueOptions = x.GetExpandedVariablePrompts(configuration.Id);

                    foreach (var configVariable in expandableVariables)
                    {
                        if (expandedValueOptions.ContainsKey(configVariable.Name))
                        {
                            configVariable.ValueOptions = expandedValueOptions[configVariable.Name];
                        }
                    }
                }
            });

            return Json(new QueueBuildModel(build, configuration, canSkipConditions), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Creates an item for the requeue stage listing as part of Convert() method
        /// </summary>
        /// <param name="stageId">ID of the stage to convert</param>
        /// <returns>Converted Requeue Stage it or empty object</returns>
        public ActionResult GetRequeueStage(Guid stageId)
        {
            StageRequeueDetailsDTO stageDetails = null;
            ExecuteServiceCalls<IBuildUIService>(x => stageDetails = x.GetStageRequeueDetails(stageId));

            // JsonConvert is used instead of the controller's Json helper. A null result is
            // written as the JSON literal null, and the content type is application/json.
            var result = JsonConvert.SerializeObject(stageDetails);

            return Content(result, "application/json");
        }

        /// <summary>
        /// Promotes a stage to the next configuration
        /// </summary>
        /// <param name="id">Id of the configuration to promote for</param>
        /// <param name="stageId">Id of the stage to promote</param>
        /// <param name="reason">Optional message provided by the user; ignored by this method, but used in audit logging</param>
        /// <param name="pendingReason">The reason for the pending stage; ignored by this method, but used in audit logging</param>
        /// <returns>The build that has been promoted</returns>
        [ValidateJsonAntiForgeryToken]
        public ActionResult PromoteStage(Guid id, Guid stageId, string reason, string pendingReason)
        {
            ConfigurationDTO config = null;
            ExecuteServiceCalls<IConfigurationService>(service => config = service.GetConfigurationById(id, false, false, false));
            var stage = config.Stages.First(s => s.Id == stageId);
            // The posted form variables are passed to the promotion.
            var variables = ExtractFormVariables(Request);

            BuildDTO build = null;
            ExecuteServiceCalls<IBuildService>(x => build = x.PromoteStage(stageId, variables));

            // The client is redirected to the Build page of the build returned by the promotion.
            return Json(new { redirectUrl = Url.Action("Build", new { id = build.Id }) });
        }

        /// <summary>
        /// Re-check the log file status or generate the log file.
        /// </summary>
        /// <param name="id">Build id.</param>
        /// <param name="regenerateIfErrored">Whether it should regenerate - assumes the error is fixed in Hub.</param>
        /// <returns>True if log file was re-generaetd or complete.</returns>
        public ActionResult GenerateLogFile(int id, bool regenerateIfErrored)
        {
            string status = null;
            ExecuteServiceCalls<IBuildLogService>(s => status = s.GenerateLogFile(id, regenerateIfErrored));
            return Json(new
            {
                Status = status
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the build log file.
        /// </summary>
        /// <param name="id">Id for the specific build to retrieve.</param>
        /// <returns>The Json encoded log file.</returns>
        public ActionResult GetBuildLog(int id)
        {
            string logFileContents = null;
            ExecuteServiceCalls<IBuildLogService>(b => logFileContents = b.GetLogFileContents(id));

            return Json(logFileContents, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the plugin log file.
        /// </summary>
        /// <param name="id">Id for the specific build to retrieve.</param>
        /// <returns>The Json encoded log file.</returns>
        public ActionResult GetPluginLog(int id)
        {
            string logFileContents = null;
            ExecuteServiceCalls<IBuildLogService>(b => logFileContents = b.GetPluginLogFileContents(id));

            return Json(logFileContents, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// View view details for the build log. This will render the MVC Partial: BuildLog.
        /// </summary>
        /// <param name="id">Id of the build.</param>
        /// <returns>The Build Log MVC Partial.</returns>
        [PageRequired(BuildsModule.ModuleTypeID, BuildsPageConstants.PageKeys.ViewLog)]
        public ActionResult ViewBuildLog(int id)
        {
            var fetchOptions = new BuildSummaryFetchOptions
            {
                FetchType = BuildSummaryFetchType.InfoLogs | BuildSummaryFetchType.LogImportWarnings
            };

            BuildDTO build = null;
            var logFileStatus = default(LogFileStatus);
            var logDatabaseStatus = default(LogDatabaseStatus);

            ExecuteServiceCalls<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));

            ExecuteServiceCalls<IBuildLogService>(service =>
            {
                // The log file and the log database are each checked once. The default enum values
                // stand until these calls return.
                logFileStatus = service.CheckLogFile(id).status;
                logDatabaseStatus = service.CheckLogDataBase(id);
            });

            // Renders the BuildLog partial with the info logs and log import warnings from the
            // summary.
            return PartialView("BuildLog", new BuildLogModel(build, logFileStatus, logDatabaseStatus));
        }

        /// <summary>
        /// Get the stages so far for this build (enough to build view a timeline).
        /// </summary>
        /// <param name="id">Id for the specific build to retrieve.</param>
        /// <returns>The loadable associated stages with the specified build.</returns>
        [HttpPost]
        public ActionResult GetStages(int id)
        {
            object stages = null;
            Func<StageDTO, object> convert = s => ConvertStageForJson(s);
            ExecuteServiceCalls<IBuildLogService>(service => 
            {
                var s = service.GetStages(id);
                // The Select here is deferred as well. The stages are converted only when the JSON
                // result is serialized.
                stages = s.Select(convert);
            });

            var maximumId = stages is object[] ids && ids.Any() ? ids.LastOrDefault() : 0;

            var result = new
            {
                Stages = stages,
                MaximumId = maximumId
            };

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the actions so far for this build (enough to build view a timeline).
        /// </summary>
        /// <param name="id">Stage id.</param>
        /// <param name="stageId">Stage id.</param>
        /// <param name="parentId">Parent id.</param>
        /// <param name="parentExecutionId">Parent execution id.</param>
        /// <returns>The loadable associated milestones for the action list.</returns>
        public ActionResult GetStageActions(int id, Guid stageId, Guid? parentId, Guid? parentExecutionId)
        {
            object actions = null;
            Func<ActionDTO, object> convert = a => ConvertActionForJson(a);
            ExecuteServiceCalls<IBuildLogService>(service =>
            {
                var a = service.GetActions(id, stageId, parentId, parentExecutionId);
                // OfType<object> removes null conversions. The sequence stays deferred until the
                // JSON result is written.
                actions = a.Select(convert).OfType<object>();
            });

            return Json(new { actions }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the oystercatcher (or whatever) messages so far for this action (enough to build view a timeline).
        /// </summary>
        /// <param name="id">The build id.</param>
        /// <param name="executionId">The execution id.</param>
        /// <param name="parentId">The parent id.</param>
        /// <param name="startRow">The start row.</param>
        /// <param name="loadAll">If set to <c>true</c> [load all].</param>
        /// <param name="loadTailOnly">if set to <c>true</c> [load tail only].</param>
        /// <returns>The loaded build log messages.</returns>
        public ActionResult GetLogMessages(int id, Guid executionId, int? parentId, int startRow, bool loadAll, bool loadTailOnly)
        {
            IList<Message> steppingMessages = null;
            ExecuteServiceCalls<IBuildLogService>(service =>
            {
                if (loadTailOnly)
                {
                    steppingMessages = service.GetTailMessages(id, executionId, parentId);
                    var line = new string('-', 30);
                    // The marker's id counts down from long.MaxValue by the parent id. For
                    // example, parent 5 gives long.MaxValue - 5, and a null parent gives
                    // long.MaxValue itself. This keeps the marker's id distinct for each parent.
                    var messageId = long.MaxValue - (parentId ?? 0);
                    // The marker is inserted at index 0, so the client sees it above the tail
                    // messages. It carries the same parent as those messages, or null when there
                    // is no parent.
                    steppingMessages.Insert(0, new Message(messageId, parentId == null ? (long?)null : parentId, MessageStatusType.Information, "✂ " + line + " SNIP " + line, null, 0));
                }
                else
                {
                    // When loadAll is set, -1 is sent in place of _maxLogMessageBatchSize.
                    // Otherwise at most one batch is requested, starting at startRow.
                    steppingMessages = service.GetMessages(id, executionId, parentId, startRow, loadAll ? -1 : _maxLogMessageBatchSize);
                }
            });

            return Json(new
            {
                Messages = ConvertToJson(steppingMessages)
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Checks for new log chunks as well as new, or completed, obects in the log (enough to update the UI).
        /// </summary>
        /// <param name="id">The build id.</param>
        /// <param name="itemsToUpdate">Items to update (info about everrything).</param>
        /// <returns>The latest state.</returns>
        public ActionResult GetLogUpdates(int id, LogItemsToUpdateDTO itemsToUpdate)
        {
            object newStages = null;
            object newActions = null;
            object newExecutions = null;
            object newMessages = null;
            var buildFinished = false;

            ExecuteServiceCalls<IBuildLogService>(service =>
            {
                var updates = service.GetUpdates(id, itemsToUpdate, _maxLogMessageBatchSize);

                // Select is deferred. These sequences are enumerated only when the JSON result is
                // serialized, which happens after ExecuteServiceCalls has returned.
                newStages = updates.Stages.Select(s => ConvertStageForJson(s));
                // OfType<object> drops any null that ConvertNewActionForJson returns, so the
                // client never receives null entries in NewActions.
                newActions = updates.Actions.Select(s => ConvertNewActionForJson(s)).OfType<object>();
                newExecutions = updates.Executions.Select(s => ConvertNewExecutionForJson(s));
                newMessages = updates.Messages.Select(m => ConvertNewMessageForJson(m));
                buildFinished = updates.BuildFinished;
            });

            return Json(new
            {
                NewStages = newStages,
                NewActions = newActions,
                NewExecutions = newExecutions,
                NewMessages = newMessages,
                BuildFinished = buildFinished
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Skips any conditions that have been queued for the configuration
        /// </summary>
        /// <param name="id">The build Id to requeue</param>
        /// <returns>ActionResult</returns>
        [ValidateJsonAntiForgeryToken]
        public ActionResult SkipConditions(int id)
        {
            // Acts on the build id and returns an empty response.
            ExecuteServiceCalls<IBuildService>(x => x.SkipQueueConditions(id));

            return new EmptyResult();
        }

        /// <summary>
        /// Get the unit tests for build.
        /// </summary>
        /// <param name="id">Build ID to search for unit tests.</param>
        /// <param name="userData">Holds search criteria.</param>
        /// <param name="paging">Standard grid object to search for a subset of unit tests.</param>
        /// <returns>Grid Result of unit tests with the given criteria.</returns>
        public ActionResult UnitTestsFromBuild(int id, UnitTestSearchCriteria userData, Paging paging)
        {
            // A missing criteria object is replaced with a default one, so the service always
            // receives one.
            if (userData == null)
            {
                userData = new UnitTestSearchCriteria();
            }

            PageableEnumeration<UnitTestDTO> unitTests = null;
            ExecuteServiceCalls<IBuildUIService>(x => unitTests = x.GetUnitTestsForBuild(id, userData, paging));

            return GridResult(SharedResources.Shared_Common_ActionPermissionsMessage_SeeBuildUnitTests, unitTests);
        }

        /// <summary>
        /// Searches for unit test summaries that fit be a given criteria.
        /// </summary>
        /// <param name="id">Build ID to get the unit tests.</param>
        /// <param name="userData">Holds search criteria.</param>
        /// <param name="paging">Standard grid object to search for a subset of unit tests.</param>
        /// <returns>Grid result</returns>
        public ActionResult UnitTestSummariesFromBuild(int id, UnitTestSearchCriteria userData, Paging paging)
        {
            // A missing criteria object is replaced with a default one, so the service always
            // receives one.
            if (userData == null)
            {
                userData = new UnitTestSearchCriteria();
            }

            IPageableEnumeration<UnitTestSummaryDTO> unitTests = null;
            ExecuteServiceCalls<IBuildUIService>(x => unitTests = x.GetUnitTestsSummaryForBuildPaged(id, userData, paging));

            return GridResult(SharedResources.Shared_Common_ActionPermissionsMessage_SeeBuildUnitTests, unitTests);
        }

        /// <summary>
        /// Adds a tag to a build.
        /// </summary>
        /// <param name="id">BuildId</param>
        /// <param name="savedTags">string separated by ';' representing the list of tags currently on the build</param>
        /// <param name="tags">string separated by ';' representing the list of tags the user wants to apply to the build</param>
        /// <returns>ActionResult</returns>
        [GridResultCheckBuildsTagsAfter()]
        public ActionResult AddTagsToBuild(int id, string[] savedTags, string[] tags)
        {
            // Records the route keys "tkey" + index for each submitted tag that is not already in
            // savedTags.
            List<string> alteredTagsKey = new List<string>();

            if (tags != null)
            {
                for (int i = 0; i < tags.Length; i++)
                {
                    if (!savedTags.Contains(tags[i]))
                    {
                        alteredTagsKey.Add("tkey" + i);
                    }
                }
                for (int i = 0; i < alteredTagsKey.Count; i++)
                {
                    // The values are written into route data and appended to ALL_RAW so that the
                    // GridResultCheckBuildsTagsAfter filter, which runs after this action, can
                    // read them.
                    Request.RequestContext.RouteData.Values[alteredTagsKey[i]] = tags[int.Parse(alteredTagsKey[i].Substring(4))];
                }
                var rawPairs = Request.ServerVariables["ALL_RAW"].Split('&').ToList();
                for (int i = 0; i < alteredTagsKey.Count; i++)
                {
                    // HttpUtility.UrlEncode writes a space as "+", and the Replace turns it into
                    // %2B. For example, "a b" becomes "a+b" and then "a%2Bb", which decodes back
                    // as "a+b".
                    rawPairs.Add(alteredTagsKey[i] + '=' + (HttpUtility.UrlEncode(tags[int.Parse(alteredTagsKey[i].Substring(4))], HttpContext.Request.ContentEncoding)).Replace("+", "%2B"));
                }
                Request.ServerVariables["ALL_RAW"] = string.Join("&", rawPairs);
            }
            // Each current tag is exposed as "savedTags" + index, for example savedTags0 and
            // savedTags1, along with the build id for the after-action filter.
            for (int i = 0; i < savedTags.Length; i++)
            {
                Request.RequestContext.RouteData.Values["savedTags" + i] = savedTags[i];
            }
            Request.RequestContext.RouteData.Values["id"] = id;

            // An empty grid is returned. The tag change itself is handled by the attribute on this
            // action.
            return GridResult(SharedResources.Shared_Common_ActionPermissionsMessage_EditBuild, new List<object>());
        }

        /// <summary>
        /// Removes a tags from a build.
        /// </summary>
        /// <param name="id">BuildId</param>
        /// <param name="savedTags">string separated by ';' representing the list of tags currently on the build</param>
        /// <param name="tags">string separated by ';' representing the list of tags the user wants to remove from the build</param>
        /// <returns>ActionResult</returns>
        [GridResultRemoveBuildTagAfter]
        public ActionResult RemoveTagsFromBuild(int id, string[] savedTags, string[] tags)
        {
            // Records the route keys "tkey" + index for each submitted tag that is present in
            // savedTags, meaning the tags that can be removed.
            List<string> alteredTagsKey = new List<string>();

            if (tags != null)
            {
                for (int i = 0; i < tags.Length; i++)
                {
                    if (savedTags.Contains(tags[i]))
                    {
                        alteredTagsKey.Add("tkey" + i);
                    }
                }
                for (int i = 0; i < alteredTagsKey.Count; i++)
                {
                    // The values are written into route data and appended to ALL_RAW so that the
                    // GridResultRemoveBuildTagAfter filter can read them after the action.
                    Request.RequestContext.RouteData.Values[alteredTagsKey[i]] = tags[int.Parse(alteredTagsKey[i].Substring(4))];
                }
                var rawPairs = Request.ServerVariables["ALL_RAW"].Split('&').ToList();
                for (int i = 0; i < alteredTagsKey.Count; i++)
                {
                    // The encoding is the same as in AddTagsToBuild: a space becomes "+" and then
                    // %2B.
                    rawPairs.Add(alteredTagsKey[i] + '=' + (HttpUtility.UrlEncode(tags[int.Parse(alteredTagsKey[i].Substring(4))], HttpContext.Request.ContentEncoding)).Replace("+", "%2B"));
                }
                Request.ServerVariables["ALL_RAW"] = string.Join("&", rawPairs);
            }
            for (int i = 0; i < savedTags.Length; i++)
            {
                Request.RequestContext.RouteData.Values["savedTags" + i] = savedTags[i];
            }
            Request.RequestContext.RouteData.Values["id"] = id;

            // An empty grid is returned. The removal is handled by the attribute on this action.
            return GridResult(SharedResources.Shared_Common_ActionPermissionsMessage_EditBuild, new List<BuildDTO>());
        }
    }
}
