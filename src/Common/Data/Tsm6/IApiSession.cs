/*
 * A session is an IApiDispatch tied to one data source, disposable, with a Guid, idle and call
 * timeouts, its login parameters, online state, two LoginAsync overloads and Used.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TsmWebService.Common.Data.Tsm6
{
    /// <summary>
    /// A logged-in session on one data source.
    /// </summary>
    public interface IApiSession : IApiDispatch, IDisposable
    {
        Guid Guid { get; }
        IApiDataSource DataSource { get; }
        TimeSpan IdleTimeout { get; }
        TimeSpan CallTimeout { get; }
        IList<object> LoginParameters { get; }
        bool IsOnline { get; }

        Task<IApiResult> LoginAsync();
        Task<IApiResult> LoginAsync(params object[] args);
        void Used();
    }
}
