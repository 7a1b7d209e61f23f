/*
 * Serves the administration page and the AJAX endpoints that read and change build cleanup
 * policies and their rules at global, project or configuration scope. Every call to the policy,
 * configuration or project service runs through With. The rule endpoints check permissions through
 * RequireEditPermisionsForScope, which picks the scope from whichever of configurationId or
 * projectId is non-empty. Rule edits and override removals return a CleanupPolicyRuleModel
 * carrying action URLs, plus links to the scope a rule inherits from or overrides when the user
 * may edit that scope. AJAX failures are turned into JSON error objects instead of escaping the
 * action.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using Continua.Web.Builds.Models;

namespace Continua.Web.Builds.Controllers
{
    public class _CleanupController : AdministrationController
    {
        [HttpGet, Breadcrumb("Cleanup", "*Administration")]
        public ActionResult Index()
        {
            var model = new ConfigurationCleanupModel();

            // This check sits outside the try block, so a permission failure is not passed to
            // HandleException and leaves the action.
            RequirePermissions("Administration.ManageCIServer");

            try
            {
                // If loading the global policy fails, HandleException runs and the view still
                // renders with CleanupPolicy left unset.
                With<IBuildExpirationPolicyService>(x => model.CleanupPolicy = x.GetGlobalPolicy());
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
                RequirePermissions("Administration.ManageCIServer");

                if (policy == null)
                    return Json(new AjaxError("Policy is missing from the request!"));

                // With saveChanges false the posted policy is not stored; only RunPolicy(null,
                // null) is called. A missing runNow counts as false.
                if (saveChanges)
                {
                    With<IBuildExpirationPolicyService>(x =>
                    {
                        // An empty Id marks a policy that has never been stored, so it is created;
                        // any other Id updates the existing policy.
                        if (policy.Id == Guid.Empty)
                            x.CreatePolicy(policy, runNow.GetValueOrDefault());
                        else
                            x.UpdatePolicy(policy, runNow.GetValueOrDefault());
                    });
                }
                else
                {
                    With<IBuildExpirationPolicyService>(x => x.RunPolicy(null, null));
                }

                return Json(true);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true));
            }
        }

        [HttpGet]
        public ActionResult EditRule(Guid id, Guid? configurationId, Guid? projectId)
        {
            try
            {
                // The GET variant returns the stored rule as JSON, and AllowGet is required
                // because MVC's JsonResult refuses GET requests without it.
                RequireEditPermisionsForScope(configurationId, projectId);

                BuildCleanupPolicyRuleDTO policyRule = null;

                With<IBuildExpirationPolicyService>(x =>
                {
                    policyRule = x.GetPolicyRuleById(id);
                });

                return Json(policyRule, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true), JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public ActionResult EditRule(BuildCleanupPolicyRuleDTO policyRule, Guid? configurationId, Guid? projectId)
        {
            try
            {
                // The range check runs before the permission check. For example, minimum 10 and
                // maximum 5 is rejected, while equal values pass.
                if (policyRule.MinimumBuilds > policyRule.MaximumBuilds)
                    return Json(new AjaxError("The maximum number of builds to retain must be greater than the minimum"));

                RequireEditPermisionsForScope(configurationId, projectId);

                var policyId = Guid.Empty;
                var overridesProjectPolicyRule = false;
                // The service returns the stored rule's id and whether the rule overrides a
                // project-level rule. An empty id means nothing was stored and is answered with
                // false.
                With<IBuildExpirationPolicyService>(x =>
                {
                    (policyId, overridesProjectPolicyRule) = x.CreateOrUpdatePolicyRule(policyRule);
                });

                if (policyId.IsEmpty())
                    return Json(false);

                // The returned id is copied onto the DTO before the model is built, so the model
                // and its URLs use the stored id.
                policyRule.Id = policyId;
                var rule = new CleanupPolicyRuleModel(policyRule, configurationId, projectId);

                // All four URLs point back to this controller with the same route values. "ci"
                // travels along as the category route value.
                rule.OverrideRuleUrl = Url.Action("EditRule", "_cleanup", new { id = rule.Id, configurationId, projectId, category = "ci" });
                rule.DeleteRuleUrl = Url.Action("DeleteRule", "_cleanup", new { id = rule.Id, configurationId, projectId, category = "ci" });
                rule.EditRuleUrl = Url.Action("EditRule", "_cleanup", new { id = rule.Id, configurationId, projectId, category = "ci" });
                rule.RemoveRuleOverrideUrl = Url.Action("RemoveRuleOverride", "_cleanup", new { id = rule.Id, configurationId, projectId, category = "ci" });
                // OldId is set to the id of the rule being overridden, not to the rule's own id.
                rule.OldId = policyRule.OverridesPolicyRuleId;

                // The scope link stays empty unless the user may edit the source scope. A rule
                // without ProjectId links to the global cleanup page for server administrators. A
                // project rule links to the project wizard's cleanup page by slug, but only when
                // the request carried a projectId and the user has project edit permission.
                rule.InheritedScopeUrl = string.Empty;
                if (rule.Inherited)
                {
                    if (policyRule.ProjectId.IsNullOrEmpty())
                        rule.InheritedScopeUrl = HasPermissions("Administration.ManageCIServer") ? Url.Action("index", "_cleanup") : string.Empty;
                    else if (!projectId.HasValue)
                        rule.InheritedScopeUrl = string.Empty;
                    else
                        rule.InheritedScopeUrl = HasProjectEditPermissions(projectId) ? Url.Action("cleanup", "projectwizard", new { slug = policyRule.ProjectSlug }) : string.Empty;
                }

                rule.OverriddenScopeUrl = string.Empty;
                // The flag comes from the service's tuple, not from the DTO. It decides whether
                // the overridden scope is the project page or the global page.
                rule.OverridesProjectPolicyRule = overridesProjectPolicyRule;
                if (rule.Overrides)
                {
                    if (rule.OverridesProjectPolicyRule)
                    {
                        if (!projectId.HasValue)
                            rule.OverriddenScopeUrl = string.Empty;
                        else
                            rule.OverriddenScopeUrl = HasProjectEditPermissions(projectId) ? Url.Action("cleanup", "projectwizard", new { slug = policyRule.ProjectSlug }) : string.Empty;
                    }
                    else
                        rule.OverriddenScopeUrl = HasPermissions("Administration.ManageCIServer") ? Url.Action("index", "_cleanup") : string.Empty;
                }

                return Json(rule);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true));
            }
        }

        /// <summary>
        /// configurationId takes precedence. When both ids are set, only Configurations.Edit on the
        /// configuration is checked. With neither set, the server administration permission is
        /// required.
        /// </summary>
        private void RequireEditPermisionsForScope(Guid? configurationId, Guid? projectId)
        {
            if (!configurationId.IsNullOrEmpty())
            {
                ConfigurationDTO configuration = null;
                With<IConfigurationService>(x =>
                {
                    configuration = x.GetConfigurationById(configurationId.Value, false, false, false);
                });

                RequirePermissions(configuration, "Configurations.Edit");
            }
            else if (!projectId.IsNullOrEmpty())
            {
                ProjectDTO project = null;
                With<IProjectService>(x =>
                {
                    project = x.GetProjectById(projectId.Value);
                });

                RequirePermissions(project, "Projects.Edit");
            }
            else
            {
                RequirePermissions("Administration.ManageCIServer");
            }
        }

        [HttpPost]
        public ActionResult DeleteRule(Guid id, Guid? configurationId, Guid? projectId)
        {
            try
            {
                RequireEditPermisionsForScope(configurationId, projectId);

                var deleted = false;
                With<IBuildExpirationPolicyService>(x =>
                {
                    deleted = x.DeletePolicyRuleById(id);
                });

                // On success the deleted id is echoed back as an object with an id property;
                // otherwise the response is false.
                return deleted ? Json(new { id }) : Json(false);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true));
            }
        }

        [HttpPost]
        public ActionResult RemoveRuleOverride(Guid id, Guid? configurationId, Guid? projectId)
        {
            try
            {
                RequireEditPermisionsForScope(configurationId, projectId);

                BuildCleanupPolicyRuleDTO policyRule = null;
                With<IBuildExpirationPolicyService>(x =>
                {
                    // The service's returned DTO is the only source for the rebuilt model, so a
                    // null result would fail when the model is built and be reported through the
                    // catch.
                    policyRule = x.RemoveRuleOverrideById(id);
                });

                var rule = new CleanupPolicyRuleModel(policyRule, configurationId, projectId);

                // Route value keys in MVC are case-insensitive, so "Id" here produces the same
                // URLs as "id" in EditRule.
                rule.OverrideRuleUrl = Url.Action("EditRule", "_cleanup", new { Id = rule.Id, configurationId, projectId, category = "ci" });
                rule.DeleteRuleUrl = Url.Action("DeleteRule", "_cleanup", new { Id = rule.Id, configurationId, projectId, category = "ci" });
                rule.EditRuleUrl = Url.Action("EditRule", "_cleanup", new { Id = rule.Id, configurationId, projectId, category = "ci" });
                rule.RemoveRuleOverrideUrl = Url.Action("RemoveRuleOverride", "_cleanup", new { Id = rule.Id, configurationId, projectId, category = "ci" });

                rule.InheritedScopeUrl = string.Empty;

                if (rule.Inherited)
                {
                    if (policyRule.ProjectId.IsNullOrEmpty())
                        rule.InheritedScopeUrl = HasPermissions("Administration.ManageCIServer") ? Url.Action("index", "_cleanup") : string.Empty;
                    else if (!projectId.HasValue)
                        rule.InheritedScopeUrl = string.Empty;
                    else
                        rule.InheritedScopeUrl = HasProjectEditPermissions(projectId) ? Url.Action("cleanup", "projectwizard", new { slug = policyRule.ProjectSlug }) : string.Empty;
                }

                rule.OverriddenScopeUrl = string.Empty;
                if (rule.Overrides)
                {
                    // Unlike in EditRule, the override flag is read from the DTO the service
                    // returned.
                    if (policyRule.OverridesProjectPolicyRule)
                    {
                        if (!projectId.HasValue)
                            rule.OverriddenScopeUrl = string.Empty;
                        else
                            rule.OverriddenScopeUrl = HasProjectEditPermissions(projectId) ? Url.Action("cleanup", "projectwizard", new { slug = policyRule.ProjectSlug }) : string.Empty;
                    }
                    else
                    {
                        rule.OverriddenScopeUrl = HasPermissions("Administration.ManageCIServer") ? Url.Action("index", "_cleanup") : string.Empty;
                    }
                }

                // Returns the id named in the request alongside the rebuilt rule model.
                return Json(new { id, rule });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true));
            }
        }

        [HttpPost]
        public ActionResult GetInheritedPolicy(Guid? configurationId, Guid? projectId)
        {
            try
            {
                BuildCleanupPolicyDTO policy = null;
                With<IBuildExpirationPolicyService>(x =>
                {
                    // The project's effective policy is used only when both ids are present. A
                    // projectId alone, a configurationId alone or neither falls back to the global
                    // policy.
                    if (configurationId.HasValue && projectId.HasValue)
                        policy = x.GetEffectivePolicyForProject(projectId.Value);
                    else
                        policy = x.GetGlobalPolicy();
                });

                return Json(policy, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                // Unlike the success path, the error JSON here omits AllowGet, so an error
                // answered to a GET request is refused by MVC.
                return Json(HandleAjaxException(e, false, true));
            }
        }
    }
}
