/*
 * Serves GET on the version route, answering 200 OK with the text held in Version.String; no
 * attribute on it asks for authentication.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TsmWebService.API.Tsm6;
using TsmWebService.API.TsmRest.Entities;

namespace TsmWebService.API
{
    [Route("version")]
    public class VersionController : ControllerBase
    {
        [HttpGet]
        public async Task<IActionResult> GetVersion()
        {
            return new OkObjectResult(Version.String);
        }
    }
}
