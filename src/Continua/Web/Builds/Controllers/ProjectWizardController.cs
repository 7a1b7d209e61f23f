/*
 * Drives the multi-step project wizard of a web front end: creating or editing a project, then
 * managing its repositories, security, cleanup policy, configurations and variables, plus cloning
 * projects and configurations. Each action loads or saves data through service contracts invoked
 * with With<T>, checks permissions with RequirePermissions or HasPermissions, and either renders a
 * view or returns JSON to client script. Page actions usually pass failures to HandleException and
 * still render with default data, while AJAX actions return the result of HandleAjaxException as
 * JSON. The slug in the route identifies the project, and CurrentProject, CurrentProjectId and
 * Slug read that same project from the request.
 */
using Continua.API.PlugIns;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Models;
using Continua.Web.Builds.Utils;
using Continua.Web.Models;
using Continua.Web.PlugIn;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Web.Mvc;

namespace Continua.Web.Builds.Controllers
{
    public class ProjectWizardController : WizardController
    {
        /// <summary>
        /// Entry point for a fresh install: shows the welcome view when no projects exist yet,
        /// otherwise sends the user straight to the wizard's Start step.
        /// </summary>
        public ActionResult FirstInstall(string slug)
        {
            List<ProjectDTO> projects = new List<ProjectDTO>();

            try
            {
                // Only the first page (Paging.Default) is fetched, which is enough to tell whether
                // any project exists. If the call fails, the list stays empty and the welcome view
                // is shown.
                With<IProjectService>(x => projects = x.GetProjectsPaged(Paging.Default).ToList());
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            if (projects == null || !projects.Any())
            {
                return View();
            }
            
            return RedirectToAction("start", new { slug = slug });
        }
        
        /// <summary>
        /// Clears the versioning overrides held by this project's configurations and returns, as a
        /// JSON array, the names of the configurations the service reports back; the array is empty
        /// when the service returns none.
        /// </summary>
        [HttpPost]
        [Authorize]
        public ActionResult ClearOverridenConfigurations(string slug)
        {
            var authorizedConfigurations = new List<string>();

            try
            {
                var project = GetProjectDTO(slug);

                if (project == null)
                {
                    // Thrown inside the try so that the message reaches the client through
                    // HandleAjaxException as a JSON error, not as an HTTP error.
                    throw new ValidationException("Error: Cannot clear versioning overrides as project is missing.");
                }

                List<EntityDTO> authorisedConfigurations = null;
                With<IConfigurationService>(x => authorisedConfigurations = x.ClearVersioningOverridesForProject(project.Id).ToList());

                // The service may return null or an empty set, and in both cases the response is
                // an empty array.
                if (authorisedConfigurations != null && authorisedConfigurations.Count > 0)
                {
                    authorizedConfigurations.AddRange(authorisedConfigurations.Select(x => x.Name));
                }
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, logError: false, checkErrorOverride: true));
            }

            return Json(authorizedConfigurations);
        }
        
        [Authorize]
        [Breadcrumb("Project Wizard")]
        public ActionResult Start(string slug)
        {
            List<EntityDTO> overridingConfigurations;
            ProjectDTO project = null;

            try
            {
                project = GetProjectDTO(slug);

                if (project != null)
                {
                    RequirePermissions(project, "Projects.Edit");
                    overridingConfigurations = null;
                    // The lambda assigns the outer variable, so it stays null if the service call
                    // does not run; the null check below covers that case.
                    With<IConfigurationService>(x => overridingConfigurations = x.GetOverridingConfigurationsForProject(project.Id).ToList());

                    if (overridingConfigurations != null)
                    {
                        project.OverridingConfigurationNames.AddRange(overridingConfigurations.Select(x => x.Name));
                    }
                }
                else
                {
                    RequirePermissions("Projects.Create");
                    project = new ProjectDTO("New Project", string.Empty)
                    {
                        Slug = "New_Project"
                    };
                }
            }
            catch (Exception e)
            {
                // On failure, project can still be null or partly filled, and the view is rendered
                // with whatever was set.
                HandleException(e);
            }

            return View(project);
        }

        [Authorize]
        [HttpPost]
        public ActionResult Start(string slug, ProjectDTO projectDTO)
        {
            ProjectDTO project = null;

            try
            {
                if (projectDTO.Id == Guid.Empty) With<IProjectService>(x => project = x.AddProject(projectDTO));
                else With<IProjectService>(x => project = x.UpdateProjectAndConfigurations(projectDTO));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, logError: false, checkErrorOverride: true));
            }

            // URLs are built from the slug of the project the service returned, not from the
            // posted slug, so a renamed or new project links to its stored slug.
            return Json(new { repositoryURL = Url.Action("repositories", new { slug = project.Slug }), manageURL = Url.Action("manage", new { slug = project.Slug }) });
        }

        [Authorize]
        [Breadcrumb("Repositories", "Start")]
        public ActionResult Repositories(string slug)
        {
            if (String.IsNullOrEmpty(slug))
            {
                return RedirectToAction("start");
            }

            ViewBag.Repositories = new List<RepositoryModel>();
            ViewBag.IssueTrackers = Enumerable.Empty<string>();
            ViewBag.PlugIns = new PlugInDescription[] { };
            var projectDTO = new ProjectDTO();
            ViewBag.ProjectDTO = projectDTO;

            try
            {
                projectDTO = GetProjectDTO(slug);
                RequirePermissions(projectDTO, "Projects.Edit");
                ViewBag.ProjectDTO = projectDTO;
                var fetchOptions = new RepositoryFetchOptions();
                IEnumerable<RepositoryDTO> repos = Enumerable.Empty<RepositoryDTO>();
                With<IRepositoryService>(x =>
                {
                    // Fetches repositories visible to this project at configuration level; the
                    // plug-in list is read in the same service session.
                    fetchOptions.ProjectId = projectDTO.Id;
                    fetchOptions.Type = RepositoryFetchOptions.FetchType.Configuration;
                    repos = x.GetRepositories(fetchOptions, true).ToList();
                    ViewBag.PlugIns = x.GetPlugIns();
                });

                // ManageCIServer implies the right to check repositories, so the second flag is
                // true whenever the first one is.
                var hasGlobalEditPerms = HasPermissions("Administration.ManageCIServer");
                var hasGlobalCheckRepositoryPerms = hasGlobalEditPerms || HasPermissions("Builds.CheckRepositories");

                ViewBag.Repositories = repos.Select(r =>
                {
                    // A repository bound to a project is always editable and checkable here.
                    // Global repositories (Project == null) need the matching global permission,
                    // e.g. a user with only Builds.CheckRepositories sees global repos as
                    // checkable but not editable.
                    var hasEditPerms = r.Project != null || hasGlobalEditPerms;
                    var hasCheckRepositoryPerms = r.Project != null || hasGlobalCheckRepositoryPerms;
                    return GenerateRepositoryModel(r, hasEditPerms, hasCheckRepositoryPerms);
                }).ToList();

                With<IIssueService>(x => ViewBag.IssueTrackers = x.GetIssueConnectors().Select(n => n.Name).ToList());
                ViewBag.RepositoryPollUrl = GetRepositoryPollUrl();
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(projectDTO);
        }

        [HttpPost]
        public ActionResult GetRepositoryPlugIn(string name, Guid? id, bool ignoreProtection = false)
        {
            var model = new PlugInModel(TimeZoneOffsetInfo);
            With<IRepositoryService>(x =>
            {
                model.PlugInDescription = x.GetPlugInByName(name);

                if (id.HasValue)
                {
                    var repo = x.GetRepositoryById(id.Value);
                    // Stored disabled times are moved into the client's time zone before the
                    // plug-in values are copied into the model, so the editor shows local times.
                    RepositoryHelpers.DisabledTimesToClientTime(repo, this.TimeZoneOffsetInfo);
                    model.PlugIn = repo.PlugIn;
                }
            });

            var availablePermissions = GetPermissions();
            return View(new PlugInPropertyRenderer(TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, availablePermissions) { Style = RenderStyle.TableView, RenderTabsView = true, IgnoreProtection = ignoreProtection });
        }
        
        [HttpPost]
        public ActionResult NewRepository(string slug, RepositoryDTO repositoryDTO)
        {
            RepositoryModel repoModel;

            try
            {
                RepositoryHelpers.DisabledTimesToUTCTime(repositoryDTO, TimeZoneOffsetInfo);
                With<IRepositoryService>(x => repositoryDTO = x.AddRepository(repositoryDTO));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, logError: false, checkErrorOverride: true));
            }

            // The new repository is reported with full edit and check rights, and no permission
            // check is done here.
            repoModel = GenerateRepositoryModel(repositoryDTO, true, true);
            return Json(repoModel);
        }

        [HttpPost]
        public ActionResult SaveRepository(string slug, RepositoryDTO repository)
        {
            try
            {
                RepositoryHelpers.DisabledTimesToUTCTime(repository, TimeZoneOffsetInfo);
                With<IRepositoryService>(x => repository = x.UpdateRepository(repository));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, logError: false, checkErrorOverride: true));
            }

            return Json(GenerateRepositoryModel(repository, true, true));
        }

        [Authorize]
        [Breadcrumb("Security", "Start")]
        public ActionResult Security(string slug)
        {
            ProjectDTO project = null;
            var entries = new AccessControlListEntryDTO[0] as IEnumerable<AccessControlListEntryDTO>;
            var roles = new EntityDTO[0] as IEnumerable<EntityDTO>;
            var entities = new EntityDTO[0] as IEnumerable<EntityDTO>;
            var permissionSets = new List<PermissionDTO>();

            if (String.IsNullOrEmpty(slug))
            {
                return RedirectToAction("start");
            }

            try
            {
                project = GetProjectDTO(slug);
                RequirePermissions(project, "Projects.Administrator");
                With<IMembershipService>(x =>
                {
                    entries = x.GetAclEntriesForSecurable(project.Id);
                    entities = x.GetSecurityEntities(true, true, true);
                    roles = x.GetRolesAsEntities();
                    // Project permission sets come first and configuration permission sets are
                    // appended after them, so the list mixes both kinds.
                    permissionSets = x.GetPermissionsForProjects().ToList();
                });

                With<IConfigurationService>(x => permissionSets.AddRange(x.GetPermissionsForConfigurations(true)));
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            ViewBag.Entities = entities;
            ViewBag.Roles = roles;
            ViewBag.PermissionSets = permissionSets;

            ViewBag.ACLS = entries;

            // Guid.Empty marks "no securable entity" when the project could not be loaded.
            ViewBag.SecurableEntityId = project != null ? project.Id : Guid.Empty;

            var serializer = new JsonSerializer();
            var json = new StringBuilder();

            // The permission sets are also serialized with Json.NET into a string for client-side
            // script, alongside the object list in ViewBag.PermissionSets.
            using (var writer = new System.IO.StringWriter(json))
            {
                serializer.Serialize(writer, permissionSets);
                ViewBag.PermissionSetsJson = json.ToString();
            }

            return View(project);
        }

        [HttpPost]
        public ActionResult UpdateRepositoryScope(string slug, Guid id, ScopeChangeType scopeChangeType, Guid? projectId, Guid? configurationId)
        {
            try
            {
                RepositoryDTO repositoryDto = null;
                Guid? newProjectId = null;
                Guid? newConfigId = null;

                if (scopeChangeType != ScopeChangeType.Global)
                {
                    newProjectId = projectId;
                }

                With<IRepositoryService>(x => repositoryDto = x.UpdateRepositoryScope(id, newProjectId, newConfigId));

                // For a project scope both rights are true. For Global, edit needs ManageCIServer
                // and check needs either that or Builds.CheckRepositories, matching the rules used
                // in Repositories.
                var hasEditPerms = scopeChangeType == ScopeChangeType.Global ? HasPermissions("Administration.ManageCIServer") : true;
                var hasCheckRepositoryPerms = hasEditPerms || (scopeChangeType == ScopeChangeType.Global ? HasPermissions("Builds.CheckRepositories") : true);

                var repoModel = GenerateRepositoryModel(repositoryDto, hasEditPerms, hasCheckRepositoryPerms);
                return Json(repoModel);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, logError: false, checkErrorOverride: false));
            }
        }

        [Authorize]
        [Breadcrumb("Cleanup", "Start")]
        public ActionResult Cleanup(string slug)
        {
            var model = new ProjectCleanupModel();

            try
            {
                var projectDTO = GetProjectDTO(slug);
                RequirePermissions(projectDTO, "Projects.Edit");

                model.Project = projectDTO;

                With<IBuildExpirationPolicyService>(x =>
                {
                    model.CleanupPolicy = x.GetEffectivePolicyForProject(projectDTO.Id);
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(model);
        }

        [HttpPost]
        public ActionResult Cleanup(BuildCleanupPolicyDTO policy, bool saveChanges, bool? runNow)
        {
            try
            {
                if (policy == null)
                {
                    return Json(new AjaxError("Policy is missing from the request!"));
                }

                if (saveChanges)
                {
                    if (policy.Override.HasValue && policy.Override.Value)
                    {
                        With<IBuildExpirationPolicyService>(x =>
                        {
                            if (policy.Id == Guid.Empty)
                            {
                                // runNow defaults to false when it is not posted.
                                x.CreatePolicy(policy, runNow.GetValueOrDefault());
                            }
                            else
                            {
                                x.UpdatePolicy(policy, runNow.GetValueOrDefault());
                            }
                        });
                    }
                    else
                    {
                        // Removal is keyed on the project in the route, not on policy.ProjectId.
                        With<IBuildExpirationPolicyService>(x => x.RemovePolicyForProject(CurrentProjectId, runNow.GetValueOrDefault()));
                    }
                }
                else
                {
                    With<IBuildExpirationPolicyService>(x => x.RunPolicy(null, policy.ProjectId));
                }

                var returnObj = new
                {
                    success = true,
                    projectName = HttpUtility.HtmlEncode(CurrentProject().Name),
                    redirectUrl = Url.Action("manage")
                };

                return Json(returnObj);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, logError: false, checkErrorOverride: true));
            }
        }

        [Authorize]
        [Breadcrumb("Manage", "Start")]
        public ActionResult Manage(string slug)
        {
            if (String.IsNullOrEmpty(slug))
            {
                return RedirectToAction("start");
            }

            IList<ConfigurationDTO> configs = new List<ConfigurationDTO>();
            RequirePermissions(CurrentProject(), "Projects.Edit");

            try
            {
                With<IConfigurationService>(x => configs = x.GetConfigurationsForProject(CurrentProjectId, true));
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(configs);
        }

        [Authorize]
        [Breadcrumb("Variables", "Start")]
        public ActionResult Variables(string slug)
        {
            var projectDTO = new ProjectDTO();
            var applicationVariables = new VariableDTO[0] as IEnumerable<VariableDTO>;
            var environmentVariables = new VariableDTO[0] as IEnumerable<VariableDTO>;

            try
            {
                With<IProjectService>(p => projectDTO = p.GetProjectBySlug(slug));
                With<IVariablesService>(x =>
                {
                    // The namespace id comes from the project loaded just above, so the project
                    // lookup must run first.
                    var varNamespace = new NamedEntityDTO(projectDTO.VariableNamespaceId, "Project");

                    applicationVariables = x.GetApplicationVariables(varNamespace);
                    environmentVariables = x.GetEnvironmentVariables(varNamespace);
                });

                RequirePermissions(projectDTO, "Projects.Edit");
            }
            catch (Exception e)
            {
                HandleException(e);
                // Any failure, including a permission failure, sends the user to the index action
                // and not to a partly filled page.
                return RedirectToAction("index");
            }

            var nc = new NaturalComparer();
            var orderedProjectVariables = projectDTO.Variables.OrderBy(x => x.Name, nc);
            var orderedApplicationVariables = applicationVariables.OrderBy(x => x.Name, nc);
            var orderedEnvironmentVariables = environmentVariables.OrderBy(x => x.Name, nc);

			var varsModel = new List<VariablesModel>();
			// Only project variables receive get and delete URLs, because only this call passes a
			// project name. The boolean passed is false for the project group and true for the
			// other two.
			varsModel.Add(new VariablesModel("Project", false, ConvertVariableDTOsToModels(orderedProjectVariables, projectDTO.Name)));
			varsModel.Add(new VariablesModel("Application", true, ConvertVariableDTOsToModels(orderedApplicationVariables)));
			varsModel.Add(new VariablesModel("Environment", true, ConvertVariableDTOsToModels(orderedEnvironmentVariables)));
			ViewBag.Project = projectDTO;
			ViewBag.Variables = varsModel;

			return View(varsModel);
        }

        private IEnumerable<VariableModel> ConvertVariableDTOsToModels(IEnumerable<VariableDTO> variables, string projectName = null)
        {
            var list = new List<VariableModel>();

            if (variables != null)
            {
                foreach (VariableDTO var in variables)
                {
                    var model = new VariableModel(TimeZoneOffsetInfo, var);

                    if (projectName != null)
                    {
                        // Both URLs use the "Administration_slug_default" route with slug
                        // "projects", and only the controller name differs, which picks the fetch
                        // or the delete handler.
                        model.GetUrl = Url.RouteUrl("Administration_slug_default", new { slug = "projects", controller = "variable", id = var.Id });
                        model.DeleteUrl = Url.RouteUrl("Administration_slug_default", new { slug = "projects", controller = "deletevariable", id = var.Id });
                    }

                    list.Add(model);
                }
            }

            return list;
        }

        [HttpPost]
        [Authorize]
        public ActionResult CloneConfiguration(string id, string newConfigurationName, Guid? projectId = default(Guid?), IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions = null, bool clonePermissions = false)
        {
            ConfigurationDTO newConfig = null;

            try
            {
                if (string.IsNullOrEmpty(newConfigurationName))
                {
                    IEnumerable<RepositoryDTO> repos = null;
                    With<IRepositoryService>(x => repos = x.GetAssociatedRepositoriesByConfigurationName(Slug, id));

                    var model = new CloneConfigurationModel();
                    var nc = new NaturalComparer();
                    var orderedRepos = repos.OrderBy(x => x.Name, nc);

                    // Repositories attached to the configuration and repositories that belong only
                    // to the project are listed apart, so the dialog can offer a clone action for
                    // each group. Global repositories fit neither filter.
                    model.Repositories = orderedRepos.Where(r => r.Configuration != null).Select(r => new EntityDTO(r.Id, r.Name, (int)EntityType.Repository)).ToList();
                    model.ProjectRepositories = orderedRepos.Where(r => r.Configuration == null && r.Project != null).Select(r => new EntityDTO(r.Id, r.Name, (int)EntityType.Repository)).ToList();

                    var projects = new List<EntityDTO>();

                    try
                    {
                        // A failure to list other projects is handled here and leaves the list
                        // empty, so the dialog still opens with the current project only.
                        With<IProjectService>(s => projects = s.GetAllNotArchivedProjectsAsSecurableEntities().ToList<EntityDTO>());
                    }
                    catch (Exception e)
                    {
                        HandleException(e);
                    }

                    model.CurrentProject = CurrentProject();
                    // The current project is left out of the target list and shown on its own.
                    model.OtherProjects = projects.Where(p => p.Id != model.CurrentProject.Id).OrderBy(x => x.Name, nc).ToList();

                    return Json(model);
                }
                else
                {
                    if (!projectId.HasValue)
                    {
                        // With no target project given, the clone goes into the current project.
                        projectId = CurrentProject().Id;
                    }

                    With<IConfigurationService>(x => newConfig = x.CloneConfiguration(Slug, id, newConfigurationName, projectId.Value, repositoryCloneActions, clonePermissions));

                    // The principal cache is cleared after cloning, so permission data is read
                    // again and not served from a copy cached before the clone, which can copy
                    // permissions.
                    PrincipleCache.Default.Clear();
                }
            }
            catch (Exception e)
            {
                var error = HandleAjaxException(e, logError: false, checkErrorOverride: true);
                error.ErrorOverride = false; //Always show this error
                return Json(error);
            }

            return Json(new { redirectUrl = Url.Action("start", "configwizard", new { slug = newConfig.Project.Slug, name = newConfig.Name }) });
        }

        [HttpPost]
        [Authorize]
        public ActionResult CloneProject(Guid? id, string newProjectName = null, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions = null, bool clonePermissions = false)
        {
            ProjectDTO newProject = null;

            try
            {
                if (!id.HasValue)
                {
                    var project = CurrentProject();
                    // Raised as a validation fault so the client gets the message through the
                    // normal AJAX error path.
                    if (project == null) throw new FaultException<ValidationFault>(new ValidationFault(), new FaultReason("There is no current project to clone"));

                    id = project.Id;
                }

                if (string.IsNullOrEmpty(newProjectName))
                {
                    IEnumerable<RepositoryDTO> repos = null;
                    var fetchType = new RepositoryFetchOptions { Type = RepositoryFetchOptions.FetchType.Project, ProjectId = id.Value };
                    // Only repositories owned by the project are fetched, sorted by name with
                    // NaturalComparer, and sent as plain entity entries.
                    With<IRepositoryService>(x => repos = x.GetRepositories(fetchType, false));

                    var nc = new NaturalComparer();
                    var orderedRepos = repos.Select(r => new EntityDTO(r.Id, r.Name, (int)EntityType.Repository)).OrderBy(x => x.Name, nc).ToList();

                    return Json(orderedRepos);
                }

                With<IProjectService>(x => newProject = x.CloneProject(id.Value, newProjectName, repositoryCloneActions, clonePermissions));

                PrincipleCache.Default.Clear();
            }
            catch (Exception e)
            {
                var error = HandleAjaxException(e, logError: false, checkErrorOverride: true);
                error.ErrorOverride = false; //Always show this error
                return Json(error);
            }

            return Json(new { redirectUrl = Url.Action("start", "projectwizard", new { slug = newProject.Slug, name = newProject.Name }) });
        }

        [HttpPost]
        public ActionResult GetQuerySuggestions(string slug, QuerySuggestionFor suggestionsFor, string current)
        {
            IEnumerable<Suggestion> suggestions = new Suggestion[] { };

            try
            {
                With<IConfigurationService>(x => suggestions = x.GetQuerySuggestions(CurrentProjectId, null, suggestionsFor, current));
            }
            catch (Exception)
            {
                suggestions = new Suggestion[] { };
            }

            return Json(suggestions.ToArray());
        }
    }
}
