/*
 * Base for TSM6 controllers that requires the Tsm6.Session authentication scheme and the
 * Tsm6.Login policy. ApiSession returns the object stored in HttpContext.Items under
 * "Tsm6.ApiSession", or null when that entry is absent or of another type.
 */
namespace TsmWebService.API.Tsm6
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using TsmWebService.DAL;
    using TsmWebService.DAL.Tsm6;

    [Authorize(AuthenticationSchemes = "Tsm6.Session", Policy = "Tsm6.Login")]
    public class Tsm6ControllerBase : ControllerBase
    {
        public ApiSession ApiSession
        {
            get
            {
                if (HttpContext.Items.TryGetValue("Tsm6.ApiSession", out object apiSession))
                {
                    return apiSession as DAL.Tsm6.ApiSession;
                }

                return null;
            }
        }
    }
}
