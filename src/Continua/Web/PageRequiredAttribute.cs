using System;
using System.Web.Mvc;

namespace Continua.Web
{
    /// <summary>
    /// Names the module page an action renders, for the layout to mark it in the navigation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class PageRequiredAttribute : ActionFilterAttribute
    {
        public const string ModuleKey = "ModuleTypeID";

        public const string PageKey = "PageKey";

        public PageRequiredAttribute(string moduleTypeId, string pageKey)
        {
            ModuleTypeID = moduleTypeId;
            Page = pageKey;
        }

        public string ModuleTypeID { get; }

        public string Page { get; }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            filterContext.Controller.ViewData[ModuleKey] = ModuleTypeID;
            filterContext.Controller.ViewData[PageKey] = Page;
        }
    }
}
