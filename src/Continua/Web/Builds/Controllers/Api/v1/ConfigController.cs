/*
 * Answers v1 configuration requests without auth cookies. Each action builds its DTOs directly in
 * the controller rather than through a service. The list holds two configurations, Get passes the
 * id as both constructor arguments, and Queue returns a single build DTO.
 */
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.WebAPI.Controllers;
using Continua.WebAPI.Filters;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace Continua.Web.Builds.Controllers.Api.v1
{
    [APIAuthenticate(useAuthCookies: false)]
    public class ConfigController : ContinuaAPIController
    {
        [HttpGet]
        public IEnumerable<ConfigurationDTO> GetAllValues()
        {
            return new ConfigurationDTO[]{new ConfigurationDTO("one","one"),new ConfigurationDTO("two","two")};
        }

        [HttpGet]
        public ConfigurationDTO Get(String id)
        {
            return new ConfigurationDTO(id, id);
        }

        /// <summary>
        /// HttpPost with ActionName Queue binds this to POST requests for the Queue action. It
        /// returns a BuildDTO constructed with 99 whose only tag is built from the id and "User".
        /// </summary>
        [HttpPost]
        [ActionName("Queue")]
        public BuildDTO Queue(String id)
        {
            var buildDTO = new BuildDTO(99);
            buildDTO.Tags = new List<BuildTagDTO>();
            var tag = new BuildTagDTO(id, "User");
            buildDTO.Tags.Add(tag);
            return buildDTO;
        }
    }
}
