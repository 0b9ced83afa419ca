/*
 * Error payload sent to clients; each instance gets a fresh guid when constructed, and
 * ToObjectResult wraps it in an MVC result whose HTTP status is StatusCode.
 */
using System;
using TsmWebService.API;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;


namespace TsmWebService.API.UTA.Objects
{
    public class Error
    {
        [NonSerialized]
        public Int32 StatusCode;

        public Guid? Guid {get;set;}

        public String Id {get;set;}

        public String Message {get;set;}

        public Object Content {get;set;}

        public Error()
        {
            this.Guid = System.Guid.NewGuid();
        }

        public ObjectResult ToObjectResult()
        {
            return new ObjectResult(this)
            {
                StatusCode = StatusCode
            };
        }
    }
}
