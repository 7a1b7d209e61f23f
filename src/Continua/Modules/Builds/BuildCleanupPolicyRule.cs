using Continua.Modules.Builds.Common;
using System;
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds
{
	/// <summary>
	/// Cleanup rule for a polcy
	/// </summary>
	public class BuildCleanupPolicyRule
	{
		/// <summary>
		/// Zero counts and no cleanup flags leave a constructed rule inert until configured;
		/// Enabled starts false.
		/// </summary>
		public BuildCleanupPolicyRule()
		{
			ExpiryType = BuildExpiryType.Days;
			ExpiryCount = 0;
			MinimumBuilds = 0;
			MaximumBuilds = 0;
			Id = Guid.Empty;
			CleanupOptions = CleanupFlags.None;
		}

		public virtual Guid Id { get; set; }

        /// <summary>
        /// Is this rule enabled or not?
        /// </summary>
        public virtual Boolean Enabled { get; set; }
		public virtual Guid? ProjectId { get; set; }
		public virtual Guid? ConfigurationId { get; set; }

		/// <summary>
		/// Expiry Type
		/// </summary>
		public virtual BuildExpiryType ExpiryType { get; set; }

		/// <summary>
		/// Clean up entries older or Build finishing time newer than this number
		/// </summary>
		[Range(0, Int32.MaxValue)]
		public virtual Int32 ExpiryCount { get; set; }

		/// <summary>
		/// Keep at least this number of entries
		/// </summary>
		[Range(0, Int32.MaxValue)]
		public virtual Int32 MinimumBuilds { get; set; }

		/// <summary>
		/// Keep at most this number of entries
		/// </summary>
		[Range(0, Int32.MaxValue)]
		public virtual Int32 MaximumBuilds { get; set; }

		/// <summary>
		/// Last Modified
		/// </summary>
		public virtual DateTime? LastModified { get; set; }

		/// <summary>
		/// Cleanup Options
		/// </summary>
		public virtual CleanupFlags CleanupOptions { get; set; }

		/// <summary>
		/// Overrides the policy rule for this configuration id, if set.
		/// </summary>
		public virtual Guid? OverridesPolicyRuleId { get; set; }

        /// <summary>
        /// Forces this rule to override any other project based policy rule.
        /// </summary>
        public virtual bool OverridesProjectPolicyRule { get; set; }

        /// <summary>
        /// Default enabled rule: remove artifacts of builds older than 90 days, keeping at least 10
        /// and at most 100 builds.
        /// </summary>
        public static BuildCleanupPolicyRule Default()
		{
			return new BuildCleanupPolicyRule
			       {
							ExpiryCount = 90,
							ExpiryType = BuildExpiryType.Days,
							CleanupOptions = CleanupFlags.Artifacts,
							MaximumBuilds = 100,
							MinimumBuilds = 10,
                            Enabled = true,
			       };
		}
	}
}
