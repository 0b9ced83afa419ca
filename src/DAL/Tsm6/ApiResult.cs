using System;
using TsmWebService.Common.Data.Tsm6;

namespace TsmWebService.DAL.Tsm6
{
    /// <summary>
    /// Hold result of calling Dispatch functions within ApiSession.
    /// </summary>
    public class ApiResult : ApiResultBase
    {
        /// <summary>
        /// ApiResult Constructor
        /// </summary>
        public ApiResult() : base()
        { }

        /// <summary>
        /// ApiResult Constructor
        /// </summary>
        /// <param name="e">Exception to be wrapped by ApiResult.</param>
        /// <param name="isInternalError">Indicates that the Exception is internal.</param>
        public ApiResult(Exception e, bool isInternalError = true) : base()
        {
            // A wrapped exception is reported as internal (500) unless the caller passes false.
            IsInternalError = isInternalError;

            // An inner exception replaces the outer one entirely, and the outer message is
            // dropped. Source and Message are joined with no separator.
            if (e.InnerException != null)
            {
                Exception = e.InnerException;
                Message = e.InnerException.Source + e.InnerException.Message;
            }
            else
            {
                Exception = e;
                Message = e.Message;
            }
        }

        /// <summary>
        /// Convert stateless ApiResult to class TsmWebService.API.Tsm6.Result,
        /// which can be serialized to JSON and returned to a client.
        /// </summary>
        /// <param name="result">A default TsmWebService.API.Tsm6.Result class.</param>
        public API.Tsm6.Result ToResult(API.Tsm6.Result result = null)
        {
            result = result ?? new API.Tsm6.Result();

            // Input error takes precedence: a result with both flags set is reported as 400, not
            // 500.
            if (IsInputError)
            {
                result.status = 400;
            }
            else if (IsInternalError)
            {
                result.status = 500;
            }
            else
            {
                result.status = 200;
            }

            result.result = Value;
            // The exception's message is used only when Message is null or whitespace. Without an
            // exception, Message passes through unchanged, including null.
            if (Exception == null)
            {
                result.message = Message;
            }
            else if (string.IsNullOrWhiteSpace(Message))
            {
                result.message = Exception.Message;
            }
            else
            {
                result.message = Message;
            }

            return result;
        }
    }
}
