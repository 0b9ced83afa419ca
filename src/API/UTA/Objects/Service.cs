/*
 * Plain data holder for one service entry: guid, id, name, requested service, notes and work
 * performed, with lower-case property names.
 */
using System;

namespace TsmWebService.API.UTA.Objects
{
    public class Service
    {
        public Guid? guid { get; set; }

        public string id { get; set; }

        public string name { get; set; }

        public string serviceRequested { get; set; }

        public string notes { get; set; }

        public string workPerformed { get; set; }
    }
}
