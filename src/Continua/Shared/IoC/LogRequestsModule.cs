/*
 * Prints an indented console trace of each Autofac component resolution and stops runaway nesting.
 * Each registration gets Preparing and Activating handlers that move one shared per-thread
 * counter. A build callback hooks the root scope and every child scope, so that a resolve
 * operation ending in an exception writes back the counter it saw at its start.
 */
using System.Collections.Concurrent;
using System.Threading;
using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;

namespace Continua.Shared.IoC
{
    /// <summary>
    /// Resolution depth is tracked per managed thread. Preparing adds one to the depth and
    /// Activating takes one away, so the indented lines show nesting. A resolution that fails
    /// never reaches Activating, so its operation puts the depth back to where it began.
    /// </summary>
    public class LogRequestsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterBuildCallback(RestoreDepthOnFailure);
        }

        static void RestoreDepthOnFailure(ILifetimeScope scope)
        {
            // Child scopes get the same hook, so resolves started from nested scopes also restore
            // depth on failure.
            scope.ChildLifetimeScopeBeginning += (sender, args) => RestoreDepthOnFailure(args.LifetimeScope);
            scope.ResolveOperationBeginning += (sender, args) =>
            {
                var threadId = Thread.CurrentThread.ManagedThreadId;
                // A missing key leaves depth at 0.
                _threadDepths.TryGetValue(threadId, out var depth);
                args.ResolveOperation.CurrentOperationEnding += (operation, ending) =>
                {
                    if (ending.Exception == null)
                        return;
                    // Example: a resolve that starts at depth 2 and throws at depth 5 writes 2
                    // back, while one that starts at 0 removes the entry.
                    if (depth > 0)
                        _threadDepths[threadId] = depth;
                    else
                        _threadDepths.TryRemove(threadId, out depth);
                };
            };
        }

        protected override void AttachToComponentRegistration(IComponentRegistry componentRegistry, IComponentRegistration registration)
        {
            registration.Preparing += RegistrationOnPreparing;
            registration.Activating += RegistrationOnActivating;

            base.AttachToComponentRegistration(componentRegistry, registration);
        }


        void RegistrationOnPreparing(object sender, PreparingEventArgs preparingEventArgs)
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;

            // The first Preparing on a thread stores 1, and a third nested level prints four
            // dashes.
            var depth = _threadDepths.AddOrUpdate(threadId, 1, (id, count) => count + 1);
            var dashes = new string('-', (depth - 1) * 2);

            System.Console.WriteLine($"{dashes}Resolving {preparingEventArgs.Component.Activator.LimitType} on thread {threadId}");

            // The 21st nested Preparing aborts the resolution.
            if (depth > 20)
                throw new System.Exception("Excessive depth in IoC resolution - check for circular dependency");
        }

        void RegistrationOnActivating(object sender, ActivatingEventArgs<object> activatingEventArgs)
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;

            // A missing key is stored as 1 here, not decremented.
            var depth = _threadDepths.AddOrUpdate(threadId, 1, (id, count) => count - 1);
            // Entries at 0 are dropped, so only threads that are mid-resolution keep a key.
            if (depth < 1)
                _threadDepths.TryRemove(threadId, out depth);
            if (depth < 0)
                depth = 0;

            var dashes = new string('-', (depth) * 2);

            System.Console.WriteLine($"{dashes}Activating {activatingEventArgs.Component.Activator.LimitType} on thread {threadId}");
        }


        /// <summary>
        /// Maps managed thread id to the current nesting depth and is shared by all handlers and
        /// scopes.
        /// </summary>
        static readonly ConcurrentDictionary<int, int> _threadDepths = new ConcurrentDictionary<int, int>();
    }
}
