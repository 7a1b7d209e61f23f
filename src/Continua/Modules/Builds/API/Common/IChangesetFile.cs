/*
 * Mutable record of one file within a changeset, holding its path parts, version, action and user.
 * The Changeset property points back to an IChangeset, so a file and its changeset can reference
 * each other.
 */
using Continua.Modules.Builds.Enums;
using System;

namespace Continua.Modules.Builds.API.Common
{
    public interface IChangesetFile
    {
        Guid Id { get; set; }
        string Name { get; set; }
        string RepositoryPath { get; set; }
        string RelativePath { get; set; }
        DateTime Date { get; set; }
        string Version { get; set; }
        RepositoryAction Action { get; set; }
        string ActionName { get; set; }
        string Username { get; set; }
        IChangeset Changeset { get; set; }

        string FullPath { get; }
        string RelativePathAndFile { get; }

        string ToString();
        string ToDetailedString();
    }
}
