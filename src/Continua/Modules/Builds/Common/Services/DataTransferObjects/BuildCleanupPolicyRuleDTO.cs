/*
 * Describes one cleanup rule's scope, expiry period, minimum and maximum build counts, cleanup
 * flags and override links, and adds a day estimate of the expiry plus a factory for default
 * settings.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class BuildCleanupPolicyRuleDTO : Continua.DTO.DataTransferObject
  {
    public BuildCleanupPolicyRuleDTO()
    {
    }

    public BuildCleanupPolicyRuleDTO( Guid id )
    {
      Id = id;
    }

    [DataMember(Order=1)]
    public Guid Id { get; set; }

    [DataMember( Order=2 )]
    public bool Enabled { get; set; }

    [DataMember( Order=3 )]
    public Guid? ProjectId { get; set; }

    [DataMember( Order=4 )]
    public string ProjectSlug { get; set; }

    [DataMember( Order=5 )]
    public Guid? ConfigurationId { get; set; }

    [DataMember( Order=6 )]
    public BuildExpiryType ExpiryType { get; set; }

    [DataMember( Order=7 )]
    public int ExpiryCount { get; set; }

    [DataMember( Order=8 )]
    public int MinimumBuilds { get; set; }

    [DataMember( Order=9 )]
    public int MaximumBuilds { get; set; }

    [DataMember( Order=10 )]
    public CleanupFlags CleanupOptions { get; set; }

    [DataMember( Order=11 )]
    public Guid? OverridesPolicyRuleId { get; set; }

    [DataMember( Order=12 )]
    public bool OverridesProjectPolicyRule { get; set; }
    /// <summary>
    /// Converts ExpiryCount to days by ExpiryType: Days as is, Weeks times 7, Months times the
    /// length of the month before today's local date, so 3 months read in March gives 3 × 29 = 87
    /// in a leap year or 84 otherwise; any other type gives 0. It is not a DataMember, so it is not
    /// sent and is recomputed wherever it is read.
    /// </summary>
    public int ApproxDays
    {
      get
      {
        switch( this.ExpiryType )
        {
          case BuildExpiryType.Days:
            return this.ExpiryCount;

          case BuildExpiryType.Weeks:
            return this.ExpiryCount * 7;

          case BuildExpiryType.Months:
            var date = DateTime.Now.AddMonths( -1 );
            return this.ExpiryCount * DateTime.DaysInMonth( date.Year,  date.Month );

          default:
            return 0;
        }
      }
    }

    /// <summary>
    /// Returns a new enabled rule on each call: 90 days expiry, at least 10 and at most 100 builds,
    /// cleaning OtherFiles; Id stays Guid.Empty.
    /// </summary>
    public static BuildCleanupPolicyRuleDTO Default()
    {
      return new BuildCleanupPolicyRuleDTO()
      {
        ExpiryCount = 90,
        ExpiryType = BuildExpiryType.Days,
        CleanupOptions = CleanupFlags.OtherFiles,
        MaximumBuilds = 100,
        MinimumBuilds = 10,
        Enabled = true
      };
    }
  }
}
