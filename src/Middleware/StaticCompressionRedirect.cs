using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.StaticFiles;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TsmWebService.Middleware
{
    /// <summary>
    /// Redirect request for local js/css files to local gzip version.
    /// </summary>
    public class StaticCompressionRedirect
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
        /// StaticCompressionRedirect Constructor.
        /// </summary>
        /// <param name="next">The next delegate in the pipeline.</param>
        /// <param name="env">Hosting environment of the web application.</param>
        public StaticCompressionRedirect(RequestDelegate next, IHostingEnvironment env)
        {
            _next = next;
            _env = env;
        }

        /// <summary>
        /// Redirect request for local js/css files to local gzip version.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        {
            // Only GET is rewritten. HEAD and other methods, and clients not accepting gzip, reach
            // the original file.
            if (string.Equals(context.Request.Method, "GET", StringComparison.OrdinalIgnoreCase) && IsGZipSupported(context))
            {
                // Leading slashes are trimmed so Path.Combine keeps WebRootPath. A rooted second
                // argument would make Path.Combine return it alone.
                FileInfo originalFileInfo = new FileInfo(Path.Combine(_env.WebRootPath,
                    context.Request.Path.ToString().TrimStart(new char[] { '/', '\\' })));

                // Both the original and its ".gz" sibling must exist. A lone ".gz" file is never
                // substituted.
                if (originalFileInfo.Exists)
                {
                    string gzipUrl = context.Request.Path + ".gz";
                    string gzipPath = Path.Combine(_env.WebRootPath, gzipUrl.TrimStart(new char[] { '/', '\\' }));

                    FileInfo gzipFileInfo = new FileInfo(gzipPath);
                    if (gzipFileInfo.Exists)
                    {
                        var redirectInfo = new StaticCompressionRedirectInfo() { OriginalFileInfo = originalFileInfo };
                        // Add throws if the key already exists, so this must run at most once per
                        // request. The original FileInfo is kept so the content type can come from
                        // its extension rather than ".gz".
                        context.Items.Add("StaticCompressionRedirectInfo", redirectInfo);
                        // An in-process path rewrite, not an HTTP redirect: the client URL is
                        // unchanged. The static file middleware must run after this one to serve
                        // the ".gz" file.
                        context.Request.Path = gzipUrl;
                    }
                }
            }

            await _next.Invoke(context);
        }

        /// <summary>
        /// Check for "gzip" in AcceptEncoding header.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private bool IsGZipSupported(HttpContext context)
        {
            var encodings = context.Request.GetTypedHeaders().AcceptEncoding;

            if (encodings != null && encodings.Count > 0)
            {
                // Only the token is compared; any quality value on the entry is not considered.
                return encodings.Any(s => s.Value.Equals("gzip", StringComparison.OrdinalIgnoreCase));
            }

            return false;
        }

        /// <summary>
        /// Sets "Content-Encoding" and "Content-Type" headers on the response.
        /// </summary>
        /// <param name="ctx"></param>
        public static void OnPrepareResponse(StaticFileResponseContext ctx)
        {
            object obj;
            // Must be registered as the static file OnPrepareResponse callback. It acts only on
            // requests this middleware rewrote.
            if (ctx.Context.Items.TryGetValue("StaticCompressionRedirectInfo", out obj))
            {
                var redirectInfo = obj as StaticCompressionRedirectInfo;
                ctx.Context.Response.Headers["Content-Encoding"] = "gzip";
                string contentType;
                // When the original's extension is unknown, the Content-Type chosen for the ".gz"
                // file is left in place.
                if (new FileExtensionContentTypeProvider().TryGetContentType(redirectInfo.OriginalFileInfo.FullName, out contentType))
                {
                    ctx.Context.Response.Headers["Content-Type"] = contentType;
                }
            }
        }
    }
}
