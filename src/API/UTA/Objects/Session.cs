/*
 * Groups what a session carries: guid, organization, user, a type string, one ApiInstance per API
 * type and a property bag. The constructor creates only Apis.
 */
using System;
using System.Collections.Generic;
using TsmWebService.API;
using TsmWebService.Common.Data;
using TsmWebService.Common.Data.Extensions;

namespace TsmWebService.API.UTA.Objects
{
    public class Session {

        public Guid? Guid;

        public Organization Organization;

        public User User;

        public String Type;

        public IDictionary<ApiType, ApiInstance> Apis;

        public IDictionary<SessionProperty, object> Properties;

        public Session()
        {
            this.Apis = new Dictionary<ApiType, ApiInstance>();
        }
    }
}
