/*
 * Settings for changing a server variable, adding which variables to update and how the build
 * write lock is handled to the common value settings.
 */
using Continua.Shared;

namespace Continua.Stepping.Common
{
    public class ServerVariableValueInfo : VariableValueInfo
    {
        public bool UpdateBuildVariable { get; set; }
        public bool UpdateAgentVariable { get; set; }

        public bool KeepBuildWriteLock { get; set; }
        public bool ReleaseLockOnStageEnd { get; set; }
    }
}
