/*
 * Reserves the OData v4 route for a named entity set within a data source; no actions are
 * declared.
 */
namespace TsmWebService.API.OData
{
    using Microsoft.AspNetCore.Mvc;

    [Route("odata/v4/{dataSourceId}/{entityName}")]
    public class EntityController : ControllerBase
    {
    }
}
