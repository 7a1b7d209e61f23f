using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Continua.Common.SharedResources;
using Continua.SharedResources;

namespace Continua.Modules.Builds.SharedResourceLocks
{
    /// <summary>
    /// A lock either names one SharedResourceItem, or names a SharedResource together with an
    /// Expression used to select matching items.
    /// </summary>
    public class SharedResourceLock
    {
        public SharedResourceLock()
        {

        }
        
        public SharedResourceLock(SharedResourceItem sharedResourceItem, SharedResourceLockOperation operation, SharedResourceLockType lockType, int numberRequired)
        {
            this.SharedResourceItem = sharedResourceItem;
            this.Operation = operation;
            this.LockType = lockType;
            this.NumberRequired = numberRequired;
            // Lock on a single item: this constructor sets Expression to null.
            this.Expression = null;
        }
        
        public SharedResourceLock(SharedResourceItem sharedResourceItem, SharedResource sharedResource, SharedResourceLockOperation operation, SharedResourceLockType lockType, int numberRequired, string expression)
            : this(sharedResourceItem, operation, lockType, numberRequired)
        {
            this.SharedResource = sharedResource;
            // Overwrites the null Expression set by the chained constructor.
            this.Expression = expression;
        }

        /// <summary>
        /// Identifies the SharedResourceLock.
        /// </summary>
        public virtual Guid Id { get; set; }
        
        /// <summary>
        /// Specifies the type of this SharedResourceLock.
        /// </summary>
        public virtual SharedResourceLockType LockType { get; set; }

        /// <summary>
        /// The number of the SharedResourceItem required for this lock
        /// </summary>
        public virtual int NumberRequired { get; set; }

        /// <summary>
        /// The type of lock that is required for this SharedResourceItem
        /// </summary>
        public virtual SharedResourceLockOperation Operation { get; set; }
        
        /// <summary>
        /// The specific SharedResourceItem for this lock
        /// </summary>
        public virtual SharedResourceItem SharedResourceItem { get; set; }

        /// <summary>
        /// The SharedResource this lock is being acquired for
        /// </summary>
        public virtual SharedResource SharedResource { get; set; }

        /// <summary>
        /// The SharedResourceItems that match the SharedResource expression, only relevant when SharedResource is specified
        /// </summary>
        public virtual IList<SharedResourceItem> MatchingSharedResourceItems { get; set; }
        
        /// <summary>
        /// Specifies whether or not this lock should be held while this build is waiting for a promotion.
        /// </summary>
        public virtual bool HoldWhileWaitingPromotion { get; set; }
        
        /// <summary>
        /// Specifies an expression that contain validations on specific properties contained on each SharedResourceItem.
        /// </summary>
        [StringLength(1024)]
        public virtual string Expression { get; set; }

        /// <summary>
        /// Returns whether or not this lock is for SharedResourceItems available from agents
        /// </summary>
        public virtual bool ForAgent => SharedResourceItem?.ForAgent ?? SharedResource?.ForAgent == true;
    }
}
