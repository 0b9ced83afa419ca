/*
 * Defines the common shape of an API session: its identity, owning data source, timeouts and
 * stored login parameters. Concrete subclasses supply login, forced dispatch, usage marking and
 * disposal. Every dispatch entry point here funnels into ForceDispatchAsync, so dispatchType has
 * no effect unless a subclass overrides DispatchAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TsmWebService.Common.Data.Tsm6;

namespace TsmWebService.DAL.Tsm6
{
    public abstract class ApiSessionBase : IApiSession, IApiDispatch, IDisposable
    {
        protected bool _disposed;

        public string Id { get; protected set; }
        public Guid Guid { get; protected set; }

        public IApiDataSource DataSource { get; protected set; }

        public TimeSpan IdleTimeout { get; protected set; }
        public TimeSpan CallTimeout { get; protected set; }

        public IList<object> LoginParameters { get; protected set; }
        public virtual bool IsOnline => DataSource.IsOnline;

        public abstract Task<IApiResult> LoginAsync(params object[] args);

        /// <summary>
        /// Replays the stored LoginParameters, which must already be set.
        /// </summary>
        public virtual Task<IApiResult> LoginAsync()
        {
            return LoginAsync(LoginParameters.ToArray());
        }

        public virtual IApiResult Dispatch(string dispatchType, string functionName, params object[] args)
        {
            // Blocks on the async call through Result, so a failure surfaces wrapped in an
            // AggregateException.
            return DispatchAsync(dispatchType, functionName, args).Result;
        }

        public virtual IApiResult ForceDispatch(string functionName, params object[] args)
        {
            return ForceDispatchAsync(functionName, args).Result;
        }

        public virtual Task<IApiResult> DispatchAsync(string dispatchType, string functionName, params object[] args)
        {
            return ForceDispatchAsync(functionName, args);
        }

        public abstract Task<IApiResult> ForceDispatchAsync(string functionName, params object[] args);

        public abstract void Used();

        public abstract void Dispose();
    }
}
