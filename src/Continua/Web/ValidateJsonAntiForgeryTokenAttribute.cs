using System;
using System.Web.Helpers;
using System.Web.Mvc;

namespace Continua.Web
{
    /// <summary>
    /// Checks the anti-forgery token of a JSON request, which comes in the
    /// __RequestVerificationToken header as form posts cannot carry it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class ValidateJsonAntiForgeryTokenAttribute : FilterAttribute, IAuthorizationFilter
    {
        public const string HeaderName = "__RequestVerificationToken";

        public void OnAuthorization(AuthorizationContext filterContext)
        {
            var request = filterContext.HttpContext.Request;
            var cookie = request.Cookies[AntiForgeryConfig.CookieName];
            AntiForgery.Validate(cookie?.Value, request.Headers[HeaderName]);
        }
    }
}
