/*
 * Declares expansion of shared resource lock labels for a build through a dynamic descriptor,
 * whose rootDescriptor is marked NotNull, and lookup of a build's acquired locks grouped by string
 * key.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using JetBrains.Annotations;
using Continua.Shared.Descriptors;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.SharedResourceLocks;

public interface ISharedResourceLockManager
{
    FuncResult ExpandSharedResourceLockLabelsUsingDescriptor(ISession session, Build build, Guid? agentId, List<SharedResourceLock> sharedResourceLocks, [NotNull] DynamicDescriptor rootDescriptor);
    Dictionary<string, List<LabelLockCountDTO>> GetAcquiredShareResourceLocks(int buildId);
}
