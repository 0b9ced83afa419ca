// Stand-in for COM activation of the automation servers, which this machine does not have:
// it creates the stand-in server objects of this folder in this process.
using System;
using System.IO;
using System.Threading.Tasks;

namespace TsmWebService
{
    public static class Com
    {
        /// <summary>
        /// "global" gives a session's server for the data source folder that holds exePath;
        /// "worker" gives a pooled worker, which is told its data source with every call.
        /// </summary>
        public static Task<object> GetObjectFromExeServerAsync(string exePath, string className, string arguments)
        {
            if (!File.Exists(exePath))
                throw new FileNotFoundException("Automation server not found", exePath);
            switch (className.ToLowerInvariant())
            {
                case "global":
                    return Task.FromResult<object>(new TsmGlobal(Path.GetDirectoryName(Path.GetFullPath(exePath))));
                case "worker":
                    return Task.FromResult<object>(new TsmWorker());
                default:
                    throw new ArgumentException("Unknown class: " + className, "className");
            }
        }
    }
}
