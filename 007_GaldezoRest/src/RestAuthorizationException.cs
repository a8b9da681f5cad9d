/*
 * Defines the 401 Unauthorized REST errors. The base class takes any code and message. The two
 * subclasses fix the code to missing_token or expired_token, and their parameterless constructors
 * supply a default message.
 */
using System;
using System.Net;

namespace Galdezo.Rest
{
    [Serializable]
    public class RestAuthorizationException : RestException
    {
        public RestAuthorizationException(string code, string message)
            : base(HttpStatusCode.Unauthorized, code, message)
        {
        }
    }

    [Serializable]
    public class RestMissingTokenException : RestAuthorizationException
    {
        /// <summary>
        /// Chains to the message constructor, so the default text still gets the missing_token code
        /// and the 401 status.
        /// </summary>
        public RestMissingTokenException()
            : this("Missing token.")
        {
        }

        public RestMissingTokenException(string message)
            : base("missing_token", message)
        {
        }
    }

    [Serializable]
    public class RestExpiredTokenException : RestAuthorizationException
    {
        public RestExpiredTokenException()
            : this("Token has expired.")
        {
        }

        public RestExpiredTokenException(string message)
            : base("expired_token", message)
        {
        }
    }
}
