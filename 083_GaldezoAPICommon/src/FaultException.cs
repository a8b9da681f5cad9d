/*
 * An exception that carries a FaultCode. It can be built from a code, a message, a format string
 * or a ResponseBase's fault, and ResponseFault turns it back into a fault.
 */
using System;

namespace Galdezo.API.Common
{
    [Serializable]
    public class FaultException : Exception
    {
        public FaultCode Code { get; private set; }

        /// <summary>
        /// response.fault must be non-null, or a NullReferenceException is thrown.
        /// </summary>
        public FaultException(ResponseBase response) : this(response.fault.code, response.fault.message) { }

        /// <summary>
        /// The message defaults to the code's name, e.g. "UnexpectedError".
        /// </summary>
        public FaultException(FaultCode code = FaultCode.UnexpectedError) : base(code.ToString())
        {
            Code = code;
        }

        public FaultException(FaultCode code, string message) : base(message)
        {
            Code = code;
        }

        public FaultException(FaultCode code, string format, params object[] args) : base(String.Format(format, args))
        {
            Code = code;
        }
    }
}
