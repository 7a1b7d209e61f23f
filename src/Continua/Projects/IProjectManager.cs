using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Shared;
using Continua.Shared.Variables;

namespace Continua.Projects
{
    /// <summary>
    /// Finds, creates and changes projects. With checkPermission, only projects the session's user
    /// may view (or has the given permissions on) are returned.
    /// </summary>
    public interface IProjectManager
    {
        Project GetProjectById(Guid id, bool checkPermission = true);

        Project GetProjectBySlug(string slug, bool checkPermission = true);

        Project GetProjectByName(string name, bool checkPermission = true);

        bool TryGetProjectById(Guid id, out Project project, bool checkPermission = true);

        bool TryGetProjectBySlug(string slug, out Project project, bool checkPermission = true, params string[] permissions);

        bool TryGetProjectByName(string name, out Project project, bool checkPermission = true, params string[] permissions);

        Guid GetProjectIdBySlug(string slug);

        bool TryGetProjectIdBySlug(string slug, ref Guid projectId);

        IList<Project> GetProjectList(bool includeArchived = false, params string[] permissions);

        IList<Project> GetProjects();

        IPageableEnumeration<Project> GetProjects(Paging paging, bool checkPermission, params string[] permissions);

        IList<Project> GetAllNotArchivedProjects();

        int GetProjectCount(bool includeArchived);

        Project Create(string name, string description, string slug, int? nextBuildNumber, string versionFormat, bool decrementBuildNumberOnDiscard,
            int dailyBuildNumberResetNumber, IEnumerable<Variable> variables);

        void Update(Project project, ProjectDTO projectDTO);

        void Archive(Project project);

        /// <summary>
        /// Deletes a project that has nothing depending on it; false when it cannot be deleted.
        /// </summary>
        bool TryDelete(Project project);
    }
}
