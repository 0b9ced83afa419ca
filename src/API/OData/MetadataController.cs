/*
 * Serves the OData v4 $metadata route for a data source. The API service, dispatcher and EDM model
 * provider arrive through constructor injection and are kept in read-only fields. Get binds the
 * data source id from the route and answers with an ObjectResult that carries no value.
 */
namespace TsmWebService.API.OData
{
    using Microsoft.AspNetCore.Mvc;
    using TsmWebService.Common.Data.OData;
    using TsmWebService.Common.Data.Tsm6;

    [Route("odata/v4/{dataSourceId}/$metadata")]
    public class MetadataController : ControllerBase
    {
        readonly IApiDispatch Dispatch;
        readonly IEdmModelProvider EdmProvider;
        readonly IApiService ApiService;

        public MetadataController(IApiService apiService, IApiDispatch apiDispatch, IEdmModelProvider edmProvider)
        {
            this.ApiService = apiService;
            this.Dispatch = apiDispatch;
            this.EdmProvider = edmProvider;
        }

        [HttpGet]
        public IActionResult Get([FromRoute] string dataSourceId)
        {
            return new ObjectResult(value: null);
        }
    }
}
