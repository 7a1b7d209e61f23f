/*
 * AJAX endpoints for build tags, pins and unit-test shelving. Each one passes a lambda to With for
 * a service contract, makes one or two service calls and replies with JSON. Results leave the
 * lambda through a captured local declared before the call, because the lambda returns nothing.
 * Every action catches any exception and returns the object HandleAjaxException builds, so the
 * caller always receives a JSON body. GET actions pass JsonRequestBehavior.AllowGet, which MVC
 * requires before it will serialise JSON in reply to a GET.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Web.Builds.Models;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Contracts;
using Continua.Plugins.DTO;
using Continua.Common;

namespace Continua.Web.Builds.Controllers
{
    public partial class BuildsController : BuildsModuleController
    {
        #region JSON
        [HttpPost]
        public ActionResult SaveTags(int id, string[] tags)
        {
            string[] savedTags = null;
            try
            {
                // TagBuild elsewhere in this controller passes true for this same argument. Here
                // the reply is the service's returned tag array, sent as it is.
                this.With<IBuildService>(x => { savedTags = x.TagBuild(id, tags, false); });
                return Json(savedTags);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpGet]
        public ActionResult Tags(string id)
        {
            List<BuildTagDTO> allTags = null;
            try
            {
                this.With<IConfigurationService>(x => { allTags = x.GetTagsForConfiguration(CurrentProjectId, id); });

                // A null or empty tag list is answered with JsonEmpty rather than an empty array.
                // Any tags found are serialised as returned, without the NaturalComparer sort that
                // GetAvailableTags applies.
                return allTags == null || !allTags.Any() ? JsonEmpty() : Json(allTags, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e), JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public ActionResult Pin(int id, string comment)
        {
            BuildDTO build = null;
            try
            {
                this.With<IBuildService>(x =>
                {
                    x.PinBuild(id, comment);
                    // The build is read after PinBuild, inside the same lambda, so the reply
                    // carries the pin just saved. The whole BuildDTO is serialised, whereas
                    // PinBuild sends only the pin fields.
                    build = x.GetBuildById(id);
                });
                return Json(build);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        [HttpPost]
        public ActionResult Unpin(int id)
        {
            try
            {
                this.With<IBuildService>(x => x.UnpinBuild(id));
                return Json(true);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true));
            }
        }

        [HttpPost]
        public ActionResult PinResult(int id, string comment)
        {
            BuildDTO build = null;
            try
            {
                this.With<IBuildService>(x =>
                {
                    x.PinBuild(id, comment);
                    build = x.GetBuildById(id);
                });
                // These are the same pin-then-reload steps as Pin, but the build is rendered
                // through the _pinResult partial and returned as an HTML string under Content.
                return Json(new { Content = this.RenderPartialViewToString("_pinResult", build) });
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e));
            }
        }

        /// <summary>Shelves a unit test.</summary>
        [HttpPost]
        public ActionResult ShelveUnitTest(ShelveUnitTestDTO shelve)
        {
            try
            {
                // The DTO is bound from the posted data and passed to the service unchanged.
                // Success is reported as a bare true.
                this.With<IUnitTestService>(x => x.ShelveUnitTest(shelve));
                return Json(true);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true));
            }
        }

        [HttpGet]
        public ActionResult UnitTestShelvedFor(Guid? id, string assembly, string @namespace, string fixture, int buildId)
        {
            try
            {
                var result = string.Empty;
                // The service result is sent as its ToString text under shelvedFor. If the lambda
                // never assigns it, result stays an empty string.
                this.With<IUnitTestService>(x => { result = x.UnitTestShelvedFor(id, assembly, @namespace, fixture, buildId).ToString(); });
                return Json(new { shelvedFor = result }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true), JsonRequestBehavior.AllowGet); ;
            }
        }

        [HttpPost]
        public ActionResult UnShelveUnitTest(Guid? id, string assembly, string @namespace, string fixture, int buildId)
        {
            try
            {
                var hasMoreShelvedTests = false;
                this.With<IUnitTestService>(x =>
                {
                    hasMoreShelvedTests = x.UnShelveUnitTest(id, assembly, @namespace, fixture, buildId);
                });
                // hasMoreShelvedTests is the service's answer after unshelving. UnShelveTest uses
                // the same flag to decide where to redirect.
                return Json(new {hasMoreShelvedTests = hasMoreShelvedTests }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e)); ;
            }
        }

        [HttpGet]
        public ActionResult ShelveInfo(Guid? id, string assembly, string @namespace, string fixture, int buildId)
        {
            try
            {
                UnitTestShelveDTO result = null;
                this.With<IUnitTestService>(x => { result = x.GetShelveInfo(id, assembly, @namespace, fixture, buildId); });
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true), JsonRequestBehavior.AllowGet);
            }
        }

        [HttpGet]
        public ActionResult UnitTestMessage(Guid? id)
        {
            try
            {
                UnitTestMessageDTO result = null;
                // id.Value throws InvalidOperationException when no id is sent, and the catch
                // turns that into a JSON error. GetErrorMessageForUnitTest instead skips the
                // lookup for a null id.
                this.With<IUnitTestService>(x => { result = x.GetErrorMessageForUnitTest(id.Value); });
                return Json(result, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e), JsonRequestBehavior.AllowGet);
            }
        }
        #endregion
    }
}
