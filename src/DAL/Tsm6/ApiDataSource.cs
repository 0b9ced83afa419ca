using System;
using System.Linq;
using Tsm = TsmWebService.Common.Data.Tsm6;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Threading.Tasks;

namespace TsmWebService.DAL.Tsm6
{
    /// <summary>
    /// Data source for one installed TSM directory; it owns the XMLDS cache and tracks whether the
    /// install is reachable.
    /// </summary>
    public class ApiDataSource : ApiDataSourceBase
    {
        private System.Threading.Timer _timer;
        private readonly Serilog.ILogger _logger;

        public ApiService ApiService { get; private set; }
        public WorkerService WorkerService { get; private set; }

        public Util.Cache<Task<Tsm.IApiResult>, string> XmldsCache { get; private set; }

        public ApiDataSource(
            string id,
            string path,
            ApiService apiService,
            WorkerService workerService)
        {
            // The folder and tsm.exe are both checked up front so a bad path fails at construction
            // rather than on the first dispatched call.
            if (!Directory.Exists(path))
                throw new ArgumentException("Directory does not exist", "path");

            if (!File.Exists(System.IO.Path.Combine(path, "tsm.exe")))
                throw new ArgumentException("No TSM.exe in the specified path", "path");

            Path = path;
            ApiService = apiService;
            WorkerService = workerService;
            Guid = Guid.NewGuid();
            Id = id;

            // Results are cached as tasks, keyed on the first argument's string form; ToString
            // throws if args is empty or its first item is null.
            XmldsCache = new Util.Cache<Task<Tsm.IApiResult>, string>(
                args => WorkerService.ForceDispatchAsync(
                    "tsm_toxmlds", this, args),
                args => args.FirstOrDefault().ToString());

            _logger = Serilog.Log.Logger;

            // Timeouts are copied from the ApiService once, when the source is built.
            IdleTimeout = apiService.IdleTimeout;
            CallTimeout = apiService.CallTimeout;
        }

        ~ApiDataSource()
        {
            Dispose(false);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls, or the finalizer running after Dispose, do
            // nothing.
            if (_disposed)
                return;

            _disposed = true;

            // The timer is stopped on both paths so no callback fires after disposal starts.
            if (_timer != null)
                _timer.Change(Timeout.Infinite, Timeout.Infinite);

            // Only an explicit Dispose releases the timer; the finalizer leaves managed objects
            // alone.
            if (disposing)
                _timer?.Dispose();

            _timer = null;
        }

        private bool _IsOnline;

        /// <summary>
        /// Is the datasource online
        /// </summary>
        /// <remarks>
        /// This property should be called within an async context.
        /// </remarks>
        public override bool IsOnline
        {
            // Once online, the getter returns without checking again, so only the setter or
            // CheckAsync can take it offline.
            get
            {
                // We are online that won't will change
                if (_IsOnline)
                    return true;

                // This is ai bit of a hack we need to call an async method in
                // a sync context, and WAIT for it to returns (because the property
                // getter is SYNC and must return a value).
                CheckAsync().Wait();

                // CheckAsync has set _IsOnline through the setter by the time Wait returns.
                return _IsOnline;
            }
            set
            {
                // Cleanup runs only on a true-to-false change; a source that was never online, or
                // is already down, just logs.
                if (_IsOnline & !value)
                {
                    // There we go we're officially down!
                    Serilog.Log.Warning("Disconnecting datasource on path: {0}", Path);

                    // So empty the XMLDS cache
                    XmldsCache.Clear();
                    
                    // Remove all jobs from the worker service
                    WorkerService.Clear();

                    // Remove all sessions associated with this dataservice
                    foreach (var s in ApiService.Sessions(this))
                        ApiService.TryRemoveSession(s.Guid);

                    // Sessions are removed only after the cache and queued jobs are cleared.
                    Serilog.Log.Warning("Disconnecting datasource finished on path: {0}", Path);
                }
                else if (!value)
                {
                    Serilog.Log.Warning("Datasource still down at: {0}", Path);
                }

                // The field is assigned last, so a second false write skips the cleanup.
                _IsOnline = value;
            }
        }

        /// <summary>
        /// Chekcs and sets the current online state of this data source
        /// </summary>
        /// <returns>
        /// true if online; otherwise false
        /// </returns>
        public async Task<bool> CheckAsync()
        {
            // This probe uses ForceDispatchAsync too, so it can run while the source is offline.
            Serilog.Log.Debug("Checking datasource id: {0} on path: {1}", Id, Path);

            // Call into the worker thread to the the syswatch results
            var results = await WorkerService.ForceDispatchAsync(
                "check_syswatch", this);

            // Anything other than a boxed true, including a null reply, counts as
            // offline and sets the property.
            if (results != null && results.Value is bool && (bool)results.Value)
                IsOnline = true;
            else
                IsOnline = false;

            return _IsOnline;
        }
    }
}
