/*
 * Builds 405 Method Not Allowed errors. The code defaults to method_not_supported and the message
 * to a default text, and the public two-argument constructor accepts any code.
 */
using System;
using System.Net;

namespace Galdezo.Rest
{
    [Serializable]
    public class RestMethodNotSupportedException : RestException
    {
        public RestMethodNotSupportedException()
            : this("The method used is not supported.")
        {
        }

        public RestMethodNotSupportedException(string message)
            : this("method_not_supported", message)
        {
        }

        public RestMethodNotSupportedException(string code, string message)
            : base(HttpStatusCode.MethodNotAllowed, code, message)
        {
        }
    }
}
