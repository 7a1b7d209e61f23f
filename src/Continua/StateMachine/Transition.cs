/*
 * Immutable pair of states used as a handler key, compared by value on both states. The XOR hash
 * gives A -> B and B -> A the same hash, yet they stay unequal.
 */
using System;
using System.Globalization;

namespace Continua.StateMachine
{
   public class Transition<T> : IEquatable<Transition<T>> where T : struct
   {
      public Transition(T from, T to)
      {
         From = from;
         To = to;
      }

      public T From { get; }

      public T To { get; }

      public override Boolean Equals(Object obj)
      {
         return Equals(obj as Transition<T>);
      }

      public override int GetHashCode()
      {
         return From.GetHashCode() ^ To.GetHashCode();
      }

      public Boolean Equals(Transition<T> other)
      {
         if (other == null)
         {
            return false;
         }

         return Object.Equals(From, other.From) && Object.Equals(To, other.To);
      }

      public override String ToString()
      {
         return String.Format(CultureInfo.InvariantCulture, "{0} -> {1}", From, To);
      }
   }
}
