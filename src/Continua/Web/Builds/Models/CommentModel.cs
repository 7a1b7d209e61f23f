/*
 * Holds one build comment for display, with its post and edit dates as strings and a count of
 * comments. Only CanEdit can change after construction, so the edit right can be decided after the
 * model is built; every other value is fixed by the constructor.
 */
namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// A build comment as the comments tab shows it, with dates in the user's time.
    /// </summary>
    public class CommentModel
    {
        /// <summary>
        /// Arguments are assigned to the properties of the same name, in the same order, so
        /// swapping two string arguments of this long list goes unnoticed at compile time.
        /// </summary>
        public CommentModel(string hash, string userName, string postDate, string postDateSummary, string message, bool canEdit, bool isEdited, int commentCount, string editedBy, string editedDate, string editDateSummary)
        {
            Hash = hash;
            UserName = userName;
            PostDate = postDate;
            PostDateSummary = postDateSummary;
            Message = message;
            CanEdit = canEdit;
            IsEdited = isEdited;
            CommentCount = commentCount;
            EditedBy = editedBy;
            EditedDate = editedDate;
            EditDateSummary = editDateSummary;
        }

        public string Hash { get; }

        public string UserName { get; }

        public string PostDate { get; }

        public string PostDateSummary { get; }

        public string Message { get; }

        public bool CanEdit { get; set; }

        public bool IsEdited { get; }

        public int CommentCount { get; }

        public string EditedBy { get; }

        public string EditedDate { get; }

        public string EditDateSummary { get; }
    }
}
