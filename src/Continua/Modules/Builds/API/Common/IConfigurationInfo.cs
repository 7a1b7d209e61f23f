/*
 * Read-only configuration identity made of a Guid id, a name and a slug.
 */
using System;

namespace Continua.Modules.Builds.API.Common
{
    public interface IConfigurationInfo
    {
        Guid Id { get; }
        string Name { get; }
        string Slug { get; }
    }
}
