/*
 * Declares acquiring, inspecting and releasing variable locks held by builds, one variable or all
 * for a build, optionally per stage.
 */
using System;

namespace Continua.Modules.Builds.Variables;

public interface IVariableController
{
    bool ReleaseLocks(int buildId, Guid? stageId = null);

    bool ReleaseLock(string variableName, int buildId, Guid? stageId = null);

    VariableController.VariableLockResult GetLockDetails(string variableName, int? buildId = null);

    VariableController.VariableLockResult AcquireLock(string variableName, int buildId, string buildVersion, string configName, string projectName, Guid? stageId = null);
}
