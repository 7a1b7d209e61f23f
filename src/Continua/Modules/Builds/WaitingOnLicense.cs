/*
 * Holds a build id together with an AutoResetEvent handle, both set in the constructor and both
 * settable.
 */
using System.Threading;

namespace Continua.Modules.Builds
{
    internal class WaitingOnLicense
    {
        public WaitingOnLicense(int buildId, AutoResetEvent handle)
        {
            BuildId = buildId;
            Handle = handle;
        }

        public int BuildId { get; set; }
        public AutoResetEvent Handle { get; set; }
    }
}
