/*
 * Runs a loop in which each registered handler receives the current transition and returns the
 * next target state, or null to stop. Cancellation redirects the target to a fixed cancel state
 * unless that target is exempt. Subscribers may replace each transition before it becomes current.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Continua.StateMachine
{
   public class StateMachine<T> where T : struct
   {
      private readonly Dictionary<Transition<T>, Func<Transition<T>, T?>> _transitions;
      private readonly CancellationToken _cancelToken;
      private readonly T _cancelState;
      private readonly T[] _dontCancelStates;

      public StateMachine(T cancelState, CancellationToken cancelToken, T[] dontCancelStates = null)
      {
         _transitions = new Dictionary<Transition<T>, Func<Transition<T>, T?>>();
         _cancelToken = cancelToken;
         _cancelState = cancelState;
         _dontCancelStates = dontCancelStates ?? Array.Empty<T>();
      }

      private Boolean StopRequested => _cancelToken.IsCancellationRequested;

      public Transition<T> Current { get; private set; }

      public event EventHandler<TransitioningEventArgs<T>> Transitioning;

      public void SetTransition(Transition<T> transition, Func<Transition<T>, T?> func)
      {
         _transitions[transition] = func;
      }

      public void Execute(Transition<T> begin)
      {
         Current = begin;

         while (true)
         {
            T? to = GetFunc(Current).Invoke(Current);

            // Cancellation is checked only after a handler returns, so a running handler always
            // finishes. A null result still ends the loop, and exempt targets proceed even when a
            // stop is requested.
            if (to != null && Array.IndexOf(_dontCancelStates, to) < 0 && StopRequested)
            {
               // The resulting transition from Current.To to the cancel state needs its own
               // registered handler, or GetFunc throws.
               to = _cancelState;
            }

            if (to == null)
            {
               break;
            }

            // The next transition starts at the previous target. For example, if A -> B returns C,
            // the next lookup is B -> C, unless a subscriber replaces it.
            Current = OnTransitioning(new Transition<T>(Current.To, to.Value));
         }
      }

      protected Transition<T> OnTransitioning(Transition<T> transition)
      {
         if (Transitioning != null)
         {
            var eventArgs = new TransitioningEventArgs<T>(transition);

            Transitioning(this, eventArgs);

            // Whatever the last subscriber left in the Transition property is used, not
            // necessarily the original.
            return eventArgs.Transition;
         }
         return transition;
      }

      private Func<Transition<T>, T?> GetFunc(Transition<T> transition)
      {
         if (_transitions.ContainsKey(transition))
         {
            return _transitions[transition];
         }

         // An unregistered begin transition also ends up here.
         throw new InvalidOperationException(String.Format("The transition '{0}' is not valid.", transition));
      }
   }
}
