using Continua.Common.Services.Contracts;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Web.Builds.Enums;
using Continua.Web.Builds.Models;
using Continua.Web.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Continua.Shared.Utils;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace Continua.Web.Builds.Controllers
{
	/// <summary>
	/// Hosts both wizards. Wizard state is stored per user through IImportExportService, so every
	/// action first resolves the user id and works on that user's stored selections.
	/// </summary>
	public class _ImportExportController : AdministrationController
	{
        /// <summary>
        /// Matches CRLF, lone CR and LF, so each line break in a validation message becomes exactly
        /// one "&lt;br /&gt;". Example: "a\r\nb\nc" becomes "a&lt;br /&gt;b&lt;br /&gt;c".
        /// </summary>
        private static Regex _newlinesReplaceRegex = new Regex(@"(\r\n?|\n)", RegexOptions.Compiled);

        #region Global

        /// <summary>
        /// Renders the import or export wizard page. Any id other than "import" shows the export
        /// wizard. The step comes from the argument, then the "step" query value, then defaults to
        /// "1".
        /// </summary>
        [HttpGet]
        [Breadcrumb("Import / Export", "*Administration")]
        public ActionResult Index(string id, string step)
        {
            // Ensure the user is logged in
            Guid userId = Helpers.GetUserId(User.Identity);
            // This controller treats an empty user id as "not logged in". A full page request gets
            // a 401 result, whereas the Ajax actions throw instead.
            if (userId == Guid.Empty)
            {
                return new HttpUnauthorizedResult();
            }

            ImportExportModel model = new ImportExportModel();
            if (string.IsNullOrWhiteSpace(step))
            {
                // Import and Export pass their route id as the step, so a step can also arrive
                // only in the query string.
                step = Request.QueryString["step"];
            }
            if (string.IsNullOrWhiteSpace(step))
            {
                // Enum.TryParse accepts numeric strings, so "1" maps to the enum member whose
                // value is 1. That member is taken to be the first step.
                step = "1";
            }

            // If any failure here is reported through HandleException, the page still renders,
            // with whatever parts of the model had already been filled.
            try
            {
                // Check for any Projects.Edit permissions
                var canUpdateAnyProject = AnyProjectHasAnyPermission(true, "Projects.Edit");

                // Set up the tab for import or export
                if (id == "import")
                {
                    // Check permissions
                    if (!canUpdateAnyProject)
                    {
                        // Need Projects.Edit permission
                        ThrowPermissionsError("Projects.Edit");
                    }

                    // Import needs Projects.Edit in at least one project. ThrowPermissionsError is
                    // expected to throw, so the catch below handles it.
                    ImportDetailsModel importDetails = new ImportDetailsModel();
                    With<IImportExportService>(x => { importDetails.Selections = x.GetUserImportSelections(userId); });
                    // If we don't find any saved import selections for user, then start fresh
                    if (importDetails.Selections == null)
                    {
                        // If nothing is stored, the wizard restarts at step 1, whatever step was
                        // requested.
                        importDetails.Selections = new ImportSelectionDTO();
                        // Start at the beginning
                        step = "1";
                    }

                    ImportWizardStep currentStep;
                    // An unknown or empty step name falls back to the first import step, rather
                    // than failing the request.
                    if (!Enum.TryParse(step, true, out currentStep))
                    {
                        currentStep = ImportWizardStep.FileAndProjectDetails;
                    }
                    // If project details were not imported then there's no point in proceeding
                    if (currentStep != ImportWizardStep.FileAndProjectDetails)
                    {
                        // Every later import step relies on project details taken from the
                        // uploaded file. Without them, the user is forced back to the first step
                        // and completed steps are cleared. CompletedSteps may be null here, hence
                        // the null-conditional call.
                        if (importDetails.Selections.ProjectDetails == null || importDetails.Selections.ProjectDetails.ProjectImportSelection == ProjectImportOption.NotSet)
                        {
                            currentStep = ImportWizardStep.FileAndProjectDetails;
                            importDetails.Selections.CompletedSteps?.Clear();
                        }
                    }
                    // If finished, move back to the options step
                    if (currentStep == ImportWizardStep.Finished)
                    {
                        // A reload after finishing must not start the import a second time.
                        // UpdateModelForImportStep starts it for Finished, so the wizard is shown
                        // at Options instead.
                        currentStep = ImportWizardStep.Options;
                        step = ((int)currentStep).ToString();
                    }

                    // This must be set before UpdateModelForImportStep runs, because that method
                    // switches on model.CurrentStep.
                    importDetails.CurrentStep = currentStep;

                    // Update and validate the details to be displayed
                    if (!UpdateModelForImportStep(importDetails))
                    {
                        // Invalid details - move back to last valid page
                        if (importDetails.Selections.CompletedSteps.Any())
                        {
                            // Falls back to the highest step number the user has completed and
                            // re-renders that step. The Count == 0 branch is unreachable inside
                            // the Any() check. This block dereferences CompletedSteps without a
                            // null check.
                            ImportWizardStep lastValidStep = importDetails.Selections.CompletedSteps.Count == 0 ? ImportWizardStep.FileAndProjectDetails : (ImportWizardStep)importDetails.Selections.CompletedSteps.Max();
                            importDetails.CurrentStep = lastValidStep;
                            // The retry's result is ignored: the page shows whatever this second
                            // pass produced.
                            UpdateModelForImportStep(importDetails);
                        }
                    }

                    // Only one of ImportDetails and ExportDetails is filled; the view relies on id
                    // to pick which one.
                    model.ImportDetails = importDetails;
                }
                else
                {
                    // Check for export permissions to all source Projects, that the configurations have the edit permission, or alternatively that
                    // the user can view details or edit something in the selected project
                    if (!canUpdateAnyProject && !AnyConfigurationHasAnyPermission(true, "Configurations.Edit"))
                    {
                        // Need Configurations.Edit permission, or Projects.Edit permission for the current project
                        ThrowPermissionsError("Configurations.Edit", "Projects.Edit");
                    }

                    // Export is allowed with either Projects.Edit in any project or
                    // Configurations.Edit in any configuration.
                    ExportDetailsModel exportDetails = new ExportDetailsModel();
                    With<IImportExportService>(x => { exportDetails.Selections = x.GetUserExportSelections(userId); });
                    ExportWizardStep currentStep;
                    // If we don't find any saved export selections for user, then start fresh
                    if (exportDetails.Selections == null)
                    {
                        // New export selections start with encrypted sensitive variables included,
                        // defaults omitted, and the format left for the service to choose.
                        exportDetails.Selections = new ExportSelectionDTO();
                        exportDetails.Selections.IncludeEncryptedSensitiveVariables = true;
                        exportDetails.Selections.OmitDefaults = true;
                        exportDetails.Selections.IncludeEncryptedSensitiveVariables = true;
                        exportDetails.Selections.ExportFormat = null;
                        // Start at the beginning
                        step = "1";
                    }
                    // If we don't have any preferred export format then get from the selected connector
                    if (!exportDetails.Selections.ExportFormat.HasValue)
                    {
                        // A null ExportFormat means "use the service default". It is resolved here
                        // so the view always has a format.
                        With<IImportExportService>(x => { exportDetails.Selections.ExportFormat = x.GetDefaultExportFormat(); });
                    }

                    if (!Enum.TryParse(step, true, out currentStep))
                    {
                        // An unknown step name starts the export wizard at Configurations.
                        currentStep = ExportWizardStep.Configurations;
                    }

                    // If finished, move back to the file details step
                    if (currentStep == ExportWizardStep.Finished)
                    {
                        // UpdateModelForExportStep starts the export when the step is Finished.
                        // Mapping Finished back to FileDetails stops a page reload from exporting
                        // again.
                        currentStep = ExportWizardStep.FileDetails;
                        step = ((int)currentStep).ToString();
                    }

                    exportDetails.CurrentStep = currentStep;

                    // Update and validate the details to be displayed
                    if (!UpdateModelForExportStep(exportDetails))
                    {
                        // Invalid details - move back to last valid page
                        ExportWizardStep lastValidStep = exportDetails.Selections.CompletedSteps.Count == 0 ? ExportWizardStep.Configurations : (ExportWizardStep)exportDetails.Selections.CompletedSteps.Max();
                        exportDetails.CurrentStep = lastValidStep;
                        UpdateModelForExportStep(exportDetails);
                    }

                    model.ExportDetails = exportDetails;
                }
            }
            catch (Exception exc)
            {
                // A session timeout fault on a later step re-renders from step 1 with a fresh
                // call. When already at "1" it does not recurse, which prevents an endless loop.
                HandleException(exc);
                if (step != "1" && exc is FaultException<Continua.Common.Services.Faults.SessionTimeoutFault>)
                {
                    return Index(id, "1");
                }
            }

            return View("index", model);
        }

        [HttpGet]
        [Breadcrumb("Import / Export")]
        public ActionResult Import(string id)
        {
            // The route id here is the wizard step, not the wizard type.
            return Index("import", id);
        }

        [HttpGet]
        [Breadcrumb("Import / Export")]
        public ActionResult Export(string id)
        {
            return Index("export", id);
        }

        [HttpGet]
        public ActionResult ManageConfigurations(Guid? projectId)
        {
            // With no project id in the request, it uses the project saved in this user's export
            // selections.
            if (projectId.IsNullOrEmpty())
            {
                // Get the id from the last export
                Guid userId = Helpers.GetUserId(User.Identity);
                // Ensure the user is logged in
                if (userId == Guid.Empty)
                {
                    // Unlike Index, this throws rather than returning 401.
                    throw new UnauthorizedAccessException("No user is logged in");
                }

                ExportSelectionDTO exportSelections = null;
                With<IImportExportService>(x => { exportSelections = x.GetUserExportSelections(userId); });
                // If we don't find any saved export selections for user, then start fresh
                if (exportSelections != null)
                {
                    projectId = exportSelections.ProjectId;
                }
            }

            ProjectDTO project = null;
            if (!projectId.IsNullOrEmpty())
            {
                // Project lookups go through ICoreService. A missing project leaves project null.
                With<IProjectService>(s => { project = s.GetProjectById(projectId.Value); });
            }
            // With no project slug, it goes back to the referring page. This assumes the request
            // carries a Referer header; UrlReferrer is null otherwise.
            if (string.IsNullOrWhiteSpace(project?.Slug))
            {
                return Redirect(Request.UrlReferrer.ToString());
            }

            return RedirectToAction("manage", "projectwizard", new { slug = project?.Slug });
        }

        #endregion Global
        #region Export

        #region Ajax Methods

        /// <summary>
        /// Ajax: lists a project's configurations in natural name order, for example "Build 2"
        /// before "Build 10". Each entry is flagged with whether the user holds Configurations.Edit
        /// on it.
        /// </summary>
        [HttpPost]
        public ActionResult ProjectConfigurations(Guid projectId)
        {
            ExportDetailsModel model = new ExportDetailsModel();

            try
            {
                IEnumerable<SecurableEntityDTO> configurations = Enumerable.Empty<SecurableEntityDTO>();

                // Passes true here; the Configurations step in UpdateModelForExportStep passes
                // false for the same call.
                With<IConfigurationService>(s => { configurations = s.GetSecurableConfigurationEntitiesForProject(projectId, true); });
                model.Configurations = configurations
                    .OrderBy(c => c.Name, new NaturalComparer())
                    .Select(c =>
                    {
                        var cm = new EntityModelForImport(c.Id, c.Name);
                        cm.CanExport = HasPermissions(c, "Configurations.Edit");
                        return cm;
                    }).ToList();

                return Json(model);
            }
            catch (Exception exc)
            {
                return Json(HandleAjaxException(exc, false, true));
            }
        }

        /// <summary>
        /// Ajax: saves export selections, records the step as completed or not, then moves in the
        /// given direction. It keeps moving past steps that return no data. direction None only
        /// reloads the current step.
        /// </summary>
        [HttpPost]
        public ActionResult ExportStepDetails(ExportSelectionDTO selections, ExportWizardStep currentStep, WizardStepDirection direction = WizardStepDirection.None)
        {
            try
            {
                // Ensure the user is logged in
                Guid userId = Helpers.GetUserId(User.Identity);
                if (userId == Guid.Empty)
                {
                    throw new UnauthorizedAccessException("No user is logged in");
                }

                // Create a new ExportDetailsModel to contain the selections and all materials returned for each wizard step
                ExportDetailsModel model = new ExportDetailsModel();
                model.Selections = selections;

                // Ensure we track the changes to selections

                // If configurations changed, clear the details selections
                bool configsChanged = selections.ConfigurationsChanged;
                if (!configsChanged)
                {
                    // Or check for a changed project
                    Guid previousProjectId = Guid.Empty;
                    // Compares against the project id stored from the previous request, before
                    // this request's selections overwrite it.
                    With<IImportExportService>(x => { previousProjectId = x.GetExportProjectId(userId); });

                    configsChanged = previousProjectId != selections.ProjectId;
                }
                if (configsChanged)
                {
                    // Clear details that rely on the configuration selection
                    selections.FileName = null;
                    // These lists may be null on a deserialised DTO, so they are cleared with
                    // null-conditional calls.
                    selections.RepositoryIds?.Clear();
                    selections.VariableIds?.Clear();
                    selections.SharedResourceIds?.Clear();

                    // Retrieve the project details so we can record the name
                    ProjectDTO project = null;
                    With<IProjectService>(s => { project = s.GetProjectById(selections.ProjectId); });
                    selections.ProjectName = project?.Name;

                    // No more changes
                    selections.ConfigurationsChanged = false;
                    // Allow default export format to be determined again
                    selections.ExportFormat = null;
                }
                if (selections.ExportFormat == null)
                {
                    With<IImportExportService>(x => { selections.ExportFormat = x.GetDefaultExportFormat(); });
                    // Set some sensible defaults
                    selections.OmitDefaults = true;
                    selections.IncludeEncryptedSensitiveVariables = true;
                }

                // Save selections
                With<IImportExportService>(x => { x.StoreUserExportSelections(userId, selections); });

                // Add/remove the current step, if completed
                int currentStepInt = (int)currentStep;
                // Next marks the step being left as completed; Previous un-marks it. Duplicates
                // are never added.
                if (direction == WizardStepDirection.Next && !selections.CompletedSteps.Contains(currentStepInt))
                {
                    selections.CompletedSteps.Add(currentStepInt);
                }
                if (direction == WizardStepDirection.Prev && selections.CompletedSteps.Contains(currentStepInt))
                {
                    selections.CompletedSteps.Remove(currentStepInt);
                }

                bool resultsReturned = false;
                // Steps through the wizard until a step yields data. Example: moving Next from
                // Repositories when no variables are related skips Variables and tries
                // SharedResources. The loop ends at Finished or at Configurations, or after a
                // single pass when direction is None.
                while (!resultsReturned)
                {
                    // Determine what's required next
                    if (direction != WizardStepDirection.None)
                    {
                        // Enum arithmetic assumes the export steps are numbered consecutively in
                        // wizard order.
                        currentStep = direction == WizardStepDirection.Next
                            ? currentStep + 1
                            : currentStep - 1;
                    }
                    model.CurrentStep = currentStep;

                    // Validate the current step by beginning to retrieve required details for the step
                    resultsReturned = UpdateModelForExportStep(model);
                    // Check whether this step has been validly completed
                    currentStepInt = (int)currentStep;
                    if (!resultsReturned)
                    {
                        // Remove the step from the completed steps, if it was previously there
                        if (selections.CompletedSteps.Contains(currentStepInt))
                        {
                            selections.CompletedSteps.Remove(currentStepInt);
                        }

                        // If we're trying to move forward, but no details could be retrieved, then move again either forwards or backwards
                        if (direction == WizardStepDirection.None || (direction == WizardStepDirection.Next && currentStep >= ExportWizardStep.Finished) || (direction == WizardStepDirection.Prev && currentStep <= ExportWizardStep.Configurations))
                        {
                            // No more steps to perform
                            break;
                        }
                    }
                }

                return Json(model);
            }
            catch (Exception exc)
            {
                return Json(HandleAjaxException(exc, false, true));
            }
        }

        /// <summary>
        /// Fills the model for model.CurrentStep and returns whether the step has anything to show.
        /// A false result tells callers to skip or retreat. The Finished case starts the export as
        /// a side effect, so it must run only on an explicit move to Finished.
        /// </summary>
        private bool UpdateModelForExportStep(ExportDetailsModel model)
        {
            ExportSelectionDTO selections = model.Selections;
            ExportWizardStep currentStep = model.CurrentStep;

            bool resultsReturned = false;
            // Ensure the user is logged in
            Guid userId = Helpers.GetUserId(User.Identity);
            if (userId == Guid.Empty)
            {
                throw new UnauthorizedAccessException("No user is logged in");
            }

            switch (currentStep)
            {
                case ExportWizardStep.Configurations:
                    // Wizard is at the configurations step - retrieve all configurations and projects
                    IList<ProjectDTO> projects = null;

                    // Retrieve a list of all configurations in all projects, i.e. the Projects.Edit or Configurations.Edit permissions in any project will enable the retrieval
                    With<IProjectService>(s =>
                    {
                        // This list drives the project picker. It includes projects where the user
                        // can edit only some configurations, not just whole projects.
                        projects = s.GetListOfProjectsWhereConfigurationsHavePermissions("Projects.Edit", "Configurations.Edit");
                    });
                    // Return details as model objects and show flags for export and administration rights
                    model.Projects = projects.Select(p =>
                    {
                        var pm = new EntityModelForImport(p.Id, p.Name, p.Slug);
                        pm.CanExport = HasPermissions(p, "Projects.Edit");
                        pm.CanAdministrate = HasPermissions(p, "Projects.Administrator");
                        return pm;
                    }).ToList();

                    // If we got a result, start returning details for display in the wizard pages
                    if (projects != null && projects.Count > 0)
                    {
                        // Select the project whose details are currently stored for export, or alternatively the first project in the list
                        ProjectDTO project = selections.ProjectId == Guid.Empty
                            ? projects.FirstOrDefault()
                            : projects.FirstOrDefault(p => p.Id == selections.ProjectId);
                        // If we weren't able to find either, return an error
                        if (project == null)
                        {
                            return false;
                        }

                        // Retrieve the configurations in the selected project
                        IEnumerable<SecurableEntityDTO> configurations = Enumerable.Empty<SecurableEntityDTO>();

                        With<IConfigurationService>(s => { configurations = s.GetSecurableConfigurationEntitiesForProject(project.Id, false); });
                        model.Configurations = configurations
                            .OrderBy(c => c.Name, new NaturalComparer())
                            .Select(c =>
                            {
                                var cm = new EntityModelForImport(c.Id, c.Name);
                                cm.CanExport = HasPermissions(c, "Configurations.Edit");
                                return cm;
                            }).ToList();

                        // The chosen project is written back so later steps and the stored
                        // selections use it.
                        selections.ProjectId = project.Id;
                        selections.ProjectName = project.Name;
                        resultsReturned = true;
                    }

                    break;
                case ExportWizardStep.Repositories:
                    // Wizard is at the repositories step - retrieve the repositories for configurations, selected or implied based on those selected for export
                    IList<RepositoryScopeDTO> repositories = null;

                    // With neither project details nor any configuration selected, there is
                    // nothing to relate. The step yields no results and is skipped.
                    if (selections.IncludeProjectDetails || selections.ConfigurationIds.Count > 0)
                    {
                        // Guid.Empty tells the service to ignore project-level items and use only
                        // the selected configurations.
                        Guid projectId = selections.IncludeProjectDetails ? selections.ProjectId : Guid.Empty;
                        With<IConfigurationService>(s => { repositories = s.GetRelatedRepositories(projectId, selections.ConfigurationIds); });
                    }
                    // If we got a result, start returning details for display in the wizard pages
                    if (repositories != null && repositories.Count > 0)
                    {
                        model.Repositories = repositories.OrderBy(c => c.Name, new NaturalComparer()).ToList();
                        // Project-level items may be exported only with Projects.Edit on the
                        // source project. The view uses this flag.
                        With<IProjectService>(s => { model.CanExportProjectItems = s.DoesProjectHavePermissions(selections.ProjectId, "Projects.Edit"); });

                        resultsReturned = true;
                    }

                    break;
                case ExportWizardStep.Variables:
                    // Wizard is at the variables step - retrieve the variables for configurations, selected or implied based on those selected for export
                    IList<VariableDescriptionDTO> variables = null;

                    if (selections.IncludeProjectDetails || selections.ConfigurationIds.Count > 0)
                    {
                        Guid projectId = selections.IncludeProjectDetails ? selections.ProjectId : Guid.Empty;
                        With<IConfigurationService>(s => { variables = s.GetRelatedVariables(projectId, selections.ConfigurationIds); });
                    }
                    // If we got a result, start returning details for display in the wizard pages
                    if (variables != null && variables.Count > 0)
                    {
                        model.Variables = variables.OrderBy(c => c.Name, new NaturalComparer()).ToList();
                        With<IProjectService>(s => { model.CanExportProjectItems = s.DoesProjectHavePermissions(selections.ProjectId, "Projects.Edit"); });

                        resultsReturned = true;
                    }

                    break;
                case ExportWizardStep.SharedResources:
                    // Wizard is at the shared resources step - retrieve the shared resources for configurations, selected or implied based on those selected for export
                    IList<SharedResourceDescriptionDTO> sharedResources = null;

                    if (selections.IncludeProjectDetails || selections.ConfigurationIds.Count > 0)
                    {
                        Guid projectId = selections.IncludeProjectDetails ? selections.ProjectId : Guid.Empty;
                        With<IConfigurationService>(s => { sharedResources = s.GetRelatedSharedResources(projectId, selections.ConfigurationIds); });
                    }

                    // If we got a result, start returning details for display in the wizard pages
                    if (sharedResources != null && sharedResources.Count > 0)
                    {
                        // Unlike repositories and variables, no project permission flag is set for
                        // shared resources.
                        model.SharedResources = sharedResources.OrderBy(c => c.Name, new NaturalComparer()).ToList();
                        resultsReturned = true;
                    }

                    break;
                // This step always succeeds, so the wizard can never skip past file details.
                case ExportWizardStep.FileDetails:
                    // Wizard is at the file details step - if file name has not been set, create a default name
                    if (string.IsNullOrWhiteSpace(selections.FileName))
                    {
                        // Retrieve the project details so we can record the name
                        ProjectDTO project = null;
                        With<IProjectService>(s => { project = s.GetProjectById(selections.ProjectId); });
                        selections.ProjectName = project?.Name;

                        // File name such as "ContinuaCI Export of etc 2017-01-01"
                        string currentProject = string.IsNullOrWhiteSpace(selections.ProjectName) ? string.Empty : $@"of ‘{PathUtilities.ReplaceInvalidPathChars(selections.ProjectName, '_', false)}’ ";
                        selections.FileName = string.Format("ContinuaCI Export {0}{1:yyyy-MM-dd}", currentProject, DateTime.Now.Date);
                    }
                    resultsReturned = true;
                    break;
                case ExportWizardStep.Finished:
                    // This only starts the export on the service. The file is fetched later
                    // through DownloadExport, and progress comes through GetExportStatusMessages.
                    With<IImportExportService>(x => { x.StartExport(selections, userId); });
                    resultsReturned = true;
                    break;
            }

            return resultsReturned;
        }

        #endregion Ajax Methods

        #endregion Export

        #region Import

        /// <summary>
        /// Checks one import step through the service. The result stays failure with a generic
        /// message when the step is unknown or its selection list is null. Options and Finished
        /// always pass.
        /// </summary>
        private bool ValidateSelections(Guid userId, ImportWizardStep currentStep, ImportSelectionDTO selections, out string message)
        {
            // A named tuple, so each service call can replace both values at once inside the With
            // lambda.
            var result = (success: false, message: "Invalid wizard step or selections!");
            switch (currentStep)
            {
                case ImportWizardStep.FileAndProjectDetails:
                    if (selections.ProjectDetails != null)
                    {
                        With<IImportExportService>(x => { result = x.ValidateProjectImportSelections(userId, selections.ProjectDetails); });
                    }
                    break;
                case ImportWizardStep.Configurations:
                    if (selections.Configurations != null)
                    {
                        With<IImportExportService>(x => { result = x.ValidateConfigurationImportSelections(userId, selections.ProjectDetails, selections.Configurations); });
                    }
                    break;
                case ImportWizardStep.Repositories:
                    if (selections.Repositories != null)
                    {
                        With<IImportExportService>(x => { result = x.ValidateRepositoryImportSelections(userId, selections.Repositories, selections.Configurations); });
                    }
                    break;
                case ImportWizardStep.Variables:
                    if (selections.Variables != null)
                    {
                        With<IImportExportService>(x => { result = x.ValidateVariableImportSelections(userId, selections.ProjectDetails, selections.Configurations, selections.Variables); });
                    }
                    break;
                case ImportWizardStep.SharedResources:
                    if (selections.SharedResources != null)
                    {
                        With<IImportExportService>(x => { result = x.ValidateSharedResourceSelections(userId, selections.SharedResources); });
                    }
                    break;
                case ImportWizardStep.IssueConnectors:
                    if (selections.IssueConnectors != null)
                    {
                        With<IImportExportService>(x => { result = x.ValidateIssueConnectorSelections(userId, selections.IssueConnectors); });
                    }
                    break;
                case ImportWizardStep.Options:
                    // Nothing to validate here
                    result = (true, string.Empty);
                    break;
                case ImportWizardStep.Finished:
                    // Nothing to validate here
                    result = (true, string.Empty);
                    break;
            }
            message = result.message;
            return result.success;
        }

        #region Ajax Methods

        /// <summary>
        /// Ajax: the import counterpart of ExportStepDetails. It also validates the step being left
        /// when moving Next, and stays on that step with a message if validation fails.
        /// </summary>
        [HttpPost]
        public ActionResult ImportStepDetails(ImportSelectionDTO selections, ImportWizardStep currentStep, WizardStepDirection direction = WizardStepDirection.None)
        {
            try
            {
                // Ensure the user is logged in
                Guid userId = Helpers.GetUserId(User.Identity);
                if (userId == Guid.Empty)
                {
                    throw new UnauthorizedAccessException("No user is logged in");
                }

                // An empty file name means the page was posted without the current file. The
                // stored selections are recovered and the project fields are merged in from the
                // request.
                if (string.IsNullOrWhiteSpace(selections.FileName))
                {
                    // Clearing the import file resets all settings, from the current page. Without a file name all other details are irrelevant
                    (selections, currentStep) = ResetProjectDetails(userId, selections, currentStep);
                }
                else if (currentStep == ImportWizardStep.FileAndProjectDetails)
                {
                    // Ensure the selections are as simple as possible when the project details are being changed. This will avoid stale selections being used
                    selections = new ImportSelectionDTO
                    {
                        FileName = selections.FileName,
                        ProjectDetails = selections.ProjectDetails,
                    };
                }
                // Save selections
                With<IImportExportService>(x => { x.StoreUserImportSelections(userId, selections); });

                // Guards against ResetProjectDetails returning null. That happens when nothing is
                // stored and the request itself had null selections.
                if (selections == null)
                {
                    selections = new ImportSelectionDTO();
                }

                var model = new ImportDetailsModel();
                model.Selections = selections;
                // Validate the selections so far
                string validationMessage;
                if (direction == WizardStepDirection.Next && !ValidateSelections(userId, currentStep, selections, out validationMessage))
                {
                    // Validation failed - return the current step
                    model.CurrentStep = currentStep;
                    // Line breaks from the service become HTML breaks for display.
                    model.ValidationMessage = validationMessage == null ? null : _newlinesReplaceRegex.Replace(validationMessage, "<br />");
                    return Json(model);
                }

                // Add/remove the current step, if completed
                int currentStepInt = (int)currentStep;
                if (direction == WizardStepDirection.Next && !selections.CompletedSteps.Contains(currentStepInt))
                {
                    selections.CompletedSteps.Add(currentStepInt);
                }
                if (direction == WizardStepDirection.Prev && selections.CompletedSteps.Contains(currentStepInt))
                {
                    selections.CompletedSteps.Remove(currentStepInt);
                }

                bool resultsReturned = false;
                while (!resultsReturned)
                {
                    // Determine what's required next
                    if (direction != WizardStepDirection.None)
                    {
                        // Enum arithmetic assumes the import steps are numbered consecutively in
                        // wizard order.
                        currentStep = direction == WizardStepDirection.Next
                            ? currentStep + 1
                            : currentStep - 1;
                    }
                    model.CurrentStep = currentStep;

                    // Validate the current step by beginning to retrieve required details for the step
                    resultsReturned = UpdateModelForImportStep(model);
                    // Check whether this step has been validly completed
                    currentStepInt = (int)currentStep;
                    if (!resultsReturned)
                    {
                        // Remove the step from the completed steps, if it was previously there
                        if (selections.CompletedSteps.Contains(currentStepInt))
                        {
                            selections.CompletedSteps.Remove(currentStepInt);
                        }

                        // If we're trying to move forward, but no details could be retrieved, then move again either forwards or backwards
                        if (direction == WizardStepDirection.None || (direction == WizardStepDirection.Next && currentStep >= ImportWizardStep.Finished) || (direction == WizardStepDirection.Prev && currentStep <= ImportWizardStep.FileAndProjectDetails))
                        {
                            // No more steps to perform
                            break;
                        }
                    }
                }

                return Json(model);
            }
            catch (Exception exc)
            {
                return Json(HandleAjaxException(exc, false, true));
            }
        }

        /// <summary>
        /// Returns the stored selections, with project fields from the request merged in when on
        /// the first step. The request's own selections are used if nothing is stored. It also
        /// forces a return to step 1 when the request has no usable project details.
        /// </summary>
        private (ImportSelectionDTO selections, ImportWizardStep currentStep) ResetProjectDetails(Guid userId, ImportSelectionDTO selections, ImportWizardStep currentStep)
        {
            // Check whether there is a stored file name selection, e.g. after browsing to the import page
            With<IImportExportService>(x =>
            {
                ImportSelectionDTO storedSelections = x.GetUserImportSelections(userId);
                // This is captured before selections may be replaced by the stored copy, so the
                // check below still sees the request's project details.
                ImportProjectDetailsDTO projectChanges = selections.ProjectDetails;
                if (storedSelections != null)
                {
                    selections = storedSelections;

                    if (currentStep == ImportWizardStep.FileAndProjectDetails && projectChanges != null)
                    {
                        if (selections.ProjectDetails == null)
                        {
                            selections.ProjectDetails = new ImportProjectDetailsDTO();
                        }
                        // Only project choices are copied. The stored file name and entity
                        // selections are kept.
                        selections.ProjectDetails.ProjectImportSelection = projectChanges.ProjectImportSelection;
                        selections.ProjectDetails.NewProjectSlug = projectChanges.NewProjectSlug;
                        selections.ProjectDetails.NewProjectName = projectChanges.NewProjectName;
                        selections.ProjectDetails.OverwriteProjectName = projectChanges.OverwriteProjectName;
                        selections.ProjectDetails.OverwriteProjectDetails = projectChanges.OverwriteProjectDetails;
                        selections.ProjectDetails.OverwriteProjectPermissions = projectChanges.OverwriteProjectPermissions;
                        selections.ProjectDetails.OverwriteConfigurationPermissions = projectChanges.OverwriteConfigurationPermissions;
                        selections.ProjectDetails.ExistingProjectSlug = projectChanges.ExistingProjectSlug;
                    }
                }
                if (currentStep != ImportWizardStep.FileAndProjectDetails)
                {
                    // If project details were not imported then there's no point in proceeding
                    if (projectChanges == null || projectChanges.ProjectImportSelection == ProjectImportOption.NotSet)
                    {
                        currentStep = ImportWizardStep.FileAndProjectDetails;
                        selections.CompletedSteps?.Clear();
                    }
                }
            });
            return (selections, currentStep);
        }

        /// <summary>
        /// Fills the model for model.CurrentStep from the parsed import, and returns whether the
        /// step has anything to show. There is no FileAndProjectDetails case, so that step returns
        /// false. Finished starts the import and also returns false, which ends the step loop.
        /// </summary>
        private bool UpdateModelForImportStep(ImportDetailsModel model)
        {
            var selections = model.Selections;
            ImportWizardStep currentStep = model.CurrentStep;

            bool resultsReturned = false;
            // Ensure the user is logged in
            Guid userId = Helpers.GetUserId(User.Identity);
            if (userId == Guid.Empty)
            {
                throw new UnauthorizedAccessException("No user is logged in");
            }

            switch (currentStep)
            {
                case ImportWizardStep.Configurations:
                    // Wizard is at the configurations step - return the configuration details present in the import / available in the target project together with their selected import specifics
                    With<IImportExportService>(x =>
                    {
                        IList<ImportEntitySelectionDTO> configurations = x.GetImportedConfigurationDetails(selections, userId);
                        model.Selections.Configurations = configurations;
                        resultsReturned = configurations != null && configurations.Count > 0;
                    });
                    break;
                case ImportWizardStep.Repositories:
                    // Wizard is at the repositories step - return the repository details present in the import / available in the target project (for scenarios where only repositories are imported) together with their selected import specifics
                    With<IImportExportService>(x =>
                    {
                        IList<ImportEntitySelectionDTO> repositories = x.GetImportedRepositoryDetails(selections, userId);
                        model.Selections.Repositories = repositories;
                        resultsReturned = repositories != null && repositories.Count > 0;
                    });
                    break;
                case ImportWizardStep.Variables:
                    // Wizard is at the variables step - return the variable details present in the import / available in the target project (for scenarios where only variables are imported) together with their selected import specifics
                    With<IImportExportService>(x =>
                    {
                        IList<ImportEntitySelectionDTO> variables = x.GetImportedVariableDetails(selections, userId);
                        model.Selections.Variables = variables;
                        resultsReturned = variables != null && variables.Count > 0;
                    });
                    break;
                case ImportWizardStep.SharedResources:
                    // Check permissions
                    if (!HasAnyPermission("Administration.ManageCIServer"))
                    {
                        // No shared resources to display unless the user has permission to manage shared resources
                        resultsReturned = false;
                        break;
                    }

                    // Wizard is at the shared resources step - return the shared resource details present in the import / available in the target project (for scenarios where only shared resources are imported) together with their selected import specifics
                    With<IImportExportService>(x =>
                    {
                        IList<ImportEntitySelectionDTO> sharedResources = x.GetImportedSharedResourceDetails(selections, userId);
                        model.Selections.SharedResources = sharedResources;
                        resultsReturned = sharedResources != null && sharedResources.Count > 0;
                    });
                    break;
                case ImportWizardStep.IssueConnectors:
                    // Check permissions
                    if (!HasAnyPermission("Administration.ManageCIServer"))
                    {
                        // No issue connectors to display unless the user has permission to manage issue connectors
                        resultsReturned = false;
                        break;
                    }

                    // Wizard is at the issue connectors step - return the issue connector details present in the import / available in the target project (for scenarios where only issue connectors are imported) together with their selected import specifics
                    With<IImportExportService>(x =>
                    {
                        IList<ImportEntitySelectionDTO> issueConnectors = x.GetImportedIssueConnectorDetails(selections, userId);
                        model.Selections.IssueConnectors = issueConnectors;
                        resultsReturned = issueConnectors != null && issueConnectors.Count > 0;
                    });
                    break;
                case ImportWizardStep.Options:
                    // Wizard is at the options step - check whether the import has been encrypted
                    With<IImportExportService>(x =>
                    {
                        EncryptionDetailsDTO encryptionDetails = x.GetImportedEncryptionDetails(userId);
                        model.Selections.EncryptionDetails = encryptionDetails;
                        // Options is shown whenever encryption details exist, whether or not the
                        // file is encrypted.
                        resultsReturned = encryptionDetails != null;
                    });
                    break;
                case ImportWizardStep.Finished:
                    // resultsReturned stays false after starting the import, so the wizard loop
                    // stops without moving further.
                    With<IImportExportService>(x => { x.StartImport(selections, userId); });
                    break;
            }

            return resultsReturned;
        }

        #endregion Ajax Methods

        #region Downloading an Export

        /// <summary>
        /// Builds the download from the export content held by the service. The format comes from
        /// the stored selections, and a missing extension is added. On failure it re-renders the
        /// export wizard at FileDetails.
        /// </summary>
        [HttpGet]
        [Authorize]
        public ActionResult DownloadExport()
        {
            string fileName = string.Empty;
  
            try
            {
                // Ensure the user is logged in
                Guid userId = Helpers.GetUserId(User.Identity);
                if (userId == Guid.Empty)
                {
                    throw new UnauthorizedAccessException("No user is logged in");
                }

                ExportDetailsModel exportDetails = new ExportDetailsModel();
                With<IImportExportService>(x => { exportDetails.Selections = x.GetUserExportSelections(userId); });
                if (exportDetails.Selections == null)
                {
                    throw new ValidationException("No export selections user have been made");
                }
                // An export format is required
                if (exportDetails.Selections.ExportFormat == null)
                {
                    throw new ValidationException("No export format has been selected");
                }
                // Retrieve the export file name and format
                fileName = exportDetails.Selections.FileName;
                ExportFormat exportFormat = exportDetails.Selections.ExportFormat.Value;

                // Try to access the export file contents
                string exportFileContents = string.Empty;
                try
                {
                    // Allow for the file processing, which will take some time
                    With<IImportExportService>(x => { exportFileContents = x.GetExportContent(userId); }, new TimeSpan(0, 20, 0));

                    // Empty content is treated as an expired session, not as an empty export.
                    if (string.IsNullOrEmpty(exportFileContents))
                    {
                        throw new ValidationException("Export content not found - session has expired!");
                    }
                }
                catch (Exception exc)
                {
                    Log.Debug($"An exception occurred while getting export file '{fileName}' content for user {userId}: {exc.ToDetailedString()}");
                    HandleException(exc);
                    return Index("export", ExportWizardStep.FileDetails.ToString());
                }

                byte[] data = Encoding.UTF8.GetBytes(exportFileContents);
                string expectedExtension = exportFormat == ExportFormat.Json ? ".json" : ".yaml";
                // Example: "MyExport" in YAML format becomes "MyExport.yaml"; "a.JSON" in Json
                // format stays as it is. This assumes a file name was stored, because a null
                // FileName would throw here.
                string importFileName = fileName.EndsWith(expectedExtension, StringComparison.InvariantCultureIgnoreCase)
                    ? fileName
                    : fileName + expectedExtension;
                string contentType = exportFormat == ExportFormat.Json ? "application/json; charset=utf-8" : "text/x-yaml; charset=utf-8";

                return File(data, contentType, importFileName);
            }
            catch (Exception exc)
            {
                Log.Debug($"An exception occurred while downloading export file '{fileName}': {exc.ToDetailedString()}");
                HandleException(exc);
                return Index("export", ExportWizardStep.FileDetails.ToString());
            }
        }

        #endregion Downloading an Export

        #region Uploading an Import

        /// <summary>
        /// Accepts one uploaded export file, has the service parse it and stores it as fresh import
        /// selections. It always returns JSON with details and name; error is added on failure so
        /// the client can show it.
        /// </summary>
        [HttpPost]
        [Authorize]
        public ActionResult UploadExportFile()
        {
            var details = new ImportProjectDetailsDTO();
            var fileName = string.Empty;

            // Ensure the user is logged in
            Guid userId;
            try
            {
                userId = Helpers.GetUserId(User.Identity);
                if (userId == Guid.Empty)
                {
                    throw new UnauthorizedAccessException("No user is logged in");
                }
            }
            catch (Exception exc)
            {
                return Json(new { details, name = fileName, error = $"Authorisation error: {exc.Message}" });
            }

            // Read the file content and parse it
            try
            {
                if (Request.Files.Count < 1)
                {
                    return Json(new { details, name = fileName, error = "No files were uploaded" });
                }

                // Only the first uploaded file is used.
                HttpPostedFileBase file = Request.Files[0];
                if (file == null)
                {
                    return Json(new { details, name = fileName, error = "File is missing" });
                }

                fileName = file.FileName;
                if (file.ContentLength < 1)
                {
                    return Json(new { details, name = fileName, error = "File is empty" });
                }

                // Reads ContentLength bytes and decodes them as UTF-8, matching the UTF-8 encoding
                // DownloadExport produces.
                var fileData = new BinaryReader(file.InputStream).ReadBytes(file.ContentLength);
                string importedContent = Encoding.UTF8.GetString(fileData);

                // Parse the selected file and determine the details that are encapsulated within
                With<IImportExportService>(x => { details = x.ParseImportedFile(importedContent, userId); });
                if (!details.ImportSuccess)
                {
                    return Json(new { details, name = fileName, error = "Failed to parse imported file content" });
                }

                // Set the import time (taking into account the user's time difference)
                details.ImportTime = (Helpers.ToClientTime(DateTime.UtcNow, TimeZoneOffsetInfo)).ToShortTimeString();
            }
            catch (Exception exc)
            {
                return Json(new { details, name = fileName, error = $"Error reading file content: {exc.Message}" });
            }

            // Store the file name and project details as selections for this session
            try
            {
                // New selections drop any earlier wizard choices, so a new file starts the wizard
                // from its first step.
                ImportSelectionDTO selections = new ImportSelectionDTO
                {
                    FileName = fileName,
                    ProjectDetails = details,
                };
                With<IImportExportService>(x => { x.StoreUserImportSelections(userId, selections); });
            }
            catch (Exception exc)
            {
                return Json(new { details, name = fileName, error = $"Error storing file selection: {exc.Message}" });
            }

            // Return the project and entity details
            return Json(new { details, name = fileName });
        }

        #endregion Uploading an Import

        #region Copying a Project

        /// <summary>
        /// Ajax: returns a page of projects, filtered by query, where the user holds Projects.Edit.
        /// It returns only slug, name and the total count for paging.
        /// </summary>
        [HttpPost]
        public ActionResult GetProjectList(string query, int page, int numberPerPage)
        {
            try
            {
                PageableEnumeration<ProjectDTO> matchingProjects = null;

                // Create paging info
                Paging paging = new Paging(page, numberPerPage);

                // Set filter
                paging.Filter = query;

                // Get the projects
                With<IProjectService>(x => { matchingProjects = x.GetProjectsPaged(paging, "Projects.Edit"); });

                var results = new
                {
                    Projects = matchingProjects.Items.Select(x => new { x.Slug, x.Name }),
                    TotalCount = matchingProjects.TotalCount
                };

                return Json(results);
            }
            catch (Exception exc)
            {
                return Json(HandleAjaxException(exc, true, true));
            }
        }

        [HttpPost]
        public ActionResult GetProject(string slug)
        {
            // Get the project by slug
            ProjectDTO project = null;
            try
            {
                With<IProjectService>(x => { project = x.GetProjectBySlug(slug, false, null); });
                // This is expected to throw when Projects.Edit is missing; the catch then returns
                // the error as JSON.
                RequirePermissions(project, "Projects.Edit");
                return Json(project?.Name ?? string.Empty);
            }
            catch (Exception exc)
            {
                return Json(HandleAjaxException(exc, true, true));
            }
        }

        /// <summary>
        /// Ajax polling for import progress. It returns messages after the given timestamp, or all
        /// of them when the timestamp is missing or unparsable. The login check is outside the try,
        /// so a missing user gives an exception rather than a JSON error.
        /// </summary>
        [HttpPost]
        public ActionResult GetImportStatusMessages(string previousTimestamp)
        {
            // Ensure the user is logged in
            Guid userId = Helpers.GetUserId(User.Identity);
            if (userId == Guid.Empty)
            {
                throw new UnauthorizedAccessException("No user is logged in");
            }

            // Return the status messages that have occurred since the specified time
            try
            {
                IList<ImportStatusMessage> statusMessages = null;
                DateTime? previousTimestampUtc = null;
                // Parse the timestamp
                if (!string.IsNullOrWhiteSpace(previousTimestamp) && DateTime.TryParse(previousTimestamp, null, DateTimeStyles.RoundtripKind, out var previousTimestampParsed))
                {
                    previousTimestampUtc = previousTimestampParsed;
                }
                With<IImportExportService>(x => { statusMessages = x.GetImportStatusMessages(userId, previousTimestampUtc); });
                return Json(statusMessages);
            }
            catch (Exception exc)
            {
                return Json(HandleAjaxException(exc, false, true));
            }
        }

        /// <summary>
        /// This is the export counterpart of GetImportStatusMessages, with the same timestamp
        /// handling.
        /// </summary>
        [HttpPost]
        public ActionResult GetExportStatusMessages(string previousTimestamp)
        {
            // Ensure the user is logged in
            Guid userId = Helpers.GetUserId(User.Identity);
            if (userId == Guid.Empty)
            {
                throw new UnauthorizedAccessException("No user is logged in");
            }

            // Return the status messages that have occurred since the specified time
            try
            {
                IList<ExportStatusMessage> statusMessages = null;
                DateTime? previousTimestampUtc = null;
                // Parse the timestamp
                if (!string.IsNullOrWhiteSpace(previousTimestamp) && DateTime.TryParse(previousTimestamp, null, DateTimeStyles.RoundtripKind, out var previousTimestampParsed))
                {
                    previousTimestampUtc = previousTimestampParsed;
                }
                With<IImportExportService>(x => { statusMessages = x.GetExportStatusMessages(userId, previousTimestampUtc); });
                return Json(statusMessages);
            }
            catch (Exception exc)
            {
                return Json(HandleAjaxException(exc, false, true));
            }
        }

        #endregion Copying a Project

        #endregion Import
    }
}
