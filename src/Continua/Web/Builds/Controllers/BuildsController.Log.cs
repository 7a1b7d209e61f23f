/*
 * Serves a build's log page and the AJAX endpoints that fill it, as part of the builds controller.
 * The page actions load a build summary and the log file and log database status, then render the
 * _TabLog partial either inside a JSON reply, as bare PJAX markup or within the full view. The
 * Get…FromLog endpoints return stages, actions, message batches and incremental updates from
 * IBuildLogService, with a TimeStamp taken before each query. The private converters reshape
 * service DTOs into anonymous objects, formatting times with TimeZoneOffsetInfo. Every AJAX
 * failure is turned into a JSON error by HandleAjaxException instead of an error page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Continua.Shared.Extensions;
using Continua.Web.Builds;
using Continua.Web.Builds.Models;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;


namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController: BuildsModuleController
    {
        /// <summary>
        /// The most log messages fetched in one request unless all are asked for.
        /// </summary>
        private const int _maxLogMessageBatchSize = 1000;

        #region Actions

        /// <summary>
        /// Returns the log tab as rendered HTML inside a JSON object, so a script can swap it into
        /// an already loaded build page.
        /// </summary>
        [HttpPost]
        public ActionResult Log(Int32 id, Guid? stageId)
        {
            try
            {
                // A Fast summary is enough for the tab alone, whereas the full page action below
                // asks for a Full one.
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Fast };
                BuildDTO build = null;
                With<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));
                // Both statuses start as Exists and keep that value unless the service callback
                // assigns them.
                LogFileStatus logFileStatus = LogFileStatus.Exists;
                LogDatabaseStatus logDatabaseStatus = LogDatabaseStatus.Exists;
                // Both checks run inside one With call, so a single service scope answers for the
                // file and the database.
                With<IBuildLogService>(service =>
                                       {
                                           logFileStatus = service.CheckLogFile(id).status;
                                           logDatabaseStatus = service.CheckLogDataBase(id);
                                       });

                var model = new BuildSectionModel(TimeZoneOffsetInfo, build, stageId)
                {ShowStageWarnings = ShowStageWarnings};
                // The partial reads these statuses from ViewBag, so they must be set before
                // RenderPartialViewToString runs.
                ViewBag.LogFileStatus = logFileStatus;
                ViewBag.LogDatabaseStatus = logDatabaseStatus;
                var result = new
                             {
                                 Success = true,
                                 HTML = RenderPartialViewToString("Partial/_TabLog", model)
                             };

                return Json(result);
            }
            catch (Exception ex)
            {
                // Any failure, including from the service calls, becomes a JSON error object
                // rather than an HTTP error.
                return Json(HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Renders the log page, or only the log tab markup when the request comes from PJAX
        /// navigation.
        /// </summary>
        [HttpGet]
        [Breadcrumb("", "view")]
        public ActionResult Log(string slug, Int32 id, Guid? stageId)
        {
            // The model is built before the try so that View(model) below still has a model if
            // loading the build throws.
            var model = new BuildSectionModel(TimeZoneOffsetInfo);
            try
            {
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Full };
                BuildDTO build = null;
                With<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));
                LogFileStatus logFileStatus = LogFileStatus.Exists;
                LogDatabaseStatus logDatabaseStatus = LogDatabaseStatus.Exists;
                With<IBuildLogService>(service =>
                {
                    logFileStatus = service.CheckLogFile(id).status;
                    logDatabaseStatus = service.CheckLogDataBase(id);
                });

                ViewBag.LogFileStatus = logFileStatus;
                ViewBag.LogDatabaseStatus = logDatabaseStatus;

                model = new BuildSectionModel(TimeZoneOffsetInfo, build, stageId) { ShowStageWarnings = ShowStageWarnings };

                // A PJAX request returns only the partial markup, skipping the configuration and
                // breadcrumb setup that only the full layout needs.
                if(IsPJAXRequest)
                {
                    var partialViewResult = RenderPartialViewToString("Partial/_TabLog", model);
                    return Content(partialViewResult);
                }
                SetCurrentConfiguration(build);
                // The breadcrumb trail shows the build version and then its configuration name,
                // both linked through the same slug.
                SetBreadcrumbData(
                        new BreadcrumbData("view", new { slug, id }, build.Version),
                        new BreadcrumbData("configuration", new { slug, configName = model.Build.Configuration.Name }, model.Build.Configuration.Name)
                    );
            }
            catch(Exception ex)
            {
                // After the exception is handled, control falls through and the view is rendered
                // with whichever model had been assigned by then.
                HandleException(ex);
            }
            return View(model);
        }

        /// <summary>
        /// Turns a stage into its display form: the state name passed through DeCamelCase for the
        /// label, and the lower-cased raw enum name as StateClass, so StageCompleted gives
        /// stagecompleted.
        /// </summary>
        private Object ConvertStageForJson(StageDTO stageDTO)
        {
            var stateString = Enum.GetName(typeof (BuildState), stageDTO.State).DeCamelCase();
            // The warning suffix is added only when all three hold: the stage completed, it has
            // warnings, and ShowStageWarnings is on.
            if(stageDTO.State == BuildState.StageCompleted && stageDTO.HasWarnings && ShowStageWarnings)
            {
                stateString += " (with warnings)";
            }

            return new
                   {
                       Id = stageDTO.Id,
                       Name = stageDTO.Name,
                       Started = stageDTO.Started.ToShortTimeString(TimeZoneOffsetInfo),
                       Finished = stageDTO.Finished.ToShortTimeString(TimeZoneOffsetInfo),
                       Elapsed = stageDTO.Elapsed.ToHumanizedSummary(),
                       IsSpecial = stageDTO.IsSpecial,
                       State = stateString,
                       StateClass = Enum.GetName(typeof (BuildState), stageDTO.State).ToLowerInvariant(),
                   };
        }

        /// <summary>
        /// Builds one row for an action by folding its executions into a single start, finish,
        /// elapsed time and result, keeping the per-execution rows as well.
        /// </summary>
        private Object ConvertActionForJson(ActionDTO actionDTO, String parentRowId = null, Guid? parentItemId = null)
        {
            var id = actionDTO.Id;
            var name = actionDTO.Name;
            var nameEx = actionDTO.NameEx;
            var typeName = actionDTO.TypeName;
            var hasChildren = actionDTO.HasChildren;
            // Start is the earliest Started across the executions; with none, FirstOrDefault
            // yields the default value of that type, and that is what gets formatted.
            var started = actionDTO.Executions.OrderBy(e => e.Started).Select(e => e.Started).FirstOrDefault().ToShortTimeString(TimeZoneOffsetInfo);
            // Finish stays empty while any execution is still running; otherwise it is the latest
            // Finished.
            var finished = actionDTO.Executions.Any(e=>!e.Finished.HasValue)
                               ? String.Empty
                               : actionDTO.Executions.OrderByDescending(e => e.Finished).Select(e => e.Finished).FirstOrDefault().ToShortTimeString(TimeZoneOffsetInfo);
            // Elapsed is the sum of every execution's ticks, so runs of 30 s and 45 s give 75 s;
            // with no executions it is empty.
            var elapsed = actionDTO.Executions.Count != 0 ? new TimeSpan(actionDTO.Executions.Sum(e => e.Elapsed.Ticks)).ToHumanizedSummary() : String.Empty;
            // Result is the name of the outcome with the highest Iteration, empty if the value has
            // no enum name, and "Skipped" when the action never executed.
            var result = actionDTO.Executions.Count != 0 ? actionDTO.Executions.OrderByDescending(e => e.Iteration).Select(e => Enum.GetName(typeof (Continua.Stepping.Common.SteppingActionResult), e.Result)).FirstOrDefault() ?? String.Empty : "Skipped";
            var executions = actionDTO.Executions.Select(e=>ConvertExecutionForJson(e)).ToArray();
            return new
            {
                Id = id,
                Name = name,
                NameEx = nameEx,
                TypeName = typeName,
                HasChildren = hasChildren,
                Started = started,
                Finished = finished,
                Elapsed = elapsed,
                Result = result,
                Executions = executions,
                ParentItemId = parentItemId,
                ParentRowId = parentRowId
            };
        }

        /// <summary>
        /// New actions carry the parent row and item ids, so the update feed can tell where each
        /// new row belongs.
        /// </summary>
        private Object ConvertNewActionForJson(NewActionDTO actionDTO)
        {
            return ConvertActionForJson(actionDTO, actionDTO.ParentRowId, actionDTO.ParentItemId);
        }

        /// <summary>
        /// Same pass-through of parent ids as for new actions, applied to executions.
        /// </summary>
        private Object ConvertNewExecutionForJson(NewExecutionDTO executionDTO)
        {
            return ConvertExecutionForJson(executionDTO, executionDTO.ParentRowId, executionDTO.ParentItemId);
        }

        /// <summary>
        /// Parent ids default to null for rows fetched directly, where the caller already knows the
        /// parent.
        /// </summary>
        private Object ConvertExecutionForJson(ExecutionDTO executionDTO, String parentRowId=null, Guid? parentItemId=null)
        {
            return new
                   {
                       Id = executionDTO.Id,
                       Iteration = executionDTO.Iteration,
                       IterationText = executionDTO.IterationText,
                       Started = executionDTO.Started.ToShortTimeString(TimeZoneOffsetInfo),
                       Finished = executionDTO.Finished.ToShortTimeString(TimeZoneOffsetInfo),
                       Elapsed = executionDTO.Elapsed.ToHumanizedSummary(),
                       HasMessages = executionDTO.HasMessages,
                       Result = Enum.GetName(typeof (Continua.Stepping.Common.SteppingActionResult), executionDTO.Result),
                       ParentItemId = parentItemId,
                       ParentRowId = parentRowId
                   };
        }

        /// <summary>
        /// Turns a log message into its JSON form, producing display-ready HTML in Text.
        /// </summary>
        private static Object ConvertMessageForJson(Continua.Stepping.Common.Message steppingMessage, String parentRowId = null, Guid? parentExecutionId = null)
        {
            // Group messages get GroupType + 1 and plain messages get 0, so a group of type 0
            // becomes 1 and stays distinct from a non-group; when a cast fails, the lifted
            // addition yields null and the ?? moves on.
            var messageType = (steppingMessage as Continua.Stepping.Common.MessageGroup)?.GroupType + 1 ?? (steppingMessage as Continua.Stepping.Common.NewMessageGroup)?.GroupType + 1 ?? 0;

            var messageText = steppingMessage.Text ?? string.Empty;
            var renderedMessage = string.Empty;
            // Text flagged with the prefix is already HTML and is sent as is once the flag is cut
            // off.
            if (messageText.StartsWith("#HTML:"))
            {
                //is HTML. Just need to remove the flag
                renderedMessage = messageText.SafeSubstring("#HTML:".Length);
            }
            else
            {
                //not html. Need to convert to html
                renderedMessage = HttpUtility.HtmlEncode(messageText ?? string.Empty);
                // Tabs become three non-breaking spaces, since browsers would otherwise collapse
                // them.
                renderedMessage = renderedMessage.Replace("\t", "&nbsp;&nbsp;&nbsp;"); //html encode of tabs
                // Empty entries are dropped, so blank lines in the message vanish from the
                // rendered output.
                var lines = renderedMessage.Split(new [] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int counter = 0; counter < lines.Length; counter++)
                {
                    // Each run of two or more whitespace characters, and any whitespace at the
                    // start of the line, becomes the same number of &nbsp; entities, while single
                    // spaces between words stay; "a   b" keeps its three spaces as three &nbsp;.
                    lines[counter] = Regex.Replace(lines[counter], "(?:^|\\s)(\\s+)", match => String.Concat(Enumerable.Repeat("&nbsp;", match.ToString().Length)));
                }
                // The remaining lines are joined with HTML line breaks in place of the newline
                // characters.
                renderedMessage = String.Join("<br />", lines);
            }
            return new
                   {
                       Id = steppingMessage.Id,
                       Type = Enum.GetName(typeof (Continua.Stepping.Common.MessageStatusType), steppingMessage.MessageType).ToLowerInvariant(),
                       Text = renderedMessage,
                       GroupType = messageType,
                       ParentItemId = parentExecutionId,
                       ParentRowId = parentRowId,
                       AdditionalMessagesExist = steppingMessage.AdditionalMessagesExist,
                       TailCountPlusMessagesExist = steppingMessage.TailCountPlusMessagesExist
            };
        }

        /// <summary>
        /// Maps each message lazily without parent ids; nothing is converted until the sequence is
        /// enumerated.
        /// </summary>
        private static IEnumerable<Object> ConvertToJson(IEnumerable<Continua.Stepping.Common.Message> steppingMessages)
        {
            return steppingMessages.Select(m => ConvertMessageForJson(m));
        }

        /// <summary>
        /// New messages keep their parent row and item ids for placement in the update feed.
        /// </summary>
        private static Object ConvertNewMessageForJson(Continua.Stepping.Common.NewMessage newSteppingMessage)
        {
            return ConvertMessageForJson(newSteppingMessage, newSteppingMessage.ParentRowId, newSteppingMessage.ParentItemId);
        }

        /// <summary>
        /// Reports only whether the log file exists, for polling from the page.
        /// </summary>
        [HttpGet]
        public ActionResult GetLogFileStatus(string slug, int id)
        {
            try
            {
                LogFileStatus logFileStatus = LogFileStatus.Exists;
                With<IBuildLogService>(service =>
                {
                    logFileStatus = service.CheckLogFile(id).status;
                });
                return Json(logFileStatus, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                var result = HandleAjaxException(ex);
                // A missing-resource fault overrides the generic error text with a message
                // explaining that the clean-up policy removed the log.
                if (ex is FaultException<ResourceMissingFault>)
                {
                    result.IsError = true;
                    result.ErrorOverride = true;
                    result.ErrorMessage = "The log has been removed by the clean up policy.";
                }
                return Json(result, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpGet]
        public ActionResult GetStagesFromLog(string slug, int id)
        {
            try
            {
                // The timestamp is taken in round-trip ISO 8601 form before querying, so it never
                // postdates the data returned.
                var startTimeUtc = DateTime.UtcNow.ToString("O");
                StageDTO[] stages = null;
                // ToArray runs inside the callback, so the stages are fully read while the service
                // is still in scope.
                With<IBuildLogService>(service => stages = service.GetStages(id).ToArray());
                var result = new
                {
                    Stages = stages,
                    TimeStamp = startTimeUtc
                };

                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                var result = HandleAjaxException(ex);
                if (ex is FaultException<ResourceMissingFault>)
                {
                    result.IsError = true;
                    result.ErrorOverride = true;
                    result.ErrorMessage = "The log has been removed by the clean up policy.";
                }
                return Json(result, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Returns the actions under a stage, optionally under a parent action and execution, as
        /// the service's DTOs without the ConvertActionForJson formatting.
        /// </summary>
        [HttpGet]
        public ActionResult GetActionsFromLog(string slug, int id, Guid stageId, Guid? parentId, Guid? parentExecutionId)
        {
            try
            {
                IEnumerable<ActionDTO> actions = null;
                var startTimeUtc = DateTime.UtcNow.ToString("O");
                With<IBuildLogService>(service => actions = service.GetActions(id, stageId, parentId, parentExecutionId));
                var result = new
                {
                    Actions = actions,
                    TimeStamp = startTimeUtc
                };

                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Pages through the messages of one execution, or fetches only its tail when loadTailOnly
        /// is set.
        /// </summary>
        [HttpGet]
        public ActionResult GetMessagesFromLog(
            string slug, int id, Guid executionId, int? parentId, int? numberOfMessagesLoadedAlready, bool loadAll = false, bool loadTailOnly = false)
        {
            try
            {
                // The client passes how many messages it already holds, which becomes the start
                // row; null means start at 0.
                int startRow = numberOfMessagesLoadedAlready ?? 0;
                var startTimeUtc = DateTime.UtcNow.ToString("O");
                IList<Continua.Stepping.Common.Message> steppingMessages = null;
                With<IBuildLogService>(service =>
                                       {
                                           if(loadTailOnly)
                                           {
                                               // The returned list must accept Insert, because the
                                               // snip marker is added to it next.
                                               steppingMessages = service.GetTailMessages(id, executionId, parentId);

                                               var hyphens = new String('-', 30);
                                               // The marker's id counts down from Int64.MaxValue,
                                               // so parentId 5 gives 9223372036854775802 and a null
                                               // parent gives Int64.MaxValue itself.
                                               var invertedParentId = Int64.MaxValue - (parentId ?? 0);
                                               // The marker goes at index 0, so the client shows it
                                               // above the tail messages.
                                               steppingMessages.Insert(0, new Continua.Stepping.Common.Message(invertedParentId, parentId, Continua.Stepping.Common.MessageStatusType.Snip, $"✂ {hyphens} SNIP {hyphens}", null, 0));
                                           }
                                           else
                                           {
                                               // loadAll sends a row count of -1; otherwise at most
                                               // 1000 messages are fetched per request.
                                               var rowCount = loadAll ? -1 : _maxLogMessageBatchSize;
                                               steppingMessages = service.GetMessages(id, executionId, parentId, startRow, rowCount);
                                           }
                                       });

                // A null result becomes an empty list, so the response always holds a Messages
                // array.
                if (steppingMessages == null)
                {
                    steppingMessages = new List<Continua.Stepping.Common.Message>();
                }
                var result = new
                             {
                                 Messages = steppingMessages.Select(m => ConvertMessageForJson(m)),
                                 TimeStamp = startTimeUtc
                             };
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Returns everything added since the client's last poll, using itemsToUpdate to say what
        /// it already has, plus whether the build has finished.
        /// </summary>
        [HttpPost]
        public ActionResult GetUpdatesFromLog(string slug, int id, LogItemsToUpdateDTO itemsToUpdate)
        {
            var startTimeUtc = DateTime.UtcNow.ToString("O");
            IEnumerable<StageDTO> newStages = null;
            IEnumerable<NewActionDTO> newActions = null;
            IEnumerable<NewExecutionDTO> newExecutions = null;
            IEnumerable<Continua.Stepping.Common.NewMessage> newMessages = null;
            bool buildFinished = false;

            try
            {
                With<IBuildLogService>(service =>
                                       {
                                           // The same batch limit caps how many messages one
                                           // update may return.
                                           var updates = service.GetUpdates(id, itemsToUpdate, _maxLogMessageBatchSize);
                                           newStages = updates.Stages;
                                           newActions = updates.Actions;
                                           newExecutions = updates.Executions;
                                           newMessages = updates.Messages;
                                           buildFinished = updates.BuildFinished;
                                       });

                // These Select calls are lazy, so the converters run when the JsonResult
                // serializes the result after this method returns.
                var stages = newStages.Select(ConvertStageForJson);
                var actions = newActions.Select(ConvertNewActionForJson);
                var executions = newExecutions.Select(ConvertNewExecutionForJson);
                var messages = newMessages.Select(ConvertNewMessageForJson);

                var result = new
                             {
                                 NewStages = stages,
                                 NewActions = actions,
                                 NewExecutions = executions,
                                 NewMessages = messages,
                                 TimeStamp = startTimeUtc,
                                 BuildFinished = buildFinished
                             };
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (CommunicationException)
            {
                var result = new
                             {
                                 NewStages = new { },
                                 NewActions = new { },
                                 NewExecutions = new { },
                                 NewMessages = new { },
                                 TimeStamp = startTimeUtc,
                                 BuildFinished = false
                             };
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Any other failure goes through the shared AJAX error handling.
                return Json(HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Asks the build service to end the build's quiet period and returns true if the call does
        /// not throw.
        /// </summary>
        [HttpPost]
        public ActionResult EndQuietPeriod(Int32 id)
        {
            try
            {
                With<IBuildService>(x => x.EndQuietPeriod(id));

                return Json(true);
            }
            catch(Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Asks the build service to skip the queue conditions for the build and returns true if
        /// the call does not throw.
        /// </summary>
        [HttpPost]
        public ActionResult SkipQueueConditions(Int32 id)
        {
            try
            {
                With<IBuildService>(x => x.SkipQueueConditions(id));
                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }
        #endregion
    }
}
