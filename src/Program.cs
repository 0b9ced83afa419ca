/*
 * Builds the web host with Serilog read from configuration, singleton worker and API services,
 * controllers with Newtonsoft JSON, and the Tsm6.Session scheme behind a Tsm6.Login policy; then
 * it assembles the middleware pipeline and runs until shutdown.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.IO;
using TsmWebService.Authentication;
using TsmWebService.Common.Data.OData;
using TsmWebService.Common.Data.Tsm6;
using TsmWebService.DAL.Tsm6;
using TsmWebService.Middleware;

namespace TsmWebService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // StaticCompressionRedirect combines paths with the web root, which is unset while
            // its folder is missing.
            builder.Environment.WebRootPath = builder.Environment.WebRootPath ?? Path.Combine(builder.Environment.ContentRootPath, "wwwroot");

            builder.Services.AddSerilog((services, logger) => logger.ReadFrom.Configuration(builder.Configuration));

            // Each service is made once, when first resolved; ApiService gets that same
            // WorkerService, and the interface registrations hand out these same instances rather
            // than new ones.
            builder.Services.AddSingleton(services => new WorkerService(builder.Configuration.GetSection("Worker")));
            builder.Services.AddSingleton(services => new ApiService(builder.Configuration.GetSection("Tsm6"), services.GetRequiredService<WorkerService>()));
            builder.Services.AddSingleton<IApiService>(services => services.GetRequiredService<ApiService>());
            builder.Services.AddSingleton<IApiDispatch>(services => services.GetRequiredService<WorkerService>());
            builder.Services.AddSingleton<IEdmModelProvider, EdmModelProvider>();

            builder.Services.AddControllers().AddNewtonsoftJson();
            // Tsm6.Session is also the default scheme, so UseAuthentication runs its handler on
            // every request.
            builder.Services.AddAuthentication("Tsm6.Session")
                .AddScheme<Tsm6AuthenticationOptions, Tsm6AuthenticationHandler>("Tsm6.Session", null);
            // Admits only the requests that the Tsm6.Session scheme authenticated.
            builder.Services.AddAuthorization(options => options.AddPolicy("Tsm6.Login", policy => policy
                .AddAuthenticationSchemes("Tsm6.Session")
                .RequireAssertion(context => (context.Resource as HttpContext)?.Features.Get<IAuthenticateResultFeature>()?.AuthenticateResult?.Succeeded == true)));

            var app = builder.Build();

            // Middleware runs in the order added, so the wrapper sees each request before all the
            // others.
            app.UseTsm6Wrapper();
            app.UseMiddleware<HttpStrictTransportSecurity>();
            // A missing Ping setting reads as 0, which leaves the Ping middleware out; a positive
            // value is passed to its constructor.
            var ping = app.Configuration.GetValue<int>("Ping");
            if (ping > 0)
                app.UseMiddleware<Ping>(ping);
            app.UseMiddleware<StaticCompressionRedirect>();
            app.UseStaticFiles(new StaticFileOptions { OnPrepareResponse = StaticCompressionRedirect.OnPrepareResponse });
            app.UseTsm6Session();
            app.UseRouting();
            // Authentication and authorization sit between routing and the controller endpoints so
            // that the Tsm6.Login policy can apply to the matched endpoint.
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();

            app.Run();
        }
    }
}
