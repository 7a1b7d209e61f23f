/*
 * Serves the changeset pages and their AJAX data for the signed-in user. Each action runs a lambda
 * against a service obtained through With<T>, then shapes the returned DTOs into views or
 * anonymous JSON objects that carry only the fields the client uses. Page actions pass exceptions
 * to HandleException and still render from empty defaults. JSON actions return the
 * HandleAjaxException result in place of data. The two Poll actions and ResolveChangesetError
 * instead report failure through a success flag and the exception's message, and the Poll actions
 * accept anonymous callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Enums;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Web.Builds.Utils;

namespace Continua.Web.Builds.Controllers
{
    public class RepositoriesController : ContinuaController
    {
        /// <summary>
        /// Renders the user's first page of changesets using Paging.Default, with the optional id
        /// passed through to the service. The POST overload of the same name serves later pages as
        /// JSON.
        /// </summary>
        [Authorize]
        [Breadcrumb("{0}")]
        public ActionResult Changesets(Guid? id)
        {
            // fetch changesets and build out response            
            var changesets = PageableEnumeration<Continua.Modules.Builds.Common.Services.DataTransferObjects.ChangesetDTO>.Empty;
            // Because changesets starts as the Empty enumeration and the catch does not return, a
            // service failure still reaches the link transform and the view with an empty page
            // rather than a null.
            try
            {
                With<IRepositoryService>(x =>
                {
                    // The user is resolved from the current identity, so the list is always scoped
                    // to the caller rather than to a parameter.
                    changesets = x.GetChangesetsForUserPaged(Helpers.GetUserId(this.User.Identity), Paging.Default, id);
                });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            /*********************************************
             * Transform ChangesetCommentLinks
             * ******************************************/
            RepositoryHelpers.ChangesetCommentLinks(changesets.Items);

            // configure breadcrumb data
            SetBreadcrumbData(new BreadcrumbData("Changesets", new { id }, "My Changesets"));

            return View(changesets);
        }

        /// <summary>
        /// Returns the tags of changeset id as a JSON array. Each entry's id is shortened with
        /// ToShortString, and its Created text is a humanised summary of the tag's Modified time in
        /// the client's offset.
        /// </summary>
        [HttpPost]
        public ActionResult GetChangesetTags(Guid id)
        {
            var tags = new List<Modules.Builds.Common.Services.DataTransferObjects.ChangesetTagDTO>();
            try
            {
                With<IRepositoryService>(x =>
                {
                    tags = x.GetTagsForChangeset(id).ToList();
                });
            }
            catch (Exception ex)
            {
                // On failure the error payload is returned directly and the mapping below is
                // skipped.
                return Json(HandleAjaxException(ex));
            }

            // map to a list contains only data we want to send to the client
            var changesetTags = tags.Select(t => new
            {
                Name = t.Name,
                Id = t.Id.ToShortString(),
                Message = t.Message,
                TaggerName = t.TaggerName,
                Created = Helpers.ToHumanizedSummary(t.Modified, TimeZoneOffsetInfo, withPostfix: true)
            }).ToArray();

            return Json(changesetTags);
        }

        /// <summary>
        /// Returns every build of configuration configurationId for changeset id as JSON.
        /// Paging.None is passed, and failed builds are kept by successfulBuildsOnly: false. The
        /// builds are sorted newest first by Created and shown with their finish time humanised.
        /// The state is given as the BuildState enum name run through DeCamelCase.
        /// </summary>
        [HttpPost]
        public ActionResult GetChangesetBuilds(Guid id, Guid configurationId)
        {
            var builds = new List<Modules.Builds.Common.Services.DataTransferObjects.BuildDTO>();
            try
            {
                With<IConfigurationService>(x =>
                {
                    builds = x.GetConfigurationBuildsForChangeset(configurationId, id, Paging.None, successfulBuildsOnly: false).ToList();
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            // map to a list contains only data we want to send to the client
            var changesetBuilds = builds.OrderByDescending(b => b.Created).Select(b => new
            {
                VersionNumber = b.Version,
                BuildId = b.Id,
                Finished = Helpers.ToHumanizedSummary(b.Finished, TimeZoneOffsetInfo, withPostfix: true),
                StartedBy = b.StartedBy.FullName,
                State = new HtmlString(Enum.GetName(typeof (BuildState), b.State).DeCamelCase()).ToString()
            }).ToArray();

            return Json(changesetBuilds);
        }

        /// <summary>
        /// Grid endpoint for paging, sorting and filtering the user's changesets. The response has
        /// the shape { totalCount, records }, where totalCount is the service's total over all
        /// pages and records holds only the current page.
        /// </summary>
        [Authorize, HttpPost]
        public ActionResult Changesets(String slug, int page, int pageSize, string sort, string filter)
        {
            // fetch changesets and build out response
            var changesets = PageableEnumeration<Modules.Builds.Common.Services.DataTransferObjects.ChangesetDTO>.Empty;
            try
            {
                With<IRepositoryService>(x =>
                {
                    changesets = x.GetChangesetsForUserPaged(Helpers.GetUserId(this.User.Identity), new Paging(page, pageSize, sort, filter));
                });
            }
            catch (Exception ex)
            {
                // Returning here means the comment-link transform and the projection never run on
                // a failed fetch.
                return Json(HandleAjaxException(ex));
            }

            /*********************************************
             * Transform ChangesetCommentLinks
             * ******************************************/
            RepositoryHelpers.ChangesetCommentLinks(changesets.Items);


            // We now need a bit of massaging of the returned data:
            //  - although MVC4 supports Fluent JSON, we want something that's compatible with all MVC versions
            //  - we don't want to return the entire changeset object as this would open up scope for data mining, 
            //    and contains stuff that we don't use on the client-side
            return Json(new
            {
                totalCount = changesets.TotalCount,
                records = (from x in changesets
                           select new
                           {
                               // ChangesetNumber keeps at most 18 characters of the change id and
                               // marks a cut with an ellipsis. Comment converts newlines to <br />
                               // before RemoveHtmlXss, and CommentShort takes only the first line,
                               // capped at 80 characters by TruncateSkippingHtml. A null comment
                               // yields an empty string for both. ErrorMessageIsReResolvable is
                               // true only when the error text contains the exact lowercase
                               // substring "resolve". The three error fields are empty or false
                               // when ErrorMessage is null or empty.
                               ChangesetId = x.Id,
                               ChangesetNumber = x.RepositoryChangeId.Truncate(18, "…"),
                               Repository = x.RepositoryName,
                               RepositoryId = x.RepositoryId,
                               Branch = x.Branch,
                               BranchServerAlias = x.BranchDisplayName,
                               Comment = x.Comment == null ? String.Empty : x.Comment.Replace("\n", "<br />").RemoveHtmlXss(),
                               CommentShort = x.Comment == null ? String.Empty : x.Comment.GetFirstLine().RemoveHtmlXss().TruncateSkippingHtml(80),
                               ErrorMessage = x.ErrorMessage.RemoveHtmlXss(),
                               HasError = !String.IsNullOrEmpty(x.ErrorMessage),
                               ErrorMessageIsReResolvable = !string.IsNullOrEmpty(x.ErrorMessage) && x.ErrorMessage.Contains("resolve"),
                               ErrorClass = string.IsNullOrEmpty(x.ErrorMessage) ? String.Empty : "error",
                               FileCount = x.FileCount + StringExtensions.Pluralise(" file", x.FileCount, "s"),
                               SupportsListingAllChangesetFiles = x.SupportsListingAllChangesetFiles,
                               Created = Helpers.ToClientTime(x.Created, TimeZoneOffsetInfo).ToString(),
                               CreatedHuman = Helpers.ToHumanizedSummary(x.Created, TimeZoneOffsetInfo, withPostfix: true),
                               IsTagChange = x.IsTagChange,
                               ChangedTagName = x.ChangedTagName,
                               TagChangeType = Enum.GetName(typeof(ChangesetTagChangeType), x.TagChangeType),
                               HasFileCommits = x.HasFileCommits,
                               TagCount = x.TagCount,
                               FirstTagName = x.FirstTagName
                           }).ToArray()
            });
        }

        /// <summary>
        /// Shows one changeset along with up to Paging.Default of its builds. The breadcrumb links
        /// back to the changeset's repository and is labelled with the repository name and change
        /// id.
        /// </summary>
        [Authorize]
        [Breadcrumb("{0}", "changesets")]
        public ActionResult Changeset(String slug, Guid id)
        {
            // fetch changeset
            var changeset = new Modules.Builds.Common.Services.DataTransferObjects.ChangesetDTO();
            // The builds default to an empty array so that ViewBag.Builds is never null when the
            // try block fails part way.
            IEnumerable<Modules.Builds.Common.Services.DataTransferObjects.BuildDTO> builds = new Modules.Builds.Common.Services.DataTransferObjects.BuildDTO[0];
            // The steps run in a fixed order inside one try. If the changeset fetch or the link
            // transform throws, the builds are never fetched. The view and breadcrumb then use the
            // default, empty ChangesetDTO.
            try
            {
                With<IRepositoryService>(x =>
                {
                    changeset = x.GetChangesetById(id);
                });

                /*********************************************
                 * Transform ChangesetCommentLinks
                 * ******************************************/
                RepositoryHelpers.ChangesetCommentLinks(changeset);

                // The builds come from IConfigurationService, keyed by the changeset id alone, so
                // they cover all configurations.
                With<IConfigurationService>(x =>
                {
                    builds = x.GetAllBuildsForChangeset(id, Paging.Default);
                });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            // configure breadcrumb data
            SetBreadcrumbData(new BreadcrumbData("changesets", new { slug = slug, id = changeset.RepositoryId }, changeset.RepositoryName),
                              new BreadcrumbData("changeset", new { slug = slug, id }, changeset.RepositoryChangeId));

            ViewBag.Builds = builds;
            
            return View(changeset);
        }

        /// <summary>
        /// Returns the changeset's full file list as a JSON array of { Action, File }, where File
        /// is RelativePath. ChangesetFilesPaged serves the paged equivalent.
        /// </summary>
        [Authorize, HttpPost]
        public ActionResult ChangesetFiles(String slug, Guid id)
        {
            var changeset = new Modules.Builds.Common.Services.DataTransferObjects.ChangesetDTO();
            IList<object> files = null;
            try
            {
                With<IRepositoryService>(x =>
                {
                    changeset = x.GetChangesetById(id);
                    // The list is only created after GetChangesetById returns, so the array is
                    // built entirely from changeset.Files.
                    files = new List<object>();
                    foreach (var file in changeset.Files)
                    {
                        var data = new { Action = file.Action.ToString(), File = file.RelativePath };
                        files.Add(data);
                    }
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(files);
        }
        
        /// <summary>
        /// Paged file listing for changeset id, returned as { files, count }. Here File is
        /// RelativePathAndFile, and count is the total across all pages, not the number of entries
        /// in files.
        /// </summary>
        [Authorize, HttpPost]
        public ActionResult ChangesetFilesPaged(String slug, Guid id, int page, int pageSize, string sort, string filter)
        {
            var paging = new Paging(page, pageSize, sort, filter);
            PageableEnumeration<Continua.Modules.Builds.Common.Services.DataTransferObjects.SourceFileDTO> filesPaged;
            var count = 0;
            var files = new List<object>();

            // try load files
            try
            {
                filesPaged = PageableEnumeration<Continua.Modules.Builds.Common.Services.DataTransferObjects.SourceFileDTO>.Empty;
                With<IRepositoryService>(x =>
                {
                    filesPaged = x.GetFilesForChangeset(id, paging);
                });

                // build out file data
                count = filesPaged.TotalCount;
                foreach (var file in filesPaged)
                {
                    var data = new { Action = file.Action.ToString(), File = file.RelativePathAndFile };
                    files.Add(data);
                }
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }

            return Json(new { files, count });
        }

        /// <summary>
        /// POST form of Poll that triggers a repository poll. It reports the outcome as { success }
        /// and adds the exception message when the poll throws.
        /// </summary>
        [HttpPost]
        [ActionName("Poll"), AllowAnonymous]
        public ActionResult PollPost(Guid ciRepositoryId)
        {
            try
            {
                With<IRepositoryService>(x => x.PollRepository(ciRepositoryId));
            }
            catch (Exception e)
            {
                return Json(new {success = false, errorMsg = e.Message});
            }

            return Json(new {success = true});
        }

        /// <summary>
        /// GET form of Poll that renders a view whose ViewBag.Message says whether the poll of
        /// ciRepositoryId succeeded.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public ActionResult Poll(Guid ciRepositoryId)
        {
            // start polling
            ViewBag.Message = String.Format("Repository with id '{0}' was polled", ciRepositoryId);
            // The success message is set before the call and is only overwritten when
            // PollRepository throws.
            try
            {
                With<IRepositoryService>(x => x.PollRepository(ciRepositoryId));
            }
            catch (Exception eX)
            {
                ViewBag.Message = String.Format("An error occurred while polling repository: {0}", eX.Message);
            }

            return View();
        }

        /// <summary>
        /// Asks the service to resolve the error on changeset id. On success, errorMsg carries
        /// whatever string the service returns. On failure it carries the exception message with
        /// success set to false.
        /// </summary>
        [HttpPost]
        public ActionResult ResolveChangesetError(Guid id)
        {
            try
            {
                var errorMessage = string.Empty;

                With<IRepositoryService>(x => { errorMessage = x.ResolveChangesetError(id); });

                return Json(new {success = true, errorMsg = errorMessage});
            }
            catch (Exception ex)
            {
                return Json(new {success = false, errorMsg = ex.Message});
            }
        }
    }
}
