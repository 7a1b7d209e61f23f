/*
 * Runs the administration pages for server shared resources. Index renders a view of the list,
 * while Refresh, New, Edit and Delete answer AJAX calls with JSON. Each public action first
 * requires one of two administration permissions, then calls the shared resource service through
 * With. Exceptions become JSON errors via HandleAjaxException, except in Index, which uses
 * HandleException and still renders its view. New and the POST Edit both go through the private
 * Save, and list and save results are flattened by SharedResourceToModel into the grid row shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.Extensions;
using Continua.Common.SharedResources;

namespace Continua.Web.Builds.Controllers
{
    public class _SharedResourcesController : AdministrationController
    {
        /// <summary>
        /// Builds an anonymous row for the client grid. Type turns the enum value's name into
        /// spaced words via DeCamelCase, UsedBy arrives as pre-rendered HTML, Configurations is
        /// only a count, and the edit and delete URLs carry the resource id. Properties is always
        /// an empty object.
        /// </summary>
        private object SharedResourceToModel(SharedResourceDTO sharedResource)
        {
            return new {
                Id = sharedResource.Id,
                Key = sharedResource.Key,
                Namespace = sharedResource.Namespace,
                Name = sharedResource.Name,
                Type = Enum.GetName(typeof(SharedResourceType), sharedResource.Type).DeCamelCase(),
                Properties = new { },
                Lock = sharedResource.LockUsage(),
                Quota = sharedResource.TotalQuota(),
                UsedBy = Helpers.UsedBy(sharedResource, Url).ToHtmlString(),
                Configurations = sharedResource.Configurations.Count,
                EditAction = Url.Action("edit", "_sharedresources", new { id = sharedResource.Id }),
                DeleteAction = Url.Action("delete", "_sharedresources", new { id = sharedResource.Id }),
                ForAgent = sharedResource.ForAgent
            };
        }

        [HttpGet, Breadcrumb("Shared Resources", "*Administration")]
        public ActionResult Index()
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            // Starts as an empty list so that, if the service call throws and HandleException
            // returns, the view still receives an empty sequence rather than null.
            IEnumerable<SharedResourceDTO> serverSharedResources = new List<SharedResourceDTO>();

            try
            {
                With<ISharedResourceService>(x => serverSharedResources = x.GetServerSharedResources());
            }
            catch (Exception e)
            {                
                HandleException(e);
            }

            return View(serverSharedResources);
        }

        [HttpPost]
        public ActionResult Refresh()
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            IEnumerable<SharedResourceDTO> serverSharedResources = new List<SharedResourceDTO>();

            try
            {
                With<ISharedResourceService>(x => serverSharedResources = x.GetServerSharedResources());
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }

            // totalRecords counts the same sequence that data projects, so the grid total matches
            // the rows sent.
            return Json(new { data = serverSharedResources.Select(sharedResource => SharedResourceToModel(sharedResource)), totalRecords = serverSharedResources.Count() });
        }

        /// <summary>
        /// Checks no permissions itself and relies on New and Edit to do so first. The service's
        /// returned DTO replaces the argument, so the JSON row reflects what was stored rather than
        /// what was posted.
        /// </summary>
        ActionResult Save(SharedResourceDTO sharedResource)
        {
            try
            {
                With<ISharedResourceService>(x => sharedResource = x.SaveSharedResource(sharedResource, null));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }

            return Json(SharedResourceToModel(sharedResource), JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult New(SharedResourceDTO sharedResource)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            return Save(sharedResource);
        }

        [HttpPost]
        public ActionResult Edit(Guid id, SharedResourceDTO sharedResource)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            return Save(sharedResource);
        }

        /// <summary>
        /// Has no verb attribute, so this overload serves GET requests. It returns the service's
        /// DTO as is, not the grid row shape, which is why AllowGet is passed.
        /// </summary>
        public ActionResult Edit(Guid id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            SharedResourceDTO sharedResource = new SharedResourceDTO();
            try
            {
                With<ISharedResourceService>(x => sharedResource = x.GetSharedResource(id, null));
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }

            return Json(sharedResource, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult Delete(Guid Id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            try
            {
                With<ISharedResourceService>(x => x.DeleteSharedResource(Id, null));
                // Reached only if DeleteSharedResource returned without throwing; any failure goes
                // to the catch and comes back as error JSON instead.
                return Json(true);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }
    }
}
