/*
 * Keeps one process-wide registry of data sources and API sessions, and builds it from
 * configuration. The constructor reads the call and idle timeouts and registers the sources listed
 * under Allowed. It then scans every directory under the Auto paths for a TSM subfolder holding
 * TSM.EXE, and last picks a default source id. Sessions are created against a source and stored by
 * Guid. A timer removes sessions that are expired or hung and then checks each source. Lookups by
 * id fall back first to an on-demand auto-source probe and then to the default source.
 */
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TsmWebService.Common.Data.Tsm6;

namespace TsmWebService.DAL.Tsm6
{
    public class ApiService : ApiServiceBase
    {
        /// <summary>
        /// Holds the first instance constructed; constructing a second one throws, so only one
        /// ApiService can exist in the process.
        /// </summary>
        private static ApiService single;

        /// <summary>
        /// Live sessions keyed by their Guid; the cleanup timer thread and request callers both
        /// read and remove entries here.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ApiSession> _sessions = new ConcurrentDictionary<Guid, ApiSession>();
        /// <summary>
        /// Sources keyed by lower-cased id. TryAdd keeps whichever source registered an id first,
        /// so an Allowed entry wins over an auto-discovered folder of the same name.
        /// </summary>
        private readonly ConcurrentDictionary<string, ApiDataSource> _dataSources = new ConcurrentDictionary<string, ApiDataSource>();
        /// <summary>
        /// Full paths of the Auto directories that existed at startup; both the startup scan and
        /// TryGetAutoSource read them.
        /// </summary>
        private readonly ICollection<string> _autoSourcePaths = new List<string>();

        private readonly IConfiguration _config;
        private readonly ILogger _logger;
        private readonly WorkerService _workerService;
        private Timer _timer;
        /// <summary>
        /// Lower-cased id of the source used when a caller gives no path or an unknown id; it is
        /// empty when no source was registered.
        /// </summary>
        private readonly string _defaultDataSourceId;

        public TimeSpan IdleTimeout { get; protected set; }
        public TimeSpan CallTimeout { get; protected set; }
        public TimeSpan CleanupInterval;

        public ApiService(IConfiguration config, WorkerService workerService)
        {
            if (single != null)
                throw new Exception();
            single = this;
            _workerService = workerService;

            _logger = Serilog.Log.Logger;

            CleanupInterval = TimeSpan.FromSeconds(10);
            // The timer starts before configuration is validated; it first fires after
            // CleanupInterval and repeats at that interval.
            _timer = new Timer(Cleanup, this, CleanupInterval, CleanupInterval);

            _config = config;
            if (_config == null)
                throw new ArgumentNullException("config", "Configuration invalid or not found");

            // These defaults apply unless a Timeouts child keyed Call or Idle (any case) holds a
            // number, read as seconds. For example, Call = 45 gives a 45 second call timeout.
            // Values that are not numbers and other keys are ignored.
            IdleTimeout = TimeSpan.FromHours(4);
            CallTimeout = TimeSpan.FromSeconds(30);
            var timeouts = _config.GetSection("Timeouts").GetChildren();
            foreach (var timeout in timeouts)
            {
                double seconds;
                if (double.TryParse(timeout.Value?.ToString(), out seconds))
                {
                    switch (timeout.Key.ToUpperInvariant())
                    {
                        case "CALL":
                            CallTimeout = TimeSpan.FromSeconds(seconds);
                            Log.Logger.Debug("Call timeout set to {0}", CallTimeout);
                            break;

                        case "IDLE":
                            IdleTimeout = TimeSpan.FromSeconds(seconds);
                            Log.Logger.Debug("Idle timeout set to {0}", IdleTimeout);
                            break;
                    }
                }
            }
            var allowedSources = _config.GetSection("Allowed").GetChildren();
            foreach (var allowed in allowedSources)
            {
                // The key of each Allowed child becomes the source id and its Path value becomes
                // the folder. Both are lower-cased so that later lookups can lower-case caller
                // input and still match.
                var id = allowed.Key.ToLower();
                var path = allowed.GetSection("Path").Value;
                if (!string.IsNullOrWhiteSpace(path))
                    path = path.Trim().ToLower();
                try
                {
                    // If a source's construction throws, the error is logged and that entry is
                    // skipped, so one bad entry does not abort startup.
                    var source = new ApiDataSource(id, path, this, workerService);
                    if (_dataSources.TryAdd(source.Id, source))
                        Log.Logger.Debug("Added allowed datasource: {0}, on path: {1}", source.Id, source.Path);
                    else
                        Log.Logger.Debug("Failed to add allowed datasource: {0}, on path: {1}", source.Id, source.Path);
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Failed to add allowed datasource: {0}, on path: {1}, with exception: {2}", id, path, ex);
                }
            }
            var paths = _config.GetSection("Auto").GetChildren();
            foreach (var autoPath in paths)
            {
                // Only Auto entries that name an existing directory are kept, and each is stored
                // as a full path.
                if (Directory.Exists(autoPath.Value))
                {
                    _autoSourcePaths.Add(Path.GetFullPath(autoPath.Value));
                    Log.Logger.Debug("Added automatic datasource path: {0}", autoPath.Value);
                }
            }
            foreach (var autoPath in _autoSourcePaths)
            {
                foreach (var dirName in Directory.GetDirectories(autoPath))
                {
                    // The folder name becomes the id. For example, a folder Site1 containing
                    // TSM/TSM.EXE registers id site1 with the TSM subfolder as its path.
                    var id = Path.GetFileName(dirName).Trim().ToLowerInvariant();
                    Log.Logger.Debug("Looking for datasource in {0}", dirName);
                    var path = Path.Combine(dirName, "TSM");
                    var exe = Path.Combine(path, "TSM.EXE");
                    if (Directory.Exists(path) && File.Exists(exe))
                    {
                        try
                        {
                            var source = new ApiDataSource(id, path, this, _workerService);
                            if (_dataSources.TryAdd(source.Id, source))
                                Log.Logger.Debug("Added automatic datasource: {0}, on path: {1}", source.Id, source.Path);
                            else
                            {
                                // This is reached when an Allowed entry or an earlier scanned
                                // folder already holds this id.
                                Log.Logger.Error("Failed to add automatic datasource: {0}, on path: {1}", source.Id, source.Path);
                                source = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Logger.Error("Failed to add automatic datasource: {0}, on path: {1}, with exception: {2}", id, path, ex);
                        }
                    }
                    else
                        Log.Logger.Debug("Adding automatic datasource; file {0} does not exist", exe);
                }
            }
            _defaultDataSourceId = _config.GetSection("Default").Value;
            // A missing or unregistered Default falls back to whichever source the dictionary
            // enumerates first. That source is not necessarily the first one configured.
            if ((_defaultDataSourceId == null) || (!_dataSources.ContainsKey(_defaultDataSourceId.ToLower())))
            {
                if (_dataSources.Count > 0)
                    _defaultDataSourceId = _dataSources.FirstOrDefault().Key;
                else
                {
                    _defaultDataSourceId = "";
                    Log.Logger.Error("No Default Datasource");
                }
            }
            _defaultDataSourceId = _defaultDataSourceId.ToLower();
            if (_dataSources.ContainsKey(_defaultDataSourceId))
                Log.Logger.Debug("Set default datasource: {0}, on path: {1}", _dataSources[_defaultDataSourceId].Id, _dataSources[_defaultDataSourceId].Path);
        }

        /// <summary>
        /// Runs only if Dispose was never called; it stops and drops the timer but does not dispose
        /// sources or sessions.
        /// </summary>
        ~ApiService()
        {
            Dispose(false);
        }

        /** Standard IDisposable pattern **/

        public override void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            // The flag is set before any teardown, so repeated calls return at once.
            if (_disposed)
                return;
            _disposed = true;

            // The timer is stopped before sources and sessions are disposed, so no new Cleanup
            // pass starts on objects being torn down.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            if (disposing)
            {
                _timer.Dispose();

                foreach (var kvp in _dataSources)
                    kvp.Value?.Dispose();

                foreach (var kvp in _sessions)
                    kvp.Value?.Dispose();
            }
            _timer = null;
        }

        /** Standard IDisposable pattern **/

        public override bool TryGetSession(Guid guid, out IApiSession api)
        {
            ApiSession session;
            if (_sessions.TryGetValue(guid, out session))
            {
                api = session; return true;
            }
            api = null; return false;
        }

        /// <summary>
        /// An empty path resolves to the default source's path, or to the default id itself when
        /// that id is not registered. The path is then matched case-insensitively against each
        /// source's Path, and First throws InvalidOperationException when none matches.
        /// </summary>
        public override async Task<IApiSession> CreateSessionAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                path = _dataSources.TryGetValue(_defaultDataSourceId, out ApiDataSource defaultSource) ? defaultSource.Path : _defaultDataSourceId;
            path = path.Trim().ToLower();
            if (_dataSources.Count > 0)
            {
                foreach (var kvp in _dataSources)
                    Log.Debug("Checking key {0}, id {1}, path {2}", kvp.Key, kvp.Value.Id, kvp.Value.Path);
                var source = _dataSources.Where(d => string.Equals(d.Value.Path, path, StringComparison.OrdinalIgnoreCase)).First().Value;
                var newSession = await CreateSessionAsync(source);
                return newSession;
            }
            throw new InvalidOperationException("No datasources defined");
        }

        /// <summary>
        /// The session is locked and the removed entry is compared with the one fetched, so only
        /// the caller whose removal succeeds disposes the session.
        /// </summary>
        public override bool TryRemoveSession(Guid guid)
        {
            ApiSession session;
            if (_sessions.TryGetValue(guid, out session))
            {
                lock (session)
                {
                    ApiSession removed;
                    if ((_sessions.TryRemove(guid, out removed)) && (session == removed))
                    {
                        removed.Dispose();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Timer callback. It removes and disposes each session that reports Expired or Hung and
        /// logs which limit was passed. It then waits on each source's CheckAsync in turn, so one
        /// pass holds its timer thread until every check finishes.
        /// </summary>
        public void Cleanup(object _this)
        {
            Log.Logger.Debug("COM object cleanup starting");
            foreach (var kvp in _sessions)
            {
                if (kvp.Value != null)
                {
                    if (kvp.Value.Expired)
                        Log.Error("Session idle: {0}, greater than {1} ago", kvp.Value.IdleDuration, kvp.Value.IdleTimeout);
                    else if (kvp.Value.Hung)
                        Log.Error("Call duration: {0}, greater than {1}", kvp.Value.CallDuration, kvp.Value.CallTimeout);
                    else
                        continue;

                    ApiSession session;
                    // Another caller may already have removed this session; only a successful
                    // TryRemove leads to Dispose here.
                    if (_sessions.TryRemove(kvp.Key, out session))
                        session.Dispose();
                }
            }
            Log.Debug("COM object cleanup finished");
            Log.Debug("Checking Datasources");
            foreach (var kvp in _dataSources)
                kvp.Value.CheckAsync().Wait();
            Log.Debug("Checking Datasources Finished");
        }

        /// <summary>
        /// Paths are compared with exact string equality, unlike CreateSessionAsync, so the
        /// argument must match the lower-cased Path stored on the source.
        /// </summary>
        public override IEnumerable<Guid> SessionGuids(string path) { return _sessions.Where(a => a.Value.DataSource.Path == path).Select(a => a.Key); }

        public override IEnumerable<IApiSession> Sessions(string path) { return _sessions.Where(a => a.Value.DataSource.Path == path).Select(s => s.Value); }

        /// <summary>
        /// Only ApiDataSource instances are accepted, and any other IApiDataSource throws. If the
        /// new Guid is already present, the new session is disposed and the existing session with
        /// that Guid is returned instead.
        /// </summary>
        public override Task<IApiSession> CreateSessionAsync(IApiDataSource source)
        {
            if (!Util.TryCast(source, out ApiDataSource apiSource))
                throw new InvalidOperationException();
            var newSession = new ApiSession(apiSource);
            if (!_sessions.TryAdd(newSession.Guid, newSession))
            {
                newSession.Dispose();
                _sessions.TryGetValue(newSession.Guid, out newSession);
            }
            return Task.FromResult((IApiSession)newSession);
        }

        public override IEnumerable<IApiSession> Sessions(IApiDataSource source)
        {
            return _sessions.Where(a => a.Value.DataSource == source).Select(s => s.Value);
        }

        public override IEnumerable<Guid> SessionGuids(IApiDataSource source)
        {
            return _sessions.Where(a => a.Value.DataSource == source).Select(s => s.Key);
        }

        /// <summary>
        /// Resolution order is registered id, then an auto folder of that name, then the default
        /// source. The method returns false only when even the default is missing, so an unknown id
        /// usually yields the default source rather than false.
        /// </summary>
        public override bool TryGetSource(string sourceId, out IApiDataSource source)
        {
            // Lower-cased like the registered ids.
            if (_dataSources.TryGetValue(sourceId.ToLower(), out ApiDataSource dataSource))
            {
                source = dataSource;
                return true;
            }

            Log.Logger.Debug("Datasource: {0} not found in known dataSources", sourceId);

            if (TryGetAutoSource(sourceId, out IApiDataSource autoDataSource))
            {
                source = autoDataSource;
                return true;
            }
            if (_autoSourcePaths.Count == 0)
                Log.Logger.Debug("No auto dataSource paths were defined", sourceId);
            else
                Log.Logger.Debug("Datasource: {0} not found in auto dataSources", sourceId);

            if (_dataSources.TryGetValue(_defaultDataSourceId, out ApiDataSource defaultDataSource))
            {
                Log.Logger.Debug("Datasource: {0} mapped to default dataSource: {1}", sourceId, defaultDataSource);
                source = defaultDataSource;
                return true;
            }

            source = null;
            return false;
        }

        public override bool TryRemoveSource(string sourceId)
        {
            ApiDataSource dataSource;
            // Ids are stored lower-cased, so the argument is lower-cased before lookup. Removal
            // then follows the same lock-and-compare pattern as TryRemoveSession.
            sourceId = sourceId.ToLower();
            if (_dataSources.TryGetValue(sourceId, out dataSource))
            {
                lock (dataSource)
                {
                    ApiDataSource removed;
                    if ((_dataSources.TryRemove(sourceId, out removed)) && (dataSource == removed))
                    {
                        removed.Dispose();
                        return true;
                    }
                }
            }
            return false;
        }

        public override IEnumerable<IApiDataSource> Sources() { return _dataSources.Values.AsEnumerable<ApiDataSource>(); }

        public override IEnumerable<IApiDataSource> DataSources => _dataSources.Values;

        /// <summary>
        /// Probes each auto path for id/TSM/TSM.EXE and registers the first match under the
        /// trimmed, lower-cased id, stopping at the first successful add. A rejected add or a
        /// throwing constructor clears the result and the loop moves on to the next auto path.
        /// </summary>
        private bool TryGetAutoSource(string sourceId, out IApiDataSource source)
        {
            ApiDataSource addedSource = null;
            var trimmedSourceId = sourceId.Trim().ToLowerInvariant();
            foreach (var autoPath in _autoSourcePaths)
            {
                Log.Logger.Debug("Looking for datasource in {0}", autoPath);
                var tsmPath = Path.Combine(autoPath, trimmedSourceId, "TSM");
                var exe = Path.Combine(tsmPath, "TSM.EXE");
                // Only a folder directly inside the auto path, as the startup scan finds them.
                var inside = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(autoPath, trimmedSourceId))) == Path.TrimEndingDirectorySeparator(autoPath);
                // For example, an id of ../other resolves to a folder beside autoPath, and an id
                // of a/b nests two levels deep; both fail the inside test and are not registered.
                if (inside && Directory.Exists(tsmPath) && File.Exists(exe))
                {
                    try
                    {
                        addedSource = new ApiDataSource(trimmedSourceId, tsmPath, this, _workerService);
                        if (_dataSources.TryAdd(addedSource.Id, addedSource))
                        {
                            Log.Logger.Debug("Added automatic datasource: {0}, on path: {1}", addedSource.Id, addedSource.Path);
                            break;
                        }
                        else
                        {
                            Log.Logger.Error("Failed to add automatic datasource: {0}, on path: {1}", addedSource.Id, addedSource.Path);
                            addedSource = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.Error("Failed to add automatic datasource: {0}, on path: {1}, with exception: {2}", trimmedSourceId, tsmPath, ex);
                        addedSource = null;
                    }
                }
                else
                    Log.Logger.Debug("Adding automatic datasource; file {0} does not exist", exe);
            }
            if (addedSource != null)
            {
                source = addedSource;
                return true;
            }
            source = null;
            return false;
        }
    }
}
