/*
 * Immutable outcome of an API action: either success with Data, or failure with an error code, a
 * message and optional details. The constructor is private, so instances come only from Ok or
 * Fail.
 */
namespace RhinoBanana.Adapters.Web.Api
{
    internal sealed class ApiActionResult<T>
    {
        private ApiActionResult(bool success, T data, string errorCode, string errorMessage, object errorDetails)
        {
            Success = success;
            Data = data;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            ErrorDetails = errorDetails;
        }

        internal bool Success { get; }
        internal T Data { get; }
        internal string ErrorCode { get; }
        internal string ErrorMessage { get; }
        internal object ErrorDetails { get; }

        internal static ApiActionResult<T> Ok(T data)
        {
            // A success carries empty strings, not null, in its error fields.
            return new ApiActionResult<T>(true, data, string.Empty, string.Empty, null);
        }

        internal static ApiActionResult<T> Fail(string errorCode, string errorMessage, object errorDetails = null)
        {
            // A failure holds default(T) as its Data.
            return new ApiActionResult<T>(false, default(T), errorCode, errorMessage, errorDetails);
        }
    }
}
