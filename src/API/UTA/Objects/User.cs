/*
 * User with guid, id, name and a password field marked NonSerialized.
 */
using System;
using System.Security;

namespace TsmWebService.API.UTA.Objects
{
    public class User 
    {
        public Guid? Guid;

        public String Id;

        public String Name;

        [NonSerialized]
        public String Password;
    }
}
