using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using TsmWebService.API.Tsm6;

namespace TsmWebService.Middleware
{
    /// <summary>
    /// Wrap all Tsm6 API responses in a standardized JSON message,
    /// where 0-length Body's imply a 201.
    /// Catch all exceptions and return in a Result.
    /// </summary>
    public class Tsm6Wrapper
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
        /// Hosting environment of the web application.
        /// </summary>
        private IHostingEnvironment _env;

        /// <summary>
        /// Tsm6 Wrapper Constructor
        /// </summary>
        /// <param name="next">The next delegate in the pipeline.</param>
        public Tsm6Wrapper(RequestDelegate next, IHostingEnvironment env)
        {
            _next = next;
            _env = env;
        }

        /// <summary>
        /// Wrap responses and exceptions in Tsm 6 Result class.
        /// </summary>
        /// <param name="context">HttpContext is composed into HttpContext as a structure for holding HTTP-specific state.</param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        {
            // Stays null unless an exception is caught. Otherwise it is built from the context
            // below.
            Result result = null;

            try
            {
                await _next.Invoke(context);
            }
            catch (Exception e)
            {
                // Once the response has started no envelope can follow, so the server ends it.
                if (context.Response.HasStarted)
                    throw;
                // The exception is swallowed into the envelope instead of propagating.
                result = new Result(e);
            }

            // The envelope is written only when nothing has been written yet. With a non-seekable
            // body, that means the response has not started. With a seekable body, it means length
            // 0. Any other body is left untouched.
            if ((!context.Response.HasStarted && !context.Response.Body.CanSeek)
                || (context.Response.Body.CanSeek && context.Response.Body.Length == 0))
            {
                result = result ?? new Result(context);
                context.Response.GetTypedHeaders().ContentType = new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                // Overrides whatever status downstream set. Headers and status must be set before
                // WriteAsync starts the response.
                context.Response.StatusCode = result.status;
                await context.Response.WriteAsync(JsonConvert.SerializeObject(result));
            }
        }
    }
}
