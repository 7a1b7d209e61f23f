/*
 * Carries a configuration change as a message: the configuration's id, its project's id and the
 * kind of change, plus an enable-state change that is None unless the caller passes one.
 */
namespace Continua.Modules.Builds
{
    using System;
    using Shared.Messaging;

    public class ConfigurationChangedMessage : IMessage
    {
        public ConfigurationChangedMessage(System.Guid id, System.Guid projectId, ChangeType change, EnableChangeType enabledChange = EnableChangeType.None)
        {
            this.Id = id;
            this.ProjectId = projectId;
            this.Change = change;
            this.EnabledChanged = enabledChange;
        }

        /// <summary>
        /// Only Id has a public setter; the other properties are fixed once the constructor runs.
        /// </summary>
        public System.Guid Id { get; set; }

        public System.Guid ProjectId { get; private set; }

        public ChangeType Change { get; private set; }

        public EnableChangeType EnabledChanged { get; private set; }
    }
}
