/*
 * Plain data holder identifying an organization by an optional guid and a string id.
 */
using System;
using TsmWebService.Common.Data;
using TsmWebService.Common.Data.Extensions;

namespace TsmWebService.API.UTA.Objects
{
    public class Organization 
    {
        public Guid? Guid {get;set;}

        public String Id {get;set;}
    }
}
