/*
 * Records one file touched by a changeset: the working directory of the repository, the folder
 * relative to it, the file name, and optionally the version, action and user. The constructors
 * chain from the fewest details to the most. The path properties join these parts, and Clone
 * copies a file into another changeset.
 */
using System;
using System.IO;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories.Changesets;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// A file changed by a changeset: the repository's working directory, the file's folder
    /// relative to it, and its name.
    /// </summary>
    public class SourceFile : IChangesetFile, ISourceFile
    {
        /// <summary>
        /// Leaves every property at its default value, and only derived types can call it.
        /// </summary>
        protected SourceFile()
        {
        }

        public SourceFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date)
        {
            // The cast uses as, so an IChangeset that is not a Changeset is stored as null and
            // does not throw; the explicit interface setter below does the same.
            Changeset = changeset as Changeset;
            RepositoryPath = repositoryPath;
            RelativePath = relativePath;
            Name = name;
            Date = date;
        }

        public SourceFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date, RepositoryAction action, string actionName)
            : this(changeset, repositoryPath, relativePath, name, date)
        {
            Action = action;
            ActionName = actionName;
        }

        public SourceFile(IChangeset changeset, string repositoryPath, string relativePath, string name, DateTime date, string version, RepositoryAction action, string actionName, string username)
            : this(changeset, repositoryPath, relativePath, name, date, action, actionName)
        {
            Version = version;
            Username = username;
        }

        public virtual Guid Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string RepositoryPath { get; set; }
        public virtual string RelativePath { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual string Version { get; set; }
        public virtual RepositoryAction Action { get; set; }
        public virtual string ActionName { get; set; }
        public virtual string Username { get; set; }
        public virtual Changeset Changeset { get; set; }

        IChangeset IChangesetFile.Changeset
        {
            get { return Changeset; }
            set { Changeset = value as Changeset; }
        }

        /// <summary>
        /// Null parts are joined as empty strings, so a file with no relative folder gives
        /// RepositoryPath joined with Name. Path.Combine drops the earlier parts when a later one
        /// is rooted, so a RelativePath starting with a drive or separator replaces RepositoryPath.
        /// </summary>
        public virtual string FullPath
        {
            get { return Path.Combine(RepositoryPath ?? string.Empty, RelativePath ?? string.Empty, Name ?? string.Empty); }
        }

        /// <summary>
        /// This is the same join as FullPath without the repository directory, for example "src"
        /// and "a.cs" give "src\a.cs", and ToString returns it.
        /// </summary>
        public virtual string RelativePathAndFile
        {
            get { return Path.Combine(RelativePath ?? string.Empty, Name ?? string.Empty); }
        }

        public virtual SourceFile AsSourceFile
        {
            get { return this; }
        }

        /// <summary>
        /// A copy belonging to the given changeset, with no id of its own yet.
        /// </summary>
        public virtual SourceFile Clone(Changeset changeset)
        {
            // MemberwiseClone is a shallow copy, so the strings and the date are shared with the
            // original and only Id and Changeset are set again.
            var clone = (SourceFile)MemberwiseClone();
            // With Guid.Empty as its id, the copy does not carry the identity of the original into
            // the new changeset.
            clone.Id = Guid.Empty;
            clone.Changeset = changeset;
            return clone;
        }

        public override string ToString()
        {
            return RelativePathAndFile;
        }

        public virtual string ToDetailedString()
        {
            return $"SourceFile (Name:'{Name}', RepositoryPath:'{RepositoryPath}', RelativePath:'{RelativePath}', Date:'{Date}', Version:'{Version}', Action:'{Action}', ActionName:'{ActionName}', Username:'{Username}')";
        }
    }
}
