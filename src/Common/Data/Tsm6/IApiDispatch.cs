using System.Threading.Tasks;

namespace TsmWebService.Common.Data.Tsm6
{
    /// <summary>
    /// Something that dispatches a named function with positional arguments to an automation
    /// server.
    /// </summary>
    public interface IApiDispatch
    {
        Task<IApiResult> DispatchAsync(string dispatchType, string functionName, params object[] args);
        Task<IApiResult> ForceDispatchAsync(string functionName, params object[] args);
    }
}
