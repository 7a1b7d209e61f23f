/*
 * Read-only summary of one build. It ties together the build's project and configuration, who
 * started it and from where, and its changesets and branches. Elapsed is nullable, so callers must
 * handle a build that has no duration value.
 */
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.API.Common
{
    public interface IBuildInfo
    {
        int Id { get; }
        string ShortId { get; }

        IProjectInfo Project { get; }
        IConfigurationInfo Configuration { get; }

        string Version { get; }
        int BuildNumber { get; }
        string StartedBy { get; }
        string StartedFromIPAddress { get; }
        DateTime Started { get; }

        IList<IChangesetInfo> Changesets { get; }
        bool IsFeatureBranchBuild { get; }
        bool UsesDefaultBranch { get; }

        long TimeOnQueue { get; }

        int ChangesetCount { get; }
        int IssueCount { get; }

        bool HasNewChanges { get; }
        IList<IBranchInfo> Branches { get; }
        TimeSpan? Elapsed { get; }
    }
}
