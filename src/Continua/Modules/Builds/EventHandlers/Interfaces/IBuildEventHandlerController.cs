/*
 * Declares control of build event handler plug-ins: finding them for a configuration, running them
 * for an event with an optional log, and stopping them per build. It also declares a typed cache
 * whose entries are scoped by handler id, build id and an optional key.
 */
using System;
using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Modules.Builds.EventHandlers.Arguments;
using Continua.Modules.Builds.Logging;
using Result = Continua.Modules.Builds.Enums.Result;

namespace Continua.Modules.Builds.EventHandlers.Interfaces
{
    public interface IBuildEventHandlerController
    {
        IEnumerable<PlugInDescription> GetBuildEventHandlerPlugIns(Configuration config);
        PlugInDescription GetBuildEventHandlerPlugInByName(Configuration config, string name);
        Result RunBuildEventHandlers(BuildEventType buildEvent, BuildEventArgs buildEventArgs, BuildLogWriter log = null);
        void StopBuildEventHandlers(int buildId);
        /// <summary>
        /// key and cacheDuration both default to null, so a bare lookup passes only the handler and
        /// build ids.
        /// </summary>
        T GetItemFromCache<T>(Guid buildEventHandlerId, int buildId, string key = null, TimeSpan? cacheDuration = null);
        void StoredItemInCache<T>(T item, Guid buildEventHandlerId, int buildId, string key = null);
    }
}
