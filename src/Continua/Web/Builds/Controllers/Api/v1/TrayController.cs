/*
 * Answers tray app requests without auth cookies, and each action returns an empty 200 OK
 * response.
 */
using Continua.Modules.Builds.Common.Services;
using Continua.Shared;
using Continua.WebAPI.Controllers;
using Continua.WebAPI.Filters;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace Continua.Web.Builds.Controllers.Api.v1
{
    /// <summary>
    /// Provides Requests made from Continua's Builds Tray App.
    /// </summary>
    [APIAuthenticate(useAuthCookies:false)]
    public class TrayController : ContinuaAPIController
    {

        [HttpGet]
        public HttpResponseMessage GetViewableConfigurations(bool all)
        {
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        /// <summary>
        /// These overloads have no verb attribute and names that don't start with an HTTP verb, so
        /// Web API treats them as POST actions. It picks between them by whether the request
        /// supplies Id or buildId.
        /// </summary>
        public HttpResponseMessage StartBuild(Guid Id)
        {
            return new HttpResponseMessage(HttpStatusCode.OK);
            
        }

        public HttpResponseMessage StartBuild(int buildId)
        {
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
}
