using System;

namespace Brimerel.ICSCommon.Model.Basic
{
    public enum ExceptionCodes
    {
        CustomEventNameAlreadyUsed
    }

    /// <summary>
    /// An error whose code tells the caller which rule was broken.
    /// </summary>
    public class CustomException : Exception
    {
        public CustomException(string message, ExceptionCodes code) : base(message)
        {
            Code = code;
        }

        public ExceptionCodes Code { get; }
    }
}
