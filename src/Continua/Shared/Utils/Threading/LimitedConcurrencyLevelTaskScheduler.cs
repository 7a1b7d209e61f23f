/*
 * QueueTask appends to a linked list under its lock and, while fewer pool work items than the
 * limit are out, starts another one. Each work item takes tasks from the front until the list is
 * empty, then gives its slot back inside the same lock. A thread-static flag marks threads doing
 * this, and inlining is allowed only on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Continua.Shared.Utils.Threading
{
    /// <summary>
    /// Runs queued tasks on the thread pool, never more than the given number at a time; the rest
    /// wait in order of arrival.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        /// <summary>
        /// One flag per thread, shared by all instances; set only while a pool work item is
        /// draining a queue.
        /// </summary>
        [ThreadStatic]
        private static bool _currentThreadIsProcessingItems;

        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
        private readonly int _maxDegreeOfParallelism;
        /// <summary>
        /// Pool work items started and not yet finished, read and changed only under the _tasks
        /// lock; it stays from 0 to the limit. With a limit of 2 and five tasks queued at once, two
        /// work items start and three tasks wait in the list.
        /// </summary>
        private int _delegatesQueuedOrRunning;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
        {
            _maxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        protected sealed override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                if (_delegatesQueuedOrRunning < _maxDegreeOfParallelism)
                {
                    ++_delegatesQueuedOrRunning;
                    NotifyThreadPoolOfPendingWork();
                }
            }
        }

        /// <summary>
        /// Each pool worker drains the queue until it is empty, then gives its slot back.
        /// </summary>
        private void NotifyThreadPoolOfPendingWork()
        {
            ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                _currentThreadIsProcessingItems = true;
                try
                {
                    while (true)
                    {
                        Task item;
                        lock (_tasks)
                        {
                            if (_tasks.Count == 0)
                            {
                                // Checking for empty and giving the slot back in one lock step
                                // matters: otherwise a task queued between them would see every
                                // slot taken and never be started.
                                --_delegatesQueuedOrRunning;
                                break;
                            }

                            item = _tasks.First.Value;
                            _tasks.RemoveFirst();
                        }

                        // Runs outside the lock so other threads can queue while the task runs;
                        // TryExecuteTask returns false for a task already run elsewhere, such as
                        // one inlined.
                        TryExecuteTask(item);
                    }
                }
                finally
                {
                    _currentThreadIsProcessingItems = false;
                }
            }, null);
        }

        /// <summary>
        /// Inlining is allowed only on a thread already working for this scheduler, so the limit holds.
        /// </summary>
        protected sealed override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (!_currentThreadIsProcessingItems)
                return false;

            // A queued task is taken out of the list first so no worker runs it too; if it is
            // gone, a worker already has it and inlining is declined.
            if (taskWasPreviouslyQueued && !TryDequeue(task))
                return false;

            return TryExecuteTask(task);
        }

        protected sealed override bool TryDequeue(Task task)
        {
            lock (_tasks)
                return _tasks.Remove(task);
        }

        protected sealed override IEnumerable<Task> GetScheduledTasks()
        {
            var lockTaken = false;
            try
            {
                // TryEnter doesn't wait; when the lock is busy the method throws
                // NotSupportedException, which tells a debugger the list is unavailable.
                Monitor.TryEnter(_tasks, ref lockTaken);
                if (lockTaken)
                    return _tasks.ToArray();

                throw new NotSupportedException();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_tasks);
            }
        }
    }
}
