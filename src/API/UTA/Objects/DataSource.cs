/*
 * Plain data holder naming a data source by id and guid, with its path and the API type it serves.
 */
using System;
using TsmWebService.Common.Data;

namespace TsmWebService.API.UTA.Objects {
    public class DataSource {

        public string Id { get; set; }

        public Guid? Guid { get; set; }

        public string Path {get;set;}

        public ApiType ApiType {get;set;}
    }
}
