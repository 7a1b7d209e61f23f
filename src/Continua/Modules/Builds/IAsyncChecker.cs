/*
 * Contract for a check that can be run, reset and given its exceptions.
 */
using System;

namespace Continua.Modules.Builds
{
    internal interface IAsyncChecker
    {
        bool Check();
        bool ResetState(bool terminate = false, bool resetting = false);
        bool HandleCheckException(Exception ex);
    }
}
