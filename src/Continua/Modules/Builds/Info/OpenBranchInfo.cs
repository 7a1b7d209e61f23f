/*
 * Records whether a branch is open and, optionally, its head revision and UTC committer date. The
 * one-argument constructor leaves HeadRevision null and defaults the date to the minimum SQL date.
 */
using Continua.Shared;
using System;

namespace Continua.Modules.Builds.Info
{

    public class OpenBranchInfo
    {
        public OpenBranchInfo(bool isActive)
        {
            IsActive = isActive;
            UtcCommitterDate = Constants.MinSqlDateTimeUtc;
		}
        public OpenBranchInfo(bool isActive, string headRevision, DateTime utcCommitterDate)
            : this(isActive)
        {
            UtcCommitterDate = utcCommitterDate;
            HeadRevision = headRevision;
		}
        public bool IsActive { get; set; }
        public string HeadRevision { get; set; }
        public DateTime UtcCommitterDate { get; set; }
    }
}
