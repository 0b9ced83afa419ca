using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;
using TsmWebService.API.Tsm6;
using TsmWebService.Common.Data.Tsm6;
using TsmWebService.DAL.Tsm6;

namespace TsmWebService.Middleware
{
    /// <summary>
    /// Create TSM 6 API Session and save in HttpContext.
    /// Validate Bearer, Key Access and Redirect to /api/v6.
    /// </summary>
    public class Tsm6Session
    {
        /// <summary>
        /// RequestDelegate defines a function that can process an HTTP request.
        /// Requests can be handled by a series of `RequestDelegate`s, each of which can perform work either
        /// before and after invoking the next member of the series of delegates.
        /// The underlying HttpContext is composed into HttpContext as a structure for holding HTTP-specific state.
        /// One important property in HttpContext is Response, the HttpResponse structure that is used to create the actual HTTP response.
        /// </summary>
        private readonly RequestDelegate _next;
        /// <summary>
        /// ApiService that holds TSM 6 API Sessions.
        /// </summary>
        private ApiService _apiService;

        /// <summary>
        /// Tsm 6 Session Constructor
        /// </summary>
        /// <param name="next">The next delegate in the pipeline.</param>
        /// <param name="apiService">ApiService dependency injection.</param>
        public Tsm6Session(RequestDelegate next, ApiService apiService)
        {
            _next = next;
            _apiService = apiService;
        }

        /// <summary>
        /// Process a request to save "Tsm6.ApiSession" in the HttpContext.
        /// Save "Tsm6.ApiSession" by Bearer token in the Authorization header.
        /// Save "Tsm6.ApiSession" by Key Access and API source id by request path /api/v6/{apiSource}
        /// iff no Bearer.
        /// </summary>
        /// <param name="context">HttpContext is composed into HttpContext as a structure for holding HTTP-specific state.</param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        {
            // Stays null when no header yields a usable session. The request still continues, with
            // nothing stored in Items.
            IApiSession session = null;

            // Check header for Bearer.
            if (context.Request.Headers.TryGetValue("Authorization", out var authorizationHeaders))
            {
                // get Token as Guid
                Guid tokenGuid = Guid.Empty;
                // The first value that parses as a Bearer Guid wins. A failed parse leaves
                // tokenGuid as Guid.Empty, and an unknown token is not rejected here.
                for (var i = 0; i < authorizationHeaders.Count; i++)
                {
                    if (TryGetBearerGuid(authorizationHeaders[i], out tokenGuid))
                    {
                        break;
                    }
                    else
                    {
                        Log.Debug("Invalid Authorization header");
                    }
                }

                // get session by guid.
                if (tokenGuid != Guid.Empty && _apiService.TryGetSession(tokenGuid, out session))
                {
                    // check login state.
                    if (session.IsOnline)
                    {
                        context.Items["Tsm6.ApiSession"] = session;
                    }
                    else
                    {
                        // 502 bad gateway indicates invalid token.
                        context.Response.StatusCode = 502;
                        // 502 with an empty body, and the rest of the pipeline is skipped.
                        return;
                    }
                }
            }
            else
            {
                // apiKey is consulted only when no Authorization header exists at all. An invalid
                // Authorization header does not fall back to it.
                if (context.Request.Headers.TryGetValue("apiKey", out var apiKeyHeaders))
                {
                    var apiKey = apiKeyHeaders.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        // "/api/v6/src" splits into "", "api", "v6", "src", so index 3 is the
                        // source id. Segments 1 and 2 are not checked.
                        var path = context.Request.Path.ToString().Split('/');
                        // Shorter paths pass through with no session and no error.
                        if (path.Count() >= 4)
                        {
                            var source = path[3];
                            // Init TSM6 session from API source.
                            if (_apiService.TryGetSource(source, out IApiDataSource dataSource))
                            {
                                // A new session is created for every apiKey request. Only the
                                // failure paths below remove it, so a successful one stays
                                // registered with the service.
                                session = await _apiService.CreateSessionAsync(dataSource.Path);
                                // Login before first request.
                                // Cant tell a specific apiKeys agent before login.
                                await session.DispatchAsync("worker", "get_record", "keys", "", apiKey, "key");
                                // Value must be a boxed bool. Null or another type makes the cast
                                // throw.
                                var loginResult = await session.LoginAsync();
                                if (!(bool)loginResult.Value)
                                {
                                    var result = new API.Tsm6.Result();
                                    result.result = false;
                                    // Only ApiSession exposes LoginResult. Other IApiSession
                                    // implementations give a null message.
                                    result.message = (session as ApiSession)?.LoginResult.Message;
                                    result.status = 401;
                                    // Removed before responding so a failed login leaves no
                                    // session behind.
                                    _apiService.TryRemoveSession(session.Guid);
                                    context.Response.StatusCode = 401;
                                    await context.Response.WriteAsync(JsonConvert.SerializeObject(result));
                                    return;
                                }
                                else if (session is IApiSession && session.IsOnline)
                                {
                                    context.Items["Tsm6.ApiSession"] = session;
                                }
                                else
                                {
                                    _apiService.TryRemoveSession(session.Guid);
                                    context.Response.StatusCode = 502;
                                    return;
                                }
                            }
                            else
                            {
                                // Unknown source id: 404 with an empty body, and the pipeline
                                // stops.
                                context.Response.StatusCode = 404;
                                return;
                            }
                        }
                    }
                }
                else
                {
                    Log.Debug("Request with no Authorization header");
                }
            }

            // Not in a finally block: if next throws, the second Used call is skipped.
            session?.Used();
            await _next.Invoke(context);
            session?.Used();
        }

        /// <summary>
        /// Parse buffer to Guid if possible.
        /// </summary>
        /// <param name="headerString"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        private bool TryGetBearerGuid(string headerString, out Guid guid)
        {
            // The scheme match is case-insensitive. Everything after "Bearer " must parse as a
            // Guid, so extra trailing tokens make the parse fail.
            if (headerString.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return Guid.TryParse(headerString.Substring("Bearer ".Length), out guid);
            }
            else
            {
                guid = Guid.Empty;
                return false;
            }
        }
    }
}
