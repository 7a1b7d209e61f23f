/*
 * Keeps in-memory write locks on variable names so that only one build or one manual editor can
 * write a given name at a time. All state lives in static dictionaries guarded by a single lock
 * object, so every instance shares one table. The main map goes from name to lock details, and two
 * indexes list names by build id and by stage id so that a build's or a stage's locks can be freed
 * together. Locks are taken with AcquireLock and released with ReleaseLock or ReleaseLocks using
 * the same build id, and the same stage id when one was given. Build id -1 marks a manual edit,
 * with the editor's name stored in the build-version field.
 */
using Continua.Shared.Application;
using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Variables
{
	public class VariableController : IStoppableSingleton, IVariableController
    {
        public void OnApplicationStopping()
        {
        }

        /// <summary>
        /// Guards all three dictionaries; every member that reads or changes them takes it, so each
        /// change to the three tables is made as one step.
        /// </summary>
        private static readonly object _variableLocksMainLock = new object();
        private static readonly Dictionary<string, VariableWriteLockDetails> _variableLocks = new Dictionary<string, VariableWriteLockDetails>();
        /// <summary>
        /// Build id to the names it locked; emptied lists are removed on release.
        /// </summary>
        private static readonly Dictionary<int, List<string>> _variableLocksByBuildId = new Dictionary<int, List<string>>();
        /// <summary>
        /// Stage id to the names locked with that stage; filled only when a stage id is passed to
        /// AcquireLock.
        /// </summary>
        private static readonly Dictionary<Guid, List<string>> _variableLocksByStageId = new Dictionary<Guid, List<string>>();

        /// <summary>
        /// Runs the action while holding the main lock, so no lock can be acquired or released
        /// meanwhile; it does not check whether the name is locked. The action should be short and
        /// must not wait on another thread that needs this lock.
        /// </summary>
        public void WithVariableReadLock(string variableName, Action<string> action)
        {
            lock (_variableLocksMainLock)
            {
                action(variableName);
            }
        }

        public bool IsLocked(string variableName)
        {
            lock (_variableLocksMainLock)
            {
                return _variableLocks.TryGetValue(variableName, out var result);
            }
        }

        /// <summary>
        /// Reports lock state without changing it. When the name is free, LockAcquired is true to
        /// signal that it can be taken. When it is held, LockAcquired stays false even for the
        /// current build, and LockedByCurrentBuild is set only when a build id is passed.
        /// </summary>
        public VariableLockResult GetLockDetails(string variableName, int? buildId = null)
        {
            var lockResult = new VariableLockResult
            {
                LockAcquired = false,
            };

            lock (_variableLocksMainLock)
            {
                if (_variableLocks.TryGetValue(variableName, out var result))
                {
                    lockResult.IsLocked = true;

                    if (buildId.HasValue)
                    {
                        lockResult.LockedByCurrentBuild = result.BuildId == buildId.Value;
                    }

                    if (lockResult.LockedByCurrentBuild)
                    {
                        lockResult.Message = $"Variable '{variableName}' is already locked by the current build and is therefore available to write to. It has been locked since {result.LockedAt} (server time).";
                    }
                    else
                    {
                        lockResult.Message = $"Variable '{variableName}' is currently locked by build {result.BuildId} (version '{result.BuildVersion}') of configuration '{result.ConfigurationName}' of project '{result.ProjectName}'. It has been locked since {result.LockedAt} (server time).";
                    }

                    lockResult.Details = result;

                    return lockResult;
                }
            }

            lockResult.LockAcquired = true;
            lockResult.IsLocked = false;
            lockResult.Message = $"Variable '{variableName}' is not currently locked.";

            return lockResult;
        }

        /// <summary>
        /// Takes a write lock on the name or reports who holds it. Any non-zero build id is
        /// accepted and 0 is rejected. LockAcquired is true for a new lock or when the same
        /// positive build already holds the name; otherwise it is false, with a message naming the
        /// holder.
        /// </summary>
        public VariableLockResult AcquireLock(string variableName, int buildId, string buildVersion, string configName, string projectName, Guid? stageId = null)
        {
            if (buildId == 0)
            {
                throw new ArgumentException("Build id must be greater than 0", nameof(buildId));
            }

            var lockResult = new VariableLockResult();

            lock (_variableLocksMainLock)
            {
                if (_variableLocks.TryGetValue(variableName, out var existingLockDetails))
                {
                    lockResult.IsLocked = true;

                    // Re-entry: a build asking again for a name it already holds succeeds without
                    // a new entry or index update, so one release frees it. -1 is excluded here,
                    // so two manual edits of the same name always conflict, even by the same user.
                    if (existingLockDetails.BuildId != -1 && existingLockDetails.BuildId == buildId)
                    {
                        lockResult.LockAcquired = true;
                        lockResult.LockedByCurrentBuild = true;

                        // Return original lock details as lock is not being updated or affected in any way
                        lockResult.Message = $"Variable '{variableName}' is already locked by the current build and is therefore available to write to. It has been locked since {existingLockDetails.LockedAt} (server time).";
                        lockResult.Details = existingLockDetails;

                        return lockResult;
                    }

                    lockResult.LockedByCurrentBuild = false;

                    // Return existing lock details as new lock will not be acquired
                    lockResult.Message = $"Variable '{variableName}' is currently ";

                    // This lock was created by a user manually editing or creating a manual build
                    if (existingLockDetails.BuildId == -1)
                    {
                        lockResult.Message += $"being manually edited by '{existingLockDetails.BuildVersion}' ";

                        // The scope shown comes from which names were stored: a configuration name
                        // means configuration level, otherwise a project name means project level,
                        // otherwise application level. UpdateVariable passes an empty
                        // configuration name, so its locks show project or application level.
                        if (!string.IsNullOrEmpty(existingLockDetails.ConfigurationName))
                        {
                            lockResult.Message += $" at configuration level for '{existingLockDetails.ConfigurationName}' of project '{existingLockDetails.ProjectName}'";
                        }
                        else if (!string.IsNullOrEmpty(existingLockDetails.ProjectName))
                        {
                            lockResult.Message += $" at project level for project '{existingLockDetails.ProjectName}'";
                        }
                        else
                        {
                            lockResult.Message += " at application level";
                        }
                    }
                    else
                    {
                        lockResult.Message += $"locked for writing by build {existingLockDetails.BuildId} (version '{existingLockDetails.BuildVersion}') of configuration '{existingLockDetails.ConfigurationName}' of project '{existingLockDetails.ProjectName}'";
                    }

                    lockResult.Message += $". It has been locked since {existingLockDetails.LockedAt} (server time).";
                    lockResult.Details = existingLockDetails;

                    return lockResult;
                }

                // Acquire lock by adding a lock entry and indexing it by build and stage and return as a success result
                var lockDetails = new VariableWriteLockDetails
                {
                    BuildId = buildId,
                    BuildVersion = buildVersion,
                    ConfigurationName = configName,
                    ProjectName = projectName,
                    StageId = stageId,
                    Key = variableName,
                    LockedAt = DateTime.Now
                };

                // Write locks are indexed by their variable name key.
                _variableLocks.Add(variableName, lockDetails);

                // Write locks by build id are indexed by variable names
                if (!_variableLocksByBuildId.TryGetValue(buildId, out var buildVariables))
                {
                    buildVariables = new List<string>();
                    _variableLocksByBuildId.Add(buildId, buildVariables);
                }

                // The name goes into the build's list so ReleaseLock and ReleaseLocks with this
                // build id can find it; the Add to the main table above cannot hit a duplicate
                // because TryGetValue failed under the same lock.
                buildVariables.Add(variableName);

                // Write locks by stage id are indexed by variable names
                if (!stageId.IsNullOrEmpty())
                {
                    // The stage index is filled only when a stage id is given and IsNullOrEmpty
                    // does not report it as empty.
                    if (!_variableLocksByStageId.TryGetValue(stageId.Value, out var stageVariables))
                    {
                        stageVariables = new List<string>();
                        _variableLocksByStageId.Add(stageId.Value, stageVariables);
                    }

                    stageVariables.Add(variableName);
                }

                lockResult.LockAcquired = true;
                lockResult.IsLocked = true;
                lockResult.Message = "Write lock acquired for '" + variableName + "'";
                lockResult.Details = lockDetails;
            }

            return lockResult;
        }

        /// <summary>
        /// Frees one name, but only when it is listed under the given build id; otherwise it
        /// returns false and changes nothing, so a build cannot free a manual lock (id -1) or
        /// another build's lock on the same name. Returns true when the main entry was removed.
        /// </summary>
        public bool ReleaseLock(string variableName, int buildId, Guid? stageId = null)
        {
            lock (_variableLocksMainLock)
            {
                if (!_variableLocksByBuildId.TryGetValue(buildId, out var buildVariables))
                {
                    return false;
                }

                var removed = buildVariables.Remove(variableName);
                if (!removed)
                {
                    return removed;
                }

                // Emptied build lists are dropped so that CheckAllLocksAreReleased can report an
                // empty table.
                if (buildVariables.Count == 0)
                {
                    _variableLocksByBuildId.Remove(buildId);
                }

                removed = _variableLocks.Remove(variableName);
                if (!removed)
                {
                    return removed;
                }

                // it can't exist in the stage's collection if it doesn't exist in the build's collection
                if(stageId.HasValue)
                {
                    // With a stage id, only that stage's list is touched; a stage list that is
                    // emptied or absent is removed.
                    if(_variableLocksByStageId.TryGetValue(stageId.Value, out var stageVariables))
                    {
                        stageVariables.Remove(variableName);
                    }

                    if (stageVariables == null || stageVariables.Count == 0)
                    {
                        _variableLocksByStageId.Remove(stageId.Value);
                    }

                    return removed;
                }

                // Without a stage id, every stage list is searched and the name is removed from
                // the first one holding it; a stage list left empty is then dropped.
                Guid? idToRemove = null;

                foreach (var kvp in _variableLocksByStageId)
                {
                    if (kvp.Value.Remove(variableName))
                    {
                        if (kvp.Value.Count == 0)
                        {
                            idToRemove = kvp.Key;
                        }

                        break;
                    }
                }

                if (idToRemove.HasValue)
                {
                    _variableLocksByStageId.Remove(idToRemove.Value);
                }

                return removed;
            }
        }        

        /// <summary>
        /// Frees locks in bulk and returns false when the build holds none. With a stage id it
        /// frees every name in that stage's list from the main table and from the build's list,
        /// drops the stage entry, and drops the build entry once it is empty; it returns false if
        /// the stage has no list.
        /// </summary>
        public bool ReleaseLocks(int buildId, Guid? stageId = null)
        {
            lock (_variableLocksMainLock)
            {
                if (!_variableLocksByBuildId.TryGetValue(buildId, out var buildVariables))
                {
                    return false;
                }

                if(stageId.HasValue)
                {
                    if(!_variableLocksByStageId.TryGetValue(stageId.Value, out var stageVariables))
                    {
                        return false;
                    }

                    foreach (var variable in stageVariables)
                    {
                        _variableLocks.Remove(variable);
                        buildVariables.Remove(variable);
                    }

                    _variableLocksByStageId.Remove(stageId.Value);

                    if(buildVariables.Count == 0)
                    {
                        _variableLocksByBuildId.Remove(buildId);
                    }

                    return true;
                }
                
                // Without a stage id, every name the build holds is freed. Each stage list
                // containing any of those names is recorded and then removed entirely, along with
                // the build entry. Removal happens after the loop because a dictionary cannot
                // change while it is being enumerated.
                List<Guid> stageIds = new List<Guid>();

                foreach (var variable in buildVariables)
                {
                    _variableLocks.Remove(variable);

                    foreach (var kvp in _variableLocksByStageId)
                    {
                        if(kvp.Value.Contains(variable))
                        {
                            stageIds.Add(kvp.Key);

                            break;
                        }
                    }
                }

                _variableLocksByBuildId.Remove(buildId);

                foreach (var id in stageIds)
                {
                    _variableLocksByStageId.Remove(id);
                }

                return true;
            }
        }

        /// <summary>
        /// True only when all three tables are empty.
        /// </summary>
        public bool CheckAllLocksAreReleased()
        {
            lock (_variableLocksMainLock)
            {
                if (_variableLocksByBuildId.Count > 0)
                {
                    return false;
                }

                if (_variableLocksByStageId.Count > 0)
                {
                    return false;
                }

                if (_variableLocks.Count > 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Empties all tables at once, whoever holds the locks; later ReleaseLock calls for those
        /// names return false.
        /// </summary>
        public void ReleaseAllLocks()
        {
            lock (_variableLocksMainLock)
            {
                _variableLocksByBuildId.Clear();
                _variableLocksByStageId.Clear();
                _variableLocks.Clear();
            }
        }

        /// <summary>
        /// Stored per locked name. LockedAt is local server time (DateTime.Now), which the messages
        /// label as server time. For manual locks BuildId is -1 and BuildVersion holds the editor's
        /// full name.
        /// </summary>
        public class VariableWriteLockDetails
        {
            public string Key { get; set; }
            public DateTime LockedAt { get; set; }
            public int BuildId { get; set; }
            public Guid? StageId { get; set; }
            public string BuildVersion { get; set; }
            public string ConfigurationName { get; set; }
            public string ProjectName { get; set; }
        }

        /// <summary>
        /// LockAcquired means the caller may write the name or, from GetLockDetails, that the name
        /// is free; IsLocked says an entry exists. Message starts as an empty string, and from
        /// GetLockDetails, Details is null when the name is free.
        /// </summary>
        public class VariableLockResult
        {
            public VariableLockResult()
            {
                Message = string.Empty;
            }

            public bool LockAcquired { get; set; }
            public bool IsLocked { get; set; }
            public string Message { get; set; }

            public bool LockedByCurrentBuild { get; set; }

            public VariableWriteLockDetails Details { get; set; }
        }

    }
}
