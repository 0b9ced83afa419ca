/*
 * Describes one API endpoint tied to a session: guid, URL, token and API type, and builds the
 * public base URL for that type from the incoming request.
 */
using System;
using TsmWebService.Common.Data;
using TsmWebService.Common.Data.Extensions;
using Microsoft.AspNetCore.Http;

namespace TsmWebService.API.UTA.Objects
{
    public class ApiInstance
    {
        public Guid? Guid {get;set;}

        public String Url {get;set;}

        public String Token {get;set;}

        public ApiType Type {get;set;}

         /// <summary>
         /// Takes scheme, host and path base from the request and appends the lower-cased type name
         /// and a slash, so path base /tsm gives /tsm/ then that name then /. A request without a
         /// port sets -1, which UriBuilder treats as the scheme's default and leaves out of the
         /// text.
         /// </summary>
         public string CreateUrl(HttpContext context)
        {
            UriBuilder uriBuilder = 
                new UriBuilder()
                    {
                        Scheme = context.Request.Scheme,
                        
                        Host =  context.Request.Host.Host,
                        
                        Port =  context.Request.Host.Port ?? -1,
                        
                        Path =  context.Request.PathBase + "/" + Type.ToString().ToLower() + "/"
                    };

            return uriBuilder.ToString();
        }
    }
}
