/*
 * Read-only tag details (name, tagger, time and message), tied to a changeset through ChangesetId.
 */
using System;

namespace Continua.Modules.Builds.API.Common
{
    public interface IChangesetTagInfo
    {
        Guid Id { get; }
        Guid ChangesetId { get; }
        string Name { get; }
        string TaggerName { get; }
        string TaggerEmail { get; }
        DateTime Modified { get; }
        string Message { get; }
    }
}
