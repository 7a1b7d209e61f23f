/*
 * Converts between strings and DateTime values in the repository's compact date formats, and maps
 * its history action names onto RepositoryAction.
 */
using System;
using System.Globalization;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.Repositories
{
    public static class SurroundExtensions
    {
        /// <summary>
        /// Requires exactly yyyyMMddHHmmss with no separators, and any other input throws
        /// FormatException. The parsed value is treated as local time and then converted to UTC.
        /// </summary>
        public static DateTime ParseSurroundToUTC(this string value)
        {
            return DateTime.ParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture).ToUniversalTime();
        }

        public static string ToSurroundDateTime(this DateTime dateTime)
        {
            // Unlike ToSurroundCCDateTime, this keeps colons between the hour, minute and second.
            // Neither method converts to UTC first.
            return dateTime.ToString("yyyyMMddHH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string ToSurroundCCDateTime(this DateTime dateTime)
        {
            return dateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public static RepositoryAction AsRepositoryAction(this string value)
        {
            switch (value)
            {
                case "Add":
                case "AddToRepository":
                case "AddToBranch":
                case "AddFromBranch":
                case "Undelete":
                    return RepositoryAction.Added;

                case "Check in":
                case "PromoteFromBranchWithMerge":
                case "PromoteFromBranchWithoutMerge":
                case "Restore":
                case "RollbackFile":
                case "RollbackPromote":
                    return RepositoryAction.Modified;

                case "Delete":
                    return RepositoryAction.Deleted;
            }

            // Matching is exact and case-sensitive, so an unlisted name or a different casing
            // returns the enum's default value.
            return default(RepositoryAction);
        }
    }
}
