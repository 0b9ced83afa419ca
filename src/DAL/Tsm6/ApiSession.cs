/*
 * Wraps one session with an out-of-process tsm.exe COM server whose global object lives in a
 * DisposingThreadLocal; its factory starts the server and its disposer kills the process and
 * releases the COM reference. DispatchAsync sends 'global' requests to that server through
 * _DispatchAsync, which queues each call onto a single StaScheduler, and routes everything else to
 * the XML dataset cache or the WorkerService. tsm_linkdoc first writes a base64 attachment into
 * the archive folder and then hands the saved path to the server. Last-use and call-start
 * timestamps, swapped atomically, drive Expired and Hung.
 */
using Com;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using TsmWebService.Common.Data.Tsm6;

namespace TsmWebService.DAL.Tsm6
{
    public class ApiSession : ApiSessionBase
    {
        /// <summary>
        /// Last-use and call-start times are stored as DateTime.ToBinary longs so Interlocked can
        /// read and swap them atomically from the scheduler thread and from any caller.
        /// </summary>
        private long _lastUsed;
        private long _callStart = DateTime.MaxValue.ToBinary();
        /// <summary>
        /// Kept so LoginResult can return the outcome of tsm_init_ss; null until LoginAsync runs.
        /// </summary>
        private Task<IApiResult> _loginTask;

        /// <summary>
        /// Process id reported by the COM server when the global is created; used in log lines and
        /// by the disposer to kill the process, which then resets it to 0.
        /// </summary>
        int pid;

        private DisposingThreadLocal<dynamic> _tsmGlobal { get; set; }
        private Type _tsmGlobalType { get; set; }
        private StaScheduler _scheduler { get; set; }

        public ApiService ApiService { get; private set; }
        public WorkerService WorkerService { get; private set; }
        public IApiResult LoginResult
        {
            get
            {
                // Blocks until the login dispatch completes if it is still pending; throws
                // InvalidOperationException when LoginAsync has not been called.
                if (_loginTask != null) return _loginTask.Result;
                else throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Idle time counts from the last Used call, which runs in the constructor and when the
        /// global is created; _DispatchAsync does not call it, so callers must call Used to keep an
        /// active session from expiring.
        /// </summary>
        public bool Expired { get { return IdleDuration > IdleTimeout; } }
        /// <summary>
        /// Before the first call and after EndCall the start time is DateTime.MaxValue, so the
        /// duration is negative and an idle session never counts as hung.
        /// </summary>
        public bool Hung { get { return CallDuration > CallTimeout; } }

        public ApiSession(ApiDataSource source)
        {
            DataSource = source;
            ApiService = source.ApiService;
            WorkerService = source.WorkerService;
            IdleTimeout = source.IdleTimeout;
            CallTimeout = source.CallTimeout;
            LoginParameters = new List<object>();
            Guid = Guid.NewGuid();
            // Created with a count of 1; _DispatchAsync queues every global call onto this
            // scheduler.
            _scheduler = new StaScheduler(1);
            _tsmGlobal = new DisposingThreadLocal<dynamic>(() =>
            {
                // The factory starts tsm.exe from the data source folder as an automation server
                // and blocks on the result to obtain its global object.
                dynamic global = Com.GetObjectFromExeServerAsync(Path.Combine(DataSource.Path, "tsm.exe"), "global", "/automation -Embedding").Result;
                if (global != null)
                {
                    try
                    {
                        Used();
                        // This first dispatch also tests the new object: if reading the process id
                        // throws, control goes to the catch below and null is returned.
                        pid = global.tsm_vfpfunc("_VFP.ProcessID");
                        Log.Debug("Global created with PID {0}, from thread: {1}", pid, Thread.CurrentThread.ManagedThreadId);
                        // Cached so _DispatchAsync can call any server function by name through
                        // InvokeMember.
                        _tsmGlobalType = global.GetType();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Exception on initial Global dispatch. Disposing Global and returning null");
                        // Releases the server object after a failed first dispatch; the thread-local
                        // stays for later calls.
                        try
                        {
                            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(global);
                        }
                        catch { }
                        try
                        {
                            global = null;
                        }
                        catch { }
                    }
                }
                else
                {
                    Log.Error("Null global created");
                }
                // May be null when creation or the first dispatch failed; _DispatchAsync then
                // throws on tsm_clearlasterror and returns an error result.
                return global;
            }, (obj, disposing) =>
            {
                // The disposer kills the server process first, by the pid recorded at creation,
                // and only then releases the COM reference; an already-exited process is not
                // killed, and failures are logged rather than thrown.
                Log.Debug("Disposing Global {0}", pid);
                if (pid != 0)
                {
                    try
                    {
                        using var proc = Process.GetProcessById(pid);
                        if (!proc.HasExited)
                        {
                            Log.Debug("Terminating Process {0}", pid);
                            proc.Kill();
                        }
                        else
                        {
                            Log.Debug("Process {0} has already exited", pid);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e, "Exception terminating process {0}", pid);
                    }
                }
                pid = 0;
                try
                {
                    if (obj != null)
                    {
                        // Disconnect the COM server (even if multiple instances use this
                        // particular proxy). If this isn't here then we can get memory
                        // leaks like in SERVICE-1178
                        //
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
                    }
                }
                catch (Exception e)
                {
                    if (e.HResult != -2147023174) //COM+ is shutting down -- we _can't_ do anything so just swallow this exception since it just adds to the noise
                    {
                        Log.Warning(e, "Exception Disposing global");
                    }
                }
                try
                {
                    obj = null;
                }
                catch { }
            }, true);
            // Starts the idle clock at construction, so a session that never dispatches expires
            // after IdleTimeout.
            Used();
        }

        ~ApiSession()
        {
            // The finalizer path only marks the session disposed; the thread-local global and the
            // scheduler are released only by an explicit Dispose.
            Dispose(false);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops.
            if (_disposed)
                return;
            _disposed = true;

            if (disposing)
            {
                _tsmGlobal?.Dispose();
                _scheduler.Dispose();
            }

            GC.SuppressFinalize(this);
        }

        public override void Used()
        {
            Interlocked.Exchange(ref _lastUsed, DateTime.Now.ToBinary());
        }

        public void StartCall()
        {
            Interlocked.Exchange(ref _callStart, DateTime.Now.ToBinary());
        }

        public TimeSpan EndCall()
        {
            // Swaps MaxValue back in atomically and returns how long the finished call took, so
            // Hung turns false as soon as the call ends.
            return (DateTime.Now - DateTime.FromBinary(Interlocked.Exchange(ref _callStart, DateTime.MaxValue.ToBinary())));
        }

        public TimeSpan CallDuration
        {
            get
            {
                return DateTime.Now - DateTime.FromBinary(Interlocked.Read(ref _callStart));
            }
        }

        public TimeSpan IdleDuration
        {
            get
            {
                return DateTime.Now - DateTime.FromBinary(Interlocked.Read(ref _lastUsed));
            }
        }

        public override Task<IApiResult> DispatchAsync(string dispatchType, string functionName, params object[] args)
        {
            // Only dispatchType 'global' (any case) reaches the local COM server; all other types
            // are routed by function name, compared case-sensitively.
            if (string.Equals(dispatchType, "global", StringComparison.OrdinalIgnoreCase))
            {
                return ForceDispatchAsync(functionName, args);
            }
            else
            {
                switch (functionName)
                {
                    case "tsm_toxmlds":
                        // tsm_toxmlds results come from the data source's XmldsCache, which is
                        // given the flattened arguments.
                        return ((ApiDataSource)DataSource).XmldsCache.Get(args.Flatten().ToArray());
                    case "worker":
                        {
                            return WorkerService.ForceDispatchAsync(functionName, this, args);
                        }
                    default:
                        {
                            // Any other function goes to the worker service with an empty dispatch
                            // type, passing this session along.
                            return WorkerService.DispatchAsync(string.Empty, functionName, this, args);
                        }
                }
            }
        }

        public override async Task<IApiResult> ForceDispatchAsync(string functionName, params object[] args)
        {
            object[] linkArgs = null;
            // tsm_linkdoc expects args[0] to be an object[] whose first element is a List<object>
            // of service card id, base64 content and file name; the attachment is saved to disk
            // before the server is called.
            if (functionName.Equals("tsm_linkdoc", StringComparison.OrdinalIgnoreCase))
            {
                linkArgs = (object[])args[0];
                var linkArgList = (List<object>)linkArgs[0];
                int servcardid = Convert.ToInt32(linkArgList[0]);
                string content = Convert.ToString(linkArgList[1]);
                string filename = Convert.ToString(linkArgList[2]);
                // The archive root comes from the worker's ArchiveDirectory setting; a blank value
                // falls back to the data source folder, and a relative value such as 'Archive' is
                // resolved under that folder.
                IApiResult res = await DispatchAsync("worker", "v_find", new object[] { "ArchiveDirectory" });
                string path = Convert.ToString(res.Value);
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = new Uri(DataSource.Path).LocalPath;
                }
                else if (!Path.IsPathRooted(path))
                {
                    path = Path.Combine(new Uri(DataSource.Path).LocalPath, path);
                }

                // If the resolved folder does not exist, DataSource.Path is used as it stands, not
                // its LocalPath.
                if (!Directory.Exists(path)) path = DataSource.Path;

                // Id 0 stores mail attachments; otherwise each card gets its own folder, e.g. id
                // 42 gives TSMArchive\J_42.
                if (servcardid == 0)
                {
                    path = Path.Combine(path, "MailAttachments");
                }
                else
                {
                    path = Path.Combine(path, "TSMArchive", "J_" + Convert.ToString(servcardid));
                }
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                var filePath = Path.Combine(path, filename);
                // The file name is checked after combining, so a name that climbs out of the
                // folder is rejected before any file is created.
                if (!WorkerService.IsWithinFolder(path, filePath))
                {
                    throw new ArgumentException("Attachment file name must stay inside the archive folder", "filename");
                }
                int i = 1;
                FileStream fs = null;
                // CreateNew fails when the name is taken, so the loop tries 'a.pdf', then 'a
                // (1).pdf', 'a (2).pdf' and so on; once the original and (1) through (998) have
                // all failed, the last exception is rethrown.
                while (fs == null && i < 1000)
                {
                    try
                    {
                        //create file, fail if it already exists
                        fs = new FileStream(filePath, FileMode.CreateNew);
                    }
                    catch (SecurityException e)
                    {
                        //Probably permissions problem - can't recover, rethrow
                        throw;
                    }
                    catch (Exception e)
                    {
                        //File system exception - (Probably File exists)
                        filePath = Path.Combine(path, Path.GetFileNameWithoutExtension(filename) + " (" + Convert.ToString(i) + ")" + Path.GetExtension(filename));
                        i++;
                        if (i == 1000) throw;
                        continue;
                    }
                }
                //Update actual attachment, decode base64 string
                byte[] bytes = new byte[0];
                try
                {
                    // A malformed base64 string is logged, the stream is closed and the
                    // FormatException is rethrown, so no link call is made.
                    bytes = Convert.FromBase64String(content);
                }
                catch (FormatException e)
                {
                    Log.Error("Invalid base64: {0}, {1}", e, content);
                    fs.Dispose();
                    throw;
                }
                // The write is awaited and the stream released before linking, so the server gets
                // the whole file; a failed write is thrown.
                try
                {
                    await fs.WriteAsync(bytes, 0, bytes.Length); //write to new file
                }
                finally
                {
                    fs.Dispose(); //release after completion
                }
                while (linkArgList.Count < 8) linkArgList.Add(false);
                // The list is padded with false to 8 entries; the content slot is cleared so only
                // the file path reaches the server, slot 2 gets the full local path of the saved
                // file, and slot 7 is set true.
                linkArgList[1] = null;
                linkArgList[2] = new Uri(filePath).LocalPath;
                linkArgList[7] = true;
                linkArgs[0] = linkArgList;

                // args still holds linkArgs, so the rewritten list is what _DispatchAsync sends.
                return await _DispatchAsync("tsm_linkdoc", args);
            }
            else
            {
                return await _DispatchAsync(functionName, args);
            }
        }

        private async Task<IApiResult> _DispatchAsync(string functionName, params object[] args)
        {
            // Arguments are passed through Flatten so InvokeMember receives a single object array.
            args = args.Flatten().ToArray();
            // The whole COM call runs on _scheduler, so _tsmGlobal.Value is read from the
            // scheduler's thread, not the caller's.
            IApiResult result = await Task<IApiResult>.Factory.StartNew(() =>
            {
                ApiResult res = new ApiResult();
                try
                {
                    Log.Debug("Global dispatch {0} on {1}:{2}", functionName, pid, Thread.CurrentThread.ManagedThreadId);
                    // StartCall comes before the global is fetched, so a server that stalls during
                    // creation also counts toward Hung; EndCall in finally clears the start time
                    // on every path.
                    StartCall();
                    var global = _tsmGlobal.Value;
                    // Clearing the last error first means the lasterror read after the call
                    // belongs to this call.
                    global.tsm_clearlasterror();
                    // Invoked by name with IgnoreCase, so function names need not match the
                    // server's case.
                    res.Value = _tsmGlobalType.InvokeMember(functionName, BindingFlags.IgnoreCase | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance, null, global, args);
                    res.Message = global.lasterror;
                }
                catch (ArgumentException e) when(e.HResult == -2147024809) //VFP DLL is out of date - doesn't implement new function
                {
                    res.Value = null;
                    try
                    {
                        //Protect against cases where the error message comes from a different place or in a different way than the expected case, 
                        //in which the following add'l operation might generate its own exception
                        res.Message = _tsmGlobal.Value.lasterror;
                    }
                    catch { res.Message = string.Empty; }
                }
                catch (Exception e)
                {
                    // Any other failure becomes an error result instead of faulting the task, and
                    // the warning logs the function name with pid and thread.
                    res = new ApiResult(e, true);
                    Log.Warning(e, "Unexpected exception from global {0}:{2} when calling: {1}", pid, functionName, Thread.CurrentThread.ManagedThreadId);
                }
                finally
                {
                    var dur = EndCall();
                    Log.Debug("Global dispatch {0} on {1}:{2} complete in {3} ms", functionName, pid, Thread.CurrentThread.ManagedThreadId, dur.TotalMilliseconds);
                }
                return res;
            }, CancellationToken.None, TaskCreationOptions.None, _scheduler);
            return result;
        }

        public override async Task<IApiResult> LoginAsync(params object[] args)
        {
            // The arguments are copied into LoginParameters before the dispatch, and the task is
            // stored before awaiting so LoginResult can observe a login still in progress.
            LoginParameters = new List<object>(args);
            _loginTask = ForceDispatchAsync("tsm_init_ss", LoginParameters.ToArray());
            var res = await _loginTask;
            return res;
        }
    }
}
