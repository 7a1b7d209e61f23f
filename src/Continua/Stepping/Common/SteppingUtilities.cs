/*
 * Walks linked trees of actions depth first to visit, count, name or find them. Siblings are
 * chained through Next, and IParent actions hold a FirstChild.
 */
using System;

namespace Continua.Stepping.Common
{
    public static class SteppingUtilities
    {
        /// <summary>
        /// Visits each action before its children. Returning false skips that action's children,
        /// but the walk goes on with its siblings.
        /// </summary>
        public static void Visit(Action action, Func<Action, bool> visitor)
        {
            while (action != null)
            {
                if (visitor(action))
                {
                    if (action is IParent parent)
                        Visit(parent.FirstChild, visitor);
                }
                action = action.Next;
            }
        }

        public static int Visit(Action action, Func<Action, int> visitor)
        {
            int total = 0;
            while (action != null)
            {
                // A count of -1 or less skips the children, yet the count itself is still added to
                // the total. Example: a parent returning 1 with two children returning 1 each adds
                // 3.
                int count = visitor(action);
                if (count > -1)
                {
                    if (action is IParent parent)
                    {
                        int subCount = Visit(parent.FirstChild, visitor);
                        count += subCount;
                    }
                }
                total += count;
                action = action.Next;
            }
            return total;
        }

        public static void ExpandActionNames(Action action)
        {
            // Disabled actions keep their NameEx, and their children are not visited.
            Visit(action, (Action a) =>
            {
                if (!a.Enabled)
                    return false;
                a.NameEx = a.GetExpandedName();
                return true;
            });
        }

        
        /// <summary>
        /// Searches depth first. If no action matches, the loop runs off the chain and action
        /// becomes null, so null is returned.
        /// </summary>
        public static Action GetAction(Action action, Guid id)
        {
            for (; action != null; action = action.Next)
            {
                if (action.Id == id)
                    break;

                if (action is IParent parent)
                {
                    Action result = GetAction(parent.FirstChild, id);
                    if (result != null)
                        return result;
                }
            }
            return action;
        }
    }
}
