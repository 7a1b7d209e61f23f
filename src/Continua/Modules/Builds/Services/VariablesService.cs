/*
 * Exposes variable listing, lookup, editing and rename-progress reporting as a service layer over
 * the variable managers. Read methods fetch a namespace from the namespace or project manager and
 * map its variables, sorted by name, to DTOs. They then let the variable manager set each DTO's
 * overridden flag from the source variables. Add, update and delete pass straight through to the
 * variable manager. Every method except the rename status query logs unexpected exceptions and
 * rethrows them through AsFault, while that query turns failures into an Errored status with a
 * message.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Membership;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Variables;
using Continua.Projects;
using Continua.Services;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Variables;
using Continua.Variables;
using Continua.Variables.Common.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.Services
{
    /// <summary>
    /// Each public method wraps its work in the same try/catch shape, so callers receive faults
    /// rather than raw exceptions.
    /// </summary>
    internal class VariablesService : ServiceBase, IVariablesService
    {
        private readonly ISessionFactory _sessionFactory;
        private readonly ILogger _log;
        private readonly IVariableNamespaceManager _variableNamespaceManager;
        private readonly IProjectManager _projectManager;
        private readonly IMessageBroker _messaging;
        private readonly IVariableManager _variableManager;
        /// <summary>
        /// Queried only for rename progress, keyed by an optional project and configuration id.
        /// </summary>
        private readonly IVariableReferenceReplacementQueue _variableReferenceReplacementQueue;
        private readonly IVariableController _variableController;

        public VariablesService(ISession session, ISessionFactory sessionFactory, IAuthorizationManager authorizationManager,
            IVariableNamespaceManager variableNamespaceManager, IProjectManager projectManager,
            IMessageBroker messaging, ILogger log, IVariableManager variableManager,
            IVariableReferenceReplacementQueue variableReferenceReplacementQueue, IVariableController variableController) : base(session, authorizationManager)
        {
            _sessionFactory = sessionFactory;
            _log = log;
            _variableNamespaceManager = variableNamespaceManager;
            _projectManager = projectManager;
            _messaging = messaging;
            _variableManager = variableManager;
            _variableReferenceReplacementQueue = variableReferenceReplacementQueue;
            _variableController = variableController;
        }
        /// <summary>
        /// Results come back sorted by name; the optional namespace argument is passed on to the
        /// overridden-flag step unchanged.
        /// </summary>
        public IList<VariableDTO> GetApplicationVariables(NamedEntityDTO onlyMarkVariablesOverriddenByNamespace = null)
        {
            try
            {
                var ns = _variableNamespaceManager.GetApplicationNamespace();

                // Sorting happens before mapping, so the DTO list keeps name order.
                var result = Mapping<Variable, VariableDTO>.Map(ns.Variables.OrderBy(x => x.Name));
           
                // The flags are set on the mapped DTOs, using the original variables as the
                // source, so this must run after mapping.
                _variableManager.SetIsOverriddenFlagForListOfVariables(result, ns.Variables, onlyMarkVariablesOverriddenByNamespace);

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions of the expected type are not logged but are still rethrown, so only
                // unexpected failures reach the error log.
                if (!(ex is ContinuaExpectedException)) _log.Error("Variables Service", "An error occurred while getting a list of application variables. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public VariableDTO GetApplicationVariable(Guid id)
        {
            try
            {
                var ns = _variableNamespaceManager.GetApplicationNamespace();

                // When no variable has the given id, FirstOrDefault yields null and that null is
                // what gets mapped.
                return Mapping<Variable, VariableDTO>.Map(ns.Variables.FirstOrDefault(x => x.Id == id));
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Variables Service", "An error occurred while getting application variable with id {0}. Details: {1}", id, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Omitting projectId passes null to the variable manager, which decides the target
        /// namespace; the returned entity is mapped back to a DTO.
        /// </summary>
        public VariableDTO AddVariable(VariableDTO variableDTO, Guid? projectId = null)
        {
            try
            {
                return Mapping<Variable, VariableDTO>.Map(_variableManager.AddVariable(variableDTO, projectId));
            }
            catch (Exception ex)
            {
                // The null-conditional keeps logging from throwing again when the incoming DTO was
                // null.
                if (!(ex is ContinuaExpectedException)) _log.Error("Variables Service", "An error occurred while adding new variable with name {0}. Details: {1}", variableDTO?.Name, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public VariableDTO UpdateVariable(VariableDTO variableDTO, Guid? projectId)
        {
            try
            {
                // Unlike AddVariable, projectId has no default here, so callers must state it,
                // even as null.
                return Mapping<Variable, VariableDTO>.Map(_variableManager.UpdateVariable(variableDTO, projectId));
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Variables Service", "An error occurred while updating variable with name {0}. Details: {1}", variableDTO?.Name, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }
        /// <summary>
        /// Deletes by id only; nothing is returned, and failures surface as faults.
        /// </summary>
        public void DeleteVariable(Guid variableId, Guid? projectId = null)
        {
            try
            {
                _variableManager.DeleteVariable(variableId, projectId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Variables Service", "An error occurred while deleting variable with id {0}. Details: {1}", variableId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }
        public IList<VariableDTO> GetEnvironmentVariables(NamedEntityDTO onlyMarkVariablesOverriddenByNamespace = null)
        {
            try
            {
                // Environment variables live one level above the application namespace, in its
                // parent.
                var ns = _variableNamespaceManager.GetApplicationNamespace().Parent;

                var result = Mapping<Variable, VariableDTO>.Map(ns.Variables.OrderBy(x => x.Name));

                _variableManager.SetIsOverriddenFlagForListOfVariables(result, ns.Variables, onlyMarkVariablesOverriddenByNamespace);

                return result;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Variables Service", "An error occurred while getting environment variables. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public IList<VariableDTO> GetProjectVariables(Guid projectId)
        {
            try
            {
                // The project's Variables property is used as a namespace object, so the steps
                // below work on its own Variables list.
                var ns = _projectManager.GetProjectById(projectId, true).Variables;

                // Runs before mapping and flagging so every variable has its namespace set when
                // those steps read it.
                ns.EnsureVariablesHaveNamespace();

                var result = Mapping<Variable, VariableDTO>.Map(ns.Variables.OrderBy(x => x.Name));

                // No namespace filter is passed here, unlike the application and environment
                // lists.
                _variableManager.SetIsOverriddenFlagForListOfVariables(result, ns.Variables);

                return result;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Variables Service", "An error occurred while getting a list of project variables for project with id {0}. Details: {1}", projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Returns Unknown with a null message when the queue reports no progress for the given
        /// scope.
        /// </summary>
        public (VariableReferenceReplacementStatus status, string message) GetVariableReferenceReplacementStatus(Guid? projectId, Guid? configurationId)
        {
            string message = default;
            var status = VariableReferenceReplacementStatus.Unknown;

            try
            {
                if (_variableReferenceReplacementQueue.TryGetVariableReplacementProgress(out var details, projectId, configurationId))
                {
                    message = $"The renaming of variable references from '{details.OldVariableName}' to '{details.NewVariableName}'";

                    // A queued job reports Waiting and names the job ahead of it when queue
                    // details are present.
                    if (details.InQueue)
                    {
                        status = VariableReferenceReplacementStatus.Waiting;
                        message += " is waiting on the queue for completion of another";

                        if (string.IsNullOrWhiteSpace(details.QueueDetails))
                        {
                            message += " variable reference renaming process.";
                        }
                        else
                        {
                            message += $" process which is renaming variable references from {details.QueueDetails}.";
                        }

                        // An error message on a queued job means it is waiting for a retry.
                        if (!string.IsNullOrWhiteSpace(details.ErrorMessage))
                        {
                            message += " The process is being retried once as an error occurred when it was previously run: " + details.ErrorMessage;
                        }
                    }
                    else
                    {
                        // A completion time decides between Completed and Running; both paths then
                        // share the count and timing text below.
                        if (details.Completed.HasValue)
                        {
                            status = VariableReferenceReplacementStatus.Completed;
                            // For example, 1 gives "1 variable reference was renamed" and 3 gives
                            // "3 variable references were renamed".
                            var verb = details.NumberOfReferencesReplaced == 1 ? " was" : "s were";
                            message += $" has completed. {details.NumberOfReferencesReplaced} variable reference{verb} renamed";
                        }
                        else
                        {
                            status = VariableReferenceReplacementStatus.Running;
                            // The Running text always says "have been", whatever the count, while
                            // the noun is pluralised from the count.
                            var pluralisedReferenceString = "reference".Pluralise(details.NumberOfReferencesReplaced);
                            message += $" is currently running. {details.NumberOfReferencesReplaced} variable {pluralisedReferenceString} have been renamed so far";
                        }

                        // Counts of one or zero add nothing. With 3 references, 2 configurations
                        // and 1 project, the full text is "The renaming of variable references
                        // from 'A' to 'B' has completed. 3 variable references were renamed in 2
                        // configurations."
                        if (details.NumberOfConfigurationsProcessed > 1)
                        {
                            message += $" in {details.NumberOfConfigurationsProcessed} configurations";

                            if (details.NumberOfProjectsProcessed > 1)
                            {
                                message += $" and {details.NumberOfProjectsProcessed} projects";
                            }
                        }
                        else if (details.NumberOfProjectsProcessed > 1)
                        {
                            message += $" in {details.NumberOfProjectsProcessed} projects";
                        }

                        message += ".";

                        // Errored replaces Completed only for a finished job with an error
                        // message; a running job with an error stays Running.
                        if (details.Completed.HasValue && !string.IsNullOrWhiteSpace(details.ErrorMessage))
                        {
                            status = VariableReferenceReplacementStatus.Errored;
                            message += " An error occurred when during the renaming process: " + details.ErrorMessage;
                        }

                        // A zero elapsed time leaves out the duration sentence.
                        if (details.ElapsedMilliseconds > 0)
                        {
                            var runForMessage = TimeSpan.FromMilliseconds(details.ElapsedMilliseconds).ToHumanizedSummary();
                            message += $" Process ran for {runForMessage}.";
                        }
                    }
                }

                return (status, message);
            }
            catch (Exception ex)
            {
                // The log text names the narrowest scope given: configuration first, then project,
                // then the application.
                if (!(ex is ContinuaExpectedException))
                {
                    var errorMessage = "An error occurred while getting the variable replacement status";

                    if (configurationId != null)
                    {
                        errorMessage += $" for configuration with id {configurationId.Value}.";
                    }
                    else if (projectId != null)
                    {
                        errorMessage += $" for project with id {projectId.Value}.";
                    }
                    else
                    {
                        errorMessage += " for the application.";
                    }

                    errorMessage += " Details: " + ex.ToDetailedString();
                    
                    _log.Error("Variables Service", errorMessage);
                }

                // Unlike the other methods, this catch returns a status instead of throwing, for
                // both expected and unexpected exceptions.
                status = VariableReferenceReplacementStatus.Errored;
                message = "An error occurred when during the replacement process: " + ex.Message;
                return (status, message);
            }
        }
    }
}
