/*
 * Read-only view of one repository branch, with its trigger flag and last-change time.
 */
using System;

namespace Continua.Modules.Builds.API.Common
{
    public interface IBranchInfo
    {
        string RepositoryName { get; }
        string Branch { get; }
        bool Triggered { get; }
        DateTime LastChanged { get; }
    }
}
