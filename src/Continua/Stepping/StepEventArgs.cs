using System;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Stepping
{
    /// <summary>
    /// Carries the action the stepping engine is about to run.
    /// </summary>
    public class StepEventArgs : EventArgs
    {
        public StepEventArgs(Action action)
        {
            Action = action;
        }

        public Action Action { get; }
    }
}
