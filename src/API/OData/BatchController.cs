/*
 * Reserves the OData v4 $batch route for a data source; the controller declares no actions.
 */
namespace TsmWebService.API.OData
{
    using Microsoft.AspNetCore.Mvc;

    [Route("odata/v4/{dataSourceId}/$batch")]
    public class BatchController : ControllerBase
    {
    }
}
