/*
 * Common base for API data sources: it holds the identity, path and timeout values that derived
 * classes set, and leaves disposal and the online flag to them, with _disposed available as their
 * disposal guard.
 */
using System;
using Serilog;
using TsmWebService.Common.Data.Tsm6;
using TsmWebService.Common.Data.Tsm6.Legacy;

namespace TsmWebService.DAL.Tsm6
{
    public abstract class ApiDataSourceBase : IApiDataSource
    {
        protected bool _disposed;

        public Guid Guid { get; protected set; }
        public string Path { get; protected set; }
        public string Id { get; protected set; }

        public TimeSpan IdleTimeout { get; protected set; }
        public TimeSpan CallTimeout { get; protected set; }

        public abstract void Dispose();
        public abstract bool IsOnline { get; set; }

        protected ApiDataSourceBase()
        {
        }
    }
}
