using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Extensions
{
    public static class StackExtensions
    {
        /// <summary>
        /// A new stack holding the same items in the same order; pushing on one leaves the other
        /// unchanged.
        /// </summary>
        public static Stack<T> Clone<T>(this Stack<T> stack)
        {
            return new Stack<T>(stack.Reverse());
        }
    }
}
