/*
 * Gives every web controller its calls to the server's service contracts, made as the current
 * user, and turns failures into flash messages or Ajax errors. The signed-in principal and the
 * route's project are resolved lazily and reused: the principal through a cache keyed by user
 * name, and the project once per request in HttpContext.Items. Permission checks read the
 * principal's permissions, and a held admin permission satisfies any check. Some checks ask the
 * project service instead. The Require methods turn a failed check into a SecurityException naming
 * the permissions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Web.Mvc;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.WCF.Client;

namespace Continua.Web
{
    /// <summary>
    /// Base of the web controllers: calls to the server's services, error handling for pages and
    /// Ajax calls, flash messages, breadcrumbs and the current user's permissions.
    /// </summary>
    public abstract class ContinuaController : Controller
    {
        /// <summary>
        /// Key of the TempData entry that holds the list of pending flash messages.
        /// </summary>
        public const string FlashKey = "Flash";

        protected static ILogger Log => Continua.Shared.Logging.Log.Write;

        /// <summary>
        /// Calls the server's service contract as the current user.
        /// </summary>
        protected void With<TService>(Action<TService> action, TimeSpan? timeout = null) where TService : class
        {
            // The client is disposed as soon as the action returns, so the proxy must not be kept
            // or used after the action finishes.
            using (var client = ServiceClientFactory<TService>.CreateClient(User?.Identity, "localhost", timeout))
            {
                action(client.Proxy);
            }
        }

        protected void ExecuteServiceCalls<TService>(Action<TService> action) where TService : class
        {
            With(action);
        }

        /// <summary>
        /// Logs the error and shows its message on the page that is rendered next.
        /// </summary>
        protected void HandleException(Exception e)
        {
            // Expected errors and service faults are shown to the user but not logged; any other
            // exception is logged with its details first.
            if (!(e is ContinuaExpectedException) && !(e is FaultException))
            {
                Log.Error("Web", e.ToDetailedString());
            }

            Flash(FlashType.Error, e.Message);
        }

        /// <summary>
        /// The error of an Ajax call as the client reads it. With checkErrorOverride, expected
        /// errors (validation and permission faults) are flagged for the client to show as they
        /// stand.
        /// </summary>
        protected AjaxError HandleAjaxException(Exception e, bool logError = true, bool checkErrorOverride = false)
        {
            if (logError)
            {
                Log.Error("Web", e.ToDetailedString());
            }

            var error = new AjaxError(e.Message);
            if (checkErrorOverride)
            {
                // Only validation faults, security faults and ContinuaExpectedException set the
                // flag; without checkErrorOverride the flag is not touched.
                error.ErrorOverride = e is ContinuaExpectedException || e is FaultException<ValidationFault> || e is FaultException<SecurityFault>;
            }

            return error;
        }

        protected void WriteToEventLog(string message)
        {
            Log.Error("Web", message);
        }

        protected void Flash(FlashType type, string message)
        {
            // Messages accumulate in one list in TempData, so several Flash calls before the next
            // page is rendered are all kept, in call order.
            var messages = TempData[FlashKey] as List<KeyValuePair<FlashType, string>>;
            if (messages == null)
            {
                messages = new List<KeyValuePair<FlashType, string>>();
                TempData[FlashKey] = messages;
            }

            messages.Add(new KeyValuePair<FlashType, string>(type, message));
        }

        /// <summary>
        /// The entities the page's breadcrumb trail names, read by <see cref="BreadcrumbAttribute"/>.
        /// </summary>
        protected void SetBreadcrumbData(params BreadcrumbData[] data)
        {
            ViewData[BreadcrumbData.DataKey] = data;
        }

        public TimeZoneOffsetInfo TimeZoneOffsetInfo => TimeZoneOffsetInfo.Server;

        /// <summary>
        /// Compares the X-PJAX header case-insensitively, so "True" counts as well; a missing
        /// header gives false.
        /// </summary>
        protected bool IsPJAXRequest => string.Equals(Request.Headers["X-PJAX"], "true", StringComparison.OrdinalIgnoreCase);

        protected string RenderPartialViewToString(string viewName, object model)
        {
            // Replaces the controller's current view model, which later rendering in the same
            // action will also see.
            ViewData.Model = model;
            using (var writer = new StringWriter())
            {
                var result = ViewEngines.Engines.FindPartialView(ControllerContext, viewName);
                if (result.View == null)
                {
                    throw new InvalidOperationException($"The partial view '{viewName}' was not found.");
                }

                var viewContext = new ViewContext(ControllerContext, result.View, ViewData, TempData, writer);
                result.View.Render(viewContext, writer);
                // The view is released only after it has rendered into the writer.
                result.ViewEngine.ReleaseView(ControllerContext, result.View);
                return writer.ToString();
            }
        }

        protected JsonResult JsonEmpty()
        {
            return Json(new object[0], JsonRequestBehavior.AllowGet);
        }

        protected GridResult GridResult(string permissionMessage, int totalCount, System.Collections.IEnumerable rows)
        {
            return new GridResult(permissionMessage, rows, totalCount);
        }

        protected GridResult GridResult<T>(string permissionMessage, IList<T> rows, int totalCount)
        {
            return new GridResult(permissionMessage, rows, totalCount);
        }

        protected GridResult GridResult<T>(string permissionMessage, IList<T> rows)
        {
            return new GridResult(permissionMessage, rows, rows.Count);
        }

        protected GridResult GridResult<T>(string permissionMessage, Continua.Shared.IPageableEnumeration<T> page)
        {
            // A null page gives null rows and a total of 0.
            return new GridResult(permissionMessage, page?.Items, page?.TotalCount ?? 0);
        }

        protected string GetRepositoryPollUrl()
        {
            // Passing the request's scheme makes this an absolute URL rather than a relative path.
            return Url.Action("Poll", "Repositories", null, Request.Url.Scheme);
        }

        #region Current user and project

        /// <summary>
        /// The signed-in user with the permissions the server grants; loaded once per user name
        /// where the request does not carry it.
        /// </summary>
        public ContinuaPrincipal Principal
        {
            get
            {
                // A principal already set on the request is used as it is, with no service call.
                if (User is ContinuaPrincipal principal)
                {
                    return principal;
                }

                // An anonymous request has an empty name, and so shares one cache entry with every
                // other anonymous request.
                var userName = User?.Identity?.Name ?? string.Empty;
                return PrincipleCache.Default.GetOrAdd(userName, name =>
                {
                    UserPrincipalDTO dto = null;
                    With<IMembershipService>(x => dto = string.IsNullOrEmpty(name) ? x.GetGuestUserPrincipal() : x.GetUserPrincipalByUserName(name));
                    // The identity counts as authenticated only when there is a user name; an
                    // empty name loads the guest principal instead.
                    return new ContinuaPrincipal(new ContinuaIdentity(dto.User, !string.IsNullOrEmpty(name)), dto.Permissions);
                });
            }
        }

        protected Guid UserId => (Principal.Identity as ContinuaIdentity)?.User?.Id ?? Guid.Empty;

        /// <summary>
        /// The project slug of the route.
        /// </summary>
        protected string Slug => RouteData.Values["slug"] as string;

        protected ProjectDTO GetProjectDTO(string slug)
        {
            if (string.IsNullOrEmpty(slug))
            {
                return null;
            }

            ProjectDTO project = null;
            With<IProjectService>(x => project = x.GetProjectBySlug(slug));
            return project;
        }

        /// <summary>
        /// The project of the route's slug with the user's permissions on it, or null; looked up
        /// once per request.
        /// </summary>
        protected SecurableEntityDTO CurrentProject()
        {
            // The key includes the slug, so different slugs in the same request are cached apart.
            var key = "CurrentProject:" + Slug;
            // A lookup that finds no project stores null, and the key check keeps that miss from
            // calling the service again within the request.
            if (!HttpContext.Items.Contains(key))
            {
                SecurableEntityDTO project = null;
                if (!string.IsNullOrEmpty(Slug))
                {
                    With<IProjectService>(x => project = x.ResolveProjectEntity(Slug));
                }

                HttpContext.Items[key] = project;
            }

            return HttpContext.Items[key] as SecurableEntityDTO;
        }

        protected Guid CurrentProjectId => CurrentProject()?.Id ?? Guid.Empty;

        #endregion

        #region Permissions

        protected IList<PermissionDTO> GetPermissions()
        {
            return Principal.Permissions;
        }

        private static bool HasAll(IEnumerable<PermissionDTO> held, string[] permissions)
        {
            var list = held?.ToList() ?? new List<PermissionDTO>();
            // Any admin permission passes at once; otherwise every required name must match some
            // held permission. For example, holding Projects.View against Projects.View and
            // Projects.Edit gives false. An empty required list gives true.
            return list.Any(p => p.IsAdmin) || permissions.All(required => list.Any(p => p.Matches(required)));
        }

        private static bool HasAny(IEnumerable<PermissionDTO> held, string[] permissions)
        {
            var list = held?.ToList() ?? new List<PermissionDTO>();
            return list.Any(p => p.IsAdmin || p.MatchesAny(permissions));
        }

        protected bool HasPermissions(params string[] permissions)
        {
            return HasAll(GetPermissions(), permissions);
        }

        protected bool HasPermissions(ISecurableDTO entity, params string[] permissions)
        {
            // A null entity fails even for an administrator; otherwise an admin permission in the
            // user's own permissions passes in place of the entity's.
            return entity != null && (HasAll(entity.Permissions, permissions) || GetPermissions().Any(p => p.IsAdmin));
        }

        protected bool HasAnyPermission(params string[] permissions)
        {
            return HasAny(GetPermissions(), permissions);
        }

        protected bool HasProjectEditPermissions(Guid? projectId)
        {
            if (!projectId.HasValue)
            {
                return false;
            }

            var result = false;
            With<IProjectService>(x => result = x.DoesProjectHavePermissions(projectId.Value, "Projects.Edit"));
            return result;
        }

        /// <summary>
        /// Whether the user holds any of the permissions on any project; with allowAdministrator a
        /// server administrator counts even when there are no projects yet.
        /// </summary>
        protected bool AnyProjectHasAnyPermission(bool allowAdministrator, params string[] permissions)
        {
            // An administrator is accepted here without a service call; otherwise the project
            // service decides across all projects.
            if (allowAdministrator && GetPermissions().Any(p => p.IsAdmin))
            {
                return true;
            }

            var result = false;
            With<IProjectService>(x => result = x.DoesAnyProjectHaveAnyPermission(permissions));
            return result;
        }

        protected bool AnyConfigurationHasAnyPermission(bool allowAdministrator, params string[] permissions)
        {
            if (allowAdministrator && GetPermissions().Any(p => p.IsAdmin))
            {
                return true;
            }

            var result = false;
            With<IProjectService>(x => result = x.DoesAnyConfigurationHaveAnyPermission(permissions));
            return result;
        }

        protected void ThrowPermissionsError(params string[] permissions)
        {
            // The names are joined with " or ", so "A" and "B" yield "(A or B)" in the message.
            throw new SecurityException($"You do not have the required permission ({string.Join(" or ", permissions)}) for this action.");
        }

        protected void RequirePermissions(params string[] permissions)
        {
            // Every listed permission is required; RequireAnyPermissions below needs only one.
            if (!HasPermissions(permissions))
            {
                ThrowPermissionsError(permissions);
            }
        }

        protected void RequirePermissions(ISecurableDTO entity, params string[] permissions)
        {
            if (!HasPermissions(entity, permissions))
            {
                ThrowPermissionsError(permissions);
            }
        }

        protected void RequireAnyPermissions(params string[] permissions)
        {
            if (!HasAnyPermission(permissions))
            {
                ThrowPermissionsError(permissions);
            }
        }

        #endregion
    }
}
