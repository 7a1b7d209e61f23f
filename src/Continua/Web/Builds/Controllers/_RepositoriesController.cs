/*
 * Serves the repository administration pages and the JSON endpoints behind them, each passing its
 * work to IRepositoryService, ICoreService or IIssueService inside With<T> lambdas. Page actions
 * load defaults before the service call, so the view still renders when the call throws; JSON
 * actions catch every exception and return HandleAjaxException's result. Disabled times are
 * converted to UTC before a repository is saved and back to client time after it is read. The
 * branch, tag and commit pickers share one pattern: a per-repository list kept briefly in
 * MemoryCache.Default, guarded by double-checked locking, then filtered and paged for each
 * request.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Mvc.Ajax;
using System.Web.Hosting;
using System.Runtime.Caching;
using System.IO;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Web.Builds.Utils;
using Continua.Web.Models;
using Continua.Web.Utils;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.API.PlugIns;
using Continua.DTO;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Shared.WCF.Client;
using Continua.Common.SharedResources;
using Continua.Web.PlugIn;
using Continua.Stepping.Common;

#endregion

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// This controller handles all functionality dealing with a Continua CI repository
    /// </summary>
    public class _RepositoriesController : AdministrationController
    {
        /// <summary>
        /// Sliding five-second expiry: each cache hit pushes the expiry back, so a picker that
        /// keeps searching reuses one fetched list until it is idle for five seconds.
        /// </summary>
        private readonly CacheItemPolicy _branchSearchResultsCIP = new CacheItemPolicy { SlidingExpiration = TimeSpan.FromSeconds( 5 ) };
        private readonly CacheItemPolicy _tagSearchResultsCIP = new CacheItemPolicy { SlidingExpiration = TimeSpan.FromSeconds( 5 ) };
        private readonly CacheItemPolicy _commitSearchResultsCIP = new CacheItemPolicy { SlidingExpiration = TimeSpan.FromSeconds( 5 ) };
        /// <summary>
        /// The locks are static so that every request shares them, since each request gets its own
        /// controller instance; one lock covers all repositories, so a slow fetch on a cache miss
        /// for one repository also delays misses for the others.
        /// </summary>
        private static readonly Object _branchSearchResultsCacheLock = new object();
        private static readonly Object _sortBranchesByLastCommitDateServerPropLock = new object();
        private static readonly Object _sortTagsByModifiedDateServerPropLock = new object();
        private static readonly Object _tagSearchResultsCacheLock = new object();
        private static readonly Object _commitSearchResultsCacheLock = new object();

        #region Individual Repositories
        /// <summary>
        /// Administration page
        /// </summary>
        [HttpGet]
        [Breadcrumb( "Repositories", "*Administration" )]
        public ActionResult Index( string slug, Guid? id )
        {
            // Checked before any ViewBag value is set, so a caller without this permission gets
            // none of the page data.
            RequirePermissions( "Administration.ManageCIServer" );

            // Empty defaults are set first so the view always finds these ViewBag entries, even
            // when a service call below throws and HandleException is reached.
            ViewBag.Repositories = PageableEnumeration<RepositoryDTO>.Empty;
            ViewBag.IssueTrackers = new List<string>();
            ViewBag.Projects = PageableEnumeration<ProjectDTO>.Empty;
            ViewBag.Configurations = new List<ConfigurationDTO>();
            ViewBag.PlugIns = new PlugInDescription[0];
            ViewBag.Highlight = new RepositoryDTO();

            try
            {
                With<IRepositoryService>( x =>
                {
                    // IgnoreFetchType is set so every repository is listed whatever its fetch
                    // type; this list is also where the highlighted repository is looked up below.
                    ViewBag.Repositories = x.GetRepositoriesPaged( new RepositoryFetchOptions { IgnoreFetchType = true }, Paging.Default, true );
                    ViewBag.PlugIns = x.GetPlugIns();
                } );
                With<IIssueService>( x => ViewBag.IssueTrackers = x.GetIssueConnectors().Select( n => n.Name ).ToList() );

                //Build the Repository poll url for the webpage to poll on
                ViewBag.RepositoryPollUrl = GetRepositoryPollUrl();
            }
            catch ( Exception e )
            {
                HandleException( e );
            }

            //Set the highlighted repository from the URL
            if ( id != null )
                ViewBag.Highlight = ( ( IEnumerable<RepositoryDTO> ) ViewBag.Repositories ).FirstOrDefault( x => x.Id == id.Value );

            // The view model is empty; the grid rows come from the POST overload of Index as JSON.
            return View( new PageableEnumeration<RepositoryDTO>() );
        }

        /// <summary>
        /// Gets the repositories
        /// </summary>
        /// <param name="page">The page.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <param name="sort">The sort fields.</param>
        /// <param name="filter">The filter values.</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Index( int? page, int? pageSize, string sort, string filter )
        {
            try
            {
                // With no page or pageSize given, the first page of 20 rows is returned.
                int p = page ?? 1;
                int ps = pageSize ?? 20;

                // Inside the try, so a permission failure reaches the client as an AJAX error
                // object, not an error page.
                RequirePermissions( "Administration.ManageCIServer" );
                var paging = new Paging( p, ps, sort, filter );
                PageableEnumeration<RepositoryDTO> repositories = PageableEnumeration<RepositoryDTO>.Empty;

                var fetchOptions = new RepositoryFetchOptions { IgnoreFetchType = true };
                With<IRepositoryService>( x => repositories = x.GetRepositoriesPaged( fetchOptions, paging, true ) );

                return Json(
                    new
                    {
                        Data = repositories.Select( r =>
                        {
                            // Converted once here for LastChecked2; LastChecked uses the humanized
                            // summary of the raw value.
                            var lastChecked = r.LastChecked.ToClientTime( this.TimeZoneOffsetInfo );
                            return new
                            {
                                r.Id,
                                r.Name,
                                UsedBy = Helpers.UsedBy( r, this.Url ).ToHtmlString(), // branch aware repositories mapped to projects
                                IssueTracker = r.IssueTrackerName,
                                Owner = Helpers.RepoOwner( r, this.Url ).ToHtmlString(),
                                r.PlugIn,
                                r.IsErrored,
                                r.IsInitialized,
                                r.IsInDowntimePeriod,
                                r.IsBusy,
                                r.Enabled,
                                r.Status,
                                LastChecked = r.LastChecked.ToHumanizedSummary( this.TimeZoneOffsetInfo, true ),
                                LastChecked2 = lastChecked.HasValue
                                                    ? string.Format( "{0} {1}", lastChecked.Value.ToShortDateString(), lastChecked.Value.ToShortTimeString() )
                                                    : "Never",
                                r.IsBranchAware
                            };
                        } ),
                        EntityCount = repositories.TotalCount
                    } );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e, true ) );
            }
        }

        /// <summary>
        /// Creates a new repository
        /// </summary>
        /// <param name="repositoryDTO">The repository DTO.</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult New( string slug, RepositoryDTO repositoryDTO )
        {
            try
            {
                // When the request is scoped to a project, the new repository is tied to that
                // project and any project sent by the client is overwritten.
                var primaryProject = this.CurrentProject();
                if ( primaryProject != null )
                {
                    repositoryDTO.Project = primaryProject;
                }

                // Must run before AddRepository, because stored disabled times are UTC and Edit
                // converts them back to client time.
                RepositoryHelpers.DisabledTimesToUTCTime( repositoryDTO, this.TimeZoneOffsetInfo );

                With<IRepositoryService>( x => repositoryDTO = x.AddRepository( repositoryDTO ) );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e, true ) );
            }

            // Returns the DTO that AddRepository gave back, not the posted one, so the client
            // receives the values the service assigned.
            return Json( repositoryDTO );
        }

        /// <summary>
        /// Validates a repository DTO
        /// </summary>
        /// <param name="dto">The repository DTO</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Validate( string slug, RepositoryDTO dto )
        {
            try
            {
                bool valid = false;
                // The result is serialised as a bare true or false.
                With<IRepositoryService>( x => valid = x.Validate( dto ) );
                return Json( valid );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e, true ) );
            }
        }

        /// <summary>
        /// Deletes a repository
        /// </summary>
        /// <param name="id">The repository guid</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Delete( string slug, Guid id )
        {
            try
            {
                With<IRepositoryService>( x => x.DeleteRepository( id ) );
            }
            catch ( Exception e )
            {
                // Unlike the create and save actions, these pass no second argument to
                // HandleAjaxException.
                return Json( HandleAjaxException( e ) );
            }

            // Delete, Reset and CheckNow answer true only after the service call returns; any
            // failure produces the error object instead.
            return Json( true );
        }

        /// <summary>
        /// Resets a repository
        /// </summary>
        /// <param name="id">The repository guid</param>
        /// <param name="deleteChangesets">Delete changesets</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Reset( string slug, Guid id, bool deleteChangesets )
        {
            try
            {
                // The deleteChangesets flag is passed to ResetRepository unchanged.
                With<IRepositoryService>( x => x.ResetRepository( id, deleteChangesets ) );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e ) );
            }

            return Json( true );
        }

        /// <summary>
        /// Polls the repository now
        /// </summary>
        /// <param name="id">The repository guid</param>
        [HttpPost]
        public ActionResult CheckNow( string slug, Guid id )
        {
            try
            {
                // Asks the service to poll now; the response does not wait for or carry the poll
                // result.
                With<IRepositoryService>( x => x.PollRepository( id ) );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e ) );
            }

            return Json( true );
        }

        /// <summary>
        /// Gets a specific repository for editing.
        /// </summary>
        /// <param name="id">The repository ID</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Edit( Guid id )
        {
            var repositoryDTO = new RepositoryDTO();
            try
            {
                With<IRepositoryService>( x => repositoryDTO = x.GetRepositoryById( id ) );
                // The reverse of the UTC conversion in New and Save, so the edit form shows
                // disabled times in the user's time zone.
                RepositoryHelpers.DisabledTimesToClientTime( repositoryDTO, this.TimeZoneOffsetInfo );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e ) );
            }
            return Json( repositoryDTO );
        }

        /// <summary>
        /// Saves the specified repository.
        /// </summary>
        /// <param name="repository">The repository</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Save( string slug, RepositoryDTO repository )
        {
            try
            {
                // Times are turned back to UTC before UpdateRepository, so a value read by Edit
                // and saved unchanged keeps its stored value.
                RepositoryHelpers.DisabledTimesToUTCTime( repository, this.TimeZoneOffsetInfo );

                With<IRepositoryService>( x => repository = x.UpdateRepository( repository ) );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e, true ) );
            }

            // The projection carries the same fields as the grid rows in the POST Index, plus
            // OldId, without the LastChecked fields.
            return Json(
                new
                {
                    Id = repository.Id,
                    OldId = repository.OldId,
                    Name = repository.Name,
                    UsedBy = Helpers.UsedBy( repository, this.Url ).ToHtmlString(), // branch aware repositories mapped to projects
                    Owner = Helpers.RepoOwner( repository, this.Url ).ToHtmlString(),
                    PlugIn = repository.PlugIn,
                    IsErrored = repository.IsErrored,
                    IsInitialized = repository.IsInitialized,
                    IsInDowntimePeriod = repository.IsInDowntimePeriod,
                    IsBusy = repository.IsBusy,
                    Enabled = repository.Enabled,
                    Status = repository.Status,
                    IsBranchAware = repository.IsBranchAware
                } );
        }

        /// <summary>
        /// Shows the view for viewing a specific repository
        /// </summary>
        /// <param name="id">The repository ID</param>
        /// <returns></returns>
        [HttpGet]
        [ActionName( "view" )]
        [Breadcrumb( "{0}", "index" )]
        public ActionResult ViewRepository( Guid id )
        {
            var repositoryDTO = new RepositoryDTO();
            try
            {
                With<IRepositoryService>( x => repositoryDTO = x.GetRepositoryById( id ) );
                RepositoryHelpers.DisabledTimesToClientTime( repositoryDTO, this.TimeZoneOffsetInfo );
            }
            catch ( Exception e )
            {
                this.HandleException( e );
            }
            // If the fetch failed, the breadcrumb uses the Name of the empty placeholder DTO.
            SetBreadcrumbData( new BreadcrumbData( "view", null, repositoryDTO.Name ) );
            return View( repositoryDTO );
        }

        /// <summary>
        /// Shows the view for viewing a specific changeset of a specific repository
        /// </summary>
        /// <param name="id">The repository changeset ID</param>
        [HttpGet]
        [Breadcrumb( "{0}", "changesets" )]
        public ActionResult Changeset( Guid id )
        {
            var changeset = new ChangesetDTO();
            try
            {
                With<IRepositoryService>( x => changeset = x.GetChangesetById( id ) );
            }
            catch ( Exception e )
            {
                this.HandleException( e );
            }
            // Three breadcrumbs: the changeset's own id, the changesets list of its repository,
            // and the repository view named after the repository.
            SetBreadcrumbData( new BreadcrumbData( "changeset", null, changeset.RepositoryChangeId ), new BreadcrumbData( "changesets", new { id = changeset.RepositoryId }, null ), new BreadcrumbData( "view", new { id = changeset.RepositoryId }, changeset.RepositoryName ) );
            return View( changeset );
        }

        /// <summary>
        /// Shows the view for viewing a specific changeset of a specific repository, but showing the changed files instead
        /// </summary>
        /// <param name="id">The repository repository changeset ID</param>
        [HttpGet]
        [Breadcrumb( "Files", "changeset" )]
        public ActionResult ChangesetFiles( Guid id )
        {
            var changeset = new ChangesetDTO();
            try
            {
                With<IRepositoryService>( x => changeset = x.GetChangesetById( id ) );
            }
            catch ( Exception e )
            {
                this.HandleException( e );
            }
            // Unlike Changeset, the changeset breadcrumb here gets a route id, so it links back to
            // the changeset page above this files page.
            SetBreadcrumbData( new BreadcrumbData( "changeset", new { id = changeset.Id }, changeset.RepositoryChangeId ), new BreadcrumbData( "changesets", new { id = changeset.RepositoryId }, null ), new BreadcrumbData( "view", new { id = changeset.RepositoryId }, changeset.RepositoryName ) );
            return View( changeset );
        }

        [HttpPost]
        public ActionResult ViewPlugIn( string name, Guid? id, bool ignoreProtection = false )
        {
            // Declared outside the try but assigned only inside it; the catch branch never reads
            // it.
            PlugInModel model;
            try
            {
                model = new PlugInModel( this.TimeZoneOffsetInfo );
                With<IRepositoryService>( x =>
                {
                    model.PlugInDescription = x.GetPlugInByName( name );
                    // Without an id only the plug-in description is loaded and model.PlugIn stays
                    // unset, the form for a new repository; with one, the stored repository's
                    // settings are shown.
                    if ( id != null )
                    {
                        var repo = x.GetRepositoryById( id.Value );
                        // Converted to client time before its settings are handed to the renderer.
                        RepositoryHelpers.DisabledTimesToClientTime( repo, this.TimeZoneOffsetInfo );
                        model.PlugIn = repo.PlugIn;
                    }
                } );
                var currentPermissions = GetPermissions();
                // The renderer gets the user's current permissions; the last argument is passed as
                // false here.
                var renderer = new PlugInPropertyRenderer( this.TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, currentPermissions, false );
                renderer.Style = RenderStyle.NoScripts;
                renderer.RenderTabsView = true;
                // The protection setting comes straight from the request, defaulting to false.
                renderer.IgnoreProtection = ignoreProtection;
                return View( renderer );
            }
            catch ( Exception e )
            {
                HandleException( e );
                // On failure the view gets no model.
                return View();
            }
        }

        [HttpGet]
        [Breadcrumb( "Repository User Mappings" )]
        [Authorize]
        public ActionResult Mappings()
        {
            // Empty defaults let the page render with no rows when the service call throws.
            IEnumerable<PlugInDescription> plugIns = new PlugInDescription[ 0 ];
            IEnumerable<RepositoryDTO> repositories = new RepositoryDTO[ 0 ];
            var mappings = new List<RepositoryUserMapDTO>();

            var fetchOptions = new RepositoryFetchOptions
            {
                IgnoreFetchType = true
            };

            try
            {
                With<IRepositoryService>( x =>
                {
                    plugIns = x.GetPlugIns();
                    repositories = x.GetRepositories( fetchOptions, false );
                    mappings.AddRange( x.GetRepositoryUserMaps() );
                } );
            }
            catch ( Exception e )
            {
                HandleException( e );
            }

            // Ensures each plug-in has a type-level mapping (Repository null) for its repository
            // type, matched case-insensitively; a missing one is added for the current user
            // without being saved. Example: plug-ins Git and Mercurial with a stored "git" type
            // mapping add only a Mercurial placeholder.
            foreach ( var plugIn in plugIns )
            {
                if ( mappings.Count( x => x.Repository == null && x.RepositoryType.Equals( plugIn.Name, StringComparison.OrdinalIgnoreCase ) ) == 0 )
                {
                    mappings.Add( new RepositoryUserMapDTO
                    {
                        RepositoryType = plugIn.Name,
                        Username = User.Identity.Name
                    } );
                }
            }

            // Type-level mappings are sorted ahead of repository-specific ones; see
            // RepositoryUserMapDTOComparer.
            mappings.Sort( new RepositoryUserMapDTOComparer() );

            ViewBag.PlugIns = plugIns;
            // Offers only repositories with no repository-specific mapping yet; type-level
            // mappings never exclude a repository because their Repository is null.
            ViewBag.Repositories = repositories.Where( x => mappings.Count( m => m.Repository != null && m.Repository.Id == x.Id ) == 0 ).ToArray();
            ViewBag.Mappings = mappings;

            return View();
        }

        /// <summary>
        /// Computes the same filtered repository list as Mappings, returning it as JSON, or the
        /// error object if the service call fails.
        /// </summary>
        [HttpPost]
        [Authorize]
        public ActionResult UnmappedRepositories()
        {
            IEnumerable<PlugInDescription> plugIns = new PlugInDescription[ 0 ];
            IEnumerable<RepositoryDTO> repositories = new RepositoryDTO[ 0 ];
            var mappings = new List<RepositoryUserMapDTO>();
            try
            {
                With<IRepositoryService>( x =>
                {
                    plugIns = x.GetPlugIns();
                    repositories = x.GetRepositories( new RepositoryFetchOptions { IgnoreFetchType = true }, false );
                    mappings.AddRange( x.GetRepositoryUserMaps() );
                } );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e ) );
            }

            foreach ( var plugIn in plugIns )
            {
                if ( mappings.Count( x => x.Repository == null && x.RepositoryType.Equals( plugIn.Name, StringComparison.OrdinalIgnoreCase ) ) == 0 )
                {
                    mappings.Add( new RepositoryUserMapDTO
                    {
                        RepositoryType = plugIn.Name,
                        Username = User.Identity.Name
                    } );
                }
            }

            mappings.Sort( new RepositoryUserMapDTOComparer() );

            // A repository is left out once any mapping names it by Id.
            return Json( repositories.Where( x => mappings.Count( m => m.Repository != null && m.Repository.Id == x.Id ) == 0 ).ToArray() );
        }

        [HttpPost]
        [Authorize]
        public ActionResult Mapping( Guid id, string repositoryType = null )
        {
            var mapping = new RepositoryUserMapDTO();
            try
            {
                // Looked up by mapping id alone; repositoryType takes no part in it.
                With<IRepositoryService>( x => mapping = x.GetRepositoryUserMapById( id ) );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e ) );
            }

            return Json( mapping );
        }

        /// <summary>
        /// Saves the mapping.
        /// </summary>
        /// <param name="mapping">The mapping.</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult SaveMapping( RepositoryUserMapDTO mapping )
        {
            try
            {
                With<IRepositoryService>( x =>
                {
                    // A Guid.Empty id marks a mapping that has not been stored yet, so it is
                    // added; any other id updates the stored mapping.
                    mapping =
                        ( mapping.Id == Guid.Empty ) ? x.AddRepositoryUserMap( mapping ) : x.UpdateRepositoryUserMap( mapping );
                } );
            }
            catch ( Exception e )
            {
                AjaxError ajaxError = HandleAjaxException( e );
                return Json( ajaxError );
            }

            return Json( mapping );
        }

        [HttpPost]
        public ActionResult DeleteMapping( Guid id )
        {
            var mapping = new RepositoryUserMapDTO();
            try
            {
                // The response is the DTO that DeleteRepositoryUserMap returns.
                With<IRepositoryService>( x => mapping = x.DeleteRepositoryUserMap( id ) );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e ) );
            }

            return Json( mapping );
        }

        /// <summary>
        /// A new policy is built on every call because the absolute expiry is counted from now; a
        /// shared instance would keep one fixed time that soon lies in the past.
        /// </summary>
        private static CacheItemPolicy ServerPropSortBranchesByLastCommitDateCIP()
        {
            return new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds( 10 ) };
        }

        /// <summary>
        /// Reads a server property that sets the branch sort order, caching it for ten seconds so
        /// that most calls skip the core service.
        /// </summary>
        private bool GetSortBranchesByLastCommitDateProperty()
        {
            var sortByLastCommitDate = false;

            // Avoid hitting the database every time
            const string ServerProperty = "Server.BranchMappingsDialog.SortBranchesByDescendingLastCommitDate";
            // A missing or non-bool entry gives null through the as-cast, so the property is
            // loaded below.
            var cachedValue = MemoryCache.Default.Get( ServerProperty ) as bool?;
            if ( cachedValue == null )
            {
                // double-checked locking, only one thread at a
                // time should read from and write to the cache
                lock ( _sortBranchesByLastCommitDateServerPropLock )
                {
                    // Checked again under the lock because another thread may have filled the
                    // cache while this one waited.
                    cachedValue = MemoryCache.Default.Get( ServerProperty ) as bool?;
                    if ( cachedValue == null )
                    {
                        Continua.Shared.PropertyCollectors.DTO.PropertyDTO serverProperty = null;
                        With<ICoreService>( x => serverProperty = x.GetServerPropertyByName( "Server.BranchMappingsDialog", "SortBranchesByDescendingLastCommitDate" ) );
                        // When the property does not exist, nothing is cached, so every later call
                        // queries the service again and the method returns false.
                        if ( serverProperty != null )
                        {
                            // A value that does not parse as a bool gives false, and that false is
                            // still cached.
                            bool.TryParse( serverProperty.Value, out sortByLastCommitDate );
                            MemoryCache.Default.Set( ServerProperty, sortByLastCommitDate, ServerPropSortBranchesByLastCommitDateCIP() );
                        }
                    }
                    else
                    {
                        sortByLastCommitDate = cachedValue.Value;
                    }
                }
            }
            else
            {
                sortByLastCommitDate = cachedValue.Value;
            }

            return sortByLastCommitDate;
        }

        /// <summary>
        /// Returns one page of a repository's branches, filtered by path, for a select list, as id
        /// (path) and text (display name) with the total count.
        /// </summary>
        [HttpPost]
        public ActionResult Branches( Guid repositoryId, string query, int page, int numberPerPage )
        {
            try
            {
                // Use cached data for the branch names
                var searchResultsCacheKey = string.Format( "{0}-Repo:{1}", "branchSearchResults", repositoryId );
                var allBranches = MemoryCache.Default.Get( searchResultsCacheKey ) as List<RepositoryBranchDTO>;
                if ( allBranches == null )
                {
                    // double-checked locking, only one thread at a
                    // time should read from and write to the cache
                    lock ( _branchSearchResultsCacheLock )
                    {
                        allBranches = MemoryCache.Default.Get( searchResultsCacheKey ) as List<RepositoryBranchDTO>;
                        if ( allBranches == null )
                        {
                            var allBranchesUnsorted = new List<RepositoryBranchDTO>();

                            // A cache miss fetches every branch of the repository; later searches
                            // within the sliding window only filter this list.
                            With<IRepositoryService>( x => allBranchesUnsorted = x.GetBranchesForRepository( repositoryId ).ToList() );

                            if ( allBranchesUnsorted == null )
                                allBranchesUnsorted = new List<RepositoryBranchDTO>();

                            // Newest last commit first, with ties ordered by display name;
                            // otherwise by display name alone. NaturalComparer is the comparer
                            // used for names in both orders.
                            bool sortByLastCommitDate = GetSortBranchesByLastCommitDateProperty();
                            NaturalComparer _naturalStringComparer = new NaturalComparer();
                            allBranches =
                                sortByLastCommitDate
                                    ? allBranchesUnsorted.OrderByDescending( x => x.LastCommitDate ).ThenBy( x => x.DisplayName, _naturalStringComparer ).ToList()
                                    : allBranchesUnsorted.OrderBy( x => x.DisplayName, _naturalStringComparer ).ToList();
                            // The cached list is shared by concurrent requests, which only read
                            // it; filtering below builds new lists.
                            MemoryCache.Default.Set( searchResultsCacheKey, allBranches, _branchSearchResultsCIP );
                        }
                    }
                }

                // The query is matched anywhere in the branch path, ignoring case, although the
                // results show the display name.
                var filteredBranches = string.IsNullOrEmpty( query ) ? allBranches.ToList() : allBranches.Where( x => x.Path.IndexOf( query, StringComparison.OrdinalIgnoreCase ) >= 0 ).ToList();
                var branchCount = filteredBranches.Count();

                // Pages start at 1: page 3 with 10 per page skips 20 and returns items 21 to 30.
                // Skip treats a negative count as zero, so page 0 returns the first page.
                var skipAmount = ( page - 1 ) * numberPerPage; // which item should the list start at?

                // now that we have skipped any before subsequent to the skip amount that we need
                var searchResults = new
                {
                    Results = filteredBranches.Skip( skipAmount )
                                    .Take( numberPerPage )
                                    .Select( x => 
                                        new 
                                        { 
                                            id = x.Path, 
                                            text = x.DisplayName 
                                        } ),
                    TotalCount = branchCount
                };

                return Json( searchResults );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e, true ) );
            }
        }

        /// <summary>
        /// Rebuilt per call for the same reason as the branch sort policy: the absolute expiry is
        /// ten seconds from now.
        /// </summary>
        private static CacheItemPolicy ServerPropSortTagsByModifiedDateCIP()
        {
            return new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds( 10 ) };
        }

        /// <summary>
        /// Same double-checked cache as the branch sort property, under its own key and lock,
        /// deciding whether tags come newest modified first.
        /// </summary>
        private bool GetSortTagsByModifiedDateProperty()
        {
            var sortByModifiedDate = false;

            // Avoid hitting the database every time
            const string ServerProperty = "Server.QueueOptionsDialog.SortTagsByDescendingModifiedDate";
            var cachedValue = MemoryCache.Default.Get( ServerProperty ) as bool?;
            if ( cachedValue == null )
            {
                // double-checked locking, only one thread at a
                // time should read from and write to the cache
                lock ( _sortTagsByModifiedDateServerPropLock )
                {
                    cachedValue = MemoryCache.Default.Get( ServerProperty ) as bool?;
                    if ( cachedValue == null )
                    {
                        Continua.Shared.PropertyCollectors.DTO.PropertyDTO serverProperty = null;
                        With<ICoreService>( x => serverProperty = x.GetServerPropertyByName( "Server.QueueOptionsDialog", "SortTagsByDescendingModifiedDate" ) );
                        if ( serverProperty != null )
                        {
                            // A non-bool value is cached as false; a missing property is not
                            // cached, so it is requested again on each call.
                            bool.TryParse( serverProperty.Value, out sortByModifiedDate );
                            MemoryCache.Default.Set( ServerProperty, sortByModifiedDate, ServerPropSortTagsByModifiedDateCIP() );
                        }
                    }
                    else
                    {
                        sortByModifiedDate = cachedValue.Value;
                    }
                }
            }
            else
            {
                sortByModifiedDate = cachedValue.Value;
            }

            return sortByModifiedDate;
        }

        [HttpPost]
        public ActionResult Tags( Guid repositoryId, string query, int page, int numberPerPage )
        {
            try
            {
                // Use cached data for the tags
                var searchResultsCacheKey = string.Format( "{0}-Repo:{1}", "tagSearchResults", repositoryId );
                var allTags = MemoryCache.Default.Get( searchResultsCacheKey ) as List<string>;
                if ( allTags == null )
                {
                    // double-checked locking, only one thread at a
                    // time should read from and write to the cache
                    lock ( _tagSearchResultsCacheLock )
                    {
                        allTags = MemoryCache.Default.Get( searchResultsCacheKey ) as List<string>;
                        if ( allTags == null )
                        {
                            var sortTagsByModifiedDate = GetSortTagsByModifiedDateProperty();
                            // Sorting is left to the service, which receives the flag; the list is
                            // cached in the order returned.
                            With<IRepositoryService>( x => allTags = x.GetTagsForRepository( repositoryId, sortTagsByModifiedDate ).ToList() );
                            MemoryCache.Default.Set( searchResultsCacheKey, allTags, _tagSearchResultsCIP );
                        }
                    }
                }

                // Unlike branch search, this match is case-sensitive; an empty or null query keeps
                // every tag.
                var filteredTags = allTags.Where( x => string.IsNullOrEmpty( query ) || x.Contains( query ) ).ToList();
                var tagCount = filteredTags.Count();

                var skipAmount = ( page - 1 ) * numberPerPage; // which item should the list start at?

                // now that we have skipped any before subsequent to the skip amount that we need
                var searchResults = new
                {
                    Results = filteredTags.Skip( skipAmount )
                                    .Take( numberPerPage )
                                    .Select( t => new { id = t, text = t } ),
                    TotalCount = tagCount
                };

                return Json( searchResults );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e, true ) );
            }
        }

        /// <summary>
        /// Returns one page of commits whose revision starts with the query or whose comment
        /// contains it, with a truncated, highlighted comment and the full comment.
        /// </summary>
        [HttpPost]
        public ActionResult Revisions( Guid repositoryId, string query, int page, int numberPerPage )
        {
            try
            {
                // An empty query is rejected with a fault that the catch below turns into an AJAX
                // error, so each cache key always has a first character.
                if ( String.IsNullOrWhiteSpace( query ) )
                    throw new ValidationException( "query is empty or white-space" ).AsFault();
                var trimmedQuery = query.Trim();
                // Only the first character of the trimmed query goes to the service and into the
                // cache key, so "a1" and "a1f" share one list fetched for "a"; the full query is
                // applied in memory below.
                var querystart = trimmedQuery.Substring( 0, 1 );

                // Use cached data for the commits
                var searchResultsCacheKey = string.Format( "{0}-Repo:{1}-Querystart:{2}", "commitSearchResults", repositoryId, querystart );
                var allCommits = MemoryCache.Default.Get( searchResultsCacheKey ) as List<ChangesetQueryInfoDTO>;
                if ( allCommits == null )
                {
                    // double-checked locking, only one thread at a
                    // time should read from and write to the cache
                    lock ( _commitSearchResultsCacheLock )
                    {
                        allCommits = MemoryCache.Default.Get( searchResultsCacheKey ) as List<ChangesetQueryInfoDTO>;
                        if ( allCommits == null )
                        {
                            With<IRepositoryService>( x => allCommits = x.GetCommitsForRepository( repositoryId, querystart ).ToList() );
                            MemoryCache.Default.Set( searchResultsCacheKey, allCommits, _commitSearchResultsCIP );
                        }
                    }
                }

                // The revision must start with the query, ignoring case, while the comment only
                // has to contain it anywhere.
                var filteredCommits = allCommits.Where( x => x.Revision.StartsWith( trimmedQuery, StringComparison.OrdinalIgnoreCase ) || x.Comment.IndexOf( trimmedQuery, StringComparison.OrdinalIgnoreCase ) >= 0 ).ToList();
                var commitCount = filteredCommits.Count();

                var skipAmount = ( page - 1 ) * numberPerPage; // which item should the list start at?

                // now that we have skipped any before subsequent to the skip amount that we need
                var searchResults = new
                {
                    Results = filteredCommits.Skip( skipAmount )
                                    .Take( numberPerPage )
                                    .Select(
                                        c =>
                                        {
                                            var Revision = c.Revision;
                                            // Truncation uses the trimmed query to pick the
                                            // 40-character window, and the highlight wraps the
                                            // trimmed query text in mark tags. The ?. keeps a null
                                            // truncation result from throwing; Comment is then null.
                                            var Comment = c.Comment.RemoveHtmlXss().TruncateToText( trimmedQuery, 40 )?.Replace( trimmedQuery, "<mark>" + trimmedQuery + "</mark>", StringComparison.OrdinalIgnoreCase );
                                            // The full comment has HTML stripped by the same
                                            // RemoveHtmlXss call but is not truncated or marked.
                                            var FullComment = c.Comment.RemoveHtmlXss();
                                            return new { 
                                                id = Revision, 
                                                text = Comment, 
                                                fulltext = FullComment };
                                        } 
                            ),
                    TotalCount = commitCount
                };

                return Json( searchResults );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e, true ) );
            }
        }

        /// <summary>
        /// Looks up the display name the service gives for a branch path.
        /// </summary>
        [HttpPost]
        public ActionResult BranchDisplayName( Guid repositoryId, string branchPath )
        {
            string branchDisplayName;
            try
            {
                // Seeded with the path so the variable is assigned before the lambda runs.
                branchDisplayName = branchPath;
                With<IRepositoryService>( x => branchDisplayName = x.GetRepositoryBranchDisplayName( repositoryId, branchPath ) );
                return Json( branchDisplayName );
            }
            catch ( Exception e )
            {
                return Json( HandleAjaxException( e, true ) );
            }
        }

        [HttpPost]
        public ActionResult GetQuerySuggestions( string current )
        {
            IEnumerable<Suggestion> suggestions = new Suggestion[ 0 ];
            try
            {
                // No values are given for the first three parameters; only the current text is
                // passed.
                With<IRepositoryService>( x => suggestions = x.GetQuerySuggestions( null, null, null, current ) );
            }
            catch ( Exception )
            {
                suggestions = new Suggestion[ 0 ];
            }
            return Json( suggestions.ToArray() );
        }
        #endregion

        /// <summary>
        /// Orders mappings with nulls first, then type-level mappings (Repository null) by
        /// RepositoryType, then repository-specific mappings by repository name. For example, type
        /// mappings "Git" and "Mercurial" come before a mapping for a repository named "Alpha".
        /// </summary>
        private class RepositoryUserMapDTOComparer : IComparer<RepositoryUserMapDTO>
        {
            public int Compare( RepositoryUserMapDTO x, RepositoryUserMapDTO y )
            {
                // Two nulls compare equal; a null sorts before any mapping.
                if ( x == null )
                    return y == null ? 0 : -1;

                if ( y == null )
                    return 1;

                if ( x.Repository == null )
                    return y.Repository == null ? x.RepositoryType.CompareTo( y.RepositoryType ) : -1;

                if ( y.Repository == null )
                    return 1;

                // Both mappings name a repository here, so the order is by repository name, also
                // culture-sensitive.
                return x.Repository.Name.CompareTo( y.Repository.Name );
            }
        }
    }
}
