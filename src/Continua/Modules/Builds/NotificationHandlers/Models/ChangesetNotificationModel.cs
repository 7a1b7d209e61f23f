/*
 * Copies a ChangesetDTO into a notification model by reflection and adds an HTML form of the
 * commit comment.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System.ComponentModel;
using System.Reflection;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class ChangesetNotificationModel : ChangesetDTO
    {
        public ChangesetNotificationModel(ChangesetDTO dto)
        {
            // Each public writable property of ChangesetDTO, declared or inherited, is copied and
            // read-only ones are skipped. CommentHTML is not a ChangesetDTO property, so it stays
            // null until set afterwards.
            foreach (PropertyInfo prop in typeof(ChangesetDTO).GetProperties())
            {
                if (prop.CanWrite)
                {
                    prop.SetValue(this, prop.GetValue(dto, null), null);
                }
            }
        }

        /// <summary>
        /// The comment applied when this changeset was committed in HTML with issue connector links
        /// </summary>
        [Description("The comment applied when this changeset was committed in HTML with issue connector links")]
        public string CommentHTML { get; set; }
    }
}
