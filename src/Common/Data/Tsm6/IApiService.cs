using System;

namespace TsmWebService.Common.Data.Tsm6
{
    /// <summary>
    /// The registry of data sources and the sessions opened against them.
    /// </summary>
    public interface IApiService : IDisposable
    {
    }
}
