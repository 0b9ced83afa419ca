using Microsoft.AspNetCore.Builder;

namespace TsmWebService.Middleware
{
    /// <summary>
    /// Tsm6Session Extensions static class.
    /// Nice syntax: a.UseTsm6Session() vs a.UseMiddleware(typeof(Tsm6Session))
    /// </summary>
    public static class Tsm6SessionExtensions
    {
        /// <summary>
        /// UseMiddleware resolves ApiService from dependency injection, so it must be registered
        /// there.
        /// </summary>
        public static IApplicationBuilder UseTsm6Session(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<Tsm6Session>();
        }
    }
}
