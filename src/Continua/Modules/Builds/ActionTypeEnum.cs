/*
 * Combinable flags that mark an action as a parent, an error handler, both or neither.
 */
using System;

namespace Continua.Modules.Builds
{
    [Flags]
    public enum ActionTypeEnum
    {
        None = 0,
        Parent = 1 << 0,
        ErrorHandler = 1 << 1
    }
}
