/*
 * Declares a repository monitor. Callers can wait for repositories to be checked, start a poll for
 * one repository, push status or detail DTOs to its checkers, and set, terminate or query a
 * checker's state by repository id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Repositories
{
    public interface IRepositoryMonitor
    {
        string Name { get; }

        /// <summary>
        /// Reports progress through two string callbacks, takes a CancellationTokenSource and a
        /// nullable build start time, and returns a bool.
        /// </summary>
        bool WaitForRepositoriesToBeChecked(IList<Guid> repositoryIds, Action<string> onCheckFailed, Action<string> onWaitingOnRepository, 
            CancellationTokenSource tokenSource, DateTime? buildStartTime);

        String InitiatePoll(Guid repositoryId);

        void UpdateCheckerDetails(List<RepositoryStatusDTO> repositoryStatusDtos);
        void UpdateCheckerDetails(List<RepositoryDTO> repositoryDtos);

        void SetCheckerState(Guid repositoryId, RepositoryCheckerState state);
        void TerminateChecker(Guid repositoryId);
        bool IsResetting(Guid repositoryId);
    }
}
