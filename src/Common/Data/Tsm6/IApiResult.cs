using System;

namespace TsmWebService.Common.Data.Tsm6
{
    /// <summary>
    /// Outcome of a dispatched call: its value, message and error state.
    /// </summary>
    public interface IApiResult
    {
        object Value { get; set; }
        bool HasValue { get; }
        Exception Exception { get; set; }
        bool HasException { get; }
        string Message { get; set; }
        bool HasMessage { get; }
        bool IsInputError { get; set; }
        bool IsInternalError { get; set; }
    }
}
