/*
 * Holds the context a worker needs for each call (data path, employee id, debug and flush flags)
 * and turns it into the name and value array placed at the front of every dispatch.
 */
using System;
using System.Collections.Generic;
using Com;
using TsmWebService.API.Tsm6;
using TsmWebService.Common.Data;
using TsmWebService.Common.Data.Tsm6;

namespace TsmWebService.DAL.Tsm6 {

    public class WorkerState {
        public string Path { get; set; }
        public string EmployeeId { get; set; }
        public bool Debug { get; set; }
        public bool Flush { get; set; }

        public WorkerState() { }
    
        public WorkerState(IApiSession session) {
            this.Path = session.DataSource.Path;

            // The employee id comes from the first login parameter only when there are more than
            // two parameters, and only if it is a string.
            if(session.LoginParameters.Count > 2)
                this.EmployeeId = session.LoginParameters[0] as string;

            this.Flush = true;
        }

        public WorkerState(IApiDataSource source) {
            this.Path = source.Path;

            this.Flush = true;
        }

        public object[,] ToArray() {

            // Sorted keys that ignore case put the entries in alphabetical order: debug,
            // employeeid, flush, path.
            var dict = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            dict.Add("debug", this.Debug);

            dict.Add("employeeid", this.EmployeeId);

            dict.Add("flush", this.Flush);

            dict.Add("path", this.Path);

            return API.Tsm6.Common.DictionaryToComArray(dict);
        }
    }
}
