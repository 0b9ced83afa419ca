/*
 * Reserves the OData v4 service root route for a data source; no actions are declared.
 */
namespace TsmWebService.API.OData
{
    using Microsoft.AspNetCore.Mvc;

    [Route("odata/v4/{dataSourceId}")]
    public class ServiceRootController : ControllerBase
    {
    }
}
