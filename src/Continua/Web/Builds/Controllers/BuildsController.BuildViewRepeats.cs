using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.PropertyCollectors;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Builds.Models;
using Continua.Web.Helpers;
using Continua.Web.Helpers.Rendering.PropertyCollectors;
using Continua.Web.Helpers.Security;
using Continua.Web.Models;
using Continua.Web.Modules.MVC.Extensions;
using Continua.Web.Modules.MVC.Helpers;
using Continua.Web.Modules.MVC.Helpers.Rendering.LazyLoading;
using Continua.Web.Plugins;
using Continua.Web.Security;
using Newtonsoft.Json;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// Actions of BuildsController.BuildView.cs that repeat, with the same parameters, DeleteBuild
    /// (BuildsController.SectionsArtifactsAndComments.cs), RequeueStage
    /// (BuildsController.RequeueAndStages.cs) and EndQuietPeriod (BuildsController.Log.cs); those
    /// fuller copies are built and this file stays out of the build.
    /// </summary>
    public partial class BuildsController : BuildsModuleController
    {
        /// <summary>
        /// Delete a build and returns a json result with project name and if the build is the latest build.
        /// </summary>
        /// <param name="id">Id of build to be deleted</param>
        /// <param name="decrementVersionCounter">Whether to reduce the version counter for this build to be reused</param>
        /// <returns>Json with project name and whether the build that has been deleted was the latest build</returns>
        public ActionResult DeleteBuild(int id, bool decrementVersionCounter)
        {
            (EntityWithProjectDTO, bool) result = default;
            ExecuteServiceCalls<IConfigurationService>(x => result = x.DeleteBuild(id, decrementVersionCounter));
            // Item1 holds the project the build belonged to, and Item2 tells whether the deleted
            // build was the latest one.
            var project = result.Item1;
            var wasLatest = result.Item2;

            // The project is sent as its dehydrated named-entity string.
            return Json(new { ProjectName = project.NamedEntity.ToDehydratedString(), WasLatest = wasLatest }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Requeues a stage
        /// </summary>
        /// <param name="stageId">Id of the build's stage to requeue</param>
        /// <param name="configurationVersion">Version of the build's configuration</param>
        /// <returns>The requeued stage</returns>
        public ActionResult RequeueStage(Guid stageId, int configurationVersion)
        {
            (bool IsSuccessful, string ErrorMessage) response = default;
            ExecuteServiceCalls<IConfigurationService>(x => response = x.RequeueStage(stageId, configurationVersion));

            // The result is not marked AllowGet, so only non-GET requests are served.
            return Json(new { success = response.IsSuccessful, errorMessage = response.ErrorMessage });
        }

        /// <summary>
        /// Manually end quiet period
        /// </summary>
        /// <param name="id">The build id to requeue</param>
        /// <returns>ActionResult</returns>
        [ValidateJsonAntiForgeryToken]
        public ActionResult EndQuietPeriod(int id)
        {
            // Acts on the build id and returns an empty response.
            ExecuteServiceCalls<IConfigurationService>(x => x.EndQuietPeriod(id));

            return new EmptyResult();
        }
    }
}
