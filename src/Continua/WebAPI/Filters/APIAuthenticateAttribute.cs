/*
 * On each API call, a user already signed in through cookies is let through first, if the
 * attribute allows that. Otherwise the Basic header is decoded, and the membership service is
 * asked to authenticate the user and then to supply the user's principal and permissions. That
 * principal is set on the request. Every other outcome ends the call with 401 and a Basic
 * challenge.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.Text;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.WCF.Client;
using Continua.Web;

namespace Continua.WebAPI.Filters
{
    /// <summary>
    /// Lets an API call through only for a user the server authenticates from the request's Basic
    /// credentials, or, with useAuthCookies, for a user already signed in to the web pages.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class APIAuthenticateAttribute : AuthorizationFilterAttribute
    {
        public APIAuthenticateAttribute(bool useAuthCookies)
        {
            UseAuthCookies = useAuthCookies;
        }

        public bool UseAuthCookies { get; }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var current = actionContext.RequestContext.Principal;
            // The cookie principal is checked before the header, so a signed-in browser session
            // needs no credentials. Without useAuthCookies, even a signed-in user must send Basic
            // credentials.
            if (UseAuthCookies && current?.Identity != null && current.Identity.IsAuthenticated)
            {
                return;
            }

            var header = actionContext.Request.Headers.Authorization;
            if (header != null && string.Equals(header.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(header.Parameter))
            {
                // Basic credentials are base64 of "user:password".
                var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
                var separator = credentials.IndexOf(':');
                // The split is at the first colon, so "user:pa:ss" gives the user "user" and the
                // password "pa:ss". A result of 0 (":pw") or -1 (no colon) goes straight to the
                // 401.
                if (separator > 0)
                {
                    var userName = credentials.Substring(0, separator);
                    var password = credentials.Substring(separator + 1);
                    try
                    {
                        UserPrincipalDTO principal;
                        // The client is created with a null identity, since no caller is known
                        // yet.
                        using (var client = ServiceClientFactory<IMembershipService>.CreateClient(null, "localhost"))
                        {
                            // A wrong user name or password comes back as a fault.
                            client.Proxy.Authenticate(userName, password);
                            principal = client.Proxy.GetUserPrincipalByUserName(userName);
                        }

                        // The identity is built as authenticated, and the permissions come from
                        // the server's principal, so later filters and actions see this user.
                        actionContext.RequestContext.Principal = new ContinuaPrincipal(new ContinuaIdentity(principal.User, true), principal.Permissions);
                        return;
                    }
                    catch (FaultException)
                    {
                    }
                }
            }

            // Reached with no cookie user, no usable header, or a FaultException from the
            // membership service, such as one for a wrong password.
            var response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
            response.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("Basic"));
            actionContext.Response = response;
        }
    }
}
