using System;
using System.Globalization;
using Continua.Core.EntityInterfaces;

namespace Continua.ActivityStream
{
    /// <summary>
    /// Records activities on core_activity in the session's unit of work; the caller saves the
    /// changes. The project is the securable itself or the nearest project above it; the user is
    /// the session's when it is a stored one.
    /// </summary>
    internal class ActivityStreamManager : IActivityStreamManager
    {
        private readonly ISession _session;

        public ActivityStreamManager(ISession session)
        {
            _session = session;
        }

        public void Record(IEntity entity, ISecurable securable, string action, string message, params object[] args)
        {
            Record(entity, null, securable, action, message, args);
        }

        public void Record(IEntity entity, IEntity parent, ISecurable securable, string action, string message, params object[] args)
        {
            var project = securable ?? entity as ISecurable;
            while (project != null && project.GetSecurableType() != SecurableType.Project)
                project = project.ParentSecurable;

            var user = _session.CurrentUser;
            _session.Database.Insert(new Activity
            {
                EntityId = entity.Id,
                ParentEntityId = parent?.Id,
                Date = DateTime.UtcNow,
                Action = action,
                Message = args == null || args.Length == 0 ? message : string.Format(CultureInfo.CurrentCulture, message, args),
                UserId = user != null && _session.Database.Contains(user) ? user.Id : (Guid?)null,
                ProjectId = project?.Id
            });
        }
    }
}
