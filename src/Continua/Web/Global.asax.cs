/*
 * Sets up the application at start: Web API routes first, then the MVC routes, then a view engine
 * list that holds only the custom ViewEngine. The MVC routes are registered in order, and the
 * first route that matches a URL wins.
 */
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace Continua.Web
{
    /// <summary>
    /// The web application: the routes the controllers link by. Project pages are under the
    /// project's slug; the administration controllers are named with a leading '_'.
    /// </summary>
    public class Global : HttpApplication
    {
        private static readonly string[] ControllerNamespaces = { "Continua.Web.Builds.Controllers" };

        protected void Application_Start()
        {
            GlobalConfiguration.Configure(RegisterApiRoutes);
            RegisterRoutes(RouteTable.Routes);
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new ViewEngine());
        }

        public static void RegisterApiRoutes(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute("Api_v1", "api/v1/{controller}/{action}/{id}", new { id = RouteParameter.Optional });
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            // MVC tests a route constraint against the whole value, so only controller names made
            // of a leading '_' and letters take the administration routes.
            var administration = new { controller = "_[a-zA-Z]+" };

            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Comes before the slug routes so a URL like "/_Users/Index" reaches the _Users
            // controller and is not read as a project slug "_Users".
            routes.MapRoute("Administration_default", "{controller}/{action}/{id}",
                new { action = "index", id = UrlParameter.Optional }, administration, ControllerNamespaces);
            routes.MapRoute("Administration_slug_default", "{slug}/{controller}/{action}/{id}",
                new { action = "index", id = UrlParameter.Optional }, administration, ControllerNamespaces);
            // Catches what the earlier routes refuse: "/myproj/Builds" fails both administration
            // constraints and resolves here with slug "myproj", controller Builds and action
            // index.
            routes.MapRoute("Slug_default", "{slug}/{controller}/{action}/{id}",
                new { action = "index", id = UrlParameter.Optional }, ControllerNamespaces);
        }
    }
}
