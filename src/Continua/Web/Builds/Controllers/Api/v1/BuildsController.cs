/*
 * Answers v1 build requests without auth cookies, giving fixed string results for reads and no
 * content for writes.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

using Continua.WebAPI.Filters;

namespace Continua.Web.Builds.Controllers.Api.v1
{
    [APIAuthenticate(useAuthCookies: false)]
    public class BuildsController : ApiController
    {
        [HttpGet]
        public IEnumerable<string> GetAllValues()
        {
            return new string[] { "value1", "value2" };
        }

        /// <summary>
        /// ActionName renames this action to GetBuild, so routes that select actions by name must
        /// use GetBuild instead of Get.
        /// </summary>
        [ActionName("GetBuild")]
        public string Get(int id)
        {
            return "version 1 api called";
        }

        public void Post([FromBody]string value)
        {
        }

        public void Put(int id, [FromBody]string value)
        {
        }

        public void Delete(int id)
        {
        }
    }
}
