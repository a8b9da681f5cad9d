/*
 * A serializable error record with a code and a message, filled from a code, a message or an
 * exception.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ResponseFault
    {
        [JsonProperty] public string message;
        /// <summary>
        /// Stays UnexpectedError when no code is given.
        /// </summary>
        [JsonProperty] public FaultCode code = FaultCode.UnexpectedError;

        public ResponseFault() { }
        public ResponseFault(FaultCode code, string message = null)
        {
            this.code = code;
            this.message = message;
        }

        public ResponseFault(string message) : this(FaultCode.UnexpectedError, message) { }

        public ResponseFault(Exception ex)
        {
            // An exact type test: subclasses of FaultException take the else branch and lose their
            // code.
            if (ex.GetType() == typeof(FaultException))
            {
                code = (ex as FaultException).Code;
                message = ex.Message;
            }
            else
            {
                code = FaultCode.UnexpectedError;
                // ToString includes the exception type and stack trace, not just the message.
                message = ex.ToString();
            }
        }

        public ResponseFault(FaultException exception) : this(exception.Code, exception.Message) { }
    }
}
