/*
 * Tracks shared resource locks for builds and build stages in memory and decides whether new lock
 * requests fit within item quotas. All state lives in three static dictionaries guarded by one
 * static lock object: lock details per item or agent quota id, quota ids per build stage key, and
 * item and key pairs per build id. AcquireLocks checks each requested lock with CanAcquireLock,
 * then records it through AcquireLock and AcquireItemLock, and releases the build's locks if any
 * check fails. ReleaseLocks, ShelveBuildLocks and TransferBuildLocks remove recorded locks, copy
 * them under a temporary shelf id, or move them to another build, keeping the three dictionaries
 * in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.SharedResources;
using Continua.Shared.Application;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Random = Continua.Shared.Utils.Random;

// ReSharper disable once CheckNamespace
namespace Continua.Modules.Builds.SharedResourceLocks
{
	/// <summary>
	/// The shared resource lock controller is responsible for allowing builds to acquire shared resource locks
	/// while ensuring only one shared resource build is running at any given time 
	/// </summary>
	// ReSharper disable once ClassNeverInstantiated.Global
	public class SharedResourceLockController : IStartableSingleton, ISharedResourceLockController
	{
		private readonly ILogger _log;

		/// <summary>
		/// Guards all three static dictionaries, so every read or write of them in this class
		/// happens inside a lock on this object. Because the dictionaries are static, every
		/// instance shares the same lock state.
		/// </summary>
		private static readonly object _sharedResourceItemLockListLock = new object();

		/// <summary>
		/// Keyed by the id returned from GetQuotaId, which is the item id or an agent quota id.
		/// Each list holds one entry per build, stage or shelf holding locks on that quota. An
		/// empty list is removed rather than kept.
		/// </summary>
		private static readonly Dictionary<Guid, List<AcquiredLockDetails>> _sharedResourceItemLocksByItemQuotaId =
			new Dictionary<Guid, List<AcquiredLockDetails>>();

		/// <summary>
		/// Keyed by GetKey(buildId, stageId), so only stage-level acquisitions appear here. Each
		/// value lists the quota ids the stage has locked, without duplicates, so ReleaseLocks can
		/// find a stage's locks without scanning every item.
		/// </summary>
		private static readonly Dictionary<string, List<Guid>> _sharedResourceItemLocksByStageKey =
			new Dictionary<string, List<Guid>>();

		/// <summary>
		/// Keyed by build id or shelf id, with one ItemQuotaKey per distinct pair of quota id and
		/// build or stage key. ReleaseLocks uses it to find every item a build touched.
		/// </summary>
		private static readonly Dictionary<int, List<ItemQuotaKey>> _sharedResourceItemLocksByBuildId =
			new Dictionary<int, List<ItemQuotaKey>>();

		#region Construction ........................................................................
		/// <summary>
		/// The logger is stored but not used by any code in this class.
		/// </summary>
		public SharedResourceLockController(ILogger log)
		{
			_log = log;
		}
		#endregion Construction .....................................................................

		#region Static members ......................................................................
		/// <summary>
		/// Pairs a quota id with the build or stage key that locked it, so a build with several
		/// stages can hold separate entries for the same quota.
		/// </summary>
		private class ItemQuotaKey
		{
			public ItemQuotaKey(Guid itemId, string key)
			{
				ItemId = itemId;
				Key = key;
			}

			public Guid ItemId { get; set; }
			public string Key { get; set; }
		}

		/// <summary>
		/// One holder's locks on one quota: either a write lock or a running total of read locks,
		/// plus the build details that GetBuildTagList shows in failure messages.
		/// </summary>
		private class AcquiredLockDetails
		{
			public string Key { get; set; }
			/// <summary>
			/// Running total, since AcquireItemLock adds NumberRequired on each read acquisition by
			/// the same holder. For example, acquiring 2 and then 3 read locks leaves 5.
			/// </summary>
			public int ReadLockCount { get; set; }
			/// <summary>
			/// Any entry with this flag set blocks every other lock on the quota in
			/// CanAcquireItemLock.
			/// </summary>
			public bool WriteLock { get; set; }
			public int BuildId { get; set; }
			public string BuildNumber { get; set; }
			public string ConfigurationName { get; set; }
			/// <summary>
			/// When ReleaseLocks is called with awaitingPromotion true for a whole build, entries
			/// with this flag are kept.
			/// </summary>
			public bool HoldWhileWaitingPromotion { get; set; }
			public DateTime LastAllocated { get; set; }
			/// <summary>
			/// Set only on copies made by ShelveBuildLocks; CanAcquireItemLock drops these entries
			/// when it is given an exclusion list.
			/// </summary>
			public bool IsShelf { get; set; }

			/// <summary>
			/// Set on locks created by TransferBuildLocks; the DTO overload of UpdateLockCounts
			/// reports it as LocksTransferred.
			/// </summary>
			public bool Transferred { get; set; }
		}
		#endregion Static members ...................................................................

		#region Private members .....................................................................
		/// <summary>
		/// Builds the key used in the stage index and in AcquiredLockDetails.Key. For example,
		/// build 42 with no stage gives "42", and with a stage gives "42_" followed by the stage
		/// id.
		/// </summary>
		private string GetKey(int buildId, Guid? stageId)
		{
			return $"{buildId}{(stageId.HasValue ? "_" + stageId : string.Empty)}";
		}
		#endregion Protected and private members ....................................................

		#region Public members ......................................................................

		#region ISharedResourceLockController members .......................

		/// <summary>
		/// Go through the shared resource items (and their quotas) passed via <paramref name="sharedResourceList"/>
		/// and apply any existing locks. The relevant properties within the quota objects will be set.
		/// </summary>
		public void UpdateSharedResourceItemLockCounts(IList<SharedResourceDTO> sharedResourceList,
			Guid? agentId = null)
		{
			// The counts are read from the shared dictionaries, so the whole walk happens under
			// the lock to see one consistent state.
			lock (_sharedResourceItemLockListLock)
			{
				foreach (var sharedResource in sharedResourceList)
				{
					foreach (var sharedResourceItem in sharedResource.Items)
					{
						UpdateLockCounts(sharedResourceItem, agentId);
					}
				}
			}
		}

		/// <summary>
		/// Go through the shared resource items (and their quotas) passed via <paramref name="sharedResource"/>
		/// and apply any existing locks. The relevant properties within the quota objects will be set.
		/// </summary>
		public void UpdateSharedResourceItemLockCounts(SharedResourceDTO sharedResource,
			Guid? agentId = null)
		{
			lock (_sharedResourceItemLockListLock)
			{
				foreach (var sharedResourceItem in sharedResource.Items)
				{
					UpdateLockCounts(sharedResourceItem, agentId);
				}
			}
		}

		/// <summary>
		/// Calculate the lock counts for a shared resource item and apply them to the item's properties or to
		/// the item's quotas' properties, if the shared resource item is for agent-specific quotas.
		/// Takes the shared resource locks stored for the quotas relavent to the <see cref="sharedResourceItem"/>
		/// and <see cref="agentId"/>.
		/// </summary>
		private static void UpdateLockCounts(SharedResourceItemDTO sharedResourceItem, Guid? agentId)
		{
			// For agent-specific items the counts go on the agent's quota item, and with no
			// agentId or no quota for that agent nothing is changed.
			if (sharedResourceItem.ForAgent)
			{
				var quotaItem = agentId.HasValue ? sharedResourceItem.GetQuotaItem(agentId.Value) : null;
				if (quotaItem == null)
				{
					return;
				}
				var quotaId = quotaItem.Id;
				// Counts are reset before the lookup so a quota with no recorded locks reports
				// zero read locks and no write lock.
				quotaItem.ReadLocksAcquired = 0;
				quotaItem.WriteLockAcquired = false;
				if (!_sharedResourceItemLocksByItemQuotaId.TryGetValue(quotaId, out var lockCounts))
				{
					return;
				}
				// A write lock excludes all other locks, so once one is found the read total is
				// left at zero.
				quotaItem.WriteLockAcquired = lockCounts.Any(l => l.WriteLock);
				if (quotaItem.WriteLockAcquired)
				{
					return;
				}
				quotaItem.ReadLocksAcquired = lockCounts.Select(l => l.ReadLockCount).Sum();
			}
			else
			{
				var itemId = sharedResourceItem.Id;
				sharedResourceItem.ReadLocksAcquired = 0;
				sharedResourceItem.WriteLockAcquired = false;
				if (!_sharedResourceItemLocksByItemQuotaId.TryGetValue(itemId, out var lockCounts))
				{
					return;
				}
				// LocksTransferred is assigned only when the item has recorded locks; otherwise it
				// keeps the value it came in with.
				sharedResourceItem.LocksTransferred = lockCounts.Any(l => l.Transferred);
				sharedResourceItem.WriteLockAcquired = lockCounts.Any(l => l.WriteLock);
				if (sharedResourceItem.WriteLockAcquired)
				{
					return;
				}
				sharedResourceItem.ReadLocksAcquired = lockCounts.Select(l => l.ReadLockCount).Sum();
			}
		}

		/// <summary>
		/// Calculate the lock counts for a shared resource item and apply them to the item's properties or to
		/// the item's quotas' properties, if the shared resource item is for agent-specific quotas.
		/// Takes the shared resource locks stored for the quotas relavent to the <see cref="sharedResourceItem"/>
		/// and <see cref="agentId"/>.
		/// Returns the number of free read locks of this shared resource item (for use by the build queue query
		/// to optimise query execution).
		/// </summary>
		private static int UpdateLockCounts(SharedResourceItem sharedResourceItem, Guid? agentId)
		{
			// Same counting as the DTO overload, but it also returns the number of free read
			// locks. A write lock or a missing agent quota gives 0.
			if (sharedResourceItem.ForAgent)
			{
				var quota = agentId.HasValue ? sharedResourceItem.GetQuotaItem(agentId.Value) : null;
				if (quota == null)
				{
					return 0;
				}
				var quotaId = quota.Id;
				quota.ReadLocksAcquired = 0;
				quota.WriteLockAcquired = false;
				if (!_sharedResourceItemLocksByItemQuotaId.TryGetValue(quotaId, out var lockCounts))
				{
					// With no recorded locks the item's own Quota is returned as the free count.
					return sharedResourceItem.Quota;
				}
				quota.WriteLockAcquired = lockCounts.Any(l => l.WriteLock);
				if (quota.WriteLockAcquired)
				{
					return 0;
				}
				quota.ReadLocksAcquired = lockCounts.Select(l => l.ReadLockCount).Sum();
				// Example: an agent quota of 5 with entries holding 2 and 1 read locks returns 5 -
				// 3 = 2. The result can be negative if the recorded reads exceed the quota.
				return quota.Quota - quota.ReadLocksAcquired;
			}
			else
			{
				var itemId = sharedResourceItem.Id;
				sharedResourceItem.ReadLocksAcquired = 0;
				sharedResourceItem.WriteLockAcquired = false;
				if (!_sharedResourceItemLocksByItemQuotaId.TryGetValue(itemId, out var lockCounts))
				{
					return sharedResourceItem.Quota;
				}
				sharedResourceItem.WriteLockAcquired = lockCounts.Any(l => l.WriteLock);
				if (sharedResourceItem.WriteLockAcquired)
				{
					return 0;
				}
				sharedResourceItem.ReadLocksAcquired = lockCounts.Select(l => l.ReadLockCount).Sum();
				return sharedResourceItem.Quota - sharedResourceItem.ReadLocksAcquired;
			}
		}

		/// <summary>
		/// Acquire the locks on shared resource items for the build, if they are all available.
		/// </summary>
		public AcquireLockResult AcquireLocks(IList<SharedResourceLock> sharedResourceLockList, int buildId,
			string buildVersion, string configName, Guid? stageId = null, Guid? agentId = null,
			bool detectIfBlockedByCurrentBuild = false)
		{
			// With an empty list the loop never runs and a new result is returned with
			// CanAcquireLocks set to true.
			var result = new AcquireLockResult();
			var messages = new List<string>();
			lock (_sharedResourceItemLockListLock)
			{
				foreach (var sharedResourceLock in sharedResourceLockList)
				{
					// Checks and acquisitions alternate under one lock, so each later check sees
					// the locks recorded for earlier requests in the same list.
					result = CanAcquireLock(sharedResourceLock, buildId, agentId, detectIfBlockedByCurrentBuild);
					if (!result.CanAcquireLocks)
					{
						// Undoes whatever this call already recorded for the build or stage. For a
						// whole-build release, awaitingPromotion true keeps entries flagged
						// HoldWhileWaitingPromotion.
						ReleaseLocks(buildId, stageId, true);
						return result;
					}
					// SelectedSharedResourceItem is set only by the default path of
					// CanAcquireLock, so for quota-list read or write locks AcquireLock repeats
					// its own item choice.
					messages.AddRange(AcquireLock(buildId, buildVersion, configName, stageId, agentId, sharedResourceLock,
						result.SelectedSharedResourceItem));
				}
			}

			if (messages.Count > 0)
			{
				result.Message = string.Join(", ", messages);
			}

			// The returned result is the check result for the last lock in the list, with the
			// joined acquisition messages added.
			result.CanAcquireLocks = true;
			return result;
		}
		
		/// <summary>
		/// Check whether the build can acquire locks on a shared resource item.
		/// </summary>
		public AcquireLockResult CanAcquireLocks(IList<SharedResourceLock> sharedResourceLockList, int buildId,
			Guid? agentId = null)
		{
			var result = new AcquireLockResult();
			// Checks each lock in turn without recording anything, so two requests in the same
			// list are checked separately against current state rather than against each other.
			if (sharedResourceLockList.Count > 0)
			{
				lock (_sharedResourceItemLockListLock)
				{
					foreach (var sharedResourceLock in sharedResourceLockList)
					{
						result = CanAcquireLock(sharedResourceLock, buildId, agentId);
						if (!result.CanAcquireLocks)
						{
							return result;
						}
					}
				}
			}

			result.CanAcquireLocks = true;
			return result;
		}

		private static AcquireLockResult CanAcquireLock(SharedResourceLock sharedResourceLock,
			int buildId, Guid? agentId, bool detectIfBlockedByCurrentBuild = false)
		{
			IList<SharedResourceItem> sharedResourceItems;
			// For matching read locks the candidate items come from the lock's list; otherwise the
			// single item on the lock is wrapped in a list.
			if (sharedResourceLock.Operation == SharedResourceLockOperation.MatchingReadLock &&
			    sharedResourceLock.MatchingSharedResourceItems != null)
			{
				sharedResourceItems = sharedResourceLock.MatchingSharedResourceItems;
			}
			else
			{
				sharedResourceItems = new List<SharedResourceItem>() {sharedResourceLock.SharedResourceItem};
			}
			if (sharedResourceItems.IsNullOrEmpty())
			{
				throw new ArgumentNullException("Missing shared resource item");
			}
			var sharedResource = sharedResourceItems.FirstOrDefault()?.SharedResource;
			if (sharedResource == null)
			{
				throw new ArgumentNullException("Missing shared resource");
			}
			var result = new AcquireLockResult();

			// Quota-list resources with WriteLock or ReadLock operations look at every label of
			// the resource. All other operations and resource types fall through to the per-item
			// loop at the end.
			if (sharedResource.Type == SharedResourceType.QuotaList)
			{
				if (sharedResourceLock.Operation == SharedResourceLockOperation.WriteLock)
				{
					AcquireLockResult bestResult = null; // retain attempted shared resource item for failure message
					// A write lock on a quota list must be obtainable on every label, since
					// AcquireLock writes one to each item. Labels are tried in order of quota,
					// smallest first.
					foreach (var item in sharedResource.Items.OrderBy(i => i.GetQuota(agentId)))
					{
						result = CanAcquireItemLock(sharedResourceLock, sharedResource, item, buildId, agentId,
							detectIfBlockedByCurrentBuild);
						if (!result.CanAcquireLocks)
						{
							// Keep trying other labels but retain the original/first attempted shared resource item
							// for failure messages. If any attempts are blocked by current build, return that result.
							// Otherwise return the original/first failure result.
							if (!detectIfBlockedByCurrentBuild)
							{
								return result;
							}
							// The first failure is kept for its message, but any label blocked by
							// the current build makes that first failure the result, marked as
							// blocked by the current build.
							bestResult = bestResult ?? result;
							if (result.BlockedByCurrentBuild)
							{
								bestResult.BlockedByCurrentBuild = true;
								return bestResult;
							}
						}
					}
					// if never found available resource, return original result (the attempted resource)
					return bestResult ?? result;
				}
				if (sharedResourceLock.Operation == SharedResourceLockOperation.ReadLock)
				{
					// Starts as true only when there are labels to try, and becomes false as soon
					// as one label fails for a reason other than the current build.
					var blockedByCurrentBuild = detectIfBlockedByCurrentBuild && sharedResource.Items.Count > 0;
					var resourceItemsByAvailableReadLocks =
						GroupSharedResourceItemsByAvailableReadLocks(sharedResource, agentId, out var maxAvailableLocks);

					// Tries labels with the most free read locks first, choosing randomly among
					// labels with equal counts. Example: labels with 3, 3 and 1 free locks are
					// tried as the two 3s in random order, then the 1, then labels with 0. Labels
					// with negative free counts are never tried.
					for (var remainingLocks = maxAvailableLocks; remainingLocks >= 0; remainingLocks--)
					{
						if (resourceItemsByAvailableReadLocks.TryGetValue(remainingLocks, out var itemsWithAvailableLocks))
						{
							foreach (var item in itemsWithAvailableLocks.OrderByRandom())
							{
								result = CanAcquireItemLock(sharedResourceLock, sharedResource, item, buildId, agentId,
									detectIfBlockedByCurrentBuild);
								if (result.CanAcquireLocks) // can acquire on item with max remaining locks for faster performance
								{
									return result;
								}
								if (detectIfBlockedByCurrentBuild && !result.BlockedByCurrentBuild)
								{
									blockedByCurrentBuild = false;
								}
							}
						}
					}

					// The value is set only when no label could take the lock.
					result.BlockedByCurrentBuild = blockedByCurrentBuild;
					return result; // no locks available
				}
			}

			// Default path: the first candidate item that passes the check becomes the selected
			// item that AcquireLock will lock.
			foreach (var item in sharedResourceItems)
			{
				result = CanAcquireItemLock(sharedResourceLock, sharedResource, item, buildId, agentId,
					detectIfBlockedByCurrentBuild);
				if (result.CanAcquireLocks)
				{
					result.SelectedSharedResourceItem = item;
					return result;
				}
			}

			return result; // no lock available; result.CanAcquireLocks must equal false
		}

		private static AcquireLockResult CanAcquireItemLock(SharedResourceLock sharedResourceLock, 
			SharedResource sharedResource, SharedResourceItem sharedResourceItem, int buildId, Guid? agentId, 
			bool detectIfBlockedByCurrentBuild = false, List<int> excludeBuildIds = null)
		{
			var result = new AcquireLockResult();
			// Example: label "L1" of quota-list resource "R" is described as "'L1' label of shared
			// resource 'R'".
			var itemDescription = GetShareResourceItemDescription(sharedResource, sharedResourceItem.Label);

			var quotaId = sharedResourceItem.GetQuotaId(agentId);
			if (!quotaId.HasValue)
			{
				result.Message =
					$"Cannot acquire a lock on {itemDescription} as there is no quota for the current agent. ";
				return result;
			}
			// Lock details are looked up by this quota id, so agent-specific items are counted per
			// agent quota.
			var quotaItem = quotaId.Value;
			
			var quota = sharedResourceItem.GetQuota(agentId);

			// Item lock counts
			var readLocksAcquired = 0; // count of read locks
			var readLocksAcquiredByCurrentBuild = 0; // count of read locks used by current build
			IEnumerable<AcquiredLockDetails> acquiredLockDetails = null;
			if (_sharedResourceItemLocksByItemQuotaId.TryGetValue(quotaItem, out var currentLocks))
			{
				if (excludeBuildIds != null)
				{
					// Used by TransferBuildLocks: drops shelved copies and the excluded builds'
					// entries so the check counts only other holders.
					currentLocks = currentLocks
						.Where(l => !l.IsShelf && !excludeBuildIds.Contains(l.BuildId)).ToList();
				}
				var currentWriteLocks = currentLocks.Where(l => l.WriteLock);
				if (currentWriteLocks.Any())
				{
					var tagList = GetBuildTagList(currentWriteLocks);
					result.Message =
						$"Cannot acquire any lock on {itemDescription} as a write lock is{tagList}.";
					// This flag is set for any write lock held by the same build, whether or not
					// detectIfBlockedByCurrentBuild was asked for.
					if (currentWriteLocks.Any(l => l.BuildId == buildId))
					{
						result.BlockedByCurrentBuild = true;
					}
					return result;
				}

				// Reached only when no write lock exists, so the total covers every remaining
				// entry's reads.
				readLocksAcquired = currentLocks.Select(l => l.ReadLockCount).Sum();
				if (detectIfBlockedByCurrentBuild)
				{
					readLocksAcquiredByCurrentBuild = currentLocks.Where(l => l.BuildId == buildId)
						.Select(l => l.ReadLockCount).Sum();
				}

				acquiredLockDetails = currentLocks.Where(l => l.ReadLockCount > 0);
			}

			// A write lock needs no quota, only that no other holder has any lock on the quota.
			if (sharedResourceLock.LockType == SharedResourceLockType.Write)
			{
				// check if already any read locks for item
				if (readLocksAcquired > 0)
				{
					var tagList = GetBuildTagList(acquiredLockDetails);
					result.Message =
						$"Cannot acquire a write lock on {itemDescription} as it has {readLocksAcquired} read lock{(readLocksAcquired == 1 ? string.Empty : "s")}{tagList}.";
					if (detectIfBlockedByCurrentBuild && readLocksAcquiredByCurrentBuild > 0)
					{
						result.BlockedByCurrentBuild = true;
					}
					return result;
				}

				// For agent-specific items, the chosen agent must also have its own quota entry.
				if (sharedResourceItem.ForAgent &&
				    !sharedResourceItem.Quotas.Any(q => q.AgentId == agentId))
				{
					result.Message =
						$"Cannot acquire a write lock on {itemDescription} as there is no quota for the current agent. ";
					return result;
				}

				result.CanAcquireLocks = true;
				return result;
			}

			// lock type is read lock
			var readLockValueRequired = sharedResourceLock.NumberRequired;

			// Can be zero or negative when existing reads already fill the quota.
			var availableReadLocks = quota - readLocksAcquired;

			// Infinite resources ignore quota and only guard the running total from overflow.
			// Example: with int.MaxValue - 2 reads held, a request for 3 fails because 3 > 2.
			if (sharedResource.Type == SharedResourceType.Infinite)
			{
				if (readLocksAcquired > 0 && readLockValueRequired > int.MaxValue - readLocksAcquired)
				{
					result.Message =
						$"Cannot acquire a read lock on {itemDescription} as the number of read locks would be more than the maximum integer value of {int.MaxValue}. ";
					return result;
				}
				result.CanAcquireLocks = true;
				return result;
			}

			var tagList2 = GetBuildTagList(acquiredLockDetails, ". Read locks are");
			
			// check quota
			if (availableReadLocks < 1)
			{
				result.Message =
					$"Cannot acquire a read lock on {itemDescription} as no read locks are available from quota of {quota}{tagList2}. ";
				// Example: quota 4, this build holds 3 and another build holds 1. Available is 0
				// and excluding this build leaves 4 - 3 = 1, so a request for 2 is marked as
				// blocked by the current build.
				if (detectIfBlockedByCurrentBuild)
				{
					var availableLocksExcludingCurrentBuild = quota - readLocksAcquiredByCurrentBuild;
					if (availableLocksExcludingCurrentBuild < 1
					    || readLockValueRequired > availableLocksExcludingCurrentBuild)
					{
						result.BlockedByCurrentBuild = true;
					}
				}
				return result;
			}
			// Example: quota 5 with 3 held leaves 2, so a request for 3 fails here. If this build
			// holds all 3, then 5 - 3 = 2 < 3 and the failure is marked as blocked by the current
			// build.
			if (readLockValueRequired > availableReadLocks)
			{
				var pluralSuffix = readLockValueRequired > 1 ? "s" : string.Empty;
				result.Message =
					$"Cannot acquire {readLockValueRequired} read lock{pluralSuffix} on {itemDescription} as only {availableReadLocks} are available from quota of {quota}. ";
				if (detectIfBlockedByCurrentBuild)
				{
					var availableLocksExcludingCurrentBuild = quota - readLocksAcquiredByCurrentBuild;
					if (readLockValueRequired > availableLocksExcludingCurrentBuild)
					{
						result.BlockedByCurrentBuild = true;
					}
				}
				return result;
			}

			result.CanAcquireLocks = true;
			return result;
		}

		/// <summary>
		/// Reads the shared resource locks stored for the <see cref="buildId"/>, and returns
		/// a list of the <see cref="AcquiredLockCount"/>s.
		/// </summary>
		public IList<AcquiredLockCount> GetAcquiredSharedResourceLockItemsForBuild(int buildId)
		{
			// Returns an empty list when the build has no recorded locks.
			var result = new List<AcquiredLockCount>();
			lock (_sharedResourceItemLockListLock)
			{
				if (!_sharedResourceItemLocksByBuildId.TryGetValue(buildId, out var lockKeys))
				{
					return result;
				}

				foreach (var lockKey in lockKeys)
				{
					if (_sharedResourceItemLocksByItemQuotaId.TryGetValue(lockKey.ItemId, out var lockCounts))
					{
						// Entries for the build are listed oldest first by LastAllocated.
						foreach (var lockCount in lockCounts.Where(l => l.BuildId == buildId).OrderBy(l => l.LastAllocated))
						{
							var acquiredLockCount = new AcquiredLockCount(lockKey.ItemId, lockCount.ReadLockCount,
								lockCount.WriteLock);
							result.Add(acquiredLockCount);
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Builds the message suffix naming holders, grouped by configuration. Example: builds 7
		/// and 9 of config 'X' give " reserved by builds " with the two build tags joined by ", "
		/// and " of config 'X'". Each further configuration starts with "; builds ".
		/// </summary>
		private static string GetBuildTagList(IEnumerable<AcquiredLockDetails> lockCountItems, string startText = "")
		{
			var tagList = string.Empty;
			if (lockCountItems == null)
			{
				return tagList;
			}

			foreach (var configName in lockCountItems.Select(x => x.ConfigurationName).Distinct())
			{
				var distinctItems = lockCountItems
					.Where(x => x.ConfigurationName == configName)
					.DistinctCI(x => x.BuildId);

				// The singular or plural wording depends on the count of every entry passed in,
				// not on the entries in this group.
				var count = lockCountItems.Count();
				tagList += string.IsNullOrEmpty(tagList) ? $"{startText}" + (count > 1 ? " reserved by builds " : " reserved by build ") : "; builds ";

				// Add Comma-separated list of builds
				bool isFirst = true;
				foreach (var currentItem in distinctItems)
				{
					if (isFirst)
					{
						isFirst = false;
					}
					else
					{
						tagList += ", ";
					}

					var itemTag = Link.Tag(2006, currentItem.BuildId, currentItem.BuildNumber);
					tagList += itemTag;
				}

				tagList += $" of config '{configName}'";
			}

			return tagList;
		}

		private static string GetShareResourceItemDescription(SharedResource sharedResource, string sharedResourceItemLabel)
		{
			// The "s" of "shared" sits in both branches so that the non-label description starts
			// "shared resource" while the label one reads "label of shared resource".
			return (sharedResource.Type == SharedResourceType.QuotaList
				       ? ($"'{sharedResourceItemLabel}' label of s")
				       : "s") +
			       $"hared resource '{sharedResource.FullName}'";
		}

		/// <summary>
		/// Mirrors the item choice of CanAcquireLock and records the locks, returning one message
		/// per lock recorded. Callers are expected to have checked availability first under the
		/// same lock.
		/// </summary>
		private List<string> AcquireLock(int buildId, string buildVersion, string configName, Guid? stageId,
			Guid? agentId, SharedResourceLock sharedResourceLock, SharedResourceItem selectedSharedResourceItem)
		{
			IList<SharedResourceItem> sharedResourceItems;
			if (sharedResourceLock.Operation == SharedResourceLockOperation.MatchingReadLock &&
			    sharedResourceLock.MatchingSharedResourceItems != null)
			{
				sharedResourceItems = sharedResourceLock.MatchingSharedResourceItems;
			}
			else
			{
				sharedResourceItems = new List<SharedResourceItem>() {sharedResourceLock.SharedResourceItem};
			}
			if (sharedResourceItems.IsNullOrEmpty())
			{
				throw new ArgumentNullException("Missing shared resource item");
			}
			var sharedResource = sharedResourceItems.FirstOrDefault()?.SharedResource;
			if (sharedResource == null)
			{
				throw new ArgumentNullException("Missing shared resource");
			}

			var result = new List<string>();
			string itemResult;
			if (sharedResource.Type == SharedResourceType.QuotaList)
			{
				if (sharedResourceLock.Operation == SharedResourceLockOperation.WriteLock)
				{
					// A quota-list write lock is recorded on every label of the resource.
					foreach (var item in sharedResource.Items)
					{
						itemResult = AcquireItemLock(buildVersion, buildId, configName, stageId, agentId,
							sharedResourceLock, item);
						result.Add(itemResult);
					}
					return result;
				}
				if (sharedResourceLock.Operation == SharedResourceLockOperation.ReadLock)
				{
					// The grouping is rebuilt from current counts and the random order is drawn
					// again, so the label locked here can differ from the one tried during the
					// check. Each label is rechecked before it is locked.
					var resourceItemsByAvailableReadLocks =
						GroupSharedResourceItemsByAvailableReadLocks(sharedResource, agentId, out var maxAvailableLocks);

					for (var remainingLocks = maxAvailableLocks; remainingLocks >= 0; remainingLocks--)
					{
						if (resourceItemsByAvailableReadLocks.TryGetValue(remainingLocks, out var itemsWithAvailableLocks))
						{
							foreach (var item in itemsWithAvailableLocks.OrderByRandom())
							{
								var resultForItem = CanAcquireItemLock(sharedResourceLock, sharedResource, item, 
									buildId, agentId);
								if (resultForItem.CanAcquireLocks) // can acquire on item with max remaining locks for faster performance
								{
									itemResult = AcquireItemLock(buildVersion, buildId, configName, stageId, agentId,
										sharedResourceLock, item);
									result.Add(itemResult);
									return result;
								}
							}
						}
					}

					return result;
				}
			}

			// Uses the item chosen by CanAcquireLock when it belongs to this lock's candidates.
			if (selectedSharedResourceItem != null && sharedResourceItems.Contains(selectedSharedResourceItem))
			{
				itemResult = AcquireItemLock(buildVersion, buildId, configName, stageId, agentId,
					sharedResourceLock, selectedSharedResourceItem);
				result.Add(itemResult);
				return result;
			}

			// Without a selected item, every candidate item that passes the check is locked, not
			// just the first one.
			foreach (var item in sharedResourceItems)
			{
				var resultForItem = CanAcquireItemLock(sharedResourceLock, sharedResource, item, 
					buildId, agentId);
				if (resultForItem.CanAcquireLocks)
				{
					itemResult = AcquireItemLock(buildVersion, buildId, configName, stageId, agentId,
						sharedResourceLock, item);
					result.Add(itemResult);
				}
			}

			return result;
		}

		/// <summary>
		/// Returns the items grouped by their free read lock count, along with the largest count
		/// found. Agent-specific items are used when an agentId is given, and the others when it is
		/// not. The call to UpdateLockCounts also writes the current lock counts onto each item.
		/// </summary>
		private static Dictionary<int, List<SharedResourceItem>> GroupSharedResourceItemsByAvailableReadLocks(
			SharedResource sharedResource, Guid? agentId, out int maxAvailableLocks)
		{
			// Starts at 0, so negative free counts never raise the maximum and the callers' loops
			// still reach the 0 group.
			maxAvailableLocks = 0;
			var result = new Dictionary<int, List<SharedResourceItem>>();
			foreach (var item in agentId.HasValue
				? sharedResource.Items.Where(i => i.ForAgent)
				: sharedResource.Items.Where(i => !i.ForAgent))
			{
				var availableLocks = UpdateLockCounts(item, agentId);
				if (availableLocks > maxAvailableLocks)
				{
					maxAvailableLocks = availableLocks;
				}
				if (result.TryGetValue(availableLocks, out var resourceItemList))
				{
					resourceItemList.Add(item);
				}
				else
				{
					result.Add(availableLocks, new List<SharedResourceItem>() { item });
				}
			}
			return result;
		}

		private string AcquireItemLock(string buildVersion, int buildId, string configName, Guid? stageId, 
			Guid? agentId, SharedResourceLock sharedResourceLock, SharedResourceItem sharedResourceItem,
			bool transferred = false)
		{
			var result = string.Empty;
			var quotaId = sharedResourceItem.GetQuotaId(agentId);
			if (!quotaId.HasValue)
			{
				// Without a quota id nothing is recorded and an empty message is returned.
				return result;
			}
			var itemId = quotaId.Value;
			
			var key = GetKey(buildId, stageId);

			// Track stage locks
			if (stageId.HasValue)
			{
				// Only stage acquisitions are indexed by stage key; whole-build locks are found
				// through the build index alone.
				if (!_sharedResourceItemLocksByStageKey.TryGetValue(key, out var stageItemIds))
				{
					stageItemIds = new List<Guid>();
					_sharedResourceItemLocksByStageKey.Add(key, stageItemIds);
				}

				if (!stageItemIds.Contains(itemId))
				{
					stageItemIds.Add(itemId);
				}
			}

			// Index build locks by build id
			if (!_sharedResourceItemLocksByBuildId.TryGetValue(buildId, out var buildIdItemKeyList))
			{
				buildIdItemKeyList = new List<ItemQuotaKey>();
				_sharedResourceItemLocksByBuildId.Add(buildId, buildIdItemKeyList);
			}

			var quotaKey = new ItemQuotaKey(itemId, key);
			// A key pair is added once per quota and build or stage key, however many times locks
			// are added.
			if (!buildIdItemKeyList.Any(x => x.Key == quotaKey.Key && x.ItemId == quotaKey.ItemId))
			{
				buildIdItemKeyList.Add(quotaKey);
			}

			AcquiredLockDetails existingLockDetails = null;
			if (!_sharedResourceItemLocksByItemQuotaId.TryGetValue(itemId, out var lockCounts))
			{
				lockCounts = new List<AcquiredLockDetails>();
				_sharedResourceItemLocksByItemQuotaId.Add(itemId, lockCounts);
			}
			else if (!stageId.HasValue)
			{
				// For a whole-build acquisition, any existing entry of the build on this quota is
				// reused, including one created for one of its stages.
				existingLockDetails = lockCounts.FirstOrDefault(b => b.BuildId == buildId);
			}
			else
			{
				// For a stage, only the entry with the same stage key is reused, so different
				// stages of one build keep separate entries.
				existingLockDetails = lockCounts.FirstOrDefault(b => b.Key == key);
			}

			if (existingLockDetails == null)
			{
				existingLockDetails = new AcquiredLockDetails {
					Key = key,
					BuildId = buildId,
					BuildNumber = buildVersion,
					ConfigurationName = configName,
					HoldWhileWaitingPromotion = sharedResourceLock.HoldWhileWaitingPromotion,
					LastAllocated = DateTime.UtcNow,
					Transferred = transferred
				};
				lockCounts.Add(existingLockDetails);
			}

			if (sharedResourceLock.LockType == SharedResourceLockType.Write)
			{
				existingLockDetails.WriteLock = true;
			}
			else
			{
				// Read locks add up on the reused entry rather than replace its count.
				existingLockDetails.ReadLockCount += sharedResourceLock.NumberRequired;
			}

			// Example: a read lock with NumberRequired 3 gives "3 read locks on " followed by the
			// item's text for the agent. A write lock, or a single read lock, gives "a write lock"
			// or "a read lock".
			result = (sharedResourceLock.LockType == SharedResourceLockType.Write ||
			          sharedResourceLock.NumberRequired == 1
				? $"a {sharedResourceLock.LockType.ToString().ToLower()} lock"
				: $"{sharedResourceLock.NumberRequired} {sharedResourceLock.LockType.ToString().ToLower()} locks")
			         + $" on {sharedResourceItem.ToString(agentId)}";
			return result;
		}

		/// <summary>
		/// Moves locks shelved under shelfId to toBuildId, rebuilding a lock request for each
		/// shelved entry and recording it as transferred. The shelf is always released at the end,
		/// even after an early return or an exception.
		/// </summary>
		public TransferLockResult TransferBuildLocks(int fromBuildId, int shelfId, int toBuildId,
			List<ConfigurationSharedResourceLock> fromBuildSharedResourceLocks,
			string toBuildVersion, string toConfigName, bool failIfNoLocksAvailable, 
			Func<Guid, SharedResourceItem> getSharedResourceItem)
		{
			var fail = false;
			var transferrdLocksCount = 0;
			var messages = new List<string>();
			try
			{
				lock (_sharedResourceItemLockListLock)
				{
					// With no shelf entries the early return still runs the finally block, which
					// then finds nothing to release.
					if (!_sharedResourceItemLocksByBuildId.TryGetValue(shelfId, out var itemQuotaKeyList))
					{
						return new TransferLockResult { Message = "No shared resource locks were shelved by source build" };
					}
					foreach (var itemQuotaKey in itemQuotaKeyList)
					{
						var sharedResourceItemId = itemQuotaKey.ItemId;
						AcquiredLockDetails currentAcquiredLockDetails = null;
						SharedResourceItem currentSharedResourceItem = null;
						if (_sharedResourceItemLocksByItemQuotaId.TryGetValue(sharedResourceItemId, out var previousLocks))
						{
							// Only the shelved copy is used, not the source build's own entry on
							// the same quota.
							currentAcquiredLockDetails = previousLocks.FirstOrDefault(b => b.BuildId == shelfId);
						}
						if (currentAcquiredLockDetails == null)
						{
							continue;
						}
						var shelvedSharedResourceLockDetails = currentAcquiredLockDetails;

						// 1. set currentSharedResourceItem, and initial sharedResourceLock (as ConfigurationSharedResourceLock)
						var fromBuildSharedResourceLock = fromBuildSharedResourceLocks
							.FirstOrDefault(x => x.SharedResourceItem != null && x.SharedResourceItem.Id == sharedResourceItemId);
						if (fromBuildSharedResourceLock == null)
						{
							// shouldn't happen
							foreach (var currentConfigurationSharedResourceLock in fromBuildSharedResourceLocks)
							{
								currentSharedResourceItem = currentConfigurationSharedResourceLock.SharedResourceItem
									.SharedResource.Items.FirstOrDefault(x => x.Id == sharedResourceItemId);
								if (currentSharedResourceItem != null)
								{
									fromBuildSharedResourceLock = currentConfigurationSharedResourceLock;
									break;
								}
							}
						}
						else
						{
							currentSharedResourceItem = fromBuildSharedResourceLock.SharedResourceItem;
						}
						// The callback is the last way to find the item.
						if (currentSharedResourceItem == null && getSharedResourceItem != null)
						{
							currentSharedResourceItem = getSharedResourceItem(sharedResourceItemId);
						}
						if (currentSharedResourceItem == null)
						{
							messages.Add($"No shared resource item was found matching id '{sharedResourceItemId}' acquired by source build");
							fail = true;
							// With failIfNoLocksAvailable the remaining shelved locks are skipped,
							// though the shelf is still released.
							if (failIfNoLocksAvailable)
							{
								break;
							}
							continue;
						}

						// 2. check whether quota can be exceeded
						var sharedResource = currentSharedResourceItem.SharedResource;
						// A missing resource counts as allowing the quota to be exceeded, so no
						// availability check is done.
						var allowExceededQuotaOptOut = sharedResource?.AllowBuildCompletedTriggersToExceededQuota ?? true;

						// 3. create target lock
						ConfigurationSharedResourceLock sharedResourceLock;
						if (fromBuildSharedResourceLock == null)
						{
							sharedResourceLock = new ConfigurationSharedResourceLock()
							{
								HoldWhileWaitingPromotion = shelvedSharedResourceLockDetails.HoldWhileWaitingPromotion,
								LockType = shelvedSharedResourceLockDetails.WriteLock? SharedResourceLockType.Write 
									: SharedResourceLockType.Read,
								NumberRequired = shelvedSharedResourceLockDetails.WriteLock ? 1 : shelvedSharedResourceLockDetails.ReadLockCount,
								Operation = SharedResourceLockOperation.DefaultLock,
								SharedResourceItem = currentSharedResourceItem
							};
						}
						else
						{
							sharedResourceLock = fromBuildSharedResourceLock.Copy();
							sharedResourceLock.NumberRequired = shelvedSharedResourceLockDetails.WriteLock? 1 
								: shelvedSharedResourceLockDetails.ReadLockCount;
							sharedResourceLock.LockType = shelvedSharedResourceLockDetails.WriteLock? SharedResourceLockType.Write
								: SharedResourceLockType.Read;
							sharedResourceLock.Operation = SharedResourceLockOperation.DefaultLock;
							sharedResourceLock.SharedResourceItem = currentSharedResourceItem;
						}

						// 4. check target lock available
						if (!allowExceededQuotaOptOut)
						{
							// The check passes no agent and excludes the source build, the shelf
							// and all shelved copies, so locks the target is taking over do not
							// count against it.
							var acquireLockResult = CanAcquireItemLock(sharedResourceLock, sharedResource, 
								currentSharedResourceItem, toBuildId, null, false, new List<int>() { fromBuildId, shelfId });
							if (!string.IsNullOrWhiteSpace(acquireLockResult.Message))
							{
								messages.Add(acquireLockResult.Message);
							}
							if (!acquireLockResult.CanAcquireLocks)
							{
								fail = true;
								if (failIfNoLocksAvailable)
								{
									break;
								}
								continue;
							}
						}

						// 5. acquire target lock
						var itemResult = AcquireItemLock(toBuildVersion, toBuildId, toConfigName, null, null,
							sharedResourceLock, currentSharedResourceItem, true);

						messages.Add(itemResult);
						transferrdLocksCount++;
					}
				}
			}
			finally
			{
				// 6. release shelved lock
				ReleaseLocks(shelfId);
			}

			var result = new TransferLockResult();
			// Any missing item or failed check marks the transfer as failed even when other locks
			// moved.
			result.CanTransferLocks = !fail;
			result.LocksTransferred = transferrdLocksCount;
			if (messages.Count > 0)
			{
				result.Message = string.Join(", ", messages);
			}
			return result;
		}

		/// <summary>
		/// Copies the build's lock entries under a new shelf id so they can later be given to
		/// another build through TransferBuildLocks. Returns -1 and 0 when the build holds no
		/// locks, otherwise the shelf id and the number of entries copied.
		/// </summary>
		public (int shelfId, int transferrableLockCount) ShelveBuildLocks(int fromBuildId, int maxBuildId,
			bool convertWriteLocksToReadLocks)
		{
			lock (_sharedResourceItemLockListLock)
			{
				// if nothing found to transfer, return -1
				if (!_sharedResourceItemLocksByBuildId.TryGetValue(fromBuildId, out var itemQuotaKeys) || itemQuotaKeys == null)
				{
					return (-1, 0);
				}

				// for shelved locks, get a new id
				var toBuildId = GetNewShelfId(maxBuildId);

				var count = 0;

				// iterate through itemQuotaKeys (keys in _sharedResourceItemLocksByBuildId index for fromBuildId)
				foreach (var itemQuotaKey in itemQuotaKeys)
				{
					var sharedResourceItemId = itemQuotaKey.ItemId;

					// 1a. find all locks on shared resource item
					if (_sharedResourceItemLocksByItemQuotaId.TryGetValue(sharedResourceItemId, out var acquiredLockCounts))
					{
						var newAcquiredLockCounts = new List<AcquiredLockDetails>();
						// 1b. Look for lock by fromBuildId
						foreach (var acquiredLockCount in acquiredLockCounts)
						{
							if (acquiredLockCount.BuildId == fromBuildId)
							{
								var key = GetKey(toBuildId, null);
								// With conversion, a write lock becomes one extra read lock.
								// Example: WriteLock true and 0 reads gives a copy with no write
								// lock and 1 read lock.
								var writeLock = !convertWriteLocksToReadLocks && acquiredLockCount.WriteLock;
								var readLockCount = acquiredLockCount.ReadLockCount;
								if (acquiredLockCount.WriteLock && convertWriteLocksToReadLocks)
								{
									readLockCount++;
								}
								// 2. Copy the lock and set the buildId to the shelfId
								var copy = new AcquiredLockDetails()
								{
									Key = key,
									BuildId = toBuildId,
									BuildNumber = acquiredLockCount.BuildNumber,
									ConfigurationName = acquiredLockCount.ConfigurationName,
									HoldWhileWaitingPromotion = acquiredLockCount.HoldWhileWaitingPromotion,
									LastAllocated = DateTime.UtcNow,
									WriteLock = writeLock,
									ReadLockCount = readLockCount,
									IsShelf = true
								};
								// 3. add copy to the collection with the actual lock
								newAcquiredLockCounts.Add(copy);
								// The copies sit next to the originals, so each quota counts both
								// until one is released.
								count++;
							}
						}

						// 4. Update the collection with the actual lock (to include the shelved copies)
						acquiredLockCounts.AddRange(newAcquiredLockCounts);
					}
				}

				// 5. Update _sharedResourceItemLocksByBuildId with new id (key)
				_sharedResourceItemLocksByBuildId.Add(toBuildId, itemQuotaKeys);

				// 6. Return new id
				return (toBuildId, count);
			}
		}

		private static int GetNewShelfId(int maxBuildId)
		{			
			// Example: maxBuildId 1000 gives a range of (2147483647 - 1000) / 3 = 715827549 and a
			// start of 715828549, so shelf ids start in a band above maxBuildId.
			var newIdRange = (int.MaxValue - maxBuildId) / 3;
			var startSlot = maxBuildId + newIdRange;
			var newId = startSlot + Random.GetRandomNumber(newIdRange);
			// New offsets are drawn until the id is non-negative and not already a key in the
			// build index.
			while (newId < 0 || _sharedResourceItemLocksByBuildId.ContainsKey(newId))
			{
				newId = startSlot + Random.GetRandomNumber(newIdRange);
			}
			return newId;
		}

		public void ReleaseLocks(int buildId, Guid? stageId = null, bool awaitingPromotion = false)
		{
			// Negative build ids return at once, so locks are never looked up for them.
			if (buildId < 0)
			{
				// ignore for unplanned executions
				return;
			}
			lock (_sharedResourceItemLockListLock)
			{
				if (!_sharedResourceItemLocksByBuildId.TryGetValue(buildId, out var itemQuotaKeys))
				{
					return;
				}

				if (stageId.HasValue) // for stages, use the stage key to locate the locks to release
				{
					// With a stage, only entries carrying that stage's key are removed, and the
					// build's other stages and whole-build locks stay.
					var key = GetKey(buildId, stageId);
					if (!_sharedResourceItemLocksByStageKey.TryGetValue(key, out var itemIds))
					{
						return;
					}
					foreach (var itemId in itemIds)
					{
						if (_sharedResourceItemLocksByItemQuotaId.TryGetValue(itemId, out var acquiredLockCounts))
						{
							acquiredLockCounts.RemoveAll(b => b.Key == key);
							// Remove the entry from _sharedResourceItemLocksByItemQuotaId dictionary if resource item count = 0
							if (acquiredLockCounts.Count < 1)
							{
								// Empty quota lists are removed so CheckAllLocksAreReleased can
								// rely on the dictionary being empty.
								_sharedResourceItemLocksByItemQuotaId.Remove(itemId);
							}
						}
					}
					_sharedResourceItemLocksByStageKey.Remove(key);
					itemQuotaKeys.RemoveAll(x => x.Key == key);
					// Remove the entry from _sharedResourceItemLocksByBuildId dictionary if count = 0
					if (itemQuotaKeys.Count < 1)
					{
						_sharedResourceItemLocksByBuildId.Remove(buildId);
					}
					else
					{
						_sharedResourceItemLocksByBuildId[buildId] = itemQuotaKeys;
					}
					return;
				}

				// Remove records for stages belonging to build
				if (_sharedResourceItemLocksByStageKey.Count > 0)
				{
					// The trailing underscore keeps build 42 from matching keys of build 420. The
					// list is copied first because entries are removed while iterating.
					foreach (var kv in _sharedResourceItemLocksByStageKey
						.Where(kv => kv.Key.StartsWith($"{buildId}_")).ToList())
					{
						_sharedResourceItemLocksByStageKey.Remove(kv.Key);
					}
				}

				// Remove records for build
				var remainingLocksForBuild = false;
				foreach (var itemQuotaKey in itemQuotaKeys)
				{
					var sharedResourceItemId = itemQuotaKey.ItemId;
					if (_sharedResourceItemLocksByItemQuotaId.TryGetValue(sharedResourceItemId, out var acquiredLockCounts))
					{
						// Removes every entry of the build, including its stage entries. When
						// awaitingPromotion is true, entries flagged HoldWhileWaitingPromotion
						// stay.
						acquiredLockCounts.RemoveAll(b => b.BuildId == buildId && (!awaitingPromotion || !b.HoldWhileWaitingPromotion));
						// Remove the entry from _sharedResourceItemLocksByItemQuotaId dictionary if resource item count = 0
						if (acquiredLockCounts.Count < 1)
						{
							_sharedResourceItemLocksByItemQuotaId.Remove(sharedResourceItemId);
						}
						else if (acquiredLockCounts.Any(b => b.BuildId == buildId))
						{
							remainingLocksForBuild = true;
						}
					}
				}
				// Remove the entry from _sharedResourceItemLocksByBuildId dictionary if count = 0
				if (!remainingLocksForBuild)
				{
					// The build index entry stays while held entries remain, so a later release
					// without awaitingPromotion can still find them.
					_sharedResourceItemLocksByBuildId.Remove(buildId);
				}
			}
		}
		
		/// <summary>
		/// Returns true only when all three indexes are empty.
		/// </summary>
		public bool CheckAllLocksAreReleased()
		{
			lock (_sharedResourceItemLockListLock)
			{
				if (_sharedResourceItemLocksByItemQuotaId.Count > 0)
				{
					return false;
				}
				if (_sharedResourceItemLocksByStageKey.Count > 0)
				{
					return false;
				}
				if (_sharedResourceItemLocksByBuildId.Count > 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A stage counts as released only when its key is absent from the stage index, from the
		/// build's key list and from every quota entry.
		/// </summary>
		public bool CheckAllStageLocksAreReleased(int buildId, Guid stageId)
		{
			lock (_sharedResourceItemLockListLock)
			{
				var key = GetKey(buildId, stageId);
				if (_sharedResourceItemLocksByStageKey.ContainsKey(key))
				{
					return false;
				}
				if (_sharedResourceItemLocksByBuildId.ContainsKey(buildId)
				    && _sharedResourceItemLocksByBuildId[buildId].Any(y => y.Key == key))
				{
					return false;
				}
				if (_sharedResourceItemLocksByItemQuotaId.Any(x => x.Value.Any(y => y.Key == key)))
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Clears every lock for every build at once.
		/// </summary>
		public void ReleaseAllLocks()
		{
			lock (_sharedResourceItemLockListLock)
			{
				_sharedResourceItemLocksByItemQuotaId.Clear();
				_sharedResourceItemLocksByStageKey.Clear();
				_sharedResourceItemLocksByBuildId.Clear();
			}
		}
		#endregion ISharedResourceLockController members ....................

		#region IStartableSingleton members .................................

		/// <summary>
		/// Nothing to do at startup; the lock state starts empty.
		/// </summary>
		public void OnApplicationStarting()
		{
		}

		public int StartupPriority => 0;

		#endregion IStartableSingleton members ..............................

		#endregion Public members ...................................................................
	}
}
