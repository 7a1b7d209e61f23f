/*
 * Extends the set-variable parsing with four optional flags for server variables: whether to also
 * update the build and agent variables, and how the build write lock is kept or released. Name,
 * value and regex parsing, with their exceptions, run first in the base ApplyParameters.
 */
using System;
using System.Collections.Generic;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common.MessageParser
{
    public class SetServerVariableMessageType : SetVariableMessageType
    {
        #region Override Methods

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            // Each flag changes only when its key is present, and then becomes true only for a
            // case-insensitive "true"; an absent key keeps the current value, which is false
            // unless assigned through the public setter.
            if (parameters.TryGetValue("updatebuildvariable", out var updateBuildVariable))
            {
                UpdateBuildVariable = updateBuildVariable.Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            if (parameters.TryGetValue("updateagentvariable", out var updateAgentVariable))
            {
                UpdateAgentVariable = updateAgentVariable.Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            if (parameters.TryGetValue("keepbuildwritelock", out var keepBuildWriteLock))
            {
                KeepBuildWriteLock = keepBuildWriteLock.Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            if (parameters.TryGetValue("releaselockonstageend", out var releaseLockOnStageEnd))
            {
                ReleaseLockOnStageEnd = releaseLockOnStageEnd.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        #endregion

        #region Constructors

        public SetServerVariableMessageType(string raw)
            : base(raw)
        {
        }

        #endregion

        #region Properties

        public bool UpdateBuildVariable { get; set; }

        public bool UpdateAgentVariable { get; set; }

        public bool KeepBuildWriteLock { get; set; }

        public bool ReleaseLockOnStageEnd { get; set; }

        #endregion
    }
}
