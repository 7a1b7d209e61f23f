/*
 * Carries the proposed transition to Transitioning subscribers, whose setter lets them substitute
 * another.
 */
using System;

namespace Continua.StateMachine
{
   public class TransitioningEventArgs<T> : EventArgs where T : struct
   {
      public TransitioningEventArgs(Transition<T> transition)
      {
         Transition = transition;
      }

      public Transition<T> Transition { get; set; }
   }
}
