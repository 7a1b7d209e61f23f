using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.WCF.Client;

namespace Continua.Web.Builds
{
    /// <summary>
    /// After a tag action has put the build id, its current tags ("savedTags0", "savedTags1"...)
    /// and the tags the user changed ("tkey0"...) in the route data, saves the build's new tags
    /// and returns them in the action's grid.
    /// </summary>
    public abstract class GridResultBuildTagsAfterAttribute : ActionFilterAttribute
    {
        protected abstract IEnumerable<string> NewTags(IList<string> savedTags, IList<string> changedTags);

        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            if (filterContext.Exception != null)
            {
                return;
            }

            var values = filterContext.RouteData.Values;
            var id = (int)values["id"];
            var savedTags = values.Where(v => v.Key.StartsWith("savedTags")).Select(v => (string)v.Value).ToList();
            var changedTags = values.Where(v => v.Key.StartsWith("tkey")).Select(v => (string)v.Value).ToList();

            string[] tags;
            using (var client = ServiceClientFactory<IBuildService>.CreateClient(filterContext.HttpContext.User.Identity, "localhost"))
            {
                tags = client.Proxy.TagBuild(id, NewTags(savedTags, changedTags).ToArray(), false);
            }

            var grid = filterContext.Result as GridResult;
            filterContext.Result = new GridResult(grid?.PermissionMessage, tags, tags.Length);
        }
    }
}
