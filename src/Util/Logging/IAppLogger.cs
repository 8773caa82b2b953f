using System;

namespace Brimerel.ICSCommon.Util.Logging
{
    /// <summary>
    /// The logger that the library's caller hands in.
    /// </summary>
    public interface IAppLogger
    {
        void Warning(string deviceId, string message);
        void Error(string deviceId, string message, Exception exception);
    }
}
