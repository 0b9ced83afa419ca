using System;
using TsmWebService.Common.Data.Tsm6;

namespace TsmWebService.DAL.Tsm6
{
    /// <summary>
    /// Hold result of calling Dispatch functions within ApiSession.
    /// </summary>
    public abstract class ApiResultBase : IApiResult
    {
        /// <summary>
        /// Holds a private _hasValue field
        /// to determine if _value is set, which allows null to be a valid value.
        /// </summary>
        private bool _hasValue;
        private object _value;
        /// <summary>
        /// Value returned from an APIDispatchBase function.
        /// </summary>
        public object Value
        {
            get
            {
                return _value;
            }
            // Any assignment, including null, sets the flag, and nothing clears it afterwards.
            // HasValue stays true for the life of the object.
            set
            {
                _hasValue = true;
                _value = value;
            }
        }
        /// <summary>
        /// Determines if Value has been set, null included.
        /// </summary>
        public bool HasValue
        {
            get
            {
                return _hasValue;
            }
        }
        /// <summary>
        /// Throwable exception for internal conditions.
        /// </summary>
        public Exception Exception { get; set; }
        /// <summary>
        /// Determines if Exception exists in ApiResult.
        /// </summary>
        public bool HasException
        {
            get
            {
                if (Exception != null)
                {
                    return true;
                }

                return false;
            }
        }
        /// <summary>
        /// Message describing state, successful or otherwise.
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Determines if Message exists in ApiResult,
        /// empty is a valid value.
        /// </summary>
        public bool HasMessage
        {
            // Only null counts as absent. An empty or whitespace Message still reports true,
            // although ToResult treats whitespace as missing when an exception is held.
            get
            {
                if (Message != null)
                {
                    return true;
                }

                return false;
            }
        }
        /// <summary>
        /// Indicates the state state is invalid and correctable from API Caller.
        /// Usually due to some class api._field == null operation.
        /// </summary>
        public bool IsInputError { get; set; }
        /// <summary>
        /// Indicates the ApiResult exception is internal to the API.
        /// </summary>
        public bool IsInternalError { get; set; }
    }
}
