/*
 * Read-only view of a changeset file. Unlike IChangesetFile, it refers to its changeset only by
 * ChangesetId and holds no object reference.
 */
using Continua.Modules.Builds.Enums;
using System;

namespace Continua.Modules.Builds.API.Common
{
    public interface IChangesetFileInfo
    {
        Guid Id { get; }
        Guid ChangesetId { get; }
        string Name { get; }
        string RepositoryPath { get; }
        string RelativePath { get; }
        DateTime Date { get; }
        string Version { get; }
        RepositoryAction Action { get; }
        string ActionName { get; }
        string UserName { get; }
        string RelativePathAndFile { get; }
    }
}
