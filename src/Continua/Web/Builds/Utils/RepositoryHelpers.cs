using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Utils
{
    /// <summary>
    /// Repository and changeset data made ready for the pages.
    /// </summary>
    public static class RepositoryHelpers
    {
        /// <summary>
        /// Turns the issue ids in each changeset comment into links to the issue tracker, as the
        /// build notifications do.
        /// </summary>
        public static void ChangesetCommentLinks(IEnumerable<ChangesetDTO> changesets)
        {
            foreach (var changeset in changesets)
            {
                ChangesetCommentLinks(changeset);
            }
        }

        public static void ChangesetCommentLinks(ChangesetDTO changeset)
        {
            if (changeset.IssueConnector == null || changeset.Issues == null || changeset.Issues.Count == 0 || changeset.PlaceholdersAndValues == null)
            {
                return;
            }

            var placeholders = changeset.PlaceholdersAndValues;
            foreach (var issue in changeset.Issues)
            {
                placeholders["id"] = issue.Name;
                issue.IssueURL = IssueRegex.GenerateLinks(changeset.IssueConnector.ServerURL, placeholders, issue.Params);
            }

            changeset.Comment = IssueRegex.ReplaceIssueLinksInChangesetCommentHtml(changeset);
        }

        /// <summary>
        /// The disabled periods arrive from the page in the user's time and are stored in UTC.
        /// </summary>
        public static void DisabledTimesToUTCTime(RepositoryDTO repository, TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            if (repository?.DisabledTimes == null)
            {
                return;
            }

            foreach (var disabledTime in repository.DisabledTimes)
            {
                disabledTime.FromTime = timeZoneOffsetInfo.ToUtcTime(disabledTime.FromTime);
                disabledTime.ToTime = timeZoneOffsetInfo.ToUtcTime(disabledTime.ToTime);
            }
        }

        public static void DisabledTimesToClientTime(RepositoryDTO repository, TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            if (repository?.DisabledTimes == null)
            {
                return;
            }

            foreach (var disabledTime in repository.DisabledTimes)
            {
                disabledTime.FromTime = timeZoneOffsetInfo.ToClientTime(disabledTime.FromTime);
                disabledTime.ToTime = timeZoneOffsetInfo.ToClientTime(disabledTime.ToTime);
            }
        }
    }
}
