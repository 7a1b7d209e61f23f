/*
 * Manages an agent-local cache of a server repository under RepositoryCacheBasePath/shortId and
 * copies files from it into a build workspace. The static SyncCache and DeleteCache need only a
 * short id, so callers can use them without a helper instance. The instance members work on one
 * BuildRepositoryDTO. CopySourceToWorkspace exports the repository's cache revision into a
 * workspace subfolder. GetRepoWorkspacePath reads the workspace rules to work out where this
 * repository's files land in the workspace.
 */
using System;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.Agent.FileSync;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Agent
{
    internal class AgentRepositoryHelper
    {
        private readonly BuildRepositoryDTO _buildRepository;

        private readonly IStoppable _stoppable;
        private readonly AgentBuildHelper _buildhelper;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly ILogger _log;

        public AgentRepositoryHelper(BuildRepositoryDTO repository, IStoppable stoppable, AgentBuildHelper buildhelper, CancellationTokenSource cancellationTokenSource,
            ILogger log)
        {
            _buildRepository = repository;
            _stoppable = stoppable;
            _buildhelper = buildhelper;
            _cancellationTokenSource = cancellationTokenSource;
            _log = log;
        }

        public string CachePath => GetCachePath(_buildRepository.ShortId);

        public bool SyncCache(string cacheRevision)
        {
            // Supplies this repository's own short id and transport context. A null cacheRevision
            // is passed through unchanged to SyncFrom.
            return SyncCache(_log, _buildRepository.ShortId, _buildRepository.TransportContext, _stoppable, _cancellationTokenSource, cacheRevision);
        }

        public static bool SyncCache(ILogger log, string repositoryShortId, TransportContextDTO transportContext, IStoppable stoppable,
            CancellationTokenSource cancellationTokenSource, string cacheRevision = null)
        {
            var repoCache = new AgentRepositoryCache(GetCachePath(repositoryShortId), transportContext, stoppable, log, cancellationTokenSource);
            log.Debug("AgentRepositoryHelper", "SyncCache >> Syncing agent repository cache from server - cacheRevision={0}", cacheRevision);
            return repoCache.SyncFrom(cacheRevision);
        }

        public static void DeleteCache(ILogger log, string repositoryShortId, IStoppable stoppable, CancellationTokenSource cancellationTokenSource)
        {
            // No transport context is given for removal.
            var repoCache = new AgentRepositoryCache(GetCachePath(repositoryShortId), null, stoppable, log, cancellationTokenSource);
            repoCache.Remove();
        }

        public void CopySourceToWorkspace(string filePattern, System.Collections.Generic.IEnumerable<string> excludes, string relativeDestination,
            AgentWorkspaceSyncContext wsCtx, bool logRepoFiles, TransportContextDTO transportContext)
        {
            _log.Debug("AgentRepositoryHelper", "CopySourceToWorkspace >> Start");
            // Uses the workspace context's cancel token source, not the one passed to the
            // constructor.
            var repoCache = new AgentRepositoryCache(CachePath, transportContext, _stoppable, _log, wsCtx.CancelTokenSource);
            var absoluteDestination = PathUtilities.Combine(_buildhelper.WorkspacePath, relativeDestination);
            // Guards against relative destinations that climb out of the workspace. For example,
            // workspace C:\ws with "..\x" resolves to C:\x, which is not a subpath, so an error
            // goes to the build log and nothing is exported.
            if (!PathUtilities.PathIsSubPathOf(absoluteDestination, _buildhelper.WorkspacePath))
            {
                wsCtx.LogMessage(Continua.Stepping.Common.MessageStatusType.Error, string.Format("Agent pattern '{0}' in repository rule contains a relative path which resolves to a path outside the workspace.", relativeDestination));
                return;
            }
            _log.Debug("AgentRepositoryHelper", "CopySourceToWorkspace >> Exporting - absoluteDestination={0}, CacheRevision={1}", absoluteDestination, _buildRepository.CacheRevision);
            // Exports at the repository's CacheRevision with the given pattern and excludes. The
            // returned list is used below only when logRepoFiles is set.
            var list = repoCache.Export(absoluteDestination, _buildRepository.CacheRevision, filePattern, excludes, logRepoFiles);

            if (logRepoFiles)
            {
                _log.Debug("AgentRepositoryHelper", "CopySourceToWorkspace >> files exported={0}", list.Count);
                var count = 0;
                // Each exported entry is joined to the destination and logged at Debug level. The
                // count exists so that an empty export still leaves a visible "0 files" message.
                foreach (var file in list)
                {
                    var destinationPath = Path.Combine(absoluteDestination, file);
                    wsCtx.LogMessage(Continua.Stepping.Common.MessageStatusType.Debug, string.Format("{0}", destinationPath));
                    count++;
                }

                if (count == 0)
                {
                    wsCtx.LogMessage(Continua.Stepping.Common.MessageStatusType.Information, string.Format("0 files"));
                }
            }
            else
            {
                _log.Debug("AgentRepositoryHelper", "CopySourceToWorkspace >> didn't list files exported");
            }

            _log.Debug("AgentRepositoryHelper", "CopySourceToWorkspace >> End");
        }

        private static string GetCachePath(string repositoryShortId)
        {
            return Path.Combine(Constants.RepositoryCacheBasePath, repositoryShortId);
        }

        /// <summary>
        /// Tries the rules in order of preference. For a repository named Main with the rule
        /// "$Source.Main$" → "src" and no matching exclude, the result is workspace\src.
        /// </summary>
        public string GetRepoWorkspacePath(System.Collections.Generic.IEnumerable<WorkspaceRuleDTO> rules)
        {
            var repoDescriptorName = "$Source." + this._buildRepository.Name + "$";
            // Only valid, non-exclude rules that copy from server to agent are considered.
            var serverToAgentRules = rules.Where(x => !x.IsExclude && x.IsValid && WorkspaceRuleHelper.IsServerToAgent(x.Operator));

            // Simple case. Source to Source rule without whole tree exceptions.
            var firstRule = serverToAgentRules.Where(x => x.ServerPattern == repoDescriptorName).FirstOrDefault();
            if (firstRule == null)
            {
                // With no exact match, rules whose server pattern starts with the descriptor, such
                // as sub-paths of "$Source.Main$", are used only when they all share one trimmed
                // agent pattern. A null agent pattern counts as its own distinct value.
                var possibleSourceToSourceRules = serverToAgentRules.Where(x => x.ServerPattern.StartsWith(repoDescriptorName)).ToList();

                var distinctAgentPaths = possibleSourceToSourceRules.Select(x => x.AgentPattern?.Trim()).Distinct().Count();
                if (possibleSourceToSourceRules.Count > 0 && distinctAgentPaths == 1)
                {
                    firstRule = possibleSourceToSourceRules.FirstOrDefault();
                }
            }

            if (firstRule != null)
            {
                // If the there is only one "Source to Source" rule without an exclude rule that may make it just contain those items
                // anywhere within this repository's folder then it can be the simple case.
                var excludes = rules.Where(x => x.IsValid && x.IsExclude && x.ServerPattern == firstRule.ServerPattern && x.AgentPattern == firstRule.AgentPattern).FirstOrDefault();
                if (excludes == null)
                {
                    return PathUtilities.Combine(_buildhelper.WorkspacePath, firstRule.AgentPattern);
                }
            }

            // Potential for a complex case where exclude rules make us have to try something complicated.. 
            firstRule = serverToAgentRules.Where(x => x.ServerPattern == "$Source$").FirstOrDefault();
            if (firstRule != null)
            {
                return PathUtilities.Combine(_buildhelper.WorkspacePath, firstRule.AgentPattern, this._buildRepository.Name);
            }

            if (firstRule == null)
            {
                // As a last resort, takes the first prefix-matched rule that has no identical
                // exclude, even if the agent paths differ.
                var otherSourceToSource = serverToAgentRules.Where(x => x.ServerPattern.StartsWith(repoDescriptorName)).ToList();
                foreach (var rule in otherSourceToSource)
                {
                    var excludes = rules.Where(x => x.IsValid && x.IsExclude && x.ServerPattern == rule.ServerPattern && x.AgentPattern == rule.AgentPattern).FirstOrDefault();
                    if (excludes == null)
                    {
                        return PathUtilities.Combine(_buildhelper.WorkspacePath, rule.AgentPattern);
                    }
                }
            }
            // An empty string means no rule places this repository in the workspace.
            return string.Empty;
        }
    }
}
