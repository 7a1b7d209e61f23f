/*
 * Offers every project that isn't archived as a subscribable source, each mapped to an EntityDTO,
 * and decides whether a triggering id belongs to a subscription of the project type.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Projects;
using Continua.Shared;

namespace Continua.Notification.SourceProviders
{
    /// <summary>
    /// Offers projects as notification sources.
    /// </summary>
    public class ProjectSourceProvider : INotificationSourceProvider
    {
        private const int ProjectSourceType = 1001;

        public string Name => "Project";

        public IList<EntityDTO> GetSources(ISession context)
        {
            var projectManager = context.Resolve<IProjectManager>(true);
            var sources = new List<EntityDTO>();
            foreach (var project in projectManager.GetAllNotArchivedProjects())
            {
                sources.Add(Mapping<Project, EntityDTO>.Map(project));
            }
            return sources;
        }

        public bool IdMatchesSource(Guid triggeringId, Guid sourceId, int sourceType)
        {
            // Both conditions must hold: a subscription with another type code never matches, even
            // when its SourceId equals the triggering id, and a project subscription matches only
            // that one project.
            return sourceType == ProjectSourceType && sourceId == triggeringId;
        }
    }
}
