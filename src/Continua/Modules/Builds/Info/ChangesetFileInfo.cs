using System;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IChangesetFileInfo"/>.
    /// </summary>
    public class ChangesetFileInfo
        : IChangesetFileInfo
    {
        /// <summary>
        /// Holds the transfer object itself and reads through it on every access, so a null dto
        /// fails only when a property is read.
        /// </summary>
        public ChangesetFileInfo(SourceFileDTO dto)
        {
            _dto = dto;
        }

        private readonly SourceFileDTO _dto;

        /// <summary>
        /// Source file id.
        /// </summary>
        public Guid Id
        {
            get { return _dto.Id; }
        }

        /// <summary>
        /// Associated changeset id.
        /// </summary>
        public Guid ChangesetId
        {
            get { return _dto.ChangesetId; }
        }

        /// <summary>
        /// Source file name.
        /// </summary>
        public string Name
        {
            get { return _dto.Name; }
        }

        /// <summary>
        /// Source file path as it appears in the repository.
        /// </summary>
        public string RepositoryPath
        {
            get { return _dto.RepositoryPath; }
        }

        /// <summary>
        /// Source file path relative to its root containing folder, including the file name.
        /// </summary>
        public string RelativePath
        {
            get { return _dto.RelativePath; }
        }

        /// <summary>
        /// Date this file was last changed.
        /// </summary>
        public DateTime Date
        {
            get { return _dto.Date; }
        }

        /// <summary>
        /// Source file version.
        /// </summary>
        public string Version
        {
            get { return _dto.Version; }
        }

        /// <summary>
        /// Last changeset action taken on this source file as <see cref="RepositoryAction"/>.
        /// </summary>
        public RepositoryAction Action
        {
            get { return _dto.Action; }
        }

        /// <summary>
        /// Last changeset action taken on this file.
        /// </summary>
        public string ActionName
        {
            get { return _dto.ActionName; }
        }

        /// <summary>
        /// Author of file.
        /// </summary>
        public string UserName
        {
            get { return _dto.UserName; }
        }

        /// <summary>
        /// The parent source file path including its name.
        /// </summary>
        public string RelativePathAndFile
        {
            get { return _dto.RelativePathAndFile; }
        }
    }
}
