/*
 * Declares the operations on shared resource locks held by builds. These cover acquiring locks or
 * checking whether they could be acquired, releasing them per build or stage, counting acquired
 * locks and updating item lock counts. Locks can also move between builds by shelving them under a
 * shelf id and then transferring them.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.SharedResources;

namespace Continua.Modules.Builds.SharedResourceLocks;

public interface ISharedResourceLockController
{
    /// <summary>
    /// Takes a shelf id such as the one ShelveBuildLocks returns, plus source and target build ids;
    /// the GetSharedResourceItem delegate supplies the item for a Guid.
    /// </summary>
    TransferLockResult TransferBuildLocks(
        int fromBuildId, 
        int shelfId, 
        int toBuildId, 
        List<ConfigurationSharedResourceLock> fromBuildSharedResourceLocks,
        string toBuildVersion,
        string toConfigName,
        bool skipIfNoLocksAvailable,
        Func<Guid, SharedResourceItem> GetSharedResourceItem);

    (int shelfId, int transferrableLockCount) ShelveBuildLocks(
        int fromBuildId, 
        int maxBuildId, 
        bool convertWriteLocksToReadLocks);

    IList<AcquiredLockCount> GetAcquiredSharedResourceLockItemsForBuild(int buildId);

    bool CheckAllStageLocksAreReleased (int buildId, Guid stageId);
    void UpdateSharedResourceItemLockCounts(SharedResourceDTO sharedResources, Guid? agentId = null);
    /// <summary>
    /// List overload of the method above; both take an optional agent id.
    /// </summary>
    void UpdateSharedResourceItemLockCounts(IList<SharedResourceDTO> sharedResourceList, Guid? agentId = null);
    void ReleaseLocks(int buildId, Guid? stageId = null, bool awaitingPromotion = false);
    AcquireLockResult AcquireLocks(
        IList<SharedResourceLock> sharedResourceLockList,
        int buildId,
        string buildVersion,
        string configName,
        Guid? stageId = null,
        Guid? agentId = null,
        bool detectIfBlockedByCurrentBuild = false
    );
    /// <summary>
    /// Takes the same lock list, build and agent inputs as AcquireLocks, but no version,
    /// configuration name or stage.
    /// </summary>
    AcquireLockResult CanAcquireLocks(
        IList<SharedResourceLock> sharedResourceLockList,
        int buildId,
        Guid? agentId = null
    );

}
