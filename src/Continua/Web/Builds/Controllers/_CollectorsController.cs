/*
 * Serves the administration pages and AJAX endpoints for property collectors and server
 * properties. Every action first calls RequireAnyPermissions with the same two permission names,
 * then makes its service calls inside a With<ICoreService> lambda. The lambda returns nothing, so
 * results reach the action through captured locals. Page actions log failures via HandleException
 * and still render with whatever the local held. JSON actions instead return the
 * HandleAjaxException result. The paged POST Index has no such guard.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.API.PlugIns;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Web.PlugIn;
using Continua.Web.Models;
using System.Web.Mvc;
using Continua.Shared;

namespace Continua.Web.Builds.Controllers
{
    public class _CollectorsController : AdministrationController
    {
        [HttpGet]
        [Breadcrumb("Property Collectors", "*Administration")]
        public ActionResult Index()
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            // Starts as an empty array so the view still gets a non-null model when the service
            // call throws and HandleException swallows the error.
            IEnumerable<PropertyCollectorDTO> collectors = new PropertyCollectorDTO[] { };

            try
            {
                With<ICoreService>(x =>
                {
                    collectors = x.GetPropertyCollectors();

                    // Set after the collectors are fetched. If GetPropertyCollectors throws,
                    // ViewBag.PlugIns is never assigned and the view renders without it.
                    ViewBag.PlugIns = x.GetPropertyCollectorPlugIns();
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(collectors);
        }

        [HttpPost]
        public ActionResult Index(int page, int pageSize, string sort, string filter)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            IEnumerable<PropertyCollectorDTO> collectors = new PropertyCollectorDTO[] { };

            // Unlike the GET overload there is no try/catch here, so any service exception
            // propagates out of the action.
            With<ICoreService>(x =>
            {
                collectors = x.GetPropertyCollectorsPaged(new Paging(page, pageSize, sort, filter));
            });

            return View(collectors);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Save(PropertyCollectorDTO collector)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            try
            {
                With<ICoreService>(x =>
                {
                    // Overwrites the posted parameter with what the service returns, so the JSON
                    // reflects the stored collector rather than the submitted one.
                    collector = x.SavePropertyCollector(collector);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }

            return Json(collector);
        }
        
        [HttpPost]
        public ActionResult Edit(Guid id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");

            // Stays null, and is serialised as such, if the service returns null for the id.
            PropertyCollectorDTO collectorDTO = null;

            try
            {
                With<ICoreService>(x =>
                {
                    collectorDTO = x.GetPropertyCollectorById(id);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }

            return Json(collectorDTO);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Delete(Guid id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            
            PropertyCollectorDTO deletedPropertyCollector = null;
            try
            {
                With<ICoreService>(x =>
                {
                    deletedPropertyCollector = x.DeletePropertyCollector(id);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }

            return Json(deletedPropertyCollector);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Revert(Guid id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            PropertyCollectorDTO revertedPropertyCollector = null;
            try
            {
                With<ICoreService>(x =>
                {
                    revertedPropertyCollector = x.RevertPropertyCollector(id);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }

            return Json(revertedPropertyCollector);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult ViewPlugIn(string name, Guid? id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            // Created before the try so the renderer below can still be built when the service
            // fails; PlugInDescription and PlugIn are then left at whatever the constructor set.
            PlugInModel model = new PlugInModel(TimeZoneOffsetInfo);
            try
            {

                With<ICoreService>(x =>
                {
                    model.PlugInDescription = x.GetPropertyCollectorPlugInByName(name);
                    // Without an id only the plug-in description is loaded and no existing plug-in
                    // settings are attached.
                    if (id != null)
                    {
                        // If GetPropertyCollectorById returns null, dereferencing .PlugIn throws,
                        // and the catch below handles it like any other service failure.
                        model.PlugIn = x.GetPropertyCollectorById(id.Value).PlugIn;
                    }
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }
            // Fetched outside the try, so a failure here is not routed through HandleException.
            IList<PermissionDTO> permissions = GetPermissions();
            PlugInPropertyRenderer renderer = new PlugInPropertyRenderer(TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, permissions);
            renderer.Style = RenderStyle.TableRows;

            return View(renderer);
        }

        #region Server Properties

        [HttpGet]
        [Breadcrumb("Properties", "*Administration")]
        public ActionResult Properties(bool? reCollect)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            IEnumerable<PropertyDTO> serverProperties = new List<PropertyDTO>();

            try
            {
                bool collect = false;
                // Treats a missing query value the same as false; only an explicit true triggers
                // recollection.
                if (reCollect.HasValue && reCollect.Value)
                {
                    collect = true;
                }

                With<ICoreService>(x =>
                {
                    serverProperties = x.GetServerProperties(collect);
                    // The out value is discarded; only the returned collection is passed to the
                    // view.
                    ViewBag.ConfigProperties = x.GetServerAppConfigProperties(out _);
                    if (collect)
                    {
                        // The flash message is added only after a recollect request and only if
                        // GetServerProperties did not throw first.
                        Flash(FlashType.Information, "The server properties have been refreshed");
                    }
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(serverProperties);
        }

        /// <summary>
        /// Has no verb attribute, so it answers GET requests. That is why the Json call below must
        /// pass JsonRequestBehavior.AllowGet: MVC refuses JSON responses to GET by default.
        /// </summary>
        public ActionResult UpdateProperty(Guid id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            // Replaced by the service result on success. On failure the method returns the error
            // JSON instead, so this default is never sent.
            PropertyDTO property = new PropertyDTO();
            try
            {
                With<ICoreService>(x =>
                {
                    property = x.GetServerProperty(id);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
            return Json(property, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult UpdateProperty(PropertyDTO property)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            try
            {
                With<ICoreService>(x =>
                {
                    property = x.SetServerProperty(property, false);
                });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
            //for updating in the in memory list, pass back the properties that the view refelcts:
            var overridden = (!property.ReadOnly && !property.IsUserCreated && property.Value != property.DefaultOrCollectedValue);
            // The tip stays empty when there is no default or collected value, even for an
            // overridden property.
            var defaultValue = (overridden && property.DefaultOrCollectedValue != null) ? string.Format("(default:{0})", property.DefaultOrCollectedValue) : string.Empty;

            // This object shape and its derived fields must match the one built in DeleteProperty,
            // because the client uses either reply to update its in-memory row. Type is chosen in
            // precedence order: read-only beats user, user beats overridden. So the "10"/"5"
            // example yields Type "Overridden", text "[Revert]" and class "revert".
            return Json(new
            {
                Id = property.Id,
                Key = property.Key,
                Namespace = property.Namespace,
                PropertyName = property.PropertyName,
                Value = property.Value,
                DefaultOrCollectedValue = property.DefaultOrCollectedValue,
                IsUserCreated = property.IsUserCreated,
                IsEditable = !property.ReadOnly,
                Type = property.ReadOnly ? "Read Only" : (property.IsUserCreated ? "User" : (overridden ? "Overridden" : "Default")),
                UpdateLink = Url.Action("updateproperty", "_collectors", new { id = property.Id }),
                DeleteLink = Url.Action("deleteproperty", "_collectors", new { id = property.Id }),
                RemoveUserCreatedPropertyText = property.IsUserCreated ? "[Delete]" : (overridden ? "[Revert]" : string.Empty),
                RemoveUserCreatedPropertyClass = property.IsUserCreated ? "delete" : (overridden ? "revert" : string.Empty),
                DefaultOrCollectedValueTip = defaultValue
            }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult DeleteProperty(Guid Id)
        {
            RequireAnyPermissions("Administration.ManageCIServer", "Administration.Administrator");
            PropertyDTO property = null;
            try
            {
                With<ICoreService>(x =>
                {
                    property = x.UnsetServerProperty(Id);
                });
                // A null result means the property no longer exists. The client receives a bare
                // true instead of a row object.
                if (property == null)
                {
                    //no longer exists, indicate success
                    return Json(true);
                }
                // Recomputed on the value left after unsetting. For a non-user property that falls
                // back to its default, Value equals DefaultOrCollectedValue, so overridden is
                // false. The row then reports Type "Default" with empty remove text and class.
                var overridden = (!property.ReadOnly && !property.IsUserCreated && property.Value != property.DefaultOrCollectedValue);
                var defaultValue = (overridden && property.DefaultOrCollectedValue != null) ? string.Format("(default:{0})", property.DefaultOrCollectedValue) : string.Empty;

                // Sent without AllowGet, which is fine because the action only accepts POST.
                return Json(new
                {
                    Id = property.Id,
                    Key = property.Key,
                    Namespace = property.Namespace,
                    PropertyName = property.PropertyName,
                    Value = property.Value,
                    DefaultOrCollectedValue = property.DefaultOrCollectedValue,
                    IsUserCreated = property.IsUserCreated,
                    IsEditable = !property.ReadOnly,
                    Type = property.ReadOnly ? "Read Only" : (property.IsUserCreated ? "User" : (overridden ? "Overridden" : "Default")),
                    UpdateLink = Url.Action("updateproperty", "_collectors", new { id = property.Id }),
                    DeleteLink = Url.Action("deleteproperty", "_collectors", new { id = property.Id }),
                    RemoveUserCreatedPropertyText = property.IsUserCreated ? "[Delete]" : (overridden ? "[Revert]" : string.Empty),
                    RemoveUserCreatedPropertyClass = property.IsUserCreated ? "delete" : (overridden ? "revert" : string.Empty),
                    DefaultOrCollectedValueTip = defaultValue
                });
            }
            catch (Exception e)
            {
                // Failures from both the unset call and the row construction above end up here,
                // since both sit inside the same try.
                return Json(HandleAjaxException(e));
            }
        }
        #endregion
    }
}
