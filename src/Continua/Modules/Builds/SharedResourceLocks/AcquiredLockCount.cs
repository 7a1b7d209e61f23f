/*
 * Plain holder that pairs a shared resource item quota id with a read lock count and a write lock
 * flag; all three are set by the constructor and stay writable.
 */
using System;
using Continua.Modules.Builds.API.Common;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.SharedResourceLocks
{
    public class AcquiredLockCount
    {
        public AcquiredLockCount(Guid itemQuotaId, int readLockCount, bool writeLock)
        {
            this.ItemQuotaId = itemQuotaId;
            this.ReadLockCount = readLockCount;
            this.WriteLock = writeLock;
        }
        
        public Guid ItemQuotaId { get; set; }
        
        public int ReadLockCount { get; set; }
        
        public bool WriteLock { get; set; }
    }
}
