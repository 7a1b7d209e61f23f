using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Continua.Web
{
    /// <summary>
    /// Gives an action's page its breadcrumb trail. The title may hold {0}, {1}... for the titles
    /// the action passes to SetBreadcrumbData; ParentAction names the entry before it, a name
    /// starting with '*' being a section such as "*Administration".
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class BreadcrumbAttribute : ActionFilterAttribute
    {
        public BreadcrumbAttribute(string title)
        {
            Title = title;
        }

        public BreadcrumbAttribute(string title, string parentAction) : this(title)
        {
            ParentAction = parentAction;
        }

        public string Title { get; }

        public string ParentAction { get; set; }

        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            var viewData = filterContext.Controller.ViewData;
            var data = viewData[BreadcrumbData.DataKey] as BreadcrumbData[] ?? new BreadcrumbData[0];
            var action = filterContext.ActionDescriptor.ActionName;

            // The entries the action named come before this page, the last named first.
            var trail = data.Where(d => !string.Equals(d.Action, action, StringComparison.OrdinalIgnoreCase)).Reverse().ToList();
            if (!string.IsNullOrEmpty(ParentAction))
            {
                var parent = ParentAction.TrimStart('*');
                if (!trail.Any(d => string.Equals(d.Action, parent, StringComparison.OrdinalIgnoreCase)))
                {
                    trail.Insert(0, new BreadcrumbData(ParentAction.StartsWith("*") ? null : parent, null, parent));
                }
            }

            var title = data.Length == 0 ? Title : string.Format(Title ?? string.Empty, data.Select(d => (object)d.Title).ToArray());
            trail.Add(new BreadcrumbData(action, null, title));
            viewData[BreadcrumbData.TrailKey] = trail;
        }
    }
}
