using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using System;
using System.Threading.Tasks;

namespace TsmWebService.Middleware
{
    /// <summary>
    /// https://tools.ietf.org/html/rfc6797
    /// </summary>
    public class HttpStrictTransportSecurity
    {
        /// <summary>
        /// RequestDelegate defines a function that can process an HTTP request.
        /// Requests can be handled by a series of `RequestDelegate`s, each of which can perform work either
        /// before and after invoking the next member of the series of delegates.
        /// The underlying HttpContext is composed into HttpContext as a structure for holding HTTP-specific state.
        /// One important property in HttpContext is Response, the HttpResponse structure that is used to create the actual HTTP response.
        /// </summary>
        private readonly RequestDelegate _next;

        private readonly int _maxAge;
        private readonly bool _allowLocal;
        private readonly bool _permRedir;

        /// <summary>
        /// HttpStrictTransportSecurity Constructor.
        /// </summary>
        /// <param name="next">The next delegate in the pipeline.</param>
        public HttpStrictTransportSecurity(RequestDelegate next)
        {
            _next = next;

            _maxAge = 60 * 60 * 24 * 365; // 31536000, 1 year
            _allowLocal = true;
            _permRedir = true;
        }

        /// <summary>
        /// Processes a request to add the Strict-Transport-Security header to HTTPS responses.
        /// Redirect http to https version same URL.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        {
            // With _allowLocal true, a request whose remote and local addresses are equal, such as
            // loopback from the same host, gets neither the redirect nor the header. With
            // _allowLocal false, every request is checked.
            if (!_allowLocal || !object.Equals(context.Connection.RemoteIpAddress, context.Connection.LocalIpAddress))
            {
                if (!context.Request.IsHttps)
                {
                    // GetEncodedUrl keeps the path and query string, so only the scheme and port
                    // change.
                    var httpsUrl = new UriBuilder(context.Request.GetEncodedUrl());
                    httpsUrl.Scheme = Uri.UriSchemeHttps;
                    // The http port 80, implied or explicit, is dropped; any other explicit port is
                    // kept.
                    httpsUrl.Port = context.Request.Host.Port is int port && port != 80 ? port : -1;

                    // The redirect ends the request without running the rest of the pipeline. With
                    // permanent true, the status is 301.
                    context.Response.Redirect(httpsUrl.Uri.ToString(), permanent: _permRedir);
                    return;
                }

                // Set before next runs, so the header is in place before any downstream write
                // starts the response. Only HTTPS responses carry it.
                context.Response.Headers["Strict-Transport-Security"] = new string[] { "max-age=" + _maxAge };
            }

            await _next.Invoke(context);
        }
    }
}
