/*
 * Exception that carries a FaultCode, built from a code alone, from a code with a message or
 * format string, or from a parsed reply's fault; ResponseFault turns it back into a reply fault.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.Server.V2
{
    [Serializable]
    public class FaultException : Exception
    {
        private FaultCode _code;

        public FaultCode Code
        {
            get => _code;
            private set => _code = value;
        }

        /// <summary>
        /// Requires response.fault to be non-null; SendAndParse calls it only after checking that.
        /// </summary>
        public FaultException(ResponseBase response)
            : this(response.fault.code, response.fault.message)
        {
        }

        public FaultException(FaultCode code = FaultCode.UnexpectedError)
            : base(code.ToString())
            => Code = code;

        public FaultException(FaultCode code, string message)
            : base(message)
            => Code = code;

        public FaultException(FaultCode code, string format, params object[] args)
            : base(string.Format(format, args))
            => Code = code;
    }
}
