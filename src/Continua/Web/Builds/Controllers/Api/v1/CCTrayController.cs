/*
 * Builds an XML status report with one Project element for each project returned by the build UI
 * service's GetCCTrayData. Each element carries the project's name, activity, last build status,
 * label, time and web URL as attributes. The markup is put together as text, parsed into an
 * XDocument, and returned with status 200 as UTF-8 text/xml.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

using System.Web.Http;
using System.Web.Routing;
using System.Xml.Linq;
using Continua.WebAPI.Filters;
using Continua.Web.Models;
using Continua.WebAPI.Controllers;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Web;
using Continua.Modules.Builds.Common.Services.Faults;

namespace Continua.Web.Builds.Controllers.Api.v1
{
    /// <summary>
    /// Unlike the other v1 controllers here, this one lets APIAuthenticate use auth cookies.
    /// </summary>
    [APIAuthenticate(useAuthCookies:true)]
    public class CCTrayController : ContinuaAPIController
    {
        [HttpGet]
        public HttpResponseMessage XMLStatusReport()
        {
            // If the With callback never assigns this, the report still parses as an empty
            // Projects element.
            IEnumerable<CCTrayProjectDTO> projects = new List<CCTrayProjectDTO>();

            With<IBuildUIService>(x=>
                {
                    projects = x.GetCCTrayData("");
            });
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
            sb.AppendLine("<Projects>");
            foreach (var project in projects)
            {
                String webUrl = "";
                // Name and label are escaped so that quotes, ampersands and angle brackets become
                // entities. The time uses invariant culture with milliseconds and a zzz offset
                // such as +10:00.
                sb.AppendLine(String.Format(
                        "<Project name=\"{0}\" activity=\"{1}\" lastBuildStatus=\"{2}\" lastBuildLabel=\"{3}\" lastBuildTime=\"{4}\" webUrl=\"{5}\" />",
                        System.Security.SecurityElement.Escape(project.Name), project.Activity, 
                        project.LastBuildStatus, System.Security.SecurityElement.Escape(project.LastBuildLabel), 
                        project.LastBuildTime.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", System.Globalization.CultureInfo.InvariantCulture),
                        webUrl));
            }

            sb.AppendLine("</Projects>");


            // Parsing throws XmlException on malformed text, and ToString writes the document back
            // out indented and without the XML declaration.
            XDocument responseText = XDocument.Parse(sb.ToString());
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(responseText.ToString(), Encoding.UTF8, "text/xml");
            return response;
        }
    }
}
