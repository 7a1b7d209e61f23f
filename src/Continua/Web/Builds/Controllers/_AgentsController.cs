/*
 * Serves the administration pages and AJAX endpoints for build agents: it lists agents by status,
 * shows one agent with its properties and compatibility, pages the compatibility matrix, and
 * changes authorisation, concurrent-stage limits, conditions and shared resources. Most actions
 * first call RequirePermissions or RequireAnyPermissions, then run a lambda through With<T>
 * against IAgentRegistrationService or ISharedResourceService. That lambda assigns its result to a
 * local captured from the action. The result is then shaped into a view, an anonymous JSON object
 * or an AgentModel from GenerateAgentModel. Page actions pass failures to HandleException and
 * still render with the empty default they started with. AJAX actions return the object from
 * HandleAjaxException as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Web.Builds.Models;
using AgentModel = Continua.Web.Builds.Models.AgentModel;
using Continua.Common.SharedResources;
using Continua.Shared.Constants;
using Continua.Common.Expressions;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Stepping.Common;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// With, RequirePermissions, RequireAnyPermissions, HandleException, HandleAjaxException,
    /// Flash, RenderPartialViewToString, WriteToEventLog and TimeZoneOffsetInfo are reached through
    /// the AdministrationController base or extensions and are not defined in this class.
    /// </summary>
    public class _AgentsController : AdministrationController
    {
        #region Protected Methods

        /// <summary>
        /// Builds the row model for one agent. ViewAll calls it for each listed agent, and
        /// Authorise, Unauthorise and SetLimit call it on the agent the service returns, so a
        /// client gets the same shape back after a change as it got from the list.
        /// </summary>
        protected AgentModel GenerateAgentModel(RegisteredAgentSlimDTO agentDTO)
        {
            // Every link carries the agent id under the route key id, except the concurrent-stages
            // link, which uses agentId to match the parameter name of EditLimit.
            var model = new AgentModel(agentDTO)
            {
                ViewHref = Url.Action("view", new { id = agentDTO.AgentId }),
                UnauthoriseHref = Url.Action("unauthorise", new { id = agentDTO.AgentId }),
                AuthoriseHref = Url.Action("authorise", new { id = agentDTO.AgentId }),
                DeleteHref = Url.Action("delete", new { id = agentDTO.AgentId }),
                EditConcurrentStagesHref = Url.Action("editLimit", new { agentId = agentDTO.AgentId }),
            };

            // A null Authorization is treated as not authorised; IsAuthorised, AuthorisedBy and
            // AuthorisedDateHumanised then keep whatever values the AgentModel constructor gave
            // them.
            if (agentDTO.Authorization != null)
            {
                model.IsAuthorised = true;
                // An authorisation with no user is shown as made by "System", otherwise by that
                // user's full name.
                model.AuthorisedBy = agentDTO.Authorization.User == null ? "System" : agentDTO.Authorization.User.FullName;
                model.AuthorisedDateHumanised = agentDTO.Authorization.Date.ToHumanizedSummary(this.TimeZoneOffsetInfo, true);
            }

            // A limit of zero is printed as "Unlimited"; any other value is printed as its number,
            // so 4 becomes "4".
            model.MaxConcurrentStagesPrinted = agentDTO.MaxConcurrentStages == 0 ? "Unlimited" : agentDTO.MaxConcurrentStages.ToString();

            model.LastActiveHumanised = agentDTO.LastActive.ToHumanizedSummary(this.TimeZoneOffsetInfo, true);

            model.ContinuaServerVersion = Constants.ProductVersion.ToString();
            Version agentVersion;
            // LowestVersion names the older side. If the agent reports 2.1 and the server is 2.0,
            // the agent is newer and "server" is chosen. Equal versions, an older agent, or a
            // version string that Version.TryParse rejects all give "agent".
            if (Version.TryParse(agentDTO.Version, out agentVersion))
            {
                model.LowestVersion = agentVersion > Constants.ProductVersion ? "server" : "agent";
            }
            else
            {
                model.LowestVersion = "agent";
            }

            // LastActive is converted to the client's time zone before formatting, so
            // LastActiveString shows the long date and long time in that zone, separated by a
            // space.
            var time = agentDTO.LastActive.ToClientTime(this.TimeZoneOffsetInfo);
            model.LastActiveString = string.Format("{0} {1}",
                time.ToLongDateString(),
                time.ToLongTimeString());

            model.ConditionsEnabled = agentDTO.ConditionsEnabled;

            return model;
        }

        #endregion Protected Methods

        #region Public Methods and Operators

        [AcceptVerbs(HttpVerbs.Get)]
        [Breadcrumb("Agents", "*Administration")]
        public ActionResult ViewAll(bool returnJson = false, string filter = null)
        {
            // Starts as an empty sequence so the view still renders an empty list when the
            // permission check or the service call throws.
            IEnumerable<RegisteredAgentSlimDTO> agents = Array.Empty<RegisteredAgentSlimDTO>();
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                // With<T> gives no return value, so the lambda writes the service result into the
                // captured local, which is read only after With returns.
                With<IAgentRegistrationService>(x =>
                {
                    agents = x.GetRegisteredAgents(true, true, filter);
                });
            }
            catch (Exception ex)
            {
                this.HandleException(ex);
            }
            // The mapping runs outside the try block, so an exception raised while building a
            // model is not passed to HandleException.
            var agentModels = agents.Select(x => GenerateAgentModel(x)).ToList();
            // The same data serves two callers: returnJson=true sends the models as JSON over GET,
            // and otherwise the ViewAll view receives them.
            return returnJson ? Json(agentModels, JsonRequestBehavior.AllowGet) : View(agentModels);
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [Breadcrumb("Agents")]
        public ActionResult Online()
        {
            IEnumerable<RegisteredAgentSlimDTO> agents = Array.Empty<RegisteredAgentSlimDTO>();
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                // The online list asks for agents that are either Authorized or Local; the
                // "Online" case in ToAgentStatusFlags maps to Authorized alone.
                var flags = new AgentStatus[] { AgentStatus.Authorized, AgentStatus.Local };

                With<IAgentRegistrationService>(x =>
                {
                    agents = x.GetRegisteredAgentsWithStatus(flags);
                });
            }
            catch (Exception ex)
            {
                this.HandleException(ex);
            }
            return View(agents);
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [Breadcrumb("Agents")]
        public ActionResult Offline()
        {
            IEnumerable<RegisteredAgentSlimDTO> agents = Array.Empty<RegisteredAgentSlimDTO>();
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                // Online, Offline and UnAuthorised differ only in the status flags passed to
                // GetRegisteredAgentsWithStatus. Each passes the raw DTOs to its view without
                // GenerateAgentModel.
                var flags = new AgentStatus[] { AgentStatus.Offline };

                With<IAgentRegistrationService>(x =>
                {
                    agents = x.GetRegisteredAgentsWithStatus(flags);
                });
            }
            catch (Exception ex)
            {
                this.HandleException(ex);
            }

            return View(agents);
        }

        [HttpGet, Breadcrumb("Agents")]
        public ActionResult UnAuthorised()
        {
            IEnumerable<RegisteredAgentSlimDTO> agents = Array.Empty<RegisteredAgentSlimDTO>();
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                // Only agents with the Unauthorized status are requested here.
                var flags = new AgentStatus[] { AgentStatus.Unauthorized };

                With<IAgentRegistrationService>(x =>
                {
                    agents = x.GetRegisteredAgentsWithStatus(flags);
                });
            }
            catch (Exception ex)
            {
                this.HandleException(ex);
            }

            return View(agents);
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [Breadcrumb("Compatibility Matrix", "*Administration")]
        public ActionResult Matrix()
        {
            // The first render always requests a fixed Paging of (1, 10). Later pages come through
            // the POST overload of Matrix.
            Paging initialPaging = new Paging(1, 10);
            IPageableEnumeration<AgentCompatibilityDTO> compatibilityList = new PageableEnumeration<AgentCompatibilityDTO>();
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                {
                    compatibilityList = x.GetAgentCompatibilityList(initialPaging);
                });
                // The hash is stored for the view; the POST overload returns a value from the same
                // method under "hash", so two results can be compared.
                ViewBag.HashCode = GetCompatibilityListHashCode(compatibilityList);
            }
            catch (Exception ex)
            {
                this.HandleException(ex);
            }

            return View(compatibilityList);
        }

        private static string GetCompatibilityListHashCode(IPageableEnumeration<AgentCompatibilityDTO> compatibilityList)
        {
            // A null list or a null Items collection hashes to an empty string instead of
            // throwing.
            if (compatibilityList == null || compatibilityList.Items == null)
            {
                return string.Empty;
            }

            // Items are sorted by project, then configuration, then agent name before hashing. The
            // same set of entries therefore gives the same input to GetSequenceHashCode whatever
            // order the service returned them in.
            return compatibilityList.Items
                .OrderBy(x => x.Project.Name)
                .ThenBy(x => x.Configuration.Name)
                .ThenBy(x => x.Agent.Name)
                .GetSequenceHashCode();
        }

        [AcceptVerbs(HttpVerbs.Post)]
        [Breadcrumb("Compatibility Matrix", ParentAction = "Index")]
        public ActionResult Matrix(Paging paging)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                // Starts as an empty enumeration so the hash and the payload have a list to work
                // on if the lambda does not assign one.
                IPageableEnumeration<AgentCompatibilityDTO> compatibilityList = new PageableEnumeration<AgentCompatibilityDTO>();
                With<IAgentRegistrationService>(x =>
                {
                    compatibilityList = x.GetAgentCompatibilityList(paging);
                });
                var hash = GetCompatibilityListHashCode(compatibilityList);
                // Returns the page as HTML rendered from the "Partial/_AgentMatrix" partial view,
                // along with TotalCount, PageSize and the hash.
                var result = new
                {
                    Success = true,
                    Html = RenderPartialViewToString("Partial/_AgentMatrix", compatibilityList),
                    compatibilityList.TotalCount,
                    compatibilityList.PageSize,
                    hash
                };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [Breadcrumb("Agent: {0}", ParentAction = "ViewAll")]
        [ActionName("view")]
        public ActionResult ViewAgent(Guid id, bool recollect = false)
        {
            // Both locals start empty, so on failure the view receives an empty agent and an empty
            // compatibility list, and the breadcrumb reads its Hostname.
            RegisteredAgentDTO agentDTO = new RegisteredAgentDTO();
            IEnumerable<AgentCompatibilityDTO> compatibilityDTOs = Array.Empty<AgentCompatibilityDTO>();
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                {
                    // The refresh runs before the reads, so the agent and compatibility data
                    // returned below reflect the newly collected properties.
                    if (recollect)
                    {
                        x.RefreshAgentProperties(id);
                    }

                    agentDTO = x.GetRegisteredAgentById(id);
                    compatibilityDTOs = x.GetAgentCompatibilityListForAgent(id);

                    if (recollect)
                    {
                        // The success flash is queued only when the refresh and both reads
                        // finished without throwing, because an exception skips the rest of the
                        // lambda.
                        Flash(FlashType.Success, "The agent properties have been refreshed");
                    }
                });
            }
            catch (Exception ex)
            {
                this.HandleException(ex);
            }

            // For setting the breadcrumb
            SetBreadcrumbData(new BreadcrumbData("view", null, agentDTO.Hostname));
            // The compatibility entries go to the view through ViewBag, while the agent DTO is the
            // model.
            ViewBag.Compatibility = compatibilityDTOs;
            return View(agentDTO);
        }

        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult Property(Guid id, Guid propertyId)
        {
            PropertyDTO property = null;
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                {
                    property = x.GetAgentProperty(id, propertyId);
                });
                // The property is returned as JSON over GET; if the service returned null, the
                // JSON body is null.
                return Json(property, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
            }
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Property(Guid id, PropertyDTO property)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                object routeId;
                Guid newId;
                // An id in the route values takes priority over the bound id parameter, but only
                // when it is a string that parses as a Guid; otherwise the bound value stays.
                if (RouteData.Values.TryGetValue("id", out routeId) && Guid.TryParse(routeId as string, out newId))
                {
                    id = newId;
                }
                With<IAgentRegistrationService>(x =>
                {
                    // The posted property is replaced with what SetAgentProperty returns. Every
                    // field of the response below comes from this saved state, not from the
                    // request.
                    property = x.SetAgentProperty(id, property);
                });

                // A property counts as overwritten when it is editable, was not created by a user,
                // and its Value differs from DefaultOrCollectedValue. For example, Value "x64"
                // with default "x86" is overwritten.
                var overwritten = !property.ReadOnly &&
                                  !property.IsUserCreated &&
                                  property.Value != property.DefaultOrCollectedValue;

                // In that example DefaultValueText is "(default:x86)". A non-overwritten property,
                // or a null default, gives an empty string.
                var defaultText = overwritten &&
                                  property.DefaultOrCollectedValue != null
                                    ? string.Format("(default:{0})", property.DefaultOrCollectedValue)
                                    : string.Empty;

                // Labels are picked in priority order: read-only gives "Read Only", then
                // user-created gives "User" with a delete option, then overwritten gives
                // "Overridden" with a revert option, and otherwise "Default" with no option.
                // DeleteProperty builds the same object, so a change to one must be made in the
                // other.
                return Json(new
                {
                    property.Id,
                    property.Key,
                    property.Namespace,
                    property.PropertyName,
                    property.Value,
                    property.DefaultOrCollectedValue,
                    property.IsUserCreated,
                    ValueEditable = !property.ReadOnly,
                    ValueEditableText = property.ReadOnly
                                            ? "Read Only"
                                            : property.IsUserCreated
                                                ? "User"
                                                : overwritten
                                                    ? "Overridden"
                                                    : "Default",
                    UpdateHref =
                        Url.Action("property", "_agents",
                                   new { id = id, propertyId = property.Id }),
                    DeleteHref =
                        Url.Action("deleteproperty", "_agents",
                                   new { id = id, propertyId = property.Id }),
                    Option = property.IsUserCreated
                                 ? "[Delete]"
                                 : overwritten
                                       ? "[Revert]"
                                       : string.Empty,
                    Action = property.IsUserCreated
                                 ? "delete"
                                 : overwritten
                                       ? "revert"
                                       : string.Empty,
                    DefaultValueText = defaultText
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteProperty(Guid id, Guid propertyId)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                PropertyDTO property = null;
                With<IAgentRegistrationService>(x =>
                {
                    // UnsetAgentProperty returns the property's state after the unset, or null.
                    property = x.UnsetAgentProperty(id, propertyId);
                });

                // When no property comes back, the response is just true instead of a property
                // object.
                if (property == null)
                {
                    return Json(true);
                }

                // Uses the same overwritten rule and default text as the POST Property action, so
                // the client can redraw the row with a single handler.
                var overwritten = !property.ReadOnly &&
                                  !property.IsUserCreated &&
                                  property.Value != property.DefaultOrCollectedValue;

                var defaultText = overwritten &&
                                  property.DefaultOrCollectedValue != null
                                    ? string.Format("(default:{0})", property.DefaultOrCollectedValue)
                                    : string.Empty;

                return Json(new
                {
                    property.Id,
                    property.Key,
                    property.Namespace,
                    property.PropertyName,
                    property.Value,
                    property.DefaultOrCollectedValue,
                    property.IsUserCreated,
                    ValueEditable = !property.ReadOnly,
                    ValueEditableText = property.ReadOnly
                                            ? "Read Only"
                                            : property.IsUserCreated
                                                ? "User"
                                                : overwritten
                                                    ? "Overridden"
                                                    : "Default",
                    UpdateHref =
                        Url.Action("property", "_agents",
                                   new { id = id, propertyId = property.Id }),
                    DeleteHref =
                        Url.Action("deleteproperty", "_agents",
                                   new { id = id, propertyId = property.Id }),
                    Option = property.IsUserCreated
                                 ? "[Delete]"
                                 : overwritten
                                       ? "[Revert]"
                                       : string.Empty,
                    Action = property.IsUserCreated
                                 ? "delete"
                                 : overwritten
                                       ? "revert"
                                       : string.Empty,
                    DefaultValueText = defaultText
                });
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Authorise(Guid id)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                RegisteredAgentSlimDTO agent = null;
                With<IAgentRegistrationService>(x =>
                {
                    // Authorize returns the updated slim agent, which is reshaped with
                    // GenerateAgentModel so the response matches a ViewAll row.
                    agent = x.Authorize(id);
                });

                return Json(GenerateAgentModel(agent));
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult AuthoriseAll(string agentStatus)
        {
            try
            {
                // The status string is turned into flags before the permission check; the
                // conversion has no side effects, so the order does not change the outcome.
                AgentStatus[] agentStatusFlagsArray = ToAgentStatusFlags(agentStatus);
                this.RequirePermissions("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                {
                    // Only agents matching the flags from ToAgentStatusFlags are passed to
                    // AuthorizeAll; a status string it does not recognise sends an empty array.
                    x.AuthorizeAll(agentStatusFlagsArray);
                });

                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult UnauthoriseAll(string agentStatus)
        {
            try
            {
                AgentStatus[] agentStatusFlagsArray = ToAgentStatusFlags(agentStatus);
                this.RequirePermissions("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                {
                    x.DeauthorizeAll(agentStatusFlagsArray);
                });
                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        /// <summary>
        /// Maps a tab name to the status flags used by the bulk actions. For example, "All" gives
        /// Authorized and Offline, and "Online" gives Authorized only. Any other string, including
        /// null, matches no case and yields an empty array.
        /// </summary>
        private static AgentStatus[] ToAgentStatusFlags(string agentStatus)
        {
            List<AgentStatus> agentStatusFlagsList = new List<AgentStatus>();
            switch (agentStatus)
            {
                case "All":
                    agentStatusFlagsList.Add(AgentStatus.Authorized);
                    agentStatusFlagsList.Add(AgentStatus.Offline);
                    break;
                case "Online":
                    agentStatusFlagsList.Add(AgentStatus.Authorized);
                    break;
                case "Offline":
                    agentStatusFlagsList.Add(AgentStatus.Offline);
                    break;
                case "Unauthorised":
                    agentStatusFlagsList.Add(AgentStatus.Unauthorized);
                    break;
            }
            return agentStatusFlagsList.ToArray();
        }

        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                With<IAgentRegistrationService>(x =>
                {
                    x.Delete(id);
                });
                // The deleted id is echoed back as AgentId.
                return Json(new { AgentId = id });
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Unauthorise(Guid id)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                RegisteredAgentSlimDTO agent = null;
                With<IAgentRegistrationService>(x =>
                {
                    agent = x.Deauthorize(id);
                });

                return Json(GenerateAgentModel(agent));
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult SetLimit(Guid agentId, int limit)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                RegisteredAgentSlimDTO agent = null;
                With<IAgentRegistrationService>(x =>
                {
                    // SetConcurrentStages returns the updated agent. A limit of 0 is then shown as
                    // "Unlimited" by GenerateAgentModel.
                    agent = x.SetConcurrentStages(agentId, limit);
                });

                return Json(GenerateAgentModel(agent));
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [HttpGet]
        public ActionResult EditConditions(Guid agentId)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                List<ExpressionDTO> agentConditions = null;
                // Starts as true, but is always overwritten when the lambda completes, since the
                // model is built only if no exception was thrown.
                bool agentConditionsEnabled = true;
                With<IAgentRegistrationService>(x =>
                {
                   var agentDTO = x.GetRegisteredAgentById(agentId);
                   // Copies the conditions into a list for AgentConditionsModel; a null Conditions
                   // collection would throw here and be reported through HandleAjaxException.
                   agentConditions = agentDTO.Conditions.ToList();
                   agentConditionsEnabled = agentDTO.ConditionsEnabled;
                });

                var result = new AgentConditionsModel(agentId, agentConditions, agentConditionsEnabled);
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
            }
        }

        [HttpGet]
        public ActionResult EditLimit(Guid agentId)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                int agentConcurrentStages = 0;
                With<IAgentRegistrationService>(x =>
                {
                    // Returns the raw stored limit, where 0 is the value GenerateAgentModel prints
                    // as "Unlimited".
                    agentConcurrentStages = x.GetAgentConcurrentStages(agentId);
                });

                var result = new
                {
                    AgentId = agentId,
                    ConcurrentStages = agentConcurrentStages
                };
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public ActionResult EnableConditions(Guid agentId)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                bool success = false;
                With<IAgentRegistrationService>(x =>
                {
                    // Whatever boolean SetConditionsAvailability reports is returned to the client
                    // unchanged; DisableConditions differs only in passing false.
                    success = x.SetConditionsAvailability(agentId, true);
                });
                return Json(success);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult DisableConditions(Guid agentId)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                bool success = false;
                With<IAgentRegistrationService>(x =>
                {
                    success = x.SetConditionsAvailability(agentId, false);
                });
                return Json(success);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult EditConditions(AgentConditionsModel agentConditionsModel)
        {
            try
            {
                this.RequirePermissions("Administration.ManageCIAgents");
                var agentId = agentConditionsModel.AgentId;
                var agentConditions = agentConditionsModel.Conditions;
                With<IAgentRegistrationService>(x =>
                {
                    // agentConditions is reassigned to the list the service returns, and the
                    // response below is built from that list, not from the posted conditions.
                    agentConditions = x.UpdateAgentConditions(agentId, agentConditions, agentConditionsModel.ConditionsEnabled);
                });

                // CreatedConditionsIds holds the agent id. Each condition's Operator is sent as
                // its enum member name, de-camel-cased to title case, instead of its numeric
                // value.
                var result = new
                {
                    CreatedConditionsIds = agentId,
                    ProcessedConditions = agentConditions.Select(x => new
                    {
                        Left = x.Left,
                        Operator = System.Enum.GetName(typeof(Operator), x.Operator).DeCamelCase(CaseChangeType.TitleCase),
                        Right = x.Right,
                    }).ToArray(),
                    ConditionsEnabled = agentConditionsModel.ConditionsEnabled
            };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult GetQuerySuggestions(string current)
        {
            // Starts empty, so a failed lookup still returns a JSON array.
            IEnumerable<Suggestion> suggestions = Array.Empty<Suggestion>();
            try
            {
                // This action makes no permission call before contacting the service.
                With<IAgentRegistrationService>(x =>
                {
                    suggestions = x.GetQuerySuggestions(current);
                });
            }
            catch (Exception e)
            {
                // Failures are only written to the event log with the query text and message. The
                // client receives an empty array, not an error object.
                WriteToEventLog($"Error getting query suggestions for '{current}': {e.Message}");
            }
            return Json(suggestions.ToArray());
        }

        #endregion Public Methods and Operators

        #region Shared Resources

        /// <summary>
        /// Shared by NewSharedResource and EditSharedResource, which check permissions before
        /// calling it; Save makes no permission call itself. The saved resource returned by the
        /// service replaces the argument and is reshaped by SharedResourceToModel.
        /// </summary>
        private ActionResult Save(Guid agentId, SharedResourceDTO sharedResource)
        {
            try
            {
                With<ISharedResourceService>(x =>
                {
                    sharedResource = x.SaveSharedResource(sharedResource, agentId);
                });
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
            }

            // The reshaping runs outside the try block, so an exception raised here is not
            // converted by HandleAjaxException.
            return Json(SharedResourceToModel(sharedResource, agentId), JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult NewSharedResource(Guid id, SharedResourceDTO sharedResource)
        {
            // The permission check sits outside any try block, so a failure there is not turned
            // into a JSON error by this action.
            this.RequireAnyPermissions("Administration.ManageCIAgents", "Administration.Administrator");
            // Any Id sent in the request body is overwritten before saving, so the client cannot
            // choose the new resource's id.
            sharedResource.Id = Guid.Empty;

            return Save(id, sharedResource);
        }

        [HttpPost]
        public ActionResult EditSharedResource(Guid id, Guid agentId, SharedResourceDTO sharedResource)
        {
            this.RequireAnyPermissions("Administration.ManageCIAgents", "Administration.Administrator");
            // Save receives agentId; the resource's own id travels inside sharedResource from the
            // request body.
            return Save(agentId, sharedResource);
        }

        public ActionResult EditSharedResource(Guid id, Guid agentId)
        {
            this.RequireAnyPermissions("Administration.ManageCIAgents", "Administration.Administrator");
            try
            {
                var sharedResource = new SharedResourceDTO();

                With<ISharedResourceService>(x =>
                {
                    // The resource is looked up by both its id and the agent id and returned as
                    // JSON over GET.
                    sharedResource = x.GetSharedResource(id, agentId);
                });

                return Json(sharedResource, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public ActionResult DeleteSharedResource(Guid id, Guid agentId)
        {
            // Deleting and refreshing require ManageCIServer or Administrator, while creating and
            // editing accept ManageCIAgents or Administrator.
            this.RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            try
            {
                SharedResourceDTO sharedResource = null;

                With<ISharedResourceService>(x =>
                {
                    sharedResource = x.DeleteSharedResource(id, agentId);
                });

                // A null result from DeleteSharedResource is reported as plain true; otherwise the
                // returned resource is reshaped like a saved one.
                if (sharedResource == null)
                {
                    return Json(true);
                }

                return Json(SharedResourceToModel(sharedResource, agentId), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex), JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public ActionResult RefreshSharedResources(Guid agentId)
        {
            this.RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            // Starts as an empty list so the Select and Count below have a sequence if the lambda
            // never assigns one.
            IEnumerable<SharedResourceDTO> serverSharedResources = new List<SharedResourceDTO>();

            try
            {
                With<ISharedResourceService>(x =>
                {
                    serverSharedResources = x.GetAgentSharedResources(agentId);
                });
            }
            catch (Exception ex)
            {
                return Json(this.HandleAjaxException(ex));
            }

            // Models is a lazy projection that is enumerated during JSON serialisation, and Count
            // enumerates the same source separately.
            return Json(new
            {
                Models = serverSharedResources.Select(sharedResource => SharedResourceToModel(sharedResource, agentId)),
                Count = serverSharedResources.Count()
            });
        }

        /// <summary>
        /// Flattens a shared resource into the row object used by the save, delete and refresh
        /// responses. The quota, lock-usage and total-quota values are all worked out for the given
        /// agent.
        /// </summary>
        private object SharedResourceToModel(SharedResourceDTO sharedResource, Guid agentId)
        {
            return new
            {
                sharedResource.Id,
                sharedResource.Key,
                sharedResource.Namespace,
                IsValid = true,
                HasQuota = sharedResource.Items.Any(i => i.Quotas.Any(q => q.AgentId == agentId && q.Quota > 0)),
                sharedResource.Name,
                Type = Enum.GetName(typeof(SharedResourceType), sharedResource.Type).DeCamelCase(CaseChangeType.TitleCase),
                QuotaByAgent = new { },
                PredefinedResource = sharedResource.LockUsage(agentId),
                Quota = sharedResource.TotalQuota(agentId),
                UsedBy = Helpers.UsedBy(sharedResource, Url).ToHtmlString(),
                Configurations = sharedResource.Configurations.Count,
                UpdateHref = Url.Action("editsharedresource", "_agents", new { id = sharedResource.Id }),
                DeleteHref = Url.Action("deletesharedresource", "_agents", new { id = sharedResource.Id })
            };
        }
        #endregion Shared Resources
    }
}
