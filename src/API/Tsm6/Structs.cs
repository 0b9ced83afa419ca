/*
 * Data shapes for the Tsm6 API. ApiCall and ApiBatch describe function calls whose argument lists
 * are normalized through Common.CheckArguments, and Session, DataSource and User describe a
 * logged-in session. Result is the body each endpoint returns: its constructors turn a status
 * code, an HTTP context, an exception or an IApiResult into a value-or-false result with a message
 * and status, and ObjectResult sends it with that status as the HTTP code.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using TsmWebService.DAL.Tsm6;
using TsmWebService.Common.Data.Tsm6;

namespace TsmWebService.API.Tsm6
{
    public class ApiCall
    {
        public string function { get; set; }
        public IList<object> arguments { get; set; }
        public Result result { get; set; }

        /// <summary>
        /// Failure details go to the result parameter, not to this call's result property.
        /// </summary>
        public bool CheckArguments(Result result = null, Timer timer = null)
        {
            return Common.CheckArguments(arguments, result, timer);
        }
    }
    public class ApiBatch
    {
        public IDictionary<string, object> options { get; set; }
        public IDictionary<string, ApiCall> calls { get; set; }

        /// <summary>
        /// Keeps checking after a failure, so every call's arguments are converted and logged; the
        /// batch fails when any call does. Passing null as the Result keeps only the bool, not the
        /// failure message.
        /// </summary>
        public bool CheckArguments(Timer timer = null)
        {
            var argumentCheck = true;
            foreach (var call in calls)
            {
                timer?.Log("Function: {0}", call.Value.function);
                var functionArgumentCheck = call.Value.CheckArguments(null, timer);
                if (!functionArgumentCheck)
                    argumentCheck = false;
            }
            return argumentCheck;
        }
    }
    public class Session
    {
        public Guid? guid;
        public string token;
        public string type;
        public User user;
        public DataSource dataSource;
        public double callTimeout;
        public double idleTimeout;
    }
    public class DataSource
    {
        public Guid? guid;
        public string id;
        public string path;
        public string version;
        public string name;
        public string externalName;
    }
    public class User
    {
        public Guid? guid;
        public string id;
        public string password;
        public string name;

        /// <summary>
        /// Serializers that honour the ShouldSerialize{Member} pattern, such as Json.NET, therefore
        /// never write the password.
        /// </summary>
        public bool ShouldSerializepassword()
        {
            return false;
        }
    }
    public class Result
    {
        public object result { get; set; }
        public object exception { get; set; }
        public string message { get; set; }
        public int status { get; set; }

        public Result() : base()
        {

        }

        /// <summary>
        /// Codes other than 400, 404 and 500 get an empty message.
        /// </summary>
        public Result(int statusCode) : base()
        {
            result = false;
            status = statusCode;
            message = HttpStatusCodeMessage(statusCode);
        }

        /// <summary>
        /// Takes the status already set on the response; only 401 and 404 get a message.
        /// </summary>
        public Result(Microsoft.AspNetCore.Http.HttpContext ctx) : base()
        {
            result = false;
            status = ctx.Response.StatusCode;

            switch (status)
            {
                case 401:
                    // Tells the client whether credentials were sent and rejected or not sent at
                    // all.
                    if (ctx.Request.Headers.ContainsKey("Authorization"))
                        message = string.Format("Unauthorized with the provided Authorization header");
                    else
                        message = string.Format("Unauthorized and no Authorization header provided");
                    break;
                case 404:
                    message = string.Format("The path: '{0}' has no handler for method: {1}", ctx.Request.PathBase + ctx.Request.Path, ctx.Request.Method);
                    break;
                default:
                    message = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Any exception becomes a 500 carrying the exception and its message.
        /// </summary>
        public Result(Exception e) : base()
        {
            result = false;
            message = e.Message;
            exception = e;
            status = (int)System.Net.HttpStatusCode.InternalServerError;
        }

        /// <summary>
        /// A missing value becomes false, and an explicit message takes precedence over the
        /// exception's.
        /// </summary>
        public Result(IApiResult result) : base()
        {
            if (result.HasValue)
                this.result = result.Value;
            else
                this.result = false;

            if (result.HasException)
                exception = result.Exception;

            if (result.HasMessage)
                message = result.Message;
            else if (result.HasException)
                message = result.Exception.Message;

            // An internal error takes precedence, so a result flagged both ways gives 500; neither
            // flag gives 200 even when the value is false.
            if (result.IsInternalError == true)
                status = (int)System.Net.HttpStatusCode.InternalServerError;
            else if (result.IsInputError == true)
                status = (int)System.Net.HttpStatusCode.BadRequest;
            else
                status = (int)System.Net.HttpStatusCode.OK;
        }

        /// <summary>
        /// The HTTP status code is taken from status, so setting status before this call changes
        /// both the body and the response code.
        /// </summary>
        public Microsoft.AspNetCore.Mvc.ObjectResult ObjectResult()
        {
            return new Microsoft.AspNetCore.Mvc.ObjectResult(this)
            {
                StatusCode = status
            };
        }

        public static string HttpStatusCodeMessage(int code)
        {
            switch (code)
            {
                case 400:
                    return "Bad parameter";
                case 404:
                    return "Not found";
                case 500:
                    return "Internal Server Error";
                default:
                    return string.Empty;
            }
        }
    }
}
