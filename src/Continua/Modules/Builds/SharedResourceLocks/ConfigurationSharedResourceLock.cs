/*
 * Shared resource lock that belongs to a configuration condition, with copy methods that can move
 * the duplicate to another condition.
 */
using System.ComponentModel.DataAnnotations;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.API.Common;
using Continua.SharedResources;

namespace Continua.Modules.Builds.SharedResourceLocks
{
    public class ConfigurationSharedResourceLock : SharedResourceLock
    {
        public ConfigurationSharedResourceLock()
        {
        }
        
        /// <summary>
        /// Passes all the lock details to the base constructor and stores only the owning condition
        /// itself.
        /// </summary>
        public ConfigurationSharedResourceLock(
            ConfigurationCondition configurationCondition,
            SharedResourceItem sharedResourceItem,
            SharedResource sharedResource,
            SharedResourceLockOperation operation,
            SharedResourceLockType lockType,
            int numberRequired,
            string expression)
            : base(sharedResourceItem, sharedResource, operation, lockType, numberRequired, expression)
        {
            this.ConfigurationCondition = configurationCondition;
        }
        
        /// <summary>
        /// Specifies the owning ConfigurationCondition
        /// </summary>
        [Required]
        public virtual ConfigurationCondition ConfigurationCondition { get; set; }
        
        /// <summary>
        /// Makes a copy of this ConfigurationSharedResourceLock
        /// </summary>
        public virtual ConfigurationSharedResourceLock Copy(ConfigurationCondition newCondition)
        {
            // Copy() keeps the original owner, so the owner is replaced here afterwards.
            var copy = Copy();
            copy.ConfigurationCondition = newCondition;
            return copy;
        }

        /// <summary>
        /// Makes a copy of this ConfigurationSharedResourceLock
        /// </summary>
        public virtual ConfigurationSharedResourceLock Copy()
        {
            // Id and MatchingSharedResourceItems are not copied, so the copy starts with an empty
            // Guid and a null item list. SharedResourceItem and SharedResource still refer to the
            // same objects as the original.
            return new ConfigurationSharedResourceLock
            {
                HoldWhileWaitingPromotion = this.HoldWhileWaitingPromotion,
                LockType = this.LockType,
                NumberRequired = this.NumberRequired,
                Operation = this.Operation,
                SharedResourceItem = this.SharedResourceItem,
                Expression = this.Expression,
                SharedResource = this.SharedResource,
                ConfigurationCondition = this.ConfigurationCondition,
            };
        }
    }
}
