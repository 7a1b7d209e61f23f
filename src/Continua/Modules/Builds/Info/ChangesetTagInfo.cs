using System;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IChangesetTagInfo"/>.
    /// </summary>
    public class ChangesetTagInfo
        : IChangesetTagInfo
    {
        /// <summary>
        /// Reads through the kept dto; a null dto fails only on property access.
        /// </summary>
        public ChangesetTagInfo(ChangesetTagDTO dto)
        {
            _dto = dto;
        }

        private readonly ChangesetTagDTO _dto;

        /// <summary>
        /// Changeset tag id.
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
        /// Changeset tag name.
        /// </summary>
        public string Name
        {
            get { return _dto.Name; }
        }

        /// <summary>
        /// Author of tag.
        /// </summary>
        public string TaggerName
        {
            get { return _dto.TaggerName; }
        }

        /// <summary>
        /// Email of tag author.
        /// </summary>
        public string TaggerEmail
        {
            get { return _dto.TaggerEmail; }
        }

        /// <summary>
        /// Date the tag was last changed.
        /// </summary>
        public DateTime Modified
        {
            get { return _dto.Modified; }
        }

        /// <summary>
        /// the message that was associated with when this tag was created
        /// </summary>
        public string Message
        {
            get { return _dto.Message; }
        }
    }
}
