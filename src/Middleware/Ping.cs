using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace TsmWebService.Middleware
{
    /// <summary>
    /// Ping middleware adds a fixed amount of delay
    /// to an HTTP response to simulate high latency networks.
    /// </summary>
    public class Ping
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
        /// Delay execution of a task for a specified time.
        /// Delay milliseconds.
        /// </summary>
        private readonly int _ping;

        /// <summary>
        /// Ping Constructor.
        /// </summary>
        /// <param name="next">The next delegate in the pipeline.</param>
        /// <param name="env">Hosting environment of the web application.</param>
        /// <param name="ping">Delay milliseconds.</param>
        public Ping(RequestDelegate next, IHostingEnvironment env, int ping)
        {
            _next = next;
            _env = env;
            _ping = ping; // Delay
        }

        /// <summary>
        /// Processes a request to add a fixed amount of delay to an HTTP response to
        /// simulate high latency networks.
        /// Delay execution of a task for a specified time.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        {
            // The delay is split around the downstream pipeline, and integer division drops an odd
            // millisecond: 101 gives 50 + 50 = 100 ms. _ping must be 0 or more. Task.Delay treats
            // -1 (from -2 or -3) as an infinite wait and throws for smaller values.
            await Task.Delay(_ping / 2); // Delays the current async method for Delay milliseconds.
            await _next.Invoke(context);
            // Runs only after every later middleware has returned, so completion of the request is
            // held back by the second half.
            await Task.Delay(_ping / 2);
        }
    }
}
