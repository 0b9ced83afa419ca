/*
 * Runs Tsm6 function calls on Worker objects started from a configured executable path, with each
 * thread getting its own Worker through DisposingThreadLocal and every call queued on a
 * StaScheduler built with the maximum worker count. ForceDispatchAsync turns the caller's session,
 * data source or WorkerState into a state array, puts it before the flattened arguments, then
 * reroutes some function names and converts their results. _DispatchAsync makes up to three
 * attempts per call and resets the thread's worker on errors that point to a broken COM object. A
 * timer disposes workers flagged as hung every CleanupInterval, and Dispose stops the timer and
 * releases all workers.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using TsmWebService.API;
using TsmWebService.API.Tsm6;
using TsmWebService.Authentication;
using TsmWebService.Common.Data;
using TsmWebService.Common.Data.Tsm6;
using TsmWebService.Common.Data.Extensions;
using Com;
using System.IO;
using Microsoft.Win32;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using static TsmWebService.Util;

namespace TsmWebService.DAL.Tsm6
{
    public class WorkerService : IApiDispatch, IDisposable
    {
        private bool _disposed = false;

        private System.Threading.Timer _timer;

        /// <summary>
        /// Read only when the constructor starts the timer, so changing it afterwards does not
        /// change the cleanup period.
        /// </summary>
        public TimeSpan CleanupInterval = TimeSpan.FromSeconds(10);

        public TimeSpan WorkerTimeout = TimeSpan.FromSeconds(30);

        public int MaxWorkers { get; private set; }

        private IConfiguration _config;

        private Serilog.ILogger _logger;

        /// <summary>
        /// Supplies the current thread's Worker through Value, created by the factory set up in the
        /// constructor, and exposes every worker created so far through Values, which the timer
        /// uses.
        /// </summary>
        private DisposingThreadLocal<Worker> _worker;

        private StaScheduler _scheduler;

        private string _workerPath;

        /// <summary>
        /// Path and Max come from the given configuration. A missing Path falls back to
        /// tsmworker.exe relative to the current directory; any failure to resolve an existing file
        /// is logged as fatal and rethrown, so the service cannot be constructed.
        /// </summary>
        public WorkerService(IConfiguration config)
        {
            _logger = Serilog.Log.Logger;

            _config = config;

            _workerPath = _config.GetSection("Path").Value;

            string maxSetting;

            int max;

            try
            {
                _workerPath = _workerPath ?? "tsmworker.exe";

                FileInfo fileInfo = new FileInfo(_workerPath);

                if (!fileInfo.Exists)
                    throw new FileNotFoundException();

                _workerPath = fileInfo.FullName;
            }
            catch
            {
                _logger.Fatal("Worker exe not found at: {0}", _workerPath);

                throw;
            }

            _logger.Debug("Configured Worker exe path to: {0}", _workerPath);

            maxSetting = _config.GetSection("Max").Value;

            // A missing, non-numeric or zero Max uses twice the processor count, e.g. 16 on an
            // 8-core machine; a negative value is passed on as is.
            if(!int.TryParse(maxSetting, out max) || max == 0)
                max = Environment.ProcessorCount * 2;

            _logger.Debug("Configured Max Workers to: {0}", max);

            // The factory reads the resolved full path, so new workers do not depend on later
            // changes to the current directory.
            _worker = new DisposingThreadLocal<Worker>(() => new Worker(_workerPath));

            _scheduler = new StaScheduler(max);

            // The first tick and each later one come CleanupInterval apart, ten seconds by
            // default, on a thread-pool thread.
            _timer = new System.Threading.Timer(new TimerCallback(Cleanup), null, this.CleanupInterval, this.CleanupInterval);
             
        }

        /// <summary>
        /// Runs only when Dispose was never called; passing false disposes the workers and stops
        /// the timer but does not dispose the timer, the thread-local or the scheduler.
        /// </summary>
        ~WorkerService()
        {
            Dispose(false);
        }


        /// <summary>
        /// SuppressFinalize comes first so the finalizer cannot run again once disposal has begun.
        /// </summary>
        public void Dispose() {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// The _disposed flag makes repeat calls do nothing; the timer is stopped before the
        /// workers are disposed so no new cleanup tick starts during disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if(_disposed)
                return;

            _disposed = true;

            this._timer?.Change(Timeout.Infinite, Timeout.Infinite);

            this._worker.Values.ToList().ForEach(w => {
                if(w != null) {
                    w.Dispose();

                    w = null;
                }
            });

            if(disposing) {
                this._timer?.Dispose();

                this._worker.Dispose();

                this._scheduler.Dispose();
            }

            this._timer = null;
        }

        /// <summary>
        /// Disposes every worker created so far while the timer and scheduler keep running.
        /// </summary>
        public void Clear()
        {
            this._worker.Values.ToList().ForEach(w => {
                w.Dispose();
            });
        }

        /// <summary>
        /// Timer callback: skips empty slots and workers that are not hung, and disposes only those
        /// whose Hung flag is set, logging how long the call has run against its timeout.
        /// </summary>
        public void Cleanup(object state) {

            Serilog.Log.Logger.Debug("COM worker object cleanup starting");  

            foreach(Worker w in this._worker.Values) {
  
                if(w == null)
                    continue;

                if(!w.Hung)
                    continue;

                Serilog.Log.Debug("Disposing worker; call duration {0}, greater than {1}", w.CallDuration, w.CallTimeout);

                w.Dispose();
            }

            Serilog.Log.Logger.Debug("COM worker object cleanup finished");
        }

        /// <summary>
        /// Blocks the calling thread on the async version; because .Result is used, any exception
        /// arrives wrapped in an AggregateException.
        /// </summary>
        public IApiResult ForceDispatch(string functionName, params object[] args) {
            return this.ForceDispatchAsync(functionName, args).Result;
        }

        /// <summary>
        /// arguments[0] must be an IApiSession, IApiDataSource or WorkerState; ProcessArgs replaces
        /// it with the state array and flattens the rest, so args[0] is the state and the call's
        /// own values follow it.
        /// </summary>
        public async Task<IApiResult> ForceDispatchAsync(String functionName, params object[] arguments) {

            object[] args = this.ProcessArgs(arguments);

            IApiResult result = new ApiResult();

            string query;

            bool debug;

            // SELECT text sent to tsm_query is rerouted by its third argument: none or false asks
            // for a count, a string picks the result format, and true asks for XML. Non-SELECT
            // text skips this block, and since the switch has no tsm_query case it goes to the
            // session in the default branch.
            if(functionName.Equals("tsm_query", StringComparison.OrdinalIgnoreCase) && args.Count() >= 2 &&
            TryCast<string>(args[1], out query) && query.Trim().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            {

                // With no third argument, or a false one, only the state and the SQL text are
                // passed on, and tsm_query_count is called instead.
                if( args.Count() < 3 || (args.Count() >= 3 && TryCastValue<bool>(args[2], out debug) && debug == false) ) {

                    args = args.Take(2).ToArray();

                    return await this._DispatchAsync("tsm_query_count", args);

                } else {
                
                    string returnType;

                    // A string third argument is matched by prefix ignoring case: ARRAY gives a
                    // converted array, JSON goes to tsm_query unchanged, XML goes to tsm_query and
                    // is converted, and any other string is handled like ARRAY. Arguments after
                    // the third are dropped.
                    if(TryCast<string>(args[2], out returnType)) {

                        args = args.Take(3).ToArray();

                        if(returnType.StartsWith("ARRAY", StringComparison.OrdinalIgnoreCase)) {

                            result = await this._DispatchAsync("tsm_query_array", args);

                            API.Tsm6.Common.ComArrayToJson(result, null, true);

                            return result;

                        } else if(returnType.StartsWith("JSON", StringComparison.OrdinalIgnoreCase)) {

                            result = await this._DispatchAsync("tsm_query", args);

                            return result;

                        } else if(returnType.StartsWith("XML", StringComparison.OrdinalIgnoreCase)) {

                            result = await this._DispatchAsync("tsm_query", args);

                            API.Tsm6.Common.XmlToJson(result, null, true);

                            return result;

                        } else {
                            result = await this._DispatchAsync("tsm_query_array", args);

                            API.Tsm6.Common.ComArrayToJson(result, null, true);

                            return result;
                        }
                    } else if(args[2] as bool? == true) {
                        args = args.Take(3).ToArray();

                        args[2] = "XML";

                        return await this._DispatchAsync("tsm_query", args);
                    } else {
                        throw new NotImplementedException();
                    }
                }
            }

            switch(functionName) {

                // The worker's reply becomes a flag: an integer of zero or more counts as a good
                // login, and a null, non-integer or negative value as a failed one; e.g. 12 gives
                // true and -1 gives false.
                case "check_login":
                
                    result = await this._DispatchAsync(functionName, args);

                    if(result.HasValue && TryCastValue<int>(result.Value, out int employeeId) && employeeId >= 0)
                        result.Value = true;
                    else
                        result.Value = false;

                    return result;

                // Returns a file's bytes as Base64 text. args[0] is the state array, which gives
                // the folder through its path entry, and args[1] is the file name within that
                // folder.
                case "tsm_xfer_file":

                    try
                    {
                        string fileName;

                        if (!TryCast<string>(args[1], out fileName))
                        {
                            result.IsInputError = true;

                            result.Message = "No path provided";

                            return result;
                        }

                        // The state array holds names in row 0 and values in row 1 and is searched
                        // column by column for path, ignoring case; with no path entry the folder
                        // stays empty, which IsWithinFolder treats as the current directory.
                        object[,] objectArray = args[0] as object[,];

                        string filePath = String.Empty;

                        for (int i = objectArray.GetLowerBound(1); i <= objectArray.GetUpperBound(1); i++)
                        {
                            var key = objectArray[0, i] as string;

                            if (string.IsNullOrWhiteSpace(key))
                                continue;

                            if(string.Equals(key, "path", StringComparison.OrdinalIgnoreCase))
                            {
                                filePath = objectArray[1, i] as string;

                                break;
                            }
                        }

                        string path = Path.Combine(filePath, fileName);

                        // The combined path is tried first. The second test takes fileName on its
                        // own, which for a relative name resolves against the current directory,
                        // but it must still lie inside the folder. A rooted fileName makes
                        // Path.Combine return it unchanged, so both tests then check the same
                        // path.
                        if (IsWithinFolder(filePath, path) && File.Exists(path))
                        {
                            result.Value = Convert.ToBase64String(File.ReadAllBytes(path));
                        }
                        else if (IsWithinFolder(filePath, fileName) && File.Exists(fileName)) // worst guess
                        {

                            result.Value = Convert.ToBase64String(File.ReadAllBytes(fileName));
                        }
                        else
                        {
                            result.IsInputError = true;

                            result.Message = $"File '{fileName}' does not exist";
                        }

                    }
                    catch (Exception e)
                    {
                        // Any failure, including a missing state array, comes back wrapped in an
                        // ApiResult instead of being thrown.
                        result = new ApiResult(e, true);
                    }

                    return result;

                case "get_record":
                
                    result = await this._DispatchAsync(functionName, args);

                    API.Tsm6.Common.ComArrayToObject(result, null);

                    return result;

                // get_records is sent to the worker as tsm_query_array, and each row of the reply
                // is turned into an object.
                case "get_records":
                
                    result = await this._DispatchAsync("tsm_query_array", args);

                    API.Tsm6.Common.ComArrayToObjectArray(result, null);

                    return result;

                case "get_label_array":
                    // Every value after the state array is packed into one nested array, so state,
                    // a, b, c becomes state and [a, b, c], two arguments in all.
                    args = new object[] { args[0], args.Skip(1).ToArray() };

                    result = await this._DispatchAsync(functionName, args);

                    API.Tsm6.Common.ComArrayToObject(result, null);

                    return result;

                // These names go to the worker unchanged, and their results are returned without
                // conversion.
                case "v_find":
                case "tsm_toxmlds":
                case "check_syswatch":
                case "get_label":
                case "create_record":
                case "update_record":
                case "delete_record":

                    result = await this._DispatchAsync(functionName, args);

                    return result;

                case "isalive":

                    // isalive is sent with no arguments at all, not even the state array.
                    result = await this._DispatchAsync(functionName);

                    return result;

                default:
                    // Any other name goes to the session that was the first original argument,
                    // with the unprocessed remaining arguments; if that argument is not an
                    // IApiSession the as cast gives null and the call throws
                    // NullReferenceException.
                    return await (arguments[0] as IApiSession).ForceDispatchAsync(functionName, arguments.Skip(1).ToArray());
            }
        }

        public IApiResult Dispatch(string dispatchType, string functionName, params object[] args) {
            return this.DispatchAsync(dispatchType, functionName, args).Result;
        }

        /// <summary>
        /// Every dispatch type takes the same path through ForceDispatchAsync.
        /// </summary>
        public Task<IApiResult> DispatchAsync(string dispatchType, string functionName, params object[] args) {
            return this.ForceDispatchAsync(functionName, args);
        }

        /// <summary>
        /// Runs the call on _scheduler and makes up to three attempts. The finally block counts
        /// down on every pass, including those ended by continue, and a null reply counts as a
        /// failed attempt. Errors treated as final set retries to zero, which ends the loop with
        /// the error in the result. If every attempt fails, the last error or null value is
        /// returned, not thrown.
        /// </summary>
        private async Task<IApiResult> _DispatchAsync(string functionName, params object[] args)
        {
            var result = await Task<ApiResult>.Factory.StartNew(() => {

                ApiResult r = new ApiResult();

                int retries = 3;

                while(retries > 0) {
                    try
                    {

                        if(retries != 3)
                            this._logger.Debug("Retrying worker dispatch {0}, retries left {1}", functionName, retries);


                        // _worker.Value is read inside the scheduled task, so it is the worker of
                        // the scheduler thread, not of the caller.
                        r.Value = this._worker.Value.Dispatch(functionName, args);

                        if(r.Value != null)
                            break;

                        this._logger.Debug("Null return from {0}, retrying", functionName);
                    }
                    catch(System.ArgumentException e) when (e.HResult == -2147024809)
                    {
                        // This argument error is retried without resetting the worker, and its
                        // message is stored on the result.
                        r.Value = null;

                        r.Message = e.Message;

                        continue;
                    }
                    catch(System.NullReferenceException e)
                    {
                        // Null reference, invalid COM object, the filtered COM error, missing
                        // method and the filtered binder error all reset this thread's worker
                        // before the next attempt.
                        this._logger.Debug(e, "Recreating worker Object");

                        this._worker.Value.Reset();

                        continue;
                    }
                    catch(System.Runtime.InteropServices.InvalidComObjectException e)
                    {
                        this._logger.Debug(e, "Recreating worker Object");

                        this._worker.Value.Reset();

                        continue;
                    }
                    catch (System.Runtime.InteropServices.COMException e) when (e.HResult == -2147023174) {

                        this._logger.Debug(e, "Recreating worker Object");

                        this._worker.Value.Reset();

                        continue;
                    }
                    catch (System.Runtime.InteropServices.COMException e) when (e.ErrorCode == 0x0001) {

                        // This COM error code ends the loop at once; the result keeps whatever
                        // value and message it already had.
                        this._logger.Debug(e, "File not found");

                        retries = 0;

                        continue;
                    }
                    catch(MissingMethodException e)
                    {
                        this._logger.Debug(e, "Recreating worker Object");

                        this._worker.Value.Reset();

                        continue;
                    }
                    catch(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException e) when(e.HResult == -2146232828)
                    {
                        this._logger.Debug(e, "Recreating worker Object");

                        this._worker.Value.Reset();

                        continue;
                    }
                    catch(System.Reflection.TargetInvocationException e) when (e.InnerException.HResult >= 0x708 && e.InnerException.HResult < 0x76c)
                    {
                        // Inner error codes in this range are logged as SQL errors and the code in
                        // the next filter as a user error; both end the loop with the error
                        // result. A missing InnerException makes the filter throw, which C# treats
                        // as no match.
                        this._logger.Warning("SQL Exception: {0}\n{1}\n{2}", e.InnerException.Message, functionName, args);

                        r = new ApiResult(e, true);

                        retries = 0;

                        continue;
                    }
                    catch(System.Reflection.TargetInvocationException e) when (e.InnerException.HResult == 0x803) {

                        this._logger.Warning("User Exception: {0}\n{1}\n{2}", e.InnerException.Message, functionName, args);

                        r = new ApiResult(e, true);

                        retries = 0;

                        continue;
                    }
                    catch (System.Exception e) {

                        // Any other exception is recorded and retried, so after three failures the
                        // last exception is returned in the result.
                        this._logger.Debug(e, "Unhandled Exception, retrying");

                        r = new ApiResult(e, true);

                        continue;
                    }
                    finally
                    {
                        retries--;
                    }
                }

                return r;
            }, CancellationToken.None, TaskCreationOptions.None, this._scheduler)
            .ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Resolves both paths to full form, removing .. segments, and checks that the path starts
        /// with the folder plus a trailing separator, ignoring case. The separator keeps a sibling
        /// such as data2 from matching the folder data. An empty folder means the current
        /// directory, and the folder itself does not count as inside.
        /// </summary>
        internal static bool IsWithinFolder(string baseFolder, string path) {

            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);

            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first argument decides the state: a session or a data source builds a new
        /// WorkerState and a WorkerState is used as given; anything else, or no arguments at all,
        /// throws ArgumentException.
        /// </summary>
        private object[,] GetWorkerState(params object[] args) {

            if(args == null || args.Length == 0)
                throw new ArgumentException();

            if (Util.TryCast(args[0], out IApiSession session)) {
                return new WorkerState(session).ToArray();
            } else if(TryCast(args[0], out IApiDataSource source)) {
                return new WorkerState(source).ToArray();
            } else if(TryCast(args[0], out WorkerState workerState)) {
                return workerState.ToArray();
            } else {
                throw new System.ArgumentException();
            }
        }

        /// <summary>
        /// Gives the state array followed by the remaining arguments after Util.Flatten, e.g. a
        /// session and SQL text become the state array and the SQL text.
        /// </summary>
        private object[] ProcessArgs(params object[] args) {

            object[] workerState = { this.GetWorkerState(args) };

            var objectArgs = Util.Flatten(args.Skip(1));

            return workerState.Concat(objectArgs).ToArray();
        }
    }
}
