using System;

namespace TsmWebService.Common.Data.Tsm6
{
    /// <summary>
    /// One data source: an installed folder that sessions and workers are started against.
    /// </summary>
    public interface IApiDataSource : IDisposable
    {
        string Id { get; }
        string Path { get; }
        bool IsOnline { get; set; }
    }
}
