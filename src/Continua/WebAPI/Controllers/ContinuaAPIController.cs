using System;
using System.Web.Http;
using Continua.Shared.WCF.Client;

namespace Continua.WebAPI.Controllers
{
    /// <summary>
    /// Base of the Web API controllers: calls to the server's services as the caller.
    /// </summary>
    public abstract class ContinuaAPIController : ApiController
    {
        protected void With<TService>(Action<TService> action, TimeSpan? timeout = null) where TService : class
        {
            using (var client = ServiceClientFactory<TService>.CreateClient(User?.Identity, "localhost", timeout))
            {
                action(client.Proxy);
            }
        }
    }
}
