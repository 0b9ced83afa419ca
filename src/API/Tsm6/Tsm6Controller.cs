/*
 * Handles the TSM6 session lifecycle and remote function calls over HTTP. Login creates an
 * IApiSession through the injected ApiService, then runs the login and several lookups against it
 * concurrently. It returns the filled-in session, whose token is the session Guid, and it is the
 * only anonymous action. Logout, Call and BatchCall read the ApiSession that the base class takes
 * from the request items. Each response is wrapped in a Result, except BatchCall's, which echoes
 * the batch with a result per call.
 */
namespace TsmWebService.API.Tsm6
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using TsmWebService.Common.Data.Tsm6;
    using TsmWebService.DAL;
    using TsmWebService.DAL.Tsm6;

    [Route("tsm6/v1/{dataSourceId}")]
    public class Tsm6Controller : Tsm6ControllerBase
    {
        [AllowAnonymous]
        [HttpPost("session")]
        public async Task<IActionResult> Login([FromRoute] string dataSourceId, [FromBody] Session session, [FromServices] ApiService apiService)
        {
            Timer timer = new Timer("Login");
            Result result = new Result();

            // A missing body or missing user is rejected with 400 before any user field is
            // dereferenced below.
            if (session?.user == null)
            {
                result.result = false;
                result.message = $"Invalid session object";
                result.status = (int)System.Net.HttpStatusCode.BadRequest;

                return result.ObjectResult();
            };

            // User ids are sent in upper case, and a missing password becomes empty so the login
            // call never receives null. A missing data source is replaced by an empty one so its
            // path and id can be read below.
            session.user.id = session?.user?.id?.ToUpper();
            session.user.password = session?.user?.password ?? string.Empty;
            session.dataSource = session.dataSource ?? new DataSource();

            // A body data source id that differs from the route id is only logged. The route id
            // still decides which registered source is used when no path is given.
            if (!string.IsNullOrWhiteSpace(session?.dataSource?.id) && !string.Equals(dataSourceId, session.dataSource.id, StringComparison.OrdinalIgnoreCase))
            {
                Log.Debug("Datasource from route {0} not equal to session datasource id {1}", dataSourceId, session.dataSource.id);
            }

            IApiSession apiSession;

            try
            {
                // An explicit path in the body takes priority over the route id. Otherwise the
                // route id is lowercased and looked up among the sources ApiService knows, and an
                // unknown id gets 403.
                if (!string.IsNullOrWhiteSpace(session.dataSource.path))
                {
                    timer.Log("Creating session for path: {0}", session.dataSource.path);
                    apiSession = await apiService.CreateSessionAsync(session.dataSource.path);
                }
                else if (apiService.TryGetSource(dataSourceId.ToLower(), out IApiDataSource apiDataSource) && apiDataSource != null)
                {
                    // A failure to open a session for a registered source is reported as 403
                    // naming the data source, with the exception attached to the result.
                    try
                    {
                        timer.Log("Creating session for id: {0}, path: {1}", apiDataSource.Id, apiDataSource.Path);
                        apiSession = await apiService.CreateSessionAsync(apiDataSource);
                    }
                    catch (Exception e)
                    {
                        result.result = false;
                        result.message = $"Unable to create session for datasource: {dataSourceId}";
                        result.status = (int)System.Net.HttpStatusCode.Forbidden;
                        result.exception = e;

                        return result.ObjectResult();
                    }
                }
                else
                {
                    result.result = false;
                    result.message = $"DataSource: {dataSourceId} is not a valid or allowed dataSource";
                    result.status = (int)System.Net.HttpStatusCode.Forbidden;

                    return result.ObjectResult();
                }
            }
            catch (Exception e)
            {
                // Any other failure, including one while creating a session by path, is logged and
                // reported as 403 naming the requested path.
                Log.Error(e, "Exception during login");

                result.result = false;
                result.message = $"Path: {session.dataSource.path} is not a valid or allowed path";
                result.status = (int)System.Net.HttpStatusCode.Forbidden;

                return result.ObjectResult();
            };

            // Each of these strings is both the v_find argument and the dictionary key under which
            // its result is read after login.
            string[] apiValues = new string[] { "cversion", "company", "invname" };

            var loginTasks = new Dictionary<string, Task<IApiResult>>();

            timer.Log("Starting Login");

            // The login and the lookups are all issued before the login outcome is known. The
            // session type defaults to "RM" when the body gives none.
            loginTasks.Add("tsm_init", apiSession.LoginAsync(session.user.id, session.user.password, session.dataSource.path, session.type ?? "RM"));
            for (int i = 0; i < apiValues.Count(); i++) loginTasks.Add(apiValues[i], apiSession.DispatchAsync(string.Empty, "v_find", apiValues[i]));
            // Fetches the employ record for the upper-cased user id; its NAME column becomes the
            // user's display name on success.
            loginTasks.Add("employee", apiSession.DispatchAsync(string.Empty, "get_record", "employ", "name", session.user.id, "employeeid"));

            // Waits for all five calls; if any of them faults, the await rethrows and no Result is
            // built here.
            await Task.WhenAll(loginTasks.Select(t => t.Value));

            var loginValue = loginTasks["tsm_init"]?.Result?.Value;

            timer.Log("Login Result: {0}", loginValue);

            // Login counts as successful only when Util.TryCastValue yields a bool that is true;
            // any other outcome takes the failure branch.
            if (Util.TryCastValue(loginValue, out bool loginBool) && loginBool != false)
            {
                timer.Log("Login Successful");

                session.guid = apiSession.Guid;
                // The client's token is the session Guid as a string, and both timeouts are sent
                // as milliseconds, e.g. a 20 minute idle timeout becomes 1200000.
                session.token = apiSession.Guid.ToString();
                session.idleTimeout = apiSession.IdleTimeout.TotalMilliseconds;
                session.callTimeout = apiSession.CallTimeout.TotalMilliseconds;

                session.dataSource.id = apiSession.DataSource.Id;
                // A missing lookup result, or one that is not a string, leaves its field null.
                session.dataSource.version = loginTasks["cversion"]?.Result?.Value as string;
                session.dataSource.name = loginTasks["company"]?.Result?.Value as string;
                session.dataSource.externalName = loginTasks["invname"]?.Result?.Value as string;
                // A missing employee row leaves the user name null instead of throwing.
                session.user.name = ((loginTasks["employee"]?.Result?.Value as Common.Tsm6TableRow)?["NAME"]) as string;

                result.result = session;
                result.status = (int)System.Net.HttpStatusCode.OK;

                Log.Debug("Sucessful login for {0}, to {1}", session.user.id, session.dataSource.id);
            }
            else
            {
                timer.Log("Login Unsucessful");


                result.result = false;
                // The failure message comes from the concrete ApiSession's login result, and the
                // session is then removed from the service.
                result.message = ((ApiSession)apiSession).LoginResult.Message;
                result.status = (int)System.Net.HttpStatusCode.Unauthorized;

                apiService.TryRemoveSession(apiSession.Guid);
            }

            return result.ObjectResult();
        }

        [HttpDelete("session/{sessionGuid:guid}")]
        public async Task<IActionResult> Logout([FromServices] ApiService apiService)
        {
            Timer timer = new Timer("Logout");
            Result result = new Result();

            timer.Log("Disposing of COM API object");

            // Succeeds only if ApiService still holds a session under the current ApiSession Guid;
            // otherwise the client gets a 500.
            if (apiService.TryRemoveSession(ApiSession.Guid))
            {
                result.result = true;
                result.message = string.Empty;
                result.status = (int)System.Net.HttpStatusCode.OK;

                timer.Log("COM API object disposed");

                return result.ObjectResult();
            }
            else
            {
                result.result = false;
                result.message = "Unspecified error on logout";
                result.status = (int)System.Net.HttpStatusCode.InternalServerError;

                return result.ObjectResult();
            }
        }

        [HttpPost("call")]
        public async Task<IActionResult> Call([FromBody] ApiCall call)
        {
            Timer timer = new Timer($"Call: {call?.function}");
            Result result = new Result();

            // A call with no body or no function name is rejected with 400.
            if (call == null || call.function == null)
            {
                result.result = false;
                result.message = "Invalid Call object";
                result.status = (int)System.Net.HttpStatusCode.BadRequest;

                return result.ObjectResult();
            }

            // CheckArguments fills in the result itself when it rejects the arguments, so that
            // result is returned unchanged.
            if (!call.CheckArguments(result, timer))
            {
                return result.ObjectResult();
            }

            // Dispatches through the session attached to this request, and the API result replaces
            // the working Result wholesale.
            IApiResult apiResult = await ApiSession.DispatchAsync(string.Empty, call.function, call.arguments);

            timer.Log("Returned from API");

            result = new Result(apiResult);

            return result.ObjectResult();
        }

        [HttpPost("batchcall")]
        public async Task<IActionResult> BatchCall([FromBody]ApiBatch batch)
        {
            Timer timer = new Timer("Batch Dispatch");
            Result result = new Result();

            // A batch with no calls collection is rejected with 400, and argument errors also give
            // 400, with a generic message.
            if (batch?.calls == null)
            {
                result.result = false;
                result.message = "Invalid Batch object";
                result.status = (int)System.Net.HttpStatusCode.BadRequest;

                return result.ObjectResult();
            }

            if (!batch.CheckArguments(timer))
            {
                result.result = false;
                result.message = "Invalid argument list";
                result.status = (int)System.Net.HttpStatusCode.BadRequest;

                return result.ObjectResult();
            }

            timer.Log("Starting Batch Dispatch");

            // Each call is dispatched at once under its own key, so the calls run concurrently
            // rather than in order.
            var batchCalls = new Dictionary<string, Task<IApiResult>>();
            foreach (var call in batch.calls)
                batchCalls.Add(call.Key, ApiSession.DispatchAsync(string.Empty, call.Value.function, call.Value.arguments));

            await Task.WhenAll(batchCalls.Select(t => t.Value));


            // Results are written back onto the request's calls only after every task has
            // finished, so reading Result here never blocks.
            foreach (var call in batch.calls)
                call.Value.result = new Result(batchCalls[call.Key].Result);

            timer.Log("Batch Complete");

            // The response is the request batch itself, now carrying one result per call, rather
            // than a Result envelope.
            return new ObjectResult(batch);
        }
    }
}
