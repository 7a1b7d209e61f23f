/*
 * Serves the tabs of a single build's page: issues, timeline, variables, comments, details,
 * metrics, unit tests, artifacts and changes. Each action asks IBuildUIService for a build
 * summary, and the fetch type picks which sections of the summary are loaded. Some actions add
 * issues, changesets or artifacts from other services. The result goes into a BuildSectionModel.
 * GET actions return just the tab partial for PJAX requests; otherwise they set the current
 * configuration and breadcrumbs and return the full view. POST actions render a partial to a
 * string and return it as JSON, or return the HandleAjaxException result as JSON when something
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Continua.Common;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Models;

namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController : BuildsModuleController
    {
        #region HttpGet [BuildSection]

        #region Issues

        /// <summary>
        /// Issues
        /// </summary>
        /// <param name="slug">The configuration name.</param>
        /// <param name="id">The build ID.</param>
        /// <returns>ActionResult.</returns>
        [HttpGet]
        [Breadcrumb("", "view")]
        public ActionResult Issues(string slug, int id)
        {
            // Built before the try so that View(model) at the end still has a model if the fetch
            // throws; this placeholder carries only the time zone info.
            var model = new BuildSectionModel(this.TimeZoneOffsetInfo);

            try
            {
                var build = new BuildDTO();
                IEnumerable<IssueDTO> issues = null;
                // FetchType None loads the summary without extra sections, because the issues come
                // from a separate IBuildService call below.
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.None };

                // With<T> runs the lambda against the resolved service, and the result comes out
                // through the captured local; the two calls run in order, first the build and then
                // its issues.
                this.With<IBuildUIService>(x => {
                    build = x.GetBuildSummaryById(id, fetchOptions);
                });

                this.With<IBuildService>(x => {
                    issues = x.GetIssuesForBuild(id);
                });

                // Replaces the placeholder, so from here on the view renders the fetched build and
                // issues.
                model = new BuildSectionModel(this.TimeZoneOffsetInfo, build, issues);
                model.ShowStageWarnings = this.ShowStageWarnings;

                // A PJAX request only swaps the tab content, so it returns the partial and skips
                // the configuration and breadcrumb setup that only the full page layout uses.
                if (this.IsPJAXRequest)
                {
                    return this.PartialView("Partial/_TabIssues", model);
                }

                // The breadcrumbs form a trail of the build version, linked to its view, and the
                // owning configuration, linked by name; a null Configuration throws here and lands
                // in the catch.
                this.SetCurrentConfiguration(build);
                this.SetBreadcrumbData(
                    new BreadcrumbData("view", new { slug = slug, id = id }, model.Build.Version),
                    new BreadcrumbData(
                        "configuration",
                        new { slug = slug, id = model.Build.Configuration.Name },
                        model.Build.Configuration.Name));
            }
            catch (Exception e)
            {
                // After the exception is handled, control falls through to View(model), which
                // shows the placeholder or the filled model depending on where the failure
                // happened.
                this.HandleException(e);
            }

            return this.View(model);
        }

        #endregion

        #region Timeline

        /// <summary>
        /// Timelines
        /// </summary>
        /// <param name="slug">The configuration name.</param>
        /// <param name="id">The build ID.</param>
        /// <returns>ActionResult.</returns>
        [HttpGet]
        [ActionName("timeline")]
        [Breadcrumb("", "view")]
        public ActionResult Timeline(string slug, int id)
        {
            var model = new BuildSectionModel(this.TimeZoneOffsetInfo);

            try
            {
                var build = new BuildDTO();

                // FullStages loads the stage data that the timeline tab draws.
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.FullStages };

                this.With<IBuildUIService>(x => {
                    build = x.GetBuildSummaryById(id, fetchOptions);
                });

                model = new BuildSectionModel(this.TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = this.ShowStageWarnings;

                if (this.IsPJAXRequest)
                {
                    return this.PartialView("Partial/_TabTimeline", model);
                }

                this.SetCurrentConfiguration(build);
                this.SetBreadcrumbData(
                    new BreadcrumbData("view", new { slug = slug, id = id }, model.Build.Version),
                    new BreadcrumbData(
                        "configuration",
                        new { slug = slug, id = model.Build.Configuration.Name },
                        model.Build.Configuration.Name));
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }

            return this.View(model);
        }
        #endregion

        #region Variables

        /// <summary>
        /// Variables
        /// </summary>
        /// <param name="slug">The configuration name.</param>
        /// <param name="id">The build ID.</param>
        /// <returns>ActionResult.</returns>
        [HttpGet]
        [ActionName("variables")]
        [Breadcrumb("", "view")]
        public ActionResult Variables(string slug, int id)
        {
            var model = new BuildSectionModel(this.TimeZoneOffsetInfo);

            try
            {
                var build = new BuildDTO();

                // The Variables fetch type loads the build's variable list for this tab.
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Variables };

                this.With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

                model = new BuildSectionModel(this.TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = this.ShowStageWarnings;

                if (this.IsPJAXRequest)
                {
                    return this.PartialView("Partial/_TabVariables", model);
                }

                this.SetCurrentConfiguration(build);
                this.SetBreadcrumbData(
                    new BreadcrumbData("view", new { slug = slug, id = id }, build.Version),
                    new BreadcrumbData(
                        "configuration",
                        new { slug = slug, id = build.Configuration.Name },
                        build.Configuration.Name));
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }

            return this.View(model);
        }

        /// <summary>
        /// Gets the paged variables.
        /// </summary>
        /// <param name="id">The build ID.</param>
        /// <param name="page">The page number.</param>
        /// <param name="pageSize">The page size.</param>
        /// <param name="sort">The sort property and order.</param>
        /// <param name="filter">The filter string.</param>
        /// <returns>ActionResult.</returns>
        [HttpPost]
        [Authorize]
        public ActionResult PagedVariables(int id, int page, int pageSize, string sort, string filter)
        {
            try
            {
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Variables };
                var build = new BuildDTO();

                // Fetches the whole variable list; filtering and sorting then happen in memory
                // below.
                this.With<IBuildUIService>(x => build = x.GetBuildSummaryById(id, fetchOptions));

                // A null build or a null variable list skips filtering, so the partial renders
                // what came back and totalCount falls to 0.
                var listOfVariables = build?.Variables?.AsEnumerable();

                if (listOfVariables != null)
                {
                    // Overwrites the DTO's list so that both the rendered partial and totalCount
                    // reflect the filtered, sorted result.
                    build.Variables = GetFilteredAndSortedVariables(listOfVariables, sort, filter);
                }

                var model = new BuildSectionModel(this.TimeZoneOffsetInfo, build);

                var data = this.RenderPartialViewToString("Partial/_Variables", model);
                // totalCount is the count after filtering; for example, 40 variables with 3
                // matching the filter reports 3.
                return this.Json(new { html = data, totalCount = build?.Variables?.Count ?? 0 });
            }
            catch (Exception e)
            {
                return this.Json(this.HandleAjaxException(e, false, true));
            }
        }

        /// <summary>
        /// Applies an optional text filter and then a single-key sort chosen by the sort string,
        /// defaulting to name ascending.
        /// </summary>
        private static IList<VariableDTO> GetFilteredAndSortedVariables(IEnumerable<VariableDTO> variables, string sort, string filter)
        {
            if (!string.IsNullOrEmpty(filter))
            {
                // Case-insensitive substring match on name or value; filter "path" keeps a
                // variable named "BuildPath" or one whose value contains "PATH".
                variables = variables.Where(v => v.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                 v.Value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // These defaults apply when sort is null or empty: name, ascending.
            var sortDescending = false;
            var sortProperty = "name";
            if (!string.IsNullOrEmpty(sort))
            {
                // Lowercased so both property and direction match case-insensitively; "Name DESC"
                // becomes "name desc", which gives descending order by name.
                sort = sort.ToLower();

                if (sort.EndsWith("desc")) sortDescending = true;

                // The property is the first space-separated token; "namespace asc" gives
                // "namespace" and leaves sortDescending false.
                sortProperty = sort.Split(' ')[0];
            }

            IEnumerable<VariableDTO> sortedVariables;
            // Any property not listed here, such as a typo, falls through to the name sort.
            switch (sortProperty)
            {
                case "elementtype":
                    sortedVariables = sortDescending
                        ? variables.OrderByDescending(v => v.ElementType)
                        : variables.OrderBy(v => v.ElementType);
                    break;
                case "namespace":
                    sortedVariables = sortDescending
                        ? variables.OrderByDescending(v => v.Namespace)
                        : variables.OrderBy(v => v.Namespace);
                    break;
                case "updatedduringbuild":
                    sortedVariables = sortDescending
                        ? variables.OrderByDescending(v => v.UpdatedDuringBuild)
                        : variables.OrderBy(v => v.UpdatedDuringBuild);
                    break;
                case "name":
                default:
                    // Name sorting passes NaturalComparer as the key comparer instead of the
                    // default string ordering.
                    var comparer = new NaturalComparer();
                    sortedVariables = sortDescending
                        ? variables.OrderByDescending(v => v.Name, comparer)
                        : variables.OrderBy(v => v.Name, comparer);
                    break;
            }

            // ToList runs the deferred Where and OrderBy once here, so the caller gets a fixed
            // list rather than a query that re-runs each time it is enumerated.
            return sortedVariables.ToList();
        }

        #endregion

        #region Comments

        /// <summary>
        /// Comments
        /// </summary>
        /// <param name="slug">The configuration name.</param>
        /// <param name="id">The build ID.</param>
        /// <returns>ActionResult.</returns>
        [HttpGet]
        [Breadcrumb("", "view")]
        public ActionResult Comments(string slug, int id)
        {
            var model = new BuildSectionModel(this.TimeZoneOffsetInfo);

            try
            {
                var build = new BuildDTO();

                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Comments };

                this.With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

                model = new BuildSectionModel(this.TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = this.ShowStageWarnings;
                // Comments are built from the fetched build and set on the model separately from
                // the constructor.
                model.Comments = GenerateComments(build);

                if (this.IsPJAXRequest)
                {
                    return this.PartialView("Partial/_TabComments", model);
                }

                this.SetCurrentConfiguration(build);
                this.SetBreadcrumbData(
                    new BreadcrumbData("view", new { slug = slug, id = id }, model.Build.Version),
                    new BreadcrumbData(
                        "configuration",
                        new { slug = slug, id = model.Build.Configuration.Name },
                        model.Build.Configuration.Name));
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }

            return this.View(model);
        }

        #endregion

        #endregion

        /// <summary>
        /// Views the build.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>The ActionResult.</returns>
        [HttpPost]
        [ActionName("view")]
        public ActionResult ViewBuild(int id)
        {
            try
            {
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Details };

                // Starts as null, so if the service call doesn't assign it, build.Id below throws
                // and the catch returns the JSON error.
                BuildDTO build = null;
                this.With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

                // Starts as the empty enumeration so that changesets holds a value before the
                // service call assigns it.
                var changesets = PageableEnumeration<ChangesetDTO>.Empty;

                // Paging.Default asks the configuration service for the default page of this
                // build's changesets.
                this.With<IConfigurationService>(x => { changesets = x.GetChangesetsForBuild(build.Id, Paging.Default); });

                // Replaces whatever changesets the Details summary held with the paged list, which
                // the details partial then renders.
                build.Changesets = changesets.Items;

                var model = new BuildSectionModel(this.TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = this.ShowStageWarnings;
                model.Comments = GenerateComments(build);

                // success flags the payload as a normal result for the client, as opposed to the
                // error object returned from the catch.
                var data = new { success = true, html = this.RenderPartialViewToString("Partial/_TabDetails", model) };
                return this.Json(data);
            }
            catch (Exception e)
            {
                return this.Json(this.HandleAjaxException(e, false, true));
            }
        }

        /// <summary>
        /// Gets the metrics.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>The ActionResult.</returns>
        [HttpPost]
        public ActionResult Metrics(int id)
        {
            try
            {
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.Metrics };
                BuildDTO build = null;
                this.With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

                var model = new BuildSectionModel(this.TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = this.ShowStageWarnings;

                var data = new { success = true, html = this.RenderPartialViewToString("Partial/_TabMetrics", model) };
                return this.Json(data);
            }
            catch (Exception e)
            {
                return this.Json(this.HandleAjaxException(e, false, true));
            }
        }

        /// <summary>
        /// Unit tests.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="testType">Type of the test.</param>
        /// <returns>ActionResult.</returns>
        [HttpPost]
        public ActionResult UnitTests(int id, UnitTestType? testType)
        {
            try
            {
                // Set before any call that can throw, so the view bag holds a count even when the
                // unit tests are not loaded.
                ViewBag.TotalCount = 0;

                if (!testType.HasValue)
                {
                    // With no type in the request, the tab opens on the error view of the tests.
                    testType = UnitTestType.Errors;
                }

                ViewBag.TestType = testType;

                // UnitTestViewType tells the service which subset of tests to load with the
                // summary.
                var fetchOptions = new BuildSummaryFetchOptions
                {
                    FetchType = BuildSummaryFetchType.UnitTests,
                    UnitTestViewType = testType.Value
                };

                BuildDTO build = null;
                this.With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

                var model = new BuildSectionModel(this.TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = this.ShowStageWarnings;

                // The partial reads the total from the view bag, taken from the unit test
                // collection the service returned.
                ViewBag.TotalCount = build.UnitTests.TotalCount;

                var data = new { success = true, html = this.RenderPartialViewToString("Partial/_TabUnitTests", model) };
                return this.Json(data);
            }
            catch (Exception e)
            {
                return this.Json(this.HandleAjaxException(e, false, true));
            }
        }

        /// <summary>
        /// Artifacts.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>ActionResult.</returns>
        [HttpPost]
        public ActionResult Artifacts(int id)
        {
            try
            {
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.None };
                var build = new BuildDTO();
                this.With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions); });

                var artifacts = PageableEnumeration<ArtifactDTO>.Empty;
                // The artifacts come from IArtifactService, keyed by the fetched build's Id rather
                // than the request id, and use default paging.
                this.With<IArtifactService>(x => { artifacts = x.GetArtifactsForBuild(build.Id, Paging.Default); });

                var model = new BuildSectionModel(this.TimeZoneOffsetInfo, build, artifacts);
                model.ShowStageWarnings = this.ShowStageWarnings;

                // The JSON key here is lowercase "totalcount", unlike "totalCount" in
                // PagedVariables, so client code must read each key as written.
                var data = new { success = true, html = this.RenderPartialViewToString("Partial/_TabArtifacts", model), totalcount = model.Artifacts.TotalCount };
                return this.Json(data);
            }
            catch (Exception e)
            {
                return this.Json(this.HandleAjaxException(e, false, true));
            }
        }

        /// <summary>
        /// Changes.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>The JsonResult.</returns>
        [HttpPost]
        public ActionResult Changes(int id)
        {
            try
            {
                var fetchOptions = new BuildSummaryFetchOptions { FetchType = BuildSummaryFetchType.None };
                var build = new BuildDTO();
                // Paging.None is passed with the summary fetch, and the resulting build.Changesets
                // list is used below for its per-changeset flags.
                this.With<IBuildUIService>(x => { build = x.GetBuildSummaryById(id, fetchOptions, Paging.None); });

                var changesets = PageableEnumeration<ChangesetDTO>.Empty;
                this.With<IConfigurationService>(x => { changesets = x.GetChangesetsForBuild(build.Id, Paging.Default); });

                // Copies SupportsListingAllChangesetFiles by matching Id from the summary's
                // changesets onto each paged changeset. Each paged changeset must appear in the
                // summary's list, because a missing Id leaves dto null and the exception goes to
                // the catch.
                foreach (var changeset in changesets.Items)
                {
                    var dto = build.Changesets.FirstOrDefault(x => x.Id == changeset.Id);
                    changeset.SupportsListingAllChangesetFiles = dto.SupportsListingAllChangesetFiles;
                }

                // The paged list, now carrying the copied flags, replaces the summary's list for
                // rendering.
                build.Changesets = changesets.Items;

                var model = new BuildSectionModel(this.TimeZoneOffsetInfo, build);
                model.ShowStageWarnings = this.ShowStageWarnings;

                // totalcount comes from the paged result's TotalCount and not from the number of
                // items on this page.
                var data = new { success = true, html = this.RenderPartialViewToString("Partial/_TabChanges", model), totalcount = changesets.TotalCount };

                return this.Json(data);
            }
            catch (Exception e)
            {
                return this.Json(this.HandleAjaxException(e, false, true));
            }
        }
    }
}
