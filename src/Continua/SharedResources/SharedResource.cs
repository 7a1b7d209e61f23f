using System;
using System.Collections.Generic;
using Continua.Common.SharedResources;

namespace Continua.SharedResources
{
    /// <summary>
    /// A shared resource (server or agent scoped) whose items builds lock.
    /// </summary>
    public class SharedResource
    {
        public SharedResource()
        {
            Items = new List<SharedResourceItem>();
        }

        public virtual Guid Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Namespace { get; set; }
        public virtual bool ForAgent { get; set; }
        public virtual SharedResourceType Type { get; set; }
        public virtual bool AllowAutomaticLabelCreation { get; set; }
        public virtual bool AllowBuildCompletedTriggersToExceededQuota { get; set; }
        public virtual IList<SharedResourceItem> Items { get; set; }

        /// <summary>
        /// Namespace and name, e.g. "Server.Licences".
        /// </summary>
        public virtual string FullName => string.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name;

        /// <summary>
        /// The full name with whether the resource is held on agents or the server.
        /// </summary>
        public virtual string FullNameWithType => FullName + (ForAgent ? " (Agent)" : " (Server)");

        /// <summary>
        /// Identifies the resource across servers, as the export documents key it.
        /// </summary>
        public virtual string Key => (ForAgent ? "Agent." : "Server.") + FullName;
    }
}
