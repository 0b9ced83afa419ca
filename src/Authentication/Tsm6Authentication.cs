/*
 * Defines the Tsm6.Session authentication scheme: its options, its handler and a scheme object
 * that names the handler. The handler checks no credentials itself. It succeeds only when code
 * earlier in the request has stored a non-null value under Tsm6.ApiSession in HttpContext.Items,
 * and otherwise fails with a fixed message.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using TsmWebService.API.Tsm6;

namespace TsmWebService.Authentication
{
    public class Tsm6AuthenticationOptions : AuthenticationSchemeOptions
    {
        /// <summary>
        /// The scheme name is fixed here; the private setter keeps configuration binding from
        /// changing it.
        /// </summary>
        public Tsm6AuthenticationOptions()
        {
            this.DefaultAuthenticateScheme = "Tsm6.Session";
        }

        public String DefaultAuthenticateScheme { get; private set; }

    }

    public class Tsm6AuthenticationHandler : AuthenticationHandler<Tsm6AuthenticationOptions>
    {
        public Tsm6AuthenticationHandler(IOptionsMonitor<Tsm6AuthenticationOptions> options, ILoggerFactory loggerFactory, System.Text.Encodings.Web.UrlEncoder urlEncoder, ISystemClock clock)
            : base(options, loggerFactory, urlEncoder, clock)
        {
            
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if(this.Context.Items.TryGetValue("Tsm6.ApiSession", out Object sessionObject) && sessionObject != null)
            {
                // The ticket wraps whatever principal is already on the context, under the scheme
                // name Tsm6.Login.
                var ticket = new AuthenticationTicket(this.Context.User, new AuthenticationProperties(), "Tsm6.Login");
                
                var authresult = AuthenticateResult.Success(ticket);

                return authresult;
            }

            return AuthenticateResult.Fail("No valid API session");
        }
    }

    public class Tsm6AuthenticationScheme : AuthenticationScheme
    {
        public Tsm6AuthenticationScheme() : base("Tsm6.Session", "Tsm6.Session", typeof(Tsm6AuthenticationHandler)) { }

        public string AuthenticationScheme()
        {
            return "Tsm6.Session";
        }
    }
}
