using System;

namespace Brimerel.ICSCommon.Util
{
    public enum ErrorCodes
    {
        ValidationError,
        DuplicateCustomEvent,
        DbSaveFailed
    }

    /// <summary>
    /// An error for the application's caller: a code, a message to show and details to log.
    /// </summary>
    public class AppException : Exception
    {
        public AppException(ErrorCodes errorCode, string message = null, string details = null)
            : base(message ?? errorCode.ToString())
        {
            ErrorCode = errorCode;
            Details = details;
        }

        public ErrorCodes ErrorCode { get; }
        public string Details { get; }
    }
}
