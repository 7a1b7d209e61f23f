/*
 * Controller actions behind a build's page: tabs rendered as HTML partials, paged artifacts and
 * changes, artifact download and viewing, build comments, and stopping or deleting builds. The tab
 * and paging actions load a build summary through IBuildUIService, using a FetchType that picks
 * which part to load. They wrap the summary in a BuildSectionModel with the client's time zone and
 * return the rendered partial inside JSON. The artifact actions share TryStreamArtifact, which
 * opens the file on disk and turns failures into FaultExceptions that the action catches. The
 * comment actions build their view models through CreateCommentModel, which decides edit rights
 * and formats dates.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Utils;
using static Continua.Web.Builds.Helpers;
using Continua.Web.Builds.Models;
using Continua.Web.Helpers;
using Continua.Web.Utils;
using MimeType = Continua.Web.Builds.Utils.MimeType;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;

namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController : BuildsModuleController
    {
        #region ActionResults

        [HttpPost]
        public ActionResult Reports(int id)
        {
            try
            {
                // FetchType picks which part of the summary is loaded. Issues and the paging
                // actions use None and fetch their lists through a separate service call.
                BuildSummaryFetchOptions fetchOptions = new BuildSummaryFetchOptions() { FetchType = BuildSummaryFetchType.ReportPaths };
                var build = new BuildDTO();
                With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });
                var model = new BuildSectionModel(TimeZoneOffsetInfo, build) { ShowStageWarnings = ShowStageWarnings };
                // The partial is rendered to a string on the server and sent with success set to
                // true. A failure instead returns the HandleAjaxException object.
                var result = new { success = true, html = RenderPartialViewToString("Partial/_TabReports", model) };
                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult Issues(int id)
        {
            try
            {
                BuildSummaryFetchOptions fetchOptions = new BuildSummaryFetchOptions() { FetchType = BuildSummaryFetchType.None };
                var build = new BuildDTO();
                With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

                IEnumerable<IssueDTO> issues = null;
                // Issues come from IBuildService by the route id, not from the summary. They are
                // passed to the model's three-argument constructor.
                With<IBuildService>(x => { issues = x.GetIssuesForBuild(id); });

                var model = new BuildSectionModel(TimeZoneOffsetInfo, build, issues) { ShowStageWarnings = ShowStageWarnings };
                var result = new { success = true, html = RenderPartialViewToString("Partial/_TabIssues", model) };
                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult Timeline(int id)
        {
            try
            {
                BuildSummaryFetchOptions fetchOptions = new BuildSummaryFetchOptions() { FetchType = BuildSummaryFetchType.Timeline };
                var build = new BuildDTO();
                With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });
                var model = new BuildSectionModel(TimeZoneOffsetInfo, build) { ShowStageWarnings = ShowStageWarnings };
                var result = new { success = true, html = RenderPartialViewToString("Partial/_TabTimeline", model) };
                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult Comments(int id)
        {
            try
            {
                BuildSummaryFetchOptions fetchOptions = new BuildSummaryFetchOptions() { FetchType = BuildSummaryFetchType.Comments };
                var build = new BuildDTO();
                With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });
                var model = new BuildSectionModel(TimeZoneOffsetInfo, build) { ShowStageWarnings = ShowStageWarnings };
                // Comments are added to the model after it is constructed, from the fetched build.
                // Unlike the other tabs, the reply also carries the model itself alongside the
                // rendered HTML.
                model.Comments = GenerateComments(build);
                var result = new { success = true, model, html = RenderPartialViewToString("Partial/_TabComments", model) };
                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        private IEnumerable<CommentModel> GenerateComments(BuildDTO build)
        {
            var comments = new List<CommentModel>();
            // Comments are ordered oldest first by PostDate. Each one is given the build, so edit
            // rights and the build-wide comment count apply to it.
            foreach (var commentDto in build.Comments.OrderBy(x => x.PostDate))
            {
                comments.Add(this.CreateCommentModel(commentDto, build));
            }
            return comments;
        }

        /// <summary>
        /// Builds the comment view model. The build argument is optional; without it, canEdit stays
        /// false and the count comes from the comment DTO.
        /// </summary>
        private CommentModel CreateCommentModel(CommentDTO commentDto, BuildDTO build = null)
        {
            string postDate = commentDto.PostDate.ToClientTime(this.TimeZoneOffsetInfo).ToString();
            string postDateSummary = commentDto.PostDate.ToHumanizedSummary(this.TimeZoneOffsetInfo);

            string editedBy = null;
            string editedDate = null;
            string editDateSummary = null;
            // A comment counts as edited when either an editor or an edit date is recorded. For
            // example, an edit date with no LastEditedBy still marks the comment edited and names
            // the author as the editor.
            bool isEdited = commentDto.LastEditedBy != null || commentDto.LastEditedDate.HasValue;
            if (isEdited)
            {
                editedBy =
                    commentDto.LastEditedBy == null
                        ? commentDto.User.Name
                        : commentDto.LastEditedBy.Name;

                // When only an editor is recorded, the post date stands in as the edit date.
                var date = commentDto.LastEditedDate.HasValue ? commentDto.LastEditedDate.Value : commentDto.PostDate;
                editedDate = date.ToClientTime(this.TimeZoneOffsetInfo).ToString();
                editDateSummary = date.ToHumanizedSummary(this.TimeZoneOffsetInfo);
            }
            bool canEdit = false;
            int commentCount = commentDto.CommentCount;
            if (build != null)
            {
                // When a build is given, the comment count is the build's, overriding the value on
                // the comment DTO.
                commentCount = build.CommentCount;
                // Editing is allowed when HasPermissions passes for Configurations.Administrators
                // on this build, or when the signed-in user's id matches the comment author's id.
                if (HasPermissions(build, new[] { "Configurations.Administrators" }) || this.User.Identity.GetUserId() == commentDto.User.Id)
                {
                    canEdit = true;
                }
            }

            return new CommentModel(commentDto.Hash, commentDto.User.Name, postDate, postDateSummary, commentDto.Message, canEdit, isEdited, commentCount, editedBy, editedDate, editDateSummary);
        }

        [HttpPost]
        [Authorize]
        public ActionResult PagedArtifacts(int id, int page, int pageSize, string sort, string filter)
        {
            try
            {
                BuildSummaryFetchOptions fetchOptions = new BuildSummaryFetchOptions() { FetchType = BuildSummaryFetchType.None };
                var build = new BuildDTO();
                With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

                var artifacts = PageableEnumeration<ArtifactDTO>.Empty;
                var paging = new Paging(page, pageSize, sort, filter);
                With<IArtifactService>(x =>
                {
                    // Artifacts are queried by the Id on the loaded summary. Paging carries the
                    // page, size, sort and filter to the service.
                    artifacts = x.GetArtifactsForBuild(build.Id, paging);
                });

                var model = new BuildSectionModel(TimeZoneOffsetInfo, build, artifacts)
                {
                    ShowStageWarnings = ShowStageWarnings
                };

                // count is TotalCount, the total over all pages rather than the number of items on
                // this page.
                var result = new { html = RenderPartialViewToString("Partial/_Artifacts", model), count = model.Artifacts.TotalCount };
                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        [Authorize]
        public ActionResult PagedChanges(int id, int page, int pageSize, string sort, string filter)
        {
            try
            {
                BuildSummaryFetchOptions fetchOptions = new BuildSummaryFetchOptions() { FetchType = BuildSummaryFetchType.None };

                var build = new BuildDTO();
                With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

                var paging = new Paging(page, pageSize, sort, filter);
                PageableEnumeration<ChangesetDTO> changesets = PageableEnumeration<ChangesetDTO>.Empty;

                With<IConfigurationService>(x =>
                {
                    changesets = x.GetChangesetsForBuild(build.Id, paging);
                });

                // Each changeset on this page takes its SupportsListingAllChangesetFiles flag from
                // the entry with the same Id in the summary's Changesets. The copy reads that
                // entry directly, so every paged changeset needs a match there.
                foreach (var changeset in changesets.Items)
                {
                    var buildChangeset = build.Changesets.FirstOrDefault(x => x.Id == changeset.Id);
                    changeset.SupportsListingAllChangesetFiles = buildChangeset.SupportsListingAllChangesetFiles;
                }

                // The summary's full changeset list is then replaced by this page, so the partial
                // renders only the requested page.
                build.Changesets = changesets.Items;

                var model = new BuildSectionModel(TimeZoneOffsetInfo, build) { ShowStageWarnings = ShowStageWarnings };

                // count is the paged result's TotalCount, the number of changesets over all pages.
                var result = new { html = RenderPartialViewToString("Partial/_Changes", model), count = changesets.TotalCount };
                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        /// <summary>
        /// Opens an artifact's local file read-only while letting other readers share it. The
        /// caller owns the returned stream.
        /// </summary>
        private static Stream TryStreamArtifact(ArtifactDTO artifact)
        {
            try
            {
                // This is a FileStream and must be wrapped by a using.
                return Alphaleonis.Win32.Filesystem.File.Open(artifact.LocalFullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (IOException e)
            {
                // A missing file or folder is logged at debug level and turned into a
                // FaultException. Its HTML message lists likely causes and shows the UNC path, not
                // the local one.
                if (e is DirectoryNotFoundException || e is FileNotFoundException)
                {
                    ContinuaController.Log.Debug(string.Format("The artifact '{0}' could not be found at the following location: '{1}'. The following error occurred: {2}", artifact.FileName, artifact.UncFullPath, e));
                    throw new FaultException(string.Format(@"The artifact '{0}' could not be found at the following location: '{1}'.
						<br /><br />This can occur for the following reasons:
						<ul><li>The artifact was manually deleted from the server's workspace.</li>
						<li>Your cleanup policy ran and it cleaned up artifacts on older builds.</li>
						<li>The file was registered as an artifact on a earlier stage of the build and it was then subsequently deleted from the server's workspace. Artifacts can be declared on any stage of the build but these registered artifacts <b>must</b> still be on the server once the build has completed.</li></ul>",
								artifact.FileName, artifact.UncFullPath));
                }
                // Any other IOException yields null instead of a stream, and that null is what the
                // caller receives.
                return null;
            }
            catch (UnauthorizedAccessException e)
            {
                // Access-denied errors, whether from the OS or from .NET security, both get their
                // message from HandleArtifactSecurityException.
                throw new FaultException(HandleArtifactSecurityException(e, artifact.FileName, artifact.UncFullPath));
            }
            catch (System.Security.SecurityException e)
            {
                throw new FaultException(HandleArtifactSecurityException(e, artifact.FileName, artifact.UncFullPath));
            }
            catch (Exception e)
            {
                ContinuaController.Log.Debug(string.Format("An error occurred loading the artifact '{0}': {1}", artifact.FileName, e));
                // Any remaining error is logged and rethrown as a FaultException carrying the full
                // exception text.
                throw new FaultException(string.Format("An error occurred loading the artifact '{0}'. exception: {1}", artifact.FileName, e));
            }
        }

        /// <summary>
        /// This action has no verb attribute, so it answers any HTTP method. Calling File with a
        /// download name sends the file as an attachment rather than showing it inline.
        /// </summary>
        public ActionResult DownloadArtifact(int id, Guid artifactId)
        {
            var artifact = new ArtifactDTO();
            Stream destInputStream = Stream.Null;
            try
            {
                With<IArtifactService>(x =>
                {
                    artifact = x.GetArtifact(id, artifactId);
                });

                destInputStream = TryStreamArtifact(artifact);

                // Turning buffering off lets the file stream out as it is read. The explicit
                // Content-Length, taken from FileSize, gives the client the size up front.
                Response.Buffer = false;
                Response.AddHeader("Content-Length", artifact.FileSize.ToString());

                var mimetype = MimeType.GetByFilename(artifact.FileName);

                return File(destInputStream, mimetype, artifact.FileName);
            }
            catch (Exception e)
            {
                HandleException(e);
                // On failure the error goes through HandleException and the user is redirected to
                // the Artifacts action for the same build, instead of receiving a JSON body.
                return RedirectToAction("Artifacts", new { id = id });
            }
        }

        [HttpPost]
        public ActionResult ViewArtifactViewerType(int id, Guid artifactId, string viewType)
        {
            var artifact = new ArtifactDTO();
            Stream destInputStream = Stream.Null;
            string output = null;
            string contentType = string.Empty;
            string viewerFilename = string.Empty;

            try
            {
                With<IArtifactService>(x =>
                {
                    artifact = x.GetArtifact(id, artifactId);
                });

                destInputStream = TryStreamArtifact(artifact);

                // A viewer is used when either the artifact declares one or the request names one.
                // If neither does, the reply is a plain message sent as HTML.
                if (!string.IsNullOrEmpty(artifact.ViewerType) || !string.IsNullOrEmpty(viewType))
                {
                    var viewUrl = Url.Action("ViewArtifact", "builds", new { id = id, artifactId = artifact.Id });
                    var viewerType = artifact.ViewerType;

                    // The requested viewType overrides the artifact's own ViewerType.
                    if (!string.IsNullOrEmpty(viewType))
                    {
                        viewerType = viewType;
                    }

                    ////Artifact viewer type is set to plain text, return the artifact in raw form, browser will open in tab
                    if (viewerType == ArtifactRuleMessage.ViewerTypes[ArtifactViewerTypes.Text])
                    {
                        // Text artifacts are sent raw and inline as text/plain, named "text"
                        // followed by the artifact id and ".txt". output stays null on this path,
                        // so the finally block leaves the stream open for the returned
                        // FileStreamResult to write and dispose.
                        var cd = new ContentDisposition()
                        {
                            FileName = string.Format("text{0}.txt", artifactId),
                            Inline = true
                        };
                        Response.AppendHeader("Content-Disposition", cd.ToString());
                        return File(destInputStream, "text/plain");
                    }

                    // Other viewer types are rendered by FileViewer into a string, which may also
                    // set the content type and file name through the out parameters.
                    output = Continua.Web.Builds.FileViewers.FileViewer.GetOutput(artifactId, destInputStream, viewerType, viewUrl, out contentType, out viewerFilename);
                }
                else
                {
                    output = "No viewer found for this file type";
                }

                // Missing values default to text/html and output{artifactId}.html, so the
                // Content-Disposition header always has a file name.
                if (string.IsNullOrEmpty(contentType))
                {
                    contentType = "text/html";
                }

                if (string.IsNullOrEmpty(viewerFilename))
                {
                    viewerFilename = String.Format("output{0}.html", artifactId);
                }
                var disposition = new ContentDisposition()
                {
                    FileName = viewerFilename,
                    Inline = true
                };

                Response.AppendHeader("Content-Disposition", disposition.ToString());


                return Content(output, contentType);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
            finally
            {
                // The stream is closed here only when the result is a string, since Content does
                // not read it. Stream.Null marks a stream that was never opened.
                if ((output != null) && (destInputStream != Stream.Null))
                {
                    destInputStream.Close();
                }
            }
        }

        [HttpGet]
        public ActionResult ViewArtifact(int id, Guid artifactId)
        {
            Stream destInputStream = Stream.Null;
            try
            {
                var artifact = new ArtifactDTO();
                With<IArtifactService>(x =>
                {
                    artifact = x.GetArtifact(id, artifactId);
                });

                destInputStream = TryStreamArtifact(artifact);
                string mimetype = MimeType.GetByFilename(artifact.FileName);

                // Unlike DownloadArtifact, the disposition is inline and uses the real file name.
                // File is called without a name, so this header is the only disposition sent.
                var cd = new ContentDisposition()
                {
                    FileName = artifact.FileName,
                    Inline = true
                };
                Response.AppendHeader("Content-Disposition", cd.ToString());
                return File(destInputStream, mimetype);
            }
            catch (Exception e)
            {
                HandleException(e);
                return RedirectToAction("Artifacts", new { id = id });
            }
        }

        [HttpPost]
        public ActionResult AddComment(int Id, string message)
        {
            try
            {
                var commentDto = new CommentDTO();
                With<IBuildService>(x =>
                {
                    commentDto = x.AddBuildComment(Id, message);
                });
                CommentModel commentModel = CreateCommentModel(commentDto);
                // Without a build, CreateCommentModel leaves CanEdit false and uses the DTO's
                // count. The new comment is then marked editable for the user who just added it.
                commentModel.CanEdit = true;
                return Json(commentModel);
            }
            catch (Exception e)
            {
                return this.Json(this.HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult UpdateComment(int id, string commentId, string message)
        {
            try
            {
                CommentDTO commentDto = new CommentDTO();
                With<IBuildService>(x =>
                {
                    commentDto = x.UpdateBuildComment(id, commentId, message);
                });
                // No build is passed here, so the model comes back with CanEdit false and the
                // comment DTO's own CommentCount.
                CommentModel commentModel = this.CreateCommentModel(commentDto);
                return Json(commentModel);
            }
            catch (Exception e)
            {
                return this.Json(this.HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult DeleteComment(int Id, String hash)
        {
            try
            {
                var success = false;
                With<IBuildService>(x =>
                {
                    success = x.DeleteBuildComment(Id, hash);
                });
                // The reply is the service's boolean, sent as it is.
                return Json(success);
            }
            catch (Exception e)
            {
                return this.Json(this.HandleAjaxException(e));
            }
        }

        [HttpGet]
        public ActionResult StopBuild(int id)
        {
            try
            {
                // On success the browser is redirected to the build's view page. A failure returns
                // the HandleAjaxException object as JSON with AllowGet.
                With<IBuildService>((x => { x.Stop(id); }));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e), JsonRequestBehavior.AllowGet);
            }
            return RedirectToAction("view", new { id = id });
        }

        [HttpPost]
        public ActionResult DeleteBuild(int id, bool decrementVersionCounter)
        {
            try
            {
                (EntityWithProjectDTO configuration, bool buildDeleted) result = (null, false);
                // The service returns the build's configuration and whether the build was deleted.
                // The null-conditional reads below leave projectSlug and configName null, instead
                // of throwing, when the configuration or its project is missing.
                With<IBuildService>((x => { result = x.DeleteBuild(id, decrementVersionCounter); }));

                var parameters = new { projectSlug = result.configuration?.Project?.Slug, configName = result.configuration?.Name };
                // redirectUrl points at the owning configuration's view page, built from the
                // project slug and the configuration name.
                var redirectUrl = Url.Action("view", "configurations", parameters);

                return Json(new
                {
                    success = true,
                    redirectUrl = redirectUrl,
                    configurationName = result.configuration?.Name,
                    buildDeleted = result.buildDeleted
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult StopAllBuildsForConfiguration(Guid id, StopAllBuildsActions stopBuildAction, int numberOfBuildsToKeep)
        {
            int numberOfBuildsStopped = 0;
            try
            {
                With<IBuildService>((x =>
                {
                    // numberOfBuildsStopped is the service's count. stopBuildAction and
                    // numberOfBuildsToKeep are passed through unchanged.
                    numberOfBuildsStopped = x.StopAllBuildsForConfiguration(id, stopBuildAction, numberOfBuildsToKeep);
                }));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e), JsonRequestBehavior.AllowGet);
            }
            return Json(new { success = true, numberOfBuildsStopped = numberOfBuildsStopped },
                        JsonRequestBehavior.AllowGet);
        }

        #endregion ActionResults
    }
}
