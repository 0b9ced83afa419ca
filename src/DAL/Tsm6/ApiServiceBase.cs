/*
 * Defines the session and data-source contract as abstract members, and builds synchronous
 * creation and Guid listing on top of them. The synchronous CreateSession overloads block on the
 * async ones. The SessionGuids overloads project the abstract Sessions results, so derived classes
 * only supply storage and lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TsmWebService.Common.Data.Tsm6;

namespace TsmWebService.DAL.Tsm6
{
    /// <summary>
    /// Contains TSM 6 Session(s) in a WebService;
    /// </summary>
    public abstract class ApiServiceBase : IApiService, IDisposable
    {
        /// <summary>
        /// Ensure only one call to Dispose is executed in Derived class.
        /// </summary>
        protected bool _disposed = false;

        /// <summary>
        /// Dispose of unmanaged resources for parent and derived class
        /// named ApiService.
        /// </summary>
        public abstract void Dispose();
        public abstract System.Threading.Tasks.Task<IApiSession> CreateSessionAsync(IApiDataSource source);
        public abstract System.Threading.Tasks.Task<IApiSession> CreateSessionAsync(String path);

        /// <summary>
        /// Blocks the calling thread until CreateSessionAsync finishes by reading Result; a failure
        /// surfaces wrapped in an AggregateException rather than as the original exception.
        /// </summary>
        public virtual IApiSession CreateSession(IApiDataSource source)
        {
            return this.CreateSessionAsync(source).Result;
        }

        public virtual IApiSession CreateSession(string path)
        {
            return this.CreateSessionAsync(path).Result;
        }

        public abstract bool TryGetSession(Guid sessionGuid, out IApiSession session);
        public abstract bool TryRemoveSession(Guid sessionGuid);
        public abstract IEnumerable<IApiSession> Sessions(IApiDataSource source);
        public abstract IEnumerable<IApiSession> Sessions(String path);
        /// <summary>
        /// Select is deferred, so the sessions are read when the returned sequence is iterated, not
        /// when this method returns.
        /// </summary>
        public virtual IEnumerable<Guid> SessionGuids(IApiDataSource source)
        {
            return Sessions(source).Select(s => s.Guid);
        }

        /// <summary>
        /// Forwards to Sessions(String path), so the string is treated as a path.
        /// </summary>
        public virtual IEnumerable<Guid> SessionGuids(String source)
        {
            return Sessions(source).Select(s => s.Guid);
        }

        public abstract bool TryGetSource(String sourceId, out IApiDataSource source);
        public abstract bool TryRemoveSource(String sourceId);
        public abstract IEnumerable<IApiDataSource> Sources();

        public abstract IEnumerable<IApiDataSource> DataSources { get; }
    }
}
