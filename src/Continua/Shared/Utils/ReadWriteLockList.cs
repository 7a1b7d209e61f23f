/*
 * Gives each id its own ReaderWriterLockSlim and runs an action while holding a read, write or
 * upgradeable-read lock on it. Lock objects are created on first use and kept in a dictionary
 * guarded by _mainLock, each with a count of the calls waiting on or holding it. When the last
 * such call finishes, the entry is removed and its lock disposed, so the dictionary holds only ids
 * in use. AssertDone throws while any entry remains.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Continua.Shared.Utils
{
    public class ReadWriteLockList<TId>
    {
        /// <summary>
        /// Milliseconds each TryEnter attempt waits before the loop checks the cancellation source
        /// again; this bounds how late a cancellation is noticed.
        /// </summary>
        private const int LockSpinTimeout = 200;
        private readonly LockRecursionPolicy _lockRecursionPolicy;
        private readonly Dictionary<TId, LockObj> _lockObjects = new Dictionary<TId, LockObj>();
        private readonly object _mainLock = new object();

        public ReadWriteLockList(LockRecursionPolicy lockRecursionPolicy = LockRecursionPolicy.NoRecursion)
        {
            _lockRecursionPolicy = lockRecursionPolicy;
        }

        /// <summary>
        /// Runs action under a shared read lock for id, so readers of one id proceed together while
        /// writers wait. With a cancellation source, the lock is retried in 200 ms slices. If
        /// cancellation comes first, action is skipped and no exception is thrown; for example, a
        /// source already cancelled on entry never enters the loop. Without a source the call
        /// blocks until the lock is free. Under the default NoRecursion policy, nesting calls for
        /// the same id on one thread makes the lock throw.
        /// </summary>
        public void WithReadLock(TId id, CancellationTokenSource cancelTokenSource, Action action)
        {
            LockObj lockObj;

            lock (_mainLock)
            {
                if (!_lockObjects.TryGetValue(id, out lockObj))
                {
                    lockObj = new LockObj(_lockRecursionPolicy);
                    _lockObjects.Add(id, lockObj);
                }
                // Counting before leaving _mainLock stops a finishing call from removing and
                // disposing this lock object while this call is about to wait on it.
                lockObj.ReferenceCount++;
            }

            var obtainedLock = false;

            var canceled = false;

            try
            {
                if (cancelTokenSource != null)
                {
                    while (!cancelTokenSource.IsCancellationRequested)
                    {
                        obtainedLock = lockObj.Lock.TryEnterReadLock(LockSpinTimeout);

                        if (obtainedLock)
                            break;
                    }

                    // Rechecked after the loop, so a lock taken just as cancellation was requested
                    // still counts as canceled: action is skipped, but the lock is still released
                    // below.
                    canceled = cancelTokenSource.IsCancellationRequested;
                }
                else
                {
                    lockObj.Lock.EnterReadLock();
                    obtainedLock = true;
                }

                if (obtainedLock && !canceled)
                {
                    action();
                }
            }
            finally
            {
                lock (_mainLock)
                {
                    // The count drops and the lock is released in one critical section. Release
                    // comes before Dispose because a ReaderWriterLockSlim that is still held
                    // cannot be disposed.
                    lockObj.ReferenceCount--;

                    if (lockObj.ReferenceCount <= 0)
                    {
                        _lockObjects.Remove(id);

                        if (obtainedLock)
                            lockObj.Lock.ExitReadLock();

                        lockObj.Dispose();
                    }
                    else if (obtainedLock)
                        lockObj.Lock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Same flow as WithReadLock but with an exclusive write lock, so action runs with no
        /// reader or other writer on the same id.
        /// </summary>
        public void WithWriteLock(TId id, CancellationTokenSource cancelTokenSource, Action action)
        {
            LockObj lockObj;

            lock (_mainLock)
            {
                if (!_lockObjects.TryGetValue(id, out lockObj))
                {
                    lockObj = new LockObj(_lockRecursionPolicy);
                    _lockObjects.Add(id, lockObj);
                }
                lockObj.ReferenceCount++;
            }

            var obtainedLock = false;

            var canceled = false;

            try
            {
                if (cancelTokenSource != null)
                {
                    while (!cancelTokenSource.IsCancellationRequested)
                    {
                        obtainedLock = lockObj.Lock.TryEnterWriteLock(LockSpinTimeout);

                        if (obtainedLock)
                            break;
                    }

                    canceled = cancelTokenSource.IsCancellationRequested;
                }
                else
                {
                    lockObj.Lock.EnterWriteLock();
                    obtainedLock = true;
                }

                if (obtainedLock && !canceled)
                {
                    action();
                }
            }
            finally
            {
                lock (_mainLock)
                {
                    lockObj.ReferenceCount--;

                    if (lockObj.ReferenceCount <= 0)
                    {
                        _lockObjects.Remove(id);

                        if (obtainedLock)
                            lockObj.Lock.ExitWriteLock();

                        lockObj.Dispose();
                    }
                    else if (obtainedLock)
                        lockObj.Lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Same flow with an upgradeable read lock, which can coexist with plain readers but admits
        /// only one upgradeable holder per id at a time.
        /// </summary>
        public void WithUpgradableReadLock(TId id, CancellationTokenSource cancelTokenSource, Action action)
        {
            LockObj lockObj;

            lock (_mainLock)
            {
                if (!_lockObjects.TryGetValue(id, out lockObj))
                {
                    lockObj = new LockObj(_lockRecursionPolicy);
                    _lockObjects.Add(id, lockObj);
                }
                lockObj.ReferenceCount++;
            }

            var obtainedLock = false;

            var canceled = false;

            try
            {
                if (cancelTokenSource != null)
                {
                    while (!cancelTokenSource.IsCancellationRequested)
                    {
                        obtainedLock = lockObj.Lock.TryEnterUpgradeableReadLock(LockSpinTimeout);

                        if (obtainedLock)
                            break;
                    }

                    canceled = cancelTokenSource.IsCancellationRequested;
                }
                else
                {
                    lockObj.Lock.EnterUpgradeableReadLock();
                    obtainedLock = true;
                }

                if (obtainedLock && !canceled)
                {
                    action();
                }
            }
            finally
            {
                lock (_mainLock)
                {
                    lockObj.ReferenceCount--;

                    if (lockObj.ReferenceCount <= 0)
                    {
                        _lockObjects.Remove(id);

                        if (obtainedLock)
                            lockObj.Lock.ExitUpgradeableReadLock();

                        lockObj.Dispose();
                    }
                    else if (obtainedLock)
                        lockObj.Lock.ExitUpgradeableReadLock();
                }
            }
        }

        /// <summary>
        /// Throws when any id still has an entry, that is, while some With...Lock call has not
        /// finished.
        /// </summary>
        public void AssertDone()
        {
            if (_lockObjects.Count > 0)
                throw new Exception($"LockList still has {_lockObjects.Count} locks");
        }

        /// <summary>
        /// Pairs one lock with the number of calls using it; Dispose nulls Lock, so a second
        /// Dispose does nothing.
        /// </summary>
        private class LockObj : IDisposable
        {
            public int ReferenceCount { get; set; }
            public ReaderWriterLockSlim Lock { get; private set; }

            public LockObj(LockRecursionPolicy lockRecursionPolicy)
            {
                Lock = new ReaderWriterLockSlim(lockRecursionPolicy);
            }

            public void Dispose()
            {
                if (Lock != null)
                {
                    Lock.Dispose();
                    Lock = null;
                }
            }
        }
    }
}
