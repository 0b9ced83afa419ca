// Stand-in for the automation server's "global" object, one per session: login against the
// table employ and linking of saved attachments. It runs in this process, with no process id.
using System;
using System.IO;

namespace TsmWebService
{
    public class TsmGlobal
    {
        private readonly string _folder;

        public TsmGlobal(string folder)
        {
            _folder = folder;
        }

        public string lasterror { get; set; } = string.Empty;

        /// <summary>
        /// Only "_VFP.ProcessID" is asked: this object has no process of its own, so it is 0.
        /// </summary>
        public object tsm_vfpfunc(object expression)
        {
            return 0;
        }

        public bool tsm_clearlasterror()
        {
            lasterror = string.Empty;
            return true;
        }

        /// <summary>
        /// (user id, password, path, type) logs in as that employee; no arguments is the
        /// server's own single sign-on, which succeeds.
        /// </summary>
        public bool tsm_init_ss(params object[] args)
        {
            if (args.Length == 0)
                return true;
            var id = Convert.ToString(args[0]);
            var password = args.Length > 1 ? Convert.ToString(args[1]) : string.Empty;
            using (var connection = TsmData.Open(_folder))
            using (var command = TsmData.Command(connection, "SELECT password FROM employ WHERE employeeid = @p0", id))
            {
                var stored = command.ExecuteScalar();
                if (stored == null)
                {
                    lasterror = "Unknown user: " + id;
                    return false;
                }
                if (!string.Equals(Convert.ToString(stored), password, StringComparison.Ordinal))
                {
                    lasterror = "Invalid password for user: " + id;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// (servcardid, content, file path, ...) links the file saved at that path.
        /// </summary>
        public bool tsm_linkdoc(params object[] args)
        {
            var file = args.Length > 2 ? Convert.ToString(args[2]) : string.Empty;
            if (!File.Exists(file))
            {
                lasterror = "File not found: " + file;
                return false;
            }
            return true;
        }
    }
}
