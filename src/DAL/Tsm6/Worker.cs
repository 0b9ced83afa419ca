/*
 * Wraps a COM automation server hosted in a separate process started from an executable path,
 * keeping its process id so the process can be killed, and timing each late-bound call so a caller
 * can tell when one has run too long. The constructor and Reset create the object and read its
 * PID; Dispatch invokes methods by name through reflection on the stored runtime type. Dispatch
 * brackets each call with StartCall and EndCall, which share _callStart with CallDuration and Hung
 * through Interlocked operations.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Serilog;

namespace TsmWebService.DAL.Tsm6
{
    public class Worker : IDisposable
    {
        private bool _disposed = false;
        private dynamic _worker = null;
        private Type _workerType = null;
        private string _exePath = null;

        /// <summary>
        /// Held as DateTime binary in a long so Interlocked can read and swap it atomically;
        /// DateTime.MaxValue marks that no call is running, which makes CallDuration negative and
        /// Hung false.
        /// </summary>
        private long _callStart = DateTime.MaxValue.ToBinary();

        public int Pid { get; private set; } = 0;


        public Worker(string exePath)
        {
            _exePath = exePath;
            _worker = Create(exePath);
        }

        ~Worker()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Both the finalizer and Dispose reach Destroy, so the worker process is killed even if
        /// Dispose is never called; the flag limits this to one pass until Reset clears it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_worker != null)
            {
                Log.Debug("Disposing worker PID {0}", Pid);
                Destroy();
            }
        }
        private void Destroy()
        {
            _workerType = null;
            // Pid is 0 when the PID was never read or Destroy already ran, so a repeated Destroy
            // skips the kill.
            if (Pid != 0)
            {
                Log.Warning("Terminating PID {0}", Pid);
                try
                {
                    using Process process = Process.GetProcessById(Pid);
                    process.Kill();
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Exception terminating process {0}", Pid);
                }
            }
            Pid = 0;
            try
            {
                if (_worker != null)
                {
                    Marshal.FinalReleaseComObject(_worker);
                }
            }
            catch (Exception e)
            {
                // Silently accept an "already released" exception.
                if (e.HResult != -2147023174)
                {
                    Log.Warning(e, "Exception Disposing worker");
                }
            }
            try
            {
                _worker = null;
            }
            catch
            {
            }

        }

        private object Create(string exePath = null, string Name = "worker")
        {
            // The PID comes from a script run inside the worker itself, and the runtime type is
            // kept for the reflection calls in Dispatch.
            dynamic worker = Com.GetObjectFromExeServerAsync(exePath ?? _exePath, "worker", "/automation -Embedding").Result;

            if (worker != null)
            {
                Pid = worker.executescript(new object[,] { }, @"RETURN _VFP.ProcessId");
                Log.Debug("Worker created with PID {0}", Pid);
                _workerType = worker?.GetType();
            }
            else
            {
                Log.Error("Null worker returned");
            }

            return worker;
        }

        public void Reset(string exePath = "")
        {
            // A null or whitespace path keeps the previous one, which Create then uses because it
            // is passed null.
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                _exePath = exePath;
            }
            Destroy();
            _worker = Create(null, "worker");
            _disposed = false;
        }

        public void StartCall()
        {
            Interlocked.Exchange(ref _callStart, DateTime.Now.ToBinary());
        }

        /// <summary>
        /// Restores the no-call marker; if no call was started, t0 is MaxValue and the result is
        /// negative.
        /// </summary>
        public TimeSpan EndCall()
        {
            var t1 = DateTime.Now;
            var t0 = DateTime.FromBinary(Interlocked.Exchange(ref _callStart, DateTime.MaxValue.ToBinary()));

            return t1 - t0;
        }

        public TimeSpan CallTimeout { get; private set; } = TimeSpan.FromSeconds(30);


        public TimeSpan CallDuration => DateTime.Now - (DateTime.FromBinary(Interlocked.Read(ref _callStart)));

        public bool Hung => CallDuration > CallTimeout;


        public static dynamic Dispatch(Worker worker, string functionName = "", dynamic[] args = null)
        {
            return worker.Dispatch(functionName, args);
        }

        public dynamic Dispatch(string functionName, params dynamic[] arguments)
        {
            dynamic result = null;
            try
            {
                Log.Debug("Dispatching {1} on worker {0}:{2}", Pid, functionName, Thread.CurrentThread.ManagedThreadId);
                StartCall();
                // IgnoreCase lets callers pass the method name in any case.
                result = _workerType.InvokeMember(functionName,
                    BindingFlags.IgnoreCase |
                    BindingFlags.Instance |
                    BindingFlags.Static |
                    BindingFlags.Public |

                    BindingFlags.InvokeMethod,
                    null,
                    _worker,
                    arguments
                    );

            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs even when the call throws, so _callStart always returns to the no-call
                // marker and Hung stops reporting true.
                EndCall();
            }


            return result;
        }


    }


}
