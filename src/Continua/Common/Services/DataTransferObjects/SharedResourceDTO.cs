/*
 * Describes a shared resource: its items, the configurations that use it, and its quota options.
 * LockUsage builds a readable lock summary from the items' lock counts, and TotalQuota sums item
 * quotas into an int capped at Int32.MaxValue, which TotalQuotaAsText renders. IsAllocated checks
 * whether an agent holds any positive quota. TotalQuota reads per-agent quota entries when an
 * agent id is given and each item's own quota otherwise, while LockUsage passes the same id to the
 * item lock methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Common.SharedResources;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract( Name="SharedResource" )]
    public class SharedResourceDTO : DataTransferObject
    {
        /// <summary>
        /// Both lists start empty, but their setters accept null, which LockUsage, TotalQuota and
        /// IsAllocated treat like an empty Items list.
        /// </summary>
        public SharedResourceDTO()
        {
            Items = new List < SharedResourceItemDTO >();
            Configurations = new List < EntityWithProjectDTO >();
        }

        [DataMember( Order = 1 )]
        public Guid Id { get; set; }

        [DataMember( Order = 2 )]
        public string Namespace { get; set; }

        [DataMember( Order = 3 )]
        public string Name { get; set; }

        [DataMember( Order = 4 )]
        public string Key { get; set; }

        [DataMember( Order = 5 )]
        public SharedResourceType Type { get; set; }

        [DataMember( Order = 6 )]
        public IList< SharedResourceItemDTO > Items { get; set; }

        [DataMember( Order = 7 )]
        public bool ForAgent { get; set; }

        [DataMember( Order = 8 )]
        public IList<EntityWithProjectDTO > Configurations { get; set; }

        [DataMember( Order = 9 )]
        public bool AllowAutomaticLabelCreation { get; set; }

        [DataMember( Order = 10 )]
        public bool AllowBuildCompletedTriggersToExceededQuota { get; set; }

        public string LockUsage( Guid? agentId = null )
        {
            if ( Items == null || Items.Count < 1 )
                return "No locks currently acquired.";
            
            var ltt = string.Empty;
            // Computed once up front; if any item is flagged, the trigger-transfer note is
            // appended to whichever summary follows.
            var anyLocksTransferred = Items.Any( x => x.LocksTransferred );
            
            // A single item is reported without its label: a write lock takes precedence and ends
            // the text, otherwise its read-lock count is described.
            if ( Items.Count == 1 )
            {
                var item = Items.Single();

                if ( item.GetWriteLockAcquired( agentId ) )
                    return "Write lock acquired.";

                var readLocksAcquired = item.GetReadLocksAcquired( agentId );
                if ( readLocksAcquired > 0 )
                {
                    ltt += string.Format( "{0} read lock{1} acquired.", readLocksAcquired, readLocksAcquired > 1 ? "s" : string.Empty );
                    if ( anyLocksTransferred ) 
                    { 
                        ltt += " Some locks transferred by triggers";
                        if ( AllowBuildCompletedTriggersToExceededQuota )
                        { 
                            var quotaSetting = this.TotalQuota( agentId );
                            // For example, 5 read locks against a total quota of 3 append " and
                            // the quota exceeded by 2 read locks"; nothing is added when the locks
                            // are within quota.
                            var exceededLocks = readLocksAcquired - quotaSetting;
                            if ( exceededLocks > 0 ) 
                                ltt += string.Format( " and the quota exceeded by {0} read locks", exceededLocks );
                        }
                    
                        ltt += ".";
                    }

                    return ltt;
                }
                
                
                // One item holding neither kind of lock gives the same text as having no items.
                return "No locks currently acquired.";
            }
            
            
                // With several items, readLocks counts read-locked items while readLocksCount
                // counts the locks across them.
                var readLockedItems = Items.Where( x => x.GetReadLocksAcquired( agentId ) > 0 ).ToList();
                var readLocks = readLockedItems.Count();
                var readLocksCount = readLockedItems.Sum( x => x.GetReadLocksAcquired( agentId ) );
                var writeLocked = Items.Where( x => x.GetWriteLockAcquired( agentId ) );
                var writeLocks = writeLocked.Count();

                if ( writeLocks + readLocksCount < 1 )
                    return "No locks currently acquired.";

                if ( writeLocks > 0 )
                {
                    ltt = string.Format( "{0} write lock{1} acquired on labels ", writeLocks, writeLocks > 1 ? "s" : string.Empty );
            
                    var i = 0;
                    foreach ( var sharedResourceItemDTO in writeLocked )
                    {
                        // Labels are joined with ", " and the last one with " and ", so write
                        // locks on A, B and C give "3 write locks acquired on labels 'A', 'B' and
                        // 'C'."
                        if ( i > 0 && i == writeLocks - 1 ) ltt += " and ";
                        else if ( i > 0 ) ltt += ", ";

                        ltt += "'" + sharedResourceItemDTO.Label + "'";
                        i++;
                    }
                    ltt += ".";

                    if ( anyLocksTransferred ) 
                        ltt += " Some locks transferred by triggers.";
                }




                if ( readLocksCount > 0 )
                {
                    ltt += string.Format( "{0} read lock{1} acquired on label", readLocksCount, readLocksCount > 1 ? "s" : string.Empty );
                    // The plural of "label" follows the number of items, apart from the plural of
                    // "lock"; 3 read locks held as 2 on B and 1 on C give "3 read locks acquired
                    // on labels 'B' (2) and 'C' (1)."
                    if ( readLockedItems.Count > 1 ) ltt += "s";
            
                    var count = 0;
            
                    foreach ( var sharedResourceItemDTO in readLockedItems )
                    {
                        if ( count > 0 && count == readLocks - 1 ) ltt += " and";
                        else if ( count > 0 ) ltt += ",";
                
                        ltt += " '" + sharedResourceItemDTO.Label + "'";
                        if ( readLockedItems.Count > 1 ) ltt += string.Format( " ({0})", sharedResourceItemDTO.GetReadLocksAcquired( agentId ) );
                        count++;
                    }
                    ltt += ".";
                    
                    if ( anyLocksTransferred ) 
                    { 
                        ltt += " Some locks transferred by triggers";
                        if ( AllowBuildCompletedTriggersToExceededQuota )
                        { 
                            var quotaSetting = this.TotalQuota( agentId );
                            var exceededLocks = readLocksCount - quotaSetting;
                            if ( exceededLocks > 0 ) 
                                ltt += string.Format( " and the quota exceeded by {0} read locks", exceededLocks );
                        }
                    
                        ltt += ".";
                    }               
                }
                
                return ltt;
        }

        /// <summary>
        /// With an agent given, each item adds that agent's quota. An item with quotas but none for
        /// this agent adds nothing.
        /// </summary>
        public int TotalQuota( Guid? agentId = null )
        {
            var totalQuota = 0;

            if ( Items != null && Items.Count > 0 )
            {
                if ( agentId.HasValue )
                    totalQuota = (int)Math.Min( Items.Sum( i => i.Quotas.Any() ? (long)i.Quotas.Where( q => q.AgentId == agentId.Value ).Select( q => q.Quota ).FirstOrDefault() : 0 ), Int32.MaxValue );
                else
                    totalQuota = (int)Math.Min( Items.Sum( i => (long)i.Quota ), Int32.MaxValue );
            }
            return totalQuota;
        }

        /// <summary>
        /// An unlimited quota shows as "∞" only when the total reaches Int32.MaxValue.
        /// </summary>
        public string TotalQuotaAsText( Guid? agentId = null )
        {
            var totalQuota = TotalQuota( agentId );
            return totalQuota == Int32.MaxValue ? "∞" : totalQuota.ToString();
        }

        public bool IsAllocated( Guid agentId )
        {
            if ( Items == null || Items.Count < 1 )
                return false;

            // Only an entry for this exact agent with a quota above zero counts; a zero entry or
            // one for another agent leaves the result false.
            return Items.Any( i => i.Quotas.Any( q => q.AgentId == agentId && q.Quota > 0 ) );
        }
    }
}
