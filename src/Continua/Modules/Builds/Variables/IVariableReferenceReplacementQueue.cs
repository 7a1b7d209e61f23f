/*
 * Declares a try-pattern read of variable reference replacement progress, with optional project
 * and configuration ids.
 */
using System;
using System.Collections.Concurrent;
using Continua.Shared.Application;

namespace Continua.Modules.Builds.Variables;

public interface IVariableReferenceReplacementQueue
{
    bool TryGetVariableReplacementProgress(out VariableReferenceReplacementQueue.VariableReferenceProgress variableReferenceProgress, Guid? projectId = null,
        Guid? configurationId = null);
}
