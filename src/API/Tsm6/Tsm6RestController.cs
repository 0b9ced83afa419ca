/*
 * Exposes a data source's records as REST resources: list, read, create, update and delete call
 * the backend functions get_records, get_record, create_record, update_record and delete_record,
 * and DELETE on session ends the session. Each action builds a Query from the query string, sets
 * table and key from the route and dispatches through the base controller's ApiSession. The
 * resulting IApiResult becomes a Result whose status is the HTTP status.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using TsmWebService.Common.Data.Tsm6;
using TsmWebService.DAL.Tsm6;
using UTObjects = TsmWebService.API.UTA.Objects;
using System.Collections.Generic;

namespace TsmWebService.API.Tsm6
{
    [Route("tsm6rest/v1/{dataSourceId}")]
    public class Tsm6RestController : Tsm6ControllerBase
    {
        /// <summary>
        /// Removes the current session from the ApiService by its Guid; removal gives 200, anything
        /// else 500 with a generic message.
        /// </summary>
        [HttpDelete("session")]
        public async System.Threading.Tasks.Task<IActionResult> Logout([FromServices] ApiService apiService)
        {
            var timer = new Timer("Logout");
            var result = new Result();

            timer.Log("Disposing of COM object");
            if (apiService.TryRemoveSession(ApiSession.Guid) == true)
            {
                result.result = true;
                result.message = string.Empty;
                result.status = 200;
                timer.Log("COM object disposed");
                return result.ObjectResult();
            }
            result.result = false;
            result.message = "Unspecified error on logout";
            result.status = 500;
            return result.ObjectResult();
        }

        [HttpGet("{entityType}")]
        public async System.Threading.Tasks.Task<IActionResult> RetrieveMultiple([FromRoute] string entityType)
        {
            // The whole query string is parsed, but only the select string built for the entity
            // type and the values of its where clauses reach the dispatch.
            var query = new UTObjects.Query(HttpContext.Request.Query);
            var select = query.SelectString(entityType);
            // Dispatch failures arrive as flags on the IApiResult, and Result maps them to 400 or
            // 500.
            var apiResult = await ApiSession.DispatchAsync(string.Empty, "get_records", select, "UTC", query.Parameters);
            var result = new Result(apiResult);
            return result.ObjectResult();
        }

        [HttpGet("{entityType}/{entityKey}")]
        public async System.Threading.Tasks.Task<IActionResult> RetrieveSingle([FromRoute] string entityType, [FromRoute] string entityKey)
        {
            var query = new UTObjects.Query(HttpContext.Request.Query);
            // Route values replace any table or key the query string set.
            query.Table = entityType;
            query.Key = entityKey;
            var apiResult = await ApiSession.DispatchAsync(string.Empty, "get_record", query.Table, query.FieldString, query.Key, query.KeyString);
            var result = new Result(apiResult);
            return result.ObjectResult();
        }

        [HttpPost("{entityType}")]
        public async System.Threading.Tasks.Task<IActionResult> Create([FromRoute] string entityType, [FromBody] IDictionary<string, object> entity)
        {
            var query = new UTObjects.Query(HttpContext.Request.Query);
            query.Table = entityType;

            // The body is sent as a two-row array, names in row 0 and values in row 1, in the
            // body's key order.
            var apiResult = await ApiSession.DispatchAsync(string.Empty, "create_record", query.Table, Common.DictionaryToComArray(entity));

            var result = new Result(apiResult);
            // Only success is raised to 201 Created; 400 and 500 pass through unchanged.
            if (result.status == 200)
                result.status = 201;
            return result.ObjectResult();
        }

        [HttpPut("{entityType}/{entityKey}")]
        public async System.Threading.Tasks.Task<IActionResult> Update([FromRoute] string entityType, [FromRoute] string entityKey, [FromBody] IDictionary<string, object> entity)
        {
            var query = new UTObjects.Query(HttpContext.Request.Query);
            query.Table = entityType;
            query.Key = entityKey;

            // Uses the same body layout as Create, followed by the route key and query.KeyString.
            var apiResult = await ApiSession.DispatchAsync(string.Empty, "update_record", query.Table, Common.DictionaryToComArray(entity), query.Key, query.KeyString);
            var result = new Result(apiResult);
            return result.ObjectResult();
        }

        [HttpDelete("{entityType}/{entityKey}")]
        public async System.Threading.Tasks.Task<IActionResult> Delete([FromRoute] string entityType, [FromRoute] string entityKey)
        {
            var query = new UTObjects.Query(HttpContext.Request.Query);
            query.Table = entityType;
            query.Key = entityKey;
            var apiResult = await ApiSession.DispatchAsync(string.Empty, "delete_record", query.Table, query.Key, query.KeyString);
            var result = new Result(apiResult);
            return result.ObjectResult();
        }
    }
}
