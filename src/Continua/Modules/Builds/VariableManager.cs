/*
 * Carries out add, update and delete of build variables at application level (no project id) or
 * project level, and marks variable DTOs as overridden. Each write first checks permissions, then
 * takes a name-keyed write lock from the variable controller using build id -1 and the current
 * user's full name, so builds and other editors holding the same name are refused with a
 * ValidationException. The change is made on the application namespace or the project's variable
 * collection and saved through the session database. The lock is then released in a finally block.
 * Update and add also publish messages so listeners can refresh, and a rename can ask for
 * references to be updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Modules.Builds.Variables;
using Continua.Projects;
using Continua.Shared;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Variables;
using Continua.Variables;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Membership;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds
{
    internal class VariableManager : IVariableManager
    {
        private readonly IVariableNamespaceManager _variableNamespaceManager;
        private readonly IProjectManager _projectManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly IAuthorizationManager _authorizationManager;
        private readonly ILogger _log;
        private readonly ISession _session;
        private readonly IMessageBroker _messaging;
        /// <summary>
        /// Lock table shared with running builds; calls here pass build id -1, which marks a lock
        /// as a manual edit, and must release with that same id.
        /// </summary>
        private readonly Variables.IVariableController _variableController;

        public VariableManager(ISession session, IVariableNamespaceManager variableNamespaceManager, 
            IProjectManager projectManager, IConfigurationManager configurationManager, 
            IAuthorizationManager authorizationManager, ILogger log, IMessageBroker messaging, 
            Variables.IVariableController variableController)
        {
            _variableNamespaceManager = variableNamespaceManager;
            _projectManager = projectManager;
            _configurationManager = configurationManager;
            _log = log;
            _authorizationManager = authorizationManager;
            _session = session;
            _messaging = messaging;
            _variableController = variableController;
        }

        /// <summary>
        /// Sets IsOverridden on each DTO whose Id matches one of the variables; DTOs with no
        /// matching variable keep their current flag, and variables with no DTO are skipped.
        /// Unexpected exceptions are logged, and every exception is rethrown unchanged with its
        /// stack.
        /// </summary>
        public void SetIsOverriddenFlagForListOfVariables(IList<VariableDTO> variableDtos, IList<Variable> variables, NamedEntityDTO overriddenByNamespace = null)
        {
            try
            {
                // Fetched once for the whole list and handed to every per-variable check, rather
                // than looked up again for each variable.
                var allVariablesWithOriginalNames = _variableNamespaceManager.GetVariablesWithMatchingNames(variables);

                // set overridden flags on the variable dtos
                foreach (var variable in variables)
                {
                    var variableDTO = variableDtos.FirstOrDefault(x => x.Id == variable.Id);
                    if (variableDTO == null)
                    {
                        continue;
                    }

                    variableDTO.IsOverridden = _variableNamespaceManager.IsVariableOverridden(variable, overriddenByNamespace, allVariablesWithOriginalNames);
                }
            }
            catch(Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Variable Manager", "An error occurred while setting 'is overridden' flag on list of variables. Details: {0}",
                       ex.ToDetailedString());
                }

                throw;
            }
        }

        /// <summary>
        /// Updates the variable matched by Id while holding a lock on its stored name and, on a
        /// rename, also on the new name, so nobody else can write either name during the change.
        /// </summary>
        public Variable UpdateVariable(VariableDTO variableDTO, Guid? projectId)
        {
            if (variableDTO == null)
            {
                throw new ArgumentNullException("variableDTO");
            }

            // The mapped entity is what Update applies; after this the DTO itself is used only for
            // its Id, Name and UpdateReferences flag.
            var variableToUpdate = Mapping<VariableDTO, Variable>.Map(variableDTO);
                
            // A null project means application scope, which needs the administrator permission; a
            // project id loads that project and needs edit rights on it.
            Project project = null;
            if (!projectId.HasValue)
            {
                _authorizationManager.EnsureHasAllPermissions("Administration.Administrator");
            }
            else
            {
                project = _projectManager.GetProjectById(projectId.Value, true);
                _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");
            }

            string lockedName;
            if (project == null)
            {
                // The stored name is locked rather than the DTO name, because a rename changes the
                // DTO name; an Id that is not found gives null, and the DTO name is used instead
                // below.
                lockedName = _variableNamespaceManager.GetApplicationNamespace().Variables.FirstOrDefault(v => v.Id == variableDTO.Id)?.Name;
            }
            else
            {
                lockedName = project.Variables.Variables.FirstOrDefault(v => v.Id == variableDTO.Id)?.Name;
            }
            lockedName = lockedName ?? variableDTO.Name;

            // For a manual edit the user's full name goes into the build-version slot and the
            // project name (empty at application level) into the project slot; lock messages shown
            // to other editors are built from these values.
            var acquireLock = _variableController.AcquireLock(lockedName, -1, _session.CurrentUser.FullName, string.Empty, project?.Name ?? string.Empty);

            if (!acquireLock.LockAcquired)
            {
                throw new ValidationException(acquireLock.Message);
            }

            // Example: renaming 'Foo' to 'Bar' locks 'Foo' first and then 'Bar'; if 'Bar' is held
            // elsewhere, 'Foo' is released before throwing, because the finally block below is not
            // yet in force.
            if (lockedName != variableDTO.Name)
            {
                var renameLock = _variableController.AcquireLock(variableDTO.Name, -1, _session.CurrentUser.FullName, string.Empty, project?.Name ?? string.Empty);
                if (!renameLock.LockAcquired)
                {
                    _variableController.ReleaseLock(lockedName, -1);
                    throw new ValidationException(renameLock.Message);
                }
            }

            try
            {
                Variable updatedVariable;
                string originalName;
                if (projectId == null)
                {
                    updatedVariable = _variableNamespaceManager.GetApplicationNamespace().Update(variableToUpdate, out originalName);
                }
                else
                {
                    updatedVariable = project.Variables.Update(variableToUpdate, out originalName);
                }

                var newName = updatedVariable.Name;
                // originalName comes from the namespace's Update, so the rename message is sent
                // only when the stored name really changed and the caller asked for references to
                // follow.
                if (variableDTO.UpdateReferences && newName != originalName)
                {
                    _messaging.Publish(new VariableNameChangedMessage(originalName, newName, projectId));
                }

                // Saved before the refresh message so listeners see the persisted variables; the
                // rename message above is published before the save.
                _session.Database.SaveChanges();
                _messaging.Publish(new ProjectNameOrVariablesUpdatedMessage(projectId));

                return updatedVariable;
            }
            finally
            {
                // Released under the stored name, and under the name sent in the DTO on a rename.
                _variableController.ReleaseLock(lockedName, -1);
                if (lockedName != variableDTO.Name)
                {
                    _variableController.ReleaseLock(variableDTO.Name, -1);
                }
            }
        }

        /// <summary>
        /// Adds a variable under the DTO's name and locks that name, so a concurrent add or edit of
        /// the same name is refused.
        /// </summary>
        public Variable AddVariable(VariableDTO variableDTO, Guid? projectId)
        {
            if (variableDTO == null)
            {
                throw new ArgumentNullException("variableDTO");
            }
                        
            Project project = null;
            if (!projectId.HasValue)
            {
                _authorizationManager.EnsureHasAllPermissions("Administration.Administrator");
            }
            else
            {
                project = _projectManager.GetProjectById(projectId.Value, true);
                _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");
            }

            // Only the new name is locked; no Id lookup is needed because the variable does not
            // exist yet.
            var acquireLock = _variableController.AcquireLock(variableDTO.Name, -1, _session.CurrentUser.FullName, string.Empty, project?.Name ?? string.Empty);
            if (!acquireLock.LockAcquired)
            {
                throw new ValidationException(acquireLock.Message);
            }

            try
            {
                Variable variable;

                if (projectId == null)
                {
                    variable = _variableNamespaceManager.GetApplicationNamespace().Add(variableDTO.Name, variableDTO.Description, variableDTO.Value, variableDTO.ElementType,
                        variableDTO.MaskValue, variableDTO.ExpandExpressions);
                }
                else
                {
                    variable = project.Variables.Add(variableDTO.Name, variableDTO.Description, variableDTO.Value, variableDTO.ElementType, variableDTO.MaskValue,
                        variableDTO.ExpandExpressions);
                }

                _session.Database.SaveChanges();
                _messaging.Publish(new ProjectNameOrVariablesUpdatedMessage(projectId));

                return variable;
            }
            finally
            {
                _variableController.ReleaseLock(variableDTO.Name, -1);
            }
        }

        /// <summary>
        /// Deletes by Id after resolving the variable's current name, which is the key the lock is
        /// taken under.
        /// </summary>
        public void DeleteVariable(Guid variableId, Guid? projectId)
        {
            // Fetched up front but used only for application-scope deletes.
            var applicationVariableNamespace = _variableNamespaceManager.GetApplicationNamespace();

            string variableName;
            Project project = null;

            if (!projectId.HasValue)
            {
                _authorizationManager.EnsureHasAllPermissions("Administration.Administrator");
                variableName = applicationVariableNamespace.Variables.FirstOrDefault(v => v.Id == variableId)?.Name;
            }
            else
            {
                project = _projectManager.GetProjectById(projectId.Value, true);
                _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");
                variableName = project.Variables.Variables.FirstOrDefault(v => v.Id == variableId)?.Name;
            }

            // An Id that is not present in the chosen scope fails here, before any lock is taken,
            // so nothing needs releasing.
            if (string.IsNullOrEmpty(variableName))
            {
                throw new ValidationException("Variable not found!");
            }

            var acquireLock = _variableController.AcquireLock(variableName, -1, _session.CurrentUser.FullName, string.Empty, project?.Name ?? string.Empty);
            if (!acquireLock.LockAcquired)
            {
                throw new ValidationException(acquireLock.Message);
            }

            try
            {
                if (project == null)
                {
                    applicationVariableNamespace.Remove(variableId);
                }
                else
                {
                    project.Variables.Remove(variableId);
                }

                _session.Database.SaveChanges();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Variables Service", "An error occurred while deleting variable with id {0}. Details: {1}", variableId, ex.ToDetailedString());
                }

                // Unexpected errors are logged with the variable id; every exception is then
                // replaced by whatever AsFault returns, and the finally block still releases the
                // lock.
                throw ex.AsFault();
            }
            finally
            {
                _variableController.ReleaseLock(variableName, -1);
            }
        }
    }
}
