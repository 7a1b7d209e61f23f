/*
 * Serves the build pages' requeue, promote and stage-requeue actions, along with live stage
 * refresh, changeset file lists and build logs. Each option dialog works in two steps: a GET
 * action returns JSON with the configuration, rendered variable prompts and a callback URL, and
 * the client posts the dialog back to the matching POST action. RequeueBuildWithOptions GET pairs
 * with its POST overload, PromoteStage with Promote, and GetRequeueStageDetails with RequeueStage.
 * Both POST dialogs read variables straight from Request.Form before calling the build service.
 * Most service failures are returned as JSON errors through HandleAjaxException, while the
 * page-level actions flash the error and redirect.
 */
using Continua.Common.Expressions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Utils;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Web.Mvc;

namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController : BuildsModuleController
    {
        /// <summary>
        /// ValidateInput(false) turns off MVC request validation, so posted variable values that
        /// look like markup still reach the action.
        /// </summary>
        [HttpPost, ValidateInput(false)]
        public ActionResult RequeueBuildWithOptions(string id, Guid configurationId, QueueBuildModel model)
        {
            // A missing model is reported as an AjaxError payload rather than an HTTP error, so
            // the dialog can show the message.
            if (model == null)
            {
                return Json(new AjaxError { ErrorMessage = $"Data was missing from the queue build request for configuration '{id}'" });
            }

            var build = new BuildDTO();
            ConfigurationDTO config = null;

            // The route id is a string and must parse as an int build id, so "abc" or an empty
            // value returns an error payload before any service is called.
            if (!int.TryParse(id, out var buildId))
            {
                return Json(new AjaxError { ErrorMessage = $"Could not requeue as the build id '{id}' is invalid." });
            }

            try
            {
                // The configuration is loaded first because AddPostedVariable below receives it
                // along with each posted variable.
                With<IConfigurationService>(x =>
                {
                    config = x.GetConfigurationById(configurationId, false, false, false);
                });
            }
            catch (Exception e)
            {
                return Json(new AjaxError { ErrorMessage = $"An error occurred while loading configuration '{configurationId}'.\nDetails: {e.Message}" });
            }

            // we need to get the vars out of the request.Form cause Var[name] wont be bound by MVC
            var variables = new Dictionary<string, string>();
            // Looping by index lets GetValues(i) return every value posted under one key, for
            // example two values sent as Variables[Env].
            for (var i = 0; i < Request.Form.Count; i++)
            {
                var name = Request.Form.Keys[i];
                // Only keys that begin with "Variables[" (ignoring case) are collected, and all
                // other form fields are skipped.
                if (name.StartsWith("Variables[", StringComparison.OrdinalIgnoreCase))
                {
                    var count = Request.Form.GetValues(i);
                    Helpers.AddPostedVariable(config, variables, name, count);
                }
            }

            try
            {
                var skipQueueConditions = model?.SkipQueueConditions ?? false;
                if (model.SkipQueueConditions && !HasPermissions(config, "Builds.SkipConditions"))
                {
                    model.SkipQueueConditions = false;
                }

                // ReQueue receives the parsed build id, the caller's host address, true where the
                // one-click GET requeue passes false, the skip flag, the missing-repository flag,
                // priority, comment and the collected variables. The BuildDTO it returns replaces
                // the empty placeholder.
                With<IBuildService>(x => build = x.ReQueue(buildId, Request.UserHostAddress, true, skipQueueConditions, model.IgnoreMissingRepos, model.Priority, model.Comment, variables));

                // This line only runs after ReQueue succeeds, so a failed requeue never reaches
                // SetCurrentConfiguration.
                SetCurrentConfiguration(build);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e), JsonRequestBehavior.AllowGet);
            }

            // On success only the new build's id, number, version and configuration are returned,
            // which is enough for the client to link to it.
            return Json(new { build.Id, build.BuildNumber, build.Version, Configuration = build.Configuration });
        }

        /// <summary>
        /// One-click requeue with no dialog: it redirects instead of returning JSON and reports
        /// problems as Flash messages.
        /// </summary>
        [HttpGet]
        public ActionResult RequeueBuild(string id, bool buildRedirect = false)
        {
            int buildId;
            // An id that is not an int flashes an error and sends the user back to
            // Helpers.ReturnUrl.
            if (!int.TryParse(id, out buildId))
            {
                Flash(FlashType.Error, $"Could not queue as the build id ({id}) is invalid.");
                return Redirect(Helpers.ReturnUrl(Url));
            }

            try
            {
                var build = new BuildDTO();
                // The requeue uses defaults: false for the flag the dialog passes as true, no
                // condition skipping, missing repositories not ignored, Normal priority, and null
                // comment and variables.
                With<IBuildService>(x => build = x.ReQueue(buildId, Request.UserHostAddress, false, false, false, BuildPriority.Normal, null, null));

                // With buildRedirect the user lands on the newly queued build; otherwise control
                // falls through to the original build's view.
                if (buildRedirect)
                {
                    return RedirectToAction("View", "builds", new { id = build.Id });
                }
            }
            catch (FaultException<ExpressionFault> fe)
            {
                // An ExpressionFault from ReQueue is shown as a warning about unmet queue
                // conditions, followed by the fault text.
                Flash(FlashType.Warning, $"Could not queue build as not all conditions were met.\n{fe.Message}");
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            // Reached after a success without buildRedirect or after any caught exception, and it
            // uses the original string id.
            return RedirectToAction("View", new { id });
        }

        /// <summary>
        /// Supplies the requeue dialog data, and its callbackUrl targets the POST overload with
        /// both the build id and the configuration id.
        /// </summary>
        [HttpGet]
        public ActionResult RequeueBuildWithOptions(int id)
        {
            var configuration = new ConfigurationDTO();
            BuildDTO build = null;
            var canSkipConditions = false;

            try
            {
                // The build is loaded before the configuration because the configuration id comes
                // from build.Configuration.Id.
                With<IBuildService>(x =>
                {
                    build = x.GetBuildById(id);
                    With<IConfigurationService>(c => configuration = c.GetConfigurationById(build.Configuration.Id, false, false, false));

                    // Skipping is offered only when at least one condition is enabled, has Add
                    // behaviour and is of Branch type, and the user also holds
                    // Builds.SkipConditions. For example, a configuration whose only branch
                    // condition is disabled gives canSkipConditions false.
                    var hasAddedConditions = configuration.Conditions
                        .Any(c => c.Enabled && c.Behaviour == ConfigurationConditionBehaviour.Add
                         && c.Type == Modules.Builds.Common.Enums.ConfigurationQueueConditionType.Branch);
                    canSkipConditions = hasAddedConditions && HasPermissions(configuration, "Builds.SkipConditions");

                    // The configuration's variables are replaced by the ones the build service
                    // returns for this build id.
                    configuration.Variables = x.GetVariablesForBuild(id, configuration);
                    // Variables whose ShouldExpandOptionList is true get their option lists from
                    // GetExpandedVariablePrompts, matched by name, and a variable with no matching
                    // entry keeps its ValueOptions. The query is deferred, so both Any and the
                    // foreach evaluate it again.
                    var variables = configuration.Variables.Where(v => v.ShouldExpandOptionList());
                    if (variables.Any())
                    {
                        var prompts = x.GetExpandedVariablePrompts(configuration.Id);
                        foreach (var v in variables)
                        {
                            if (prompts.ContainsKey(v.Name))
                            {
                                v.ValueOptions = prompts[v.Name];
                            }
                        }
                    }
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e), JsonRequestBehavior.AllowGet);
            }

            // preprocess build variables into correct formatting for the dialog
            var variablePrompt = Helpers.RenderVariablePrompt(TimeZoneOffsetInfo, configuration.Variables, false);
            // Keeps one changeset per repository: the one with the highest OrderNumber, with ties
            // going to the later Created. For example, for repository R seen with orders 3, 5 and
            // then 4, the 5 replaces the 3 and the 4 is skipped.
            var changesets = new List<ChangesetDTO>();

            foreach (var changeset in build.Changesets)
            {
                var existing = changesets.FirstOrDefault(x => x.RepositoryId == changeset.RepositoryId);
                if (existing != null)
                {
                    // When OrderNumber and Created are both equal, the condition is false, so the
                    // changeset met later in iteration replaces the earlier one.
                    if (changeset.OrderNumber < existing.OrderNumber || (changeset.OrderNumber == existing.OrderNumber && changeset.Created < existing.Created))
                    {
                        continue;
                    }
                    else
                    {
                        // Removing the older entry before the Add below keeps the list at one
                        // changeset per RepositoryId.
                        changesets.Remove(existing);
                    }
                }
                changesets.Add(changeset);
            }


            // Each changeset is reduced to its id (as RevisionId), comment, repository name and
            // repository change id, and the scalar build fields fall back to 0, an empty string or
            // Normal when build is null.
            return Json(new
            {
                configuration,
                canSkipConditions,
                variablePrompt = variablePrompt,
                callbackUrl = Url.Action("RequeueBuildWithOptions", new { id = build.Id, configurationId = configuration.Id }),
                number = build == null ? 0 : build.BuildNumber,
                version = build == null ? string.Empty : build.Version,
                priority = build == null ? BuildPriority.Normal : build.Priority,
                buildId = build == null ? 0 : build.Id,
                changesets = changesets.Select(x => new { RevisionId = x.Id, x.Comment, RepositoryName = x.RepositoryName, x.RepositoryChangeId }),
                build.StartComment
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Supplies the promote dialog data, and its callbackUrl targets Promote with the
        /// configuration id and the stage id.
        /// </summary>
        [HttpGet]
        public ActionResult PromoteStage(Guid stageId, string configurationId, int buildId)
        {
            Guid configurationIdGuid;
            // configurationId may be ordinary GUID text or the ShortGuid form, and text that fails
            // Guid.TryParse is passed to ShortGuid.Decode.
            if (!Guid.TryParse(configurationId, out configurationIdGuid))
            {
                configurationIdGuid = ShortGuid.Decode(configurationId);
            }
            var configuration = new ConfigurationDTO();
            BuildDTO build = null;

            try
            {
                With<IBuildService>(x =>
                {
                    // The configuration must be loaded before its Variables are replaced by the
                    // ones returned for buildId.
                    With<IConfigurationService>(c => configuration = c.GetConfigurationById(configurationIdGuid, false, false, false));
                    configuration.Variables = x.GetVariablesForBuild(buildId, configuration);
                    var variables = configuration.Variables.Where(v => v.ShouldExpandOptionList());
                    if ( variables.Any() )
                    {
                        var prompts = x.GetExpandedVariablePrompts(configuration.Id);
                        foreach ( var v in variables )
                        {
                            if ( prompts.ContainsKey(v.Name) )
                            {
                                v.ValueOptions = prompts[v.Name];
                            }
                        }
                    }
                    // The build is fetched last, and it is used only for the stage name, number
                    // and version.
                    build = x.GetBuildById(buildId);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e), JsonRequestBehavior.AllowGet);
            }

            // The stage name is an empty string when the build, its Stages, or a stage with
            // stageId is missing.
            string stageName = build?.Stages?.Where(s => s.Id == stageId).Select(s => s.Name).FirstOrDefault() ?? string.Empty;
            
            // preprocess build variables into correct formatting for the dialog
            var variablePrompt = Helpers.RenderVariablePrompt(TimeZoneOffsetInfo, configuration.Variables, true);
            

            // This dialog renders its prompt with true as the last RenderVariablePrompt argument,
            // where the requeue dialog passes false.
            return Json(new
            {
                configuration,
                variablePrompt = variablePrompt,
                callbackUrl = Url.Action("Promote", "builds", new { id = configuration.Id, stageId = stageId}),
                stageId = stageId,
                stageName = stageName,
                number = build == null ? 0 : build.BuildNumber,
                version = build == null ? string.Empty : build.Version
            }, JsonRequestBehavior.AllowGet);
        }
        
        /// <summary>
        /// Supplies the stage requeue dialog data, and its callbackUrl targets RequeueStage with
        /// the stage id.
        /// </summary>
        [HttpGet]
        public ActionResult GetRequeueStageDetails(Guid stageId)
        {
            
            StageRequeueDetailsDTO stageDetails = null;

            try
            {
                With<IBuildUIService>(x =>
                {
                    
                    stageDetails = x.GetStageRequeueDetails(stageId);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e), JsonRequestBehavior.AllowGet);
            }
            
            // Returns both the configuration version the stage ran with and the latest
            // configuration version, plus flags for cleaned artifacts, logs and other files.
            return Json(
                 new{
                    callbackUrl = Url.Action("RequeueStage", "builds", new { stageId = stageId}),
                    stageId = stageId,
                    stageName = stageDetails.StageName,
                    number = stageDetails.BuildNumber,
                    version = stageDetails.BuildVersion,
                    configurationVersion = stageDetails.ConfigurationVersion,
                    latestConfigurationVersion = stageDetails.LatestConfigurationVersion,
                    artifactsCleaned = stageDetails.ArtifactsCleaned,
                    logsCleaned =  stageDetails.LogsCleaned,
                    othersCleaned =  stageDetails.OtherFilesCleaned
                },
                JsonRequestBehavior.AllowGet);
        }
        
        /// <summary>
        /// The posted configurationVersion is passed to the service along with a null third
        /// argument, and the service returns a success flag and message as a tuple.
        /// </summary>
        [HttpPost]
        public ActionResult RequeueStage(Guid stageId, int configurationVersion)
        {
            (bool success, string message) response = default;
            try
            {
                With<IBuildService>(x =>
                {
                   response = x.RequeueStage(stageId, configurationVersion, null);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e), JsonRequestBehavior.AllowGet);
            }
            
            // The service's own success flag and message are passed through; only exceptions go
            // through HandleAjaxException.
            return Json(new { success = response.success, message = response.message});
        }

        /// <summary>
        /// Handles the posted promote dialog, gathering form variables in the same way as the
        /// requeue POST before promoting the stage.
        /// </summary>
        [HttpPost, ValidateInput(false)]
        public ActionResult Promote(Guid id, Guid stageId)
        {
            var build = new BuildDTO();
            ConfigurationDTO config = null;

            // Only FaultException<ExpressionFault> is caught around this configuration load.
            try
            {
                With<IConfigurationService>(service =>
                {
                    config = service.GetConfigurationById(id, false, false, false);
                });
            }
            catch (FaultException<ExpressionFault> e)
            {
                return Json(new AjaxError { ErrorMessage = $"An error occurred while loading configuration '{id}'.\nDetails: {e.Message}" });
            }

            // we need to get the vars out of the request.Form cause Var[name] wont be bound by MVC
            var variables = new Dictionary<string, string>();
            // Collects only the "Variables[" keys, parsed with the configuration loaded above.
            for (var i = 0; i < Request.Form.Count; i++)
            {
                var name = Request.Form.Keys[i];
                if (name.StartsWith("Variables[", StringComparison.OrdinalIgnoreCase))
                {
                    var count = Request.Form.GetValues(i);
                    Helpers.AddPostedVariable(config, variables, name, count);
                }
            }

            try
            {
                // PromoteStage is given only the stage id and the variables; here the
                // configuration id is used only to parse the posted variables.
                With<IBuildService>(x => build = x.PromoteStage(stageId, variables));
                SetCurrentConfiguration(build);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e), JsonRequestBehavior.AllowGet);
            }

            // The stage name is looked up in the build returned by PromoteStage and is empty when
            // no stage matches.
            var stage = build.Stages.FirstOrDefault(s => s.Id == stageId);
            var stageName = stage == null ? string.Empty : stage.Name;
            return Json(new { build.Id, build.BuildNumber, build.Version, stageName });
        }

        /// <param name="id">Build ID</param>
        [HttpPost]
        public JsonResult StageRefresh(int id, bool viewPage = false, bool commentsPage = false)
        {
            // Called to refresh a build display; viewPage and commentsPage decide which data is
            // fetched and which partials are rendered.
            try
            {
                BuildDTO build = null;
                BuildSummaryFetchOptions fetchOptions = new BuildSummaryFetchOptions();
                // For example, with viewPage false and commentsPage true the fetch type becomes
                // Stages | Changesets | Comments.
                With<IBuildUIService>(x =>
                {
                    // Set these to true so the UI can render the partials properly
                    fetchOptions.FetchType = viewPage
                                ? BuildSummaryFetchType.Summary | BuildSummaryFetchType.Artifacts | BuildSummaryFetchType.Stages | BuildSummaryFetchType.Changesets
                                : BuildSummaryFetchType.Stages | BuildSummaryFetchType.Changesets;

                    if (commentsPage)
                    {
                        fetchOptions.FetchType |= BuildSummaryFetchType.Comments;
                    }

                    build = x.GetBuildSummaryById(id, fetchOptions);
                });

                // Starts as an empty enumeration so the assignment on the next line always has a
                // value.
                var changesets = PageableEnumeration<ChangesetDTO>.Empty;

                //Get Changesets. perform a default query without passing in filterExpression.  fetchCount is not accurate
                With<IConfigurationService>(x => changesets = x.GetChangesetsForBuild(build.Id, Continua.Shared.Paging.Default));

                // The changesets from the configuration service replace any that came with the
                // summary.
                build.Changesets = changesets.Items;

                var stageModel = new BuildSectionModel(TimeZoneOffsetInfo, build);
                stageModel.ShowStageWarnings = ShowStageWarnings;

                // clearing the metrics out saves a lot of space in the ajax call since we don't use them anywhere else.
                if ( !viewPage )
                {
                    // Metrics are cleared only when viewPage is false, so the view page still
                    // receives them.
                    stageModel.Build.Metrics.Clear();
                }

                // insertMetric is true once the summary state is Finished or the build is Parked,
                // and it gates the pin/tag partial.
                bool insertMetric = build.SummaryState == BuildSummaryState.Finished || build.State == BuildState.Parked;

                // Partials are rendered to HTML strings; the view-only partials are null unless
                // viewPage is true, and comments are generated for either the view page or the
                // comments page.
                return Json(new
                {
                    success = true,
                    version = build.Version,

                    // Render partial views as strings so they can be placed in the corresponding
                    // divs in the UI.
                    completed = build.Finished.HasValue,
                    statusBlock = RenderPartialViewToString("Partial/_Stages", stageModel),
                    detailsStatus = viewPage ? RenderPartialViewToString("Partial/_DetailsStatus", stageModel) : null,
                    controlButtons = RenderPartialViewToString("Partial/_BuildControlButtons", stageModel),
                    detailsSummary = viewPage ? RenderPartialViewToString("Partial/_DetailsSummary", stageModel) : null,
                    detailsTests = viewPage ? RenderPartialViewToString("Partial/_DetailsTests", stageModel) : null,
                    detailsChanges = viewPage ? RenderPartialViewToString("Partial/_DetailsChanges", stageModel) : null,
                    detailsPinTag = (viewPage && insertMetric) ? RenderPartialViewToString("Partial/_DetailsPinTag", stageModel) : null,
                    comments = (viewPage || commentsPage) ? GenerateComments(build) : null,
                    counts = new
                    {
                        artifacts = build.ArtifactCount,
                        changesets = build.ChangesetCount,
                        comments = build.CommentCount,
                        issues = build.IssueCount,
                        reports = build.ReportCount,
                        error = stageModel.UnitTestSummary.ErroredTests,
                        failed = stageModel.UnitTestSummary.NewFailedTests,
                        total = stageModel.UnitTestSummary.TotalTests,

                        // This is only used to determine if the Test tab should even be displayed, so we convert the
                        // dictionary back to the total number of test results.
                        unknown = stageModel.StatusHistory.Count(),
                        variables = build.VariableCount
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure in fetching, rendering or counting returns a JSON error instead of
                // the refresh payload.
                return Json(HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Returns an HTML fragment listing a changeset's files, or an empty string after
        /// HandleException when loading or rendering fails.
        /// </summary>
        [Authorize, HttpPost]
        public ActionResult ChangesetFiles(Guid id)
        {
            string html = string.Empty;

            try
            {
                var changeset = new ChangesetDTO();
                With<IRepositoryService>(x => changeset = x.GetChangesetById(id));

                html = RenderPartialViewToString("Partial/_ChangesetFiles", changeset.Files);
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return Content(html);
        }

        /// <summary>
        /// Returns success true with the status string from GenerateLogFile, or a JSON error if the
        /// service throws.
        /// </summary>
        [HttpPost]
        public ActionResult GenerateLog(int id, bool regenerateIfErrored = false)
        {
            var status = string.Empty;

            try
            {
                // regenerate if requested or there is no log file at all
                With<IBuildLogService>(s => status = s.GenerateLogFile(id, regenerateIfErrored));
            var model = new { success = true, status };

                return Json(model);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }


        /// <summary>
        /// Downloads the build log as a plain-text file, and on errors redirects instead of
        /// returning a file.
        /// </summary>
        [HttpGet, Authorize]
        public ActionResult DownloadLog(int id)
        {
            // Retrieve log from server
            var logFileContents = default(string);
            try
            {
                With<IBuildLogService>(b => logFileContents = b.GetLogFileContents(id));
            }
            catch (FaultException<ResourceMissingFault> fe)
            {
                // A missing-resource fault sends the user back to the referring page, or to "/"
                // when there is no referrer.
                HandleException(fe);
                return (Request.UrlReferrer == null) ? Redirect("/") : Redirect(Request.UrlReferrer.ToString());
            }
            catch (Exception e)
            {
                HandleException(e);
                // Any other failure also returns to the referrer, or to this build's view when
                // there is no referrer.
                return (Request.UrlReferrer == null) ? RedirectToAction("view", new { id }) : Redirect(Request.UrlReferrer.ToString());
            }

            // The log text is encoded as UTF-8 and served as text/plain under the file name
            // buildlog.txt.
            byte[] byteArray = Encoding.UTF8.GetBytes(logFileContents);

            return File(byteArray, "text/plain", "buildlog.txt");
        }
    }
}
