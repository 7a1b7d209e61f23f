/*
 * Holds the settings of a build-expiry rule tied to a project and configuration: an expiry type
 * with its count, lower and upper bounds on kept builds, exemption tags, option flags, and when
 * the rule last ran and at what hour. The constructor leaves every limit at zero with no options,
 * while Default() presets 90 days, 10 to 100 builds and both purging flags.
 */
using Continua.Core.Entities;
using System;
using System.Data.SqlTypes;
using Continua.Modules.Builds.Common;
using Continua.Projects;

namespace Continua.Modules.Builds
{
    public class BuildExpirationPolicy
    {
        #region Constructor

        public BuildExpirationPolicy()
        {
            ExpiryType = BuildExpiryType.Days;
            ExpiryCount = 0;
            MinimumBuilds = 0;
            MaximumBuilds = 0;
            Id = Guid.Empty;
            Options = BuildExpirationOptions.None;
        }

        #endregion

        #region Properties

        public virtual Guid Id { get; set; }
        public virtual Project Project { get; set; }
        public virtual Configuration Configuration { get; set; }

        public virtual BuildExpiryType ExpiryType { get; set; }
        public virtual int ExpiryCount { get; set; }
        public virtual int MinimumBuilds { get; set; }
        public virtual int MaximumBuilds { get; set; }
        public virtual string ExemptionTags { get; set; }

        public virtual DateTime LastExecuted { get; set; }
        public virtual int HourToExecute { get; set; }
        public virtual BuildExpirationOptions Options { get; set; }

        #endregion

        #region Static

        public static BuildExpirationPolicy Default()
        {
            return new BuildExpirationPolicy
            {
                ExpiryCount = 90,
                ExpiryType = BuildExpiryType.Days,
                Options = BuildExpirationOptions.ApplySourcePurging | BuildExpirationOptions.ApplyFileSetPurging,
                MaximumBuilds = 100,
                MinimumBuilds = 10,
                LastExecuted = SqlDateTime.MinValue.Value
            };
        }

        #endregion
    }
}
