/*
 * Serves an XML feed of per-project build status for the configurations under a slug, always
 * evaluated as the guest user. The authorization override swaps in the guest principal before the
 * action runs, so Index fetches data with guest permissions. Index then writes one Project element
 * per configuration, each linking back to its configuration page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;
using System.Web.Mvc;
using System.Web.Routing;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.WCF.Client;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;

namespace Continua.Web.Builds.Controllers
{
  public class CCTrayController : BuildsModuleController
  {
    /// <summary>
    /// Skips credential checks and replaces the request user with the guest principal, so the feed
    /// shows only what guests may see.
    /// </summary>
    protected override void OnAuthorization(AuthorizationContext filterContext)
    {
      UserPrincipalDTO guestPrincipal;
      using (var client = ServiceClientFactory<IMembershipService>.CreateClient(filterContext.HttpContext.User.Identity, "localhost", null))
        guestPrincipal = client.Proxy.GetGuestUserPrincipal();

      var principal = new ContinuaPrincipal(new ContinuaIdentity(guestPrincipal.User, false), guestPrincipal.Permissions);
      principal.UICulture = CultureInfo.CurrentUICulture;

      filterContext.HttpContext.User = principal;
    }

    public ActionResult Index(String slug)
    {
      IEnumerable<CCTrayProjectDTO> projects = new List<CCTrayProjectDTO>();
      // If the callback never assigns, the empty list stays and the feed is an empty Projects
      // element.
      With<IBuildUIService>(x => projects = x.GetCCTrayData(slug));

      var responseContent = new StringBuilder();
      responseContent.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
      responseContent.AppendLine("<Projects>");

      foreach (var project in projects)
      {
        var routeValues = new RouteValueDictionary();
        routeValues.Add("slug", project.ProjectSlug);
        routeValues.Add("id", project.ConfigSlug);

        // A port is added only when it is not 80, so port 8080 on host h gives "h:8080".
        String portSuffix = Request.Url.Host;
        if (Request.Url.Port != 80)
          portSuffix = String.Format("{0}:{1}", portSuffix, Request.Url.Port);
        
        var webUrl = Url.Action("view", "configurations", routeValues, Request.Url.Scheme, portSuffix);
        // The name, label and URL are XML-escaped but activity and status are not. The time uses
        // invariant culture, with milliseconds and a UTC offset.
        responseContent.AppendLine(String.Format("<Project name=\"{0}\" activity=\"{1}\" lastBuildStatus=\"{2}\" lastBuildLabel=\"{3}\" lastBuildTime=\"{4}\" webUrl=\"{5}\" />", SecurityElement.Escape(project.Name), project.Activity, project.LastBuildStatus, SecurityElement.Escape(project.LastBuildLabel), project.LastBuildTime.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture), SecurityElement.Escape(webUrl)));
      }  

      responseContent.AppendLine("</Projects>");

      // The UTF-8 encoding matches the XML declaration written at the top.
      return Content(responseContent.ToString(), "application/xml", System.Text.Encoding.UTF8);
    }
  }
}
