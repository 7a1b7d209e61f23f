namespace Continua.Web
{
    /// <summary>
    /// One entry of a page's breadcrumb trail: the action it links to, its route values and its
    /// text.
    /// </summary>
    public class BreadcrumbData
    {
        public const string DataKey = "BreadcrumbData";

        public const string TrailKey = "Breadcrumbs";

        public BreadcrumbData(string action, object routeValues, string title)
        {
            Action = action;
            RouteValues = routeValues;
            Title = title;
        }

        public string Action { get; }

        public object RouteValues { get; }

        public string Title { get; }
    }
}
