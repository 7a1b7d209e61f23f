namespace Continua.Modules.Builds
{
    using System;
    using Shared.Messaging;

    /// <summary>
    /// Notice that the name or the variables of a project changed, so that what depends on them,
    /// such as agent compatibility, is worked out again.
    /// </summary>
    public class ProjectNameOrVariablesUpdatedMessage : IMessage
    {
        public ProjectNameOrVariablesUpdatedMessage(Guid? projectId)
        {
            this.ProjectId = projectId;
        }

        public Guid? ProjectId { get; private set; }
    }
}
