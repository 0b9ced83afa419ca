using Microsoft.AspNetCore.Builder;

namespace TsmWebService.Middleware
{
    /// <summary>
    /// Tsm6Wrapper Extensions static class.
    /// Nice syntax: a.UseTsm6Wrapper() vs a.UseMiddleware(typeof(Tsm6Wrapper))
    /// </summary>
    public static class Tsm6WrapperExtensions
    {
        /// <summary>
        /// UseMiddleware resolves IHostingEnvironment from dependency injection for the
        /// constructor.
        /// </summary>
        public static IApplicationBuilder UseTsm6Wrapper(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<Tsm6Wrapper>();
        }
    }
}
