/*
 * Read-only project identity made of a Guid id, a name and a slug.
 */
using System;

namespace Continua.Modules.Builds.API.Common
{
    public interface IProjectInfo
    {
        Guid Id { get; }
        string Name { get; }
        string Slug { get; }
    }
}
