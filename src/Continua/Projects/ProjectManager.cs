/*
 * Looks up, lists, creates, updates, archives and deletes projects through the session's database,
 * with the authorization manager checked before each change and, where asked, filtering reads.
 * Slug and name lookups go through FindBySlug or FindByName, which skip archived projects and
 * compare without case. The result then passes through EnsureFound, which throws, or Permitted,
 * which returns null, to apply the permission check. Create and Update run EnsureUnique before
 * ValidateOrThrow and only then save. Create also grants an ACL entry and clears the permissions
 * cache after saving, while TryDelete queues its deletions and leaves saving to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.ActivityStream;
using Continua.Common.Membership;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Core.EntityValidation;
using Continua.Membership;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using Continua.Variables;

namespace Continua.Projects
{
    /// <summary>
    /// Projects on core_project. Lookups by slug or name and the lists leave archived projects out;
    /// a lookup by id finds them too. A check of permissions without named permissions checks
    /// Projects.View.
    /// </summary>
    internal class ProjectManager : IProjectManager
    {
        /// <summary>
        /// The fallback when a check names no permissions, and the only permission EnsureFound ever
        /// demands.
        /// </summary>
        private const string ViewPermission = "Projects.View";

        private readonly ISession _session;
        private readonly IAuthorizationManager _authorizationManager;
        private readonly IAclManager _aclManager;
        private readonly IVariableNamespaceManager _variableNamespaceManager;

        public ProjectManager(ISession session, IAuthorizationManager authorizationManager, IAclManager aclManager,
            IVariableNamespaceManager variableNamespaceManager)
        {
            _session = session;
            _authorizationManager = authorizationManager;
            _aclManager = aclManager;
            _variableNamespaceManager = variableNamespaceManager;
        }

        public Project GetProjectById(Guid id, bool checkPermission = true)
        {
            // Unlike the slug and name lookups, a lookup by id also finds archived projects; a
            // missing id becomes a ResourceNotFoundException.
            return EnsureFound(_session.Database.Get<Project>(id), "id", id, checkPermission);
        }

        public Project GetProjectBySlug(string slug, bool checkPermission = true)
        {
            // A null or empty slug makes FindBySlug return null without querying, so this throws
            // not-found.
            return EnsureFound(FindBySlug(slug), "slug", slug, checkPermission);
        }

        public Project GetProjectByName(string name, bool checkPermission = true)
        {
            return EnsureFound(FindByName(name), "name", name, checkPermission);
        }

        public bool TryGetProjectById(Guid id, out Project project, bool checkPermission = true)
        {
            // The Try forms give the same null and false for "not found" and "not permitted", so
            // callers cannot tell the two apart.
            project = Permitted(_session.Database.Get<Project>(id), checkPermission);
            return project != null;
        }

        public bool TryGetProjectBySlug(string slug, out Project project, bool checkPermission = true, params string[] permissions)
        {
            // The permissions are only consulted when checkPermission is true; an empty list falls
            // back to Projects.View.
            project = Permitted(FindBySlug(slug), checkPermission, permissions);
            return project != null;
        }

        public bool TryGetProjectByName(string name, out Project project, bool checkPermission = true, params string[] permissions)
        {
            project = Permitted(FindByName(name), checkPermission, permissions);
            return project != null;
        }

        public Guid GetProjectIdBySlug(string slug)
        {
            // Stays Guid.Empty when the slug is unknown, because TryGetProjectIdBySlug only
            // assigns the ref on success.
            var projectId = Guid.Empty;
            if (!TryGetProjectIdBySlug(slug, ref projectId))
                throw new ResourceNotFoundException("project", "slug", slug);
            return projectId;
        }

        public bool TryGetProjectIdBySlug(string slug, ref Guid projectId)
        {
            // No permission check here: the id of any project that isn't archived is resolved,
            // whoever the user is.
            var project = FindBySlug(slug);
            if (project == null)
                return false;
            projectId = project.Id;
            return true;
        }

        public IList<Project> GetProjectList(bool includeArchived = false, params string[] permissions)
        {
            // The archive filter and the name order run in the query; the permission filter then
            // runs in memory over the listed projects, with one authorization call per project.
            var projects = _session.Database.Query<Project>().Where(p => includeArchived || !p.Archived).OrderBy(p => p.Name).ToList();
            return projects.Where(p => HasPermissions(p, permissions)).ToList();
        }

        public IList<Project> GetProjects()
        {
            // Unlike GetProjectList, this returns every project that isn't archived, with no
            // permission check.
            return GetAllNotArchivedProjects();
        }

        public IPageableEnumeration<Project> GetProjects(Paging paging, bool checkPermission, params string[] permissions)
        {
            // Archived projects are always left out here; the filter is a case-insensitive
            // substring of the name, so "web" matches "MyWebApp".
            var query = _session.Database.Query<Project>().Where(p => !p.Archived);
            if (!string.IsNullOrWhiteSpace(paging.Filter))
            {
                var filter = paging.Filter.ToLower();
                query = query.Where(p => p.Name.ToLower().Contains(filter));
            }
            // A non-blank Sort is passed as a string to an OrderBy extension; a blank one falls
            // back to name order.
            query = string.IsNullOrWhiteSpace(paging.Sort) ? query.OrderBy(p => p.Name) : query.OrderBy(paging.Sort);

            // The list is materialized before the permission filter, and paging comes after it, so
            // page counts cover only the projects the user may see.
            var projects = query.ToList();
            return (checkPermission ? projects.Where(p => HasPermissions(p, permissions)) : projects).Paged(paging);
        }

        public IList<Project> GetAllNotArchivedProjects()
        {
            return _session.Database.Query<Project>().Where(p => !p.Archived).OrderBy(p => p.Name).ToList();
        }

        public int GetProjectCount(bool includeArchived)
        {
            // Goes through GetProjectList with no permissions, so it counts only the projects the
            // user may view (Projects.View), not every row.
            return GetProjectList(includeArchived).Count;
        }

        /// <summary>
        /// A new project below the application namespace, its slug made from the name when none is
        /// given. A creator without the administrator permission on the new project is given it, so
        /// that the project can be seen and set up by whoever made it.
        /// </summary>
        public Project Create(string name, string description, string slug, int? nextBuildNumber, string versionFormat, bool decrementBuildNumberOnDiscard,
            int dailyBuildNumberResetNumber, IEnumerable<Variable> variables)
        {
            // Checked without a project, since none exists yet to check against.
            _authorizationManager.EnsureHasAllPermissions("Projects.Create");

            // A blank slug is made from the name, and a null name leaves the slug null; a missing
            // next build number starts at 1.
            var project = new Project(name, _variableNamespaceManager.GetApplicationNamespace())
            {
                Description = description,
                Slug = string.IsNullOrWhiteSpace(slug) ? name?.Slugify() : slug,
                NextBuildNumber = nextBuildNumber ?? 1,
                VersionFormat = versionFormat,
                DecrementBuildNumberOnDiscard = decrementBuildNumberOnDiscard,
                DailyBuildNumberResetNumber = dailyBuildNumberResetNumber
            };
            // A null variables argument counts as none; each variable's fields are added to the
            // project's collection rather than the Variable object itself.
            foreach (var variable in variables ?? Enumerable.Empty<Variable>())
                project.Variables.Add(variable.Name, variable.Description, variable.Value, variable.ElementType, variable.MaskValue,
                    variable.AvailableAsEnvironmentVariable, variable.Constant, variable.ExpandExpressions);

            // Both checks throw before Insert, so nothing is written for a clashing or invalid
            // project.
            EnsureUnique(project);
            project.ValidateOrThrow();

            _session.Database.Insert(project);
            // Checked against the inserted but unsaved project; the ACL entry grants only
            // Projects.Administrator, with no roles.
            if (!_authorizationManager.HasAllPermissions(project, "Projects.Administrator"))
                _aclManager.CreateOrUpdateACLEntry(_session.CurrentUser, project,
                    new[] { new PermissionAssignment("Projects.Administrator", AssignmentType.Allow) }, new Role[0], false, false);
            _session.Database.SaveChanges();
            // Cleared after saving, so later permission checks are computed again and take in the
            // new entry.
            _aclManager.ClearPermissionsCache();
            return project;
        }

        /// <summary>
        /// Name, description and slug from the DTO; the build numbering only when the DTO sets a
        /// version (a missing or negative one leaves it as it is).
        /// </summary>
        public void Update(Project project, ProjectDTO projectDTO)
        {
            // Needs Projects.Edit on this particular project.
            _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");

            // The name and description are always overwritten, even with nulls from the DTO; the
            // slug changes only when the DTO gives a non-blank one.
            project.Name = projectDTO.Name;
            project.Description = projectDTO.Description;
            if (!string.IsNullOrWhiteSpace(projectDTO.Slug))
                project.Slug = projectDTO.Slug;
            // For example, Version 5 sets NextBuildNumber to 5 and copies the three other
            // numbering fields; Version 0 counts too, while a null or -1 leaves all four as they
            // were.
            if (projectDTO.Version.HasValue && projectDTO.Version >= 0)
            {
                project.NextBuildNumber = projectDTO.Version;
                project.VersionFormat = projectDTO.VersionFormat;
                project.DecrementBuildNumberOnDiscard = projectDTO.DecrementBuildNumberOnDiscard;
                project.DailyBuildNumberResetNumber = projectDTO.DailyBuildNumberResetNumber;
            }

            // A name or slug clash, or an invalid project, throws here before SaveChanges.
            EnsureUnique(project);
            project.ValidateOrThrow();

            _session.Database.SaveChanges();
        }

        public void Archive(Project project)
        {
            _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");

            // An archived project drops out of slug and name lookups, the lists and the uniqueness
            // check, but GetProjectById still finds it.
            project.Archived = true;
            _session.Database.SaveChanges();
        }

        /// <summary>
        /// Only a project without configurations and repositories is deleted, with its access
        /// control list and the activity recorded for it; the caller saves the changes.
        /// </summary>
        public bool TryDelete(Project project)
        {
            _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");

            var database = _session.Database;
            // A single configuration or repository on the project blocks deletion, and false is
            // returned before anything is deleted.
            if (database.Query<Modules.Builds.Configuration>(false).Any(c => c.Project.Id == project.Id) ||
                database.Query<Modules.Builds.Repositories.Repository>(false).Any(r => r.Project.Id == project.Id))
                return false;

            // ToList materializes the activities before any of them is deleted, so the query isn't
            // enumerated while rows are being removed.
            foreach (var activity in database.Query<Activity>(false).Where(a => a.ProjectId == project.Id).ToList())
                database.Delete(activity);
            // A project may have no ACL; it is only deleted when one is found.
            var acl = _aclManager.GetAclForSecurableById(project.Id);
            if (acl != null)
                database.Delete(acl);
            // All three deletions are only queued, because nothing here calls SaveChanges; they
            // take effect when the caller saves.
            database.Delete(project);
            return true;
        }

        private Project FindBySlug(string slug)
        {
            // Null or empty input returns null without a query; a whitespace-only slug is still
            // queried.
            if (string.IsNullOrEmpty(slug))
                return null;
            var lowerSlug = slug.ToLower();
            // Case-insensitive, so "My-App" finds a stored "my-app"; an archived project with that
            // slug is skipped.
            return _session.Database.Query<Project>().FirstOrDefault(p => !p.Archived && p.Slug.ToLower() == lowerSlug);
        }

        private Project FindByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            var lowerName = name.ToLower();
            return _session.Database.Query<Project>().FirstOrDefault(p => !p.Archived && p.Name.ToLower() == lowerName);
        }

        private bool HasPermissions(Project project, string[] permissions)
        {
            // With null or no permissions, only Projects.View is checked; otherwise the user must
            // hold every one listed.
            return _authorizationManager.HasAllPermissions(project, permissions == null || permissions.Length == 0 ? new[] { ViewPermission } : permissions);
        }

        private Project Permitted(Project project, bool checkPermission, string[] permissions = null)
        {
            // Null when the project is missing or fails the check; with checkPermission false, any
            // project that was found passes.
            return project != null && (!checkPermission || HasPermissions(project, permissions)) ? project : null;
        }

        private Project EnsureFound(Project project, string key, object value, bool checkPermission)
        {
            if (project == null)
                throw new ResourceNotFoundException("project", key, value);
            // Only Projects.View is checked here, because the Get methods take no permission list.
            if (checkPermission)
                _authorizationManager.EnsureHasAllPermissions(project, ViewPermission);
            return project;
        }

        /// <summary>
        /// No two projects in use share a name or a slug (ignoring case).
        /// </summary>
        private void EnsureUnique(Project project)
        {
            // A null name or slug gives a null lower-case value, which then matches no other
            // project's name or slug.
            var lowerName = project.Name?.ToLower();
            var lowerSlug = project.Slug?.ToLower();
            // The project's own row is excluded so that an update which keeps its name doesn't
            // clash with itself. Archived projects don't count, so a new project may reuse an
            // archived project's name or slug.
            var clashes = _session.Database.Query<Project>(false)
                .Where(p => !p.Archived && p.Id != project.Id && (p.Name.ToLower() == lowerName || p.Slug.ToLower() == lowerSlug)).ToList();
            // A name clash is reported first, even when the same project also shares the slug; any
            // clash left over must be a slug.
            if (clashes.Any(p => p.Name.ToLower() == lowerName))
                throw new ValidationException($"A project with the name '{project.Name}' already exists.");
            if (clashes.Any())
                throw new ValidationException($"A project with the slug '{project.Slug}' already exists.");
        }
    }
}
