/*
 * Serves the AJAX POST actions for a build's unit tests, tags, pins and test shelving. Each action
 * prepares its inputs and calls a service through With<T>. The lambda writes the service result
 * into a local that was declared before the call. The action then returns that value, or an
 * anonymous object built from it, as JSON. Any exception is caught and passed to
 * HandleAjaxException, whose result is also returned as JSON. A second part of the class adds a
 * private helper that forwards a build's configuration details to another SetCurrentConfiguration
 * overload.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Continua.Web;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Common.Services.DataTransferObjects;
using System.CodeDom.Compiler;
using Continua.Plugins.DTO;

#endregion

namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController : BuildsModuleController
    {
        #region Unit Tests

        [HttpPost]
        public ActionResult PagedUnitTests(int id, int page, int pageSize, string sort, string filter, UnitTestSearchCriteria userData)
        {
            // Starts as the Empty enumeration and is replaced only by the lambda passed to With,
            // which assigns the service result.
            PageableEnumeration<UnitTestDTO> unitTests = PageableEnumeration<UnitTestDTO>.Empty;
            var paging = new Paging(page, pageSize, sort, filter);

            try
            {
                With<IBuildUIService>(x => unitTests = x.GetUnitTestsForBuild(id, userData, paging));
                // The client receives {data, total}, where total is the service's TotalCount, kept
                // separate from the page items in data so the grid can compute its page count.
                var results = new { data = unitTests, total = unitTests.TotalCount };
                return Json(results);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult PagedUnitTestsSummary(int id, int page, int pageSize, string sort, string filter, UnitTestSearchCriteria userData)
        {
            // Same paging pattern as PagedUnitTests, but it asks the service for summary rows and
            // holds them through the IPageableEnumeration interface.
            IPageableEnumeration<UnitTestSummaryDTO> unitTests = PageableEnumeration<UnitTestSummaryDTO>.Empty;
            var paging = new Paging(page, pageSize, sort, filter);

            try
            {
                With<IBuildUIService>(x => unitTests = x.GetUnitTestsSummaryForBuildPaged(id, userData, paging));
                var results = new { data = unitTests, total = unitTests.TotalCount };
                return Json(results);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult TagBuild(int id, string tagString)
        {
            // If tagString is null, no service call is made and this stays empty, so the response
            // is firstTag null, tagCount 0, index -1.
            string[] savedTags = new string[0];

            try
            {
                // white space, or \r\n
                if (tagString != null)
                {
                    // Splits on spaces, CR and LF and drops empty pieces, so "a  b\r\nc" becomes
                    // ["a","b","c"].
                    var tags = tagString.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    With<IBuildService>(x => savedTags = x.TagBuild(id, tags, true));
                }

                // Only the tags the service reports as saved are used, sorted with
                // NaturalComparer; FirstOrDefault gives null when none were saved.
                var firstAlphabeticalTag = savedTags.OrderBy(t => t, new NaturalComparer()).FirstOrDefault();
                // index is the position of the last saved tag: with three tags, tagCount is 3 and
                // index is 2.
                var result = new { id, firstTag = firstAlphabeticalTag, tagCount = savedTags.Count(), index = savedTags.Count() - 1 };
                return Json(result);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult GetAvailableTags(string id)
        {
            try
            {
                var allTags = new List<BuildTagDTO>();
                // Here id is a string that is passed, together with CurrentProjectId, to look up
                // the tags of a configuration.
                With<IConfigurationService>(x => allTags = x.GetTagsForConfiguration(CurrentProjectId, id));
                // Tags are returned sorted by Name with the same NaturalComparer used when tagging
                // a build.
                return Json(allTags.OrderBy(t => t.Name, new NaturalComparer()));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult PinBuild(int id, string comment)
        {
            BuildDTO build = null;

            try
            {
                // The build is read only after PinBuild, so the response shows the pin user, time
                // and comment that were just stored.
                With<IBuildService>(x =>
                {
                    x.PinBuild(id, comment);
                    build = x.GetBuildById(id);
                });

                // who falls back to "System" when the build has no PinUser, and the pin time is
                // converted to client time with TimeZoneOffsetInfo before formatting.
                return Json(new { id, who = build.PinUser == null ? "System" : build.PinUser.Name, when = build.Pinned.ToClientTime(TimeZoneOffsetInfo).ToString(), comment = build.PinComment });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult UnpinBuild(int id, string comment)
        {
            try
            {
                With<IBuildService>(x => x.UnpinBuild(id));
                // The response only echoes the id so the client can update the matching row.
                return Json(new { id });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult ShelveTest(Guid? id, string assembly, string @namespace, string fixture, ShelveScope scope, ShelveFor shelveFor, string comment, int buildId, string testType)
        {
            try
            {
                // All request values, including the optional test id, go into one
                // ShelveUnitTestDTO for the service.
                var shelve = new ShelveUnitTestDTO(id, assembly, @namespace, fixture, scope, shelveFor, comment, buildId);
                With<IUnitTestService>(x => x.ShelveUnitTest(shelve));

                // The client gets back the URL of the unittests action for the same build and test
                // type, which it can use to reload the list.
                return Json(Url.Action("unittests", new { buildId, testType }));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult UnShelveTestCheck(Guid? id, string assembly, string @namespace, string fixture, int buildId)
        {
            try
            {
                string scope = null;
                // The service result is turned into its string form before serialization, so the
                // client receives a text value.
                With<IUnitTestService>(x => scope = x.UnitTestShelvedFor(id, assembly, @namespace, fixture, buildId).ToString());
                return Json(scope);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult UnShelveTest(Guid? id, string assembly, string @namespace, string fixture, int buildId, string testType)
        {
            try
            {
                // The default target keeps the current testType filter.
                var url = Url.Action("unittests", new { buildId, testType });
                var hasMoreShelvedTests = false;

                With<IUnitTestService>(x => hasMoreShelvedTests = x.UnShelveUnitTest(id, assembly, @namespace, fixture, buildId));

                // The testType filter is dropped only when the client was viewing "Shelved" and
                // the service reports no shelved tests left. Otherwise the current filter URL is
                // kept.
                if (!hasMoreShelvedTests && testType == "Shelved")
                {
                    // no more shelved tests, redirect to the default view
                    url = Url.Action("unittests", new { buildId });
                }

                return Json(url);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult GetShelveInfo(Guid? id, string assembly, string @namespace, string fixture, int buildId)
        {
            try
            {
                UnitTestShelveDTO shelveInfo = null;

                With<IUnitTestService>(x => shelveInfo = x.GetShelveInfo(id, assembly, @namespace, fixture, buildId));

                // Every field starts as an empty string, so when no shelve record exists the
                // client still receives all six keys with empty values.
                string scope = string.Empty, configurationScope = string.Empty, who = string.Empty, when = string.Empty, comment = string.Empty, forWhat = string.Empty;
                if (shelveInfo != null)
                {
                    // scope and configurationScope become a label or null, not an empty string,
                    // depending on whether the record has a project or a configuration.
                    scope = shelveInfo.Project != null ? "Project" : null;
                    configurationScope = shelveInfo.Configuration != null ? "Configuration" : null;
                    who = shelveInfo.ShelvedBy.Name;
                    when = shelveInfo.ShelvedOn.ToClientTime(TimeZoneOffsetInfo).ToString();
                    forWhat = shelveInfo.ShelvedFor.ToString();
                    comment = shelveInfo.Comment;
                }

                return Json(new
                {
                    scope,
                    configurationScope,
                    who,
                    when,
                    forWhat,
                    comment
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult GetErrorMessageForUnitTest(Guid? id)
        {
            try
            {
                UnitTestMessageDTO message = null;

                if (id != null)
                {
                    // A null id skips the lookup. message then stays null, and the ?. checks below
                    // leave both strings empty.
                    With<IUnitTestService>(x => message = x.GetErrorMessageForUnitTest((Guid)id));
                }

                string messageString = string.Empty;
                if(!string.IsNullOrWhiteSpace(message?.Message))
                {
                    // Line breaks become <br /> tags so the text can be shown as HTML, and the
                    // result then goes through RemoveHtmlXss.
                    messageString = message.Message.Replace("\n", "<br />").RemoveHtmlXss();
                }

                string stackTraceString = string.Empty;
                if (!string.IsNullOrWhiteSpace(message?.StackTrace))
                {
                    stackTraceString = message.StackTrace.Replace("\n", "<br />").RemoveHtmlXss();
                }

                // If the stack trace matches the message, ignoring case, it is cleared so the same
                // text is not shown twice.
                if(!string.IsNullOrWhiteSpace(stackTraceString) && stackTraceString.Equals(messageString, StringComparison.OrdinalIgnoreCase))
                {
                    stackTraceString = string.Empty;
                }

                return Json(new { message = messageString, stacktrace = stackTraceString });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        #endregion
    }
}


namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController : BuildsModuleController
    {
        #region Private Methods

        /// <summary>
        /// Does nothing when the build or its configuration is null. Otherwise it passes the
        /// configuration's Id, Name and Permissions to the three-argument overload.
        /// </summary>
        private void SetCurrentConfiguration(BuildDTO build)
        {
            if (build == null || build.Configuration == null) { return;}
            SetCurrentConfiguration(build.Configuration.Id, build.Configuration.Name, build.Configuration.Permissions);
        }

        #endregion
    }
}
