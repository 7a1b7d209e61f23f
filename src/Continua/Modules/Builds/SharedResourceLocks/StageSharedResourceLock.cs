/*
 * Defines a shared resource lock owned by a stage definition, which is required. The constructor
 * passes the item, resource, operation, lock type, required count and expression through to the
 * base lock. Copy gives another stage definition the same lock settings.
 */
using Continua.Common.SharedResources;
using Continua.SharedResources;
using Continua.Shared.Extensions;
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds.SharedResourceLocks
{
    public class StageSharedResourceLock : SharedResourceLock
    {
        public StageSharedResourceLock() { }

        public StageSharedResourceLock(StageDefinition stageDefinition, SharedResourceItem sharedResourceItem, SharedResource sharedResource, SharedResourceLockOperation operation, SharedResourceLockType lockType, int numberRequired, string expression)
            : base(sharedResourceItem, sharedResource, operation, lockType, numberRequired, expression)
        {
            StageDefinition = stageDefinition;
        }
        
        [Required]
        public virtual StageDefinition StageDefinition { get; set; }

        /// <summary>
        /// Only the properties listed here are carried over, so any other base members keep their
        /// defaults in the copy. The item and resource references are shared with the original, not
        /// duplicated.
        /// </summary>
        public virtual StageSharedResourceLock Copy(StageDefinition newStageDef)
        {
            var newSharedResourceLock = new StageSharedResourceLock()
            {
                StageDefinition = newStageDef,
                HoldWhileWaitingPromotion = this.HoldWhileWaitingPromotion,
                LockType = this.LockType,
                NumberRequired = this.NumberRequired,
                Operation = this.Operation,
                SharedResourceItem = this.SharedResourceItem,
                Expression = this.Expression,
                SharedResource = this.SharedResource
            };

            return newSharedResourceLock;
        }
    }
}
