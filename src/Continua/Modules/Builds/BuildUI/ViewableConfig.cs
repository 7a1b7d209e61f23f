/*
 * Holds a build configuration's display data (identity, owning project, enabled state,
 * build-button flags and build counters) and presents it to the membership security model as a
 * configuration securable whose parent is its project.
 */
using System;
using Continua.Core.EntityInterfaces;
using Continua.Membership;

namespace Continua.Modules.Builds.BuildUI
{
    public class ViewableConfig : ISecurable
    {
        public ViewableConfig()
        {
        }

        /// <summary>
        /// Sets only the identity, project and enabled fields; the three button flags stay false
        /// and the counters stay zero until assigned separately.
        /// </summary>
        public ViewableConfig(Guid configId, string configName, bool enabled, Guid configVerId, Guid projectId, string projectName, string slugName)
        {
            Id = configId;
            ConfigurationVersionId = configVerId;
            Enabled = enabled;
            ConfigurationName = configName;
            ProjectId = projectId;
            ProjectName = projectName;
            SlugName = slugName;
        }

        public Guid Id { get; set; }
        public string ConfigurationName { get; set; }
        public bool Enabled { get; set; }
        public bool EnableQuickStartBuildButton { get; set; }
        public bool EnableQueueBuildButton { get; set; }
        public bool EnableRequeueBuildButton { get; set; }
        public Guid ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string SlugName { get; set; }
        public Guid ConfigurationVersionId { get; set; }

        public virtual int Total { get; set; }
        public virtual int Completed { get; set; }
        public virtual int Success { get; set; }
        public virtual int Failure { get; set; }
        public virtual int FailStreak { get; set; }

        public virtual ISecurable ParentSecurable
        {
            // Builds a new project-level securable from ProjectId on every read, so a changed
            // ProjectId takes effect on the next permission lookup.
            get { return new LiteSecurable(ProjectId, SecurableType.Project); }
        }

        public virtual SecurableType GetSecurableType()
        {
            return SecurableType.Configuration;
        }

        public virtual string GetSecurableName()
        {
            return ConfigurationName;
        }
    }
}
