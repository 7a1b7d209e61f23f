using System;
using System.Collections.Generic;

namespace Continua.Shared.Utils
{
	/// <summary>
	/// Lock object for locking by ID
	/// </summary>
	public class LockList<TId, TResult>
	{
		/// <summary>
		/// Blow up if there are locks (used for debugging)
		/// </summary>
		public void AssertDone()
		{
			// The count includes callers still waiting on a per-id lock.
			if (_lockObjs.Count > 0)
			{
				throw new Exception($"LockList still has {_lockObjs.Count} locks");
			}
		}

		/// <summary>
		/// Obtain a lock for a given ID, and perform an action while locked
		/// </summary>
		public void WithLock(TId id, Action<TId> action)
		{
			LockObj id_lock;

			lock (_mainLock)
			{
				if (!_lockObjs.TryGetValue(id, out id_lock))
				{
					id_lock = new LockObj();
					_lockObjs.Add(id, id_lock);
				}

				// Counted under _mainLock before waiting on id_lock. A concurrent release then
				// cannot remove the entry and let a third caller create a second lock for the same
				// id.
				id_lock.ReferenceCount++;
			}

			lock (id_lock)
			{
				try
				{
					action(id);
				}
				finally
				{
					lock (_mainLock)
					{
						id_lock.ReferenceCount--;
						// The last holder or waiter removes the entry, so the dictionary holds
						// only ids in use.
						if (id_lock.ReferenceCount <= 0)
						{
							_lockObjs.Remove(id);
						}
					}
				}
			}

		}

		/// <summary>
		/// Perform an action with all locks released.
		/// Spins until no locks are held (in the LockList), then runs
		/// the user-specified action.
		/// </summary>
		public void WithLock(Action action)
		{
			// This busy-waits without sleeping. The action runs inside _mainLock, so no per-id
			// lock can start until it finishes.
			int lockCount = 0;
			do
			{
				lock (_mainLock)
				{
					lockCount = _lockObjs.Count;

					if (lockCount == 0)
					{
						action();
					}
				}
			} while (lockCount > 0);
		}

		/// <summary>
		/// Obtain a lock for a given ID, and perform a function while locked and return the result.
		/// </summary>
		public TResult WithFuncLock(TId id, Func<TId, TResult> function)
		{
			LockObj id_lock;

			lock (_mainLock)
			{
				if (!_lockObjs.TryGetValue(id, out id_lock))
				{
					id_lock = new LockObj();
					_lockObjs.Add(id, id_lock);
				}

				id_lock.ReferenceCount++;
			}

			lock (id_lock)
			{
				try
				{
					return function(id);
				}
				finally
				{
					lock (_mainLock)
					{
						id_lock.ReferenceCount--;
						if (id_lock.ReferenceCount <= 0)
						{
							_lockObjs.Remove(id);
						}
					}
				}
			}
		}

		private class LockObj
		{
			public int ReferenceCount { get; set; }
		}

		private readonly Dictionary<TId, LockObj> _lockObjs = new Dictionary<TId, LockObj>();
		private readonly object _mainLock = new object();
	}

	/// <summary>
	/// Lock object for locking by ID
	/// </summary>
	public class LockList<TId> : LockList<TId, bool>
	{
	}
}
