using System.Web.Mvc;

namespace Continua.Web
{
    /// <summary>
    /// Razor views found by their names in lower case: file names on Linux are case-sensitive,
    /// while URLs and the controllers' view names come in any case. The files under Views/ are
    /// named in lower case.
    /// </summary>
    public class ViewEngine : RazorViewEngine
    {
        private static string Lower(string path)
        {
            return path == null ? null : "~/Views/" + path.Substring("~/Views/".Length).ToLowerInvariant();
        }

        protected override bool FileExists(ControllerContext controllerContext, string virtualPath)
        {
            return base.FileExists(controllerContext, Lower(virtualPath));
        }

        protected override IView CreateView(ControllerContext controllerContext, string viewPath, string masterPath)
        {
            return base.CreateView(controllerContext, Lower(viewPath), masterPath);
        }

        protected override IView CreatePartialView(ControllerContext controllerContext, string partialPath)
        {
            return base.CreatePartialView(controllerContext, Lower(partialPath));
        }
    }
}
