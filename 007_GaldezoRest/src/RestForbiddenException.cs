/*
 * Defines 403 Forbidden errors: a base that takes any code and message, and an access_denied
 * subclass whose default message reports insufficient access rights.
 */
using System;
using System.Net;

namespace Galdezo.Rest
{
    [Serializable]
    public class RestForbiddenException : RestException
    {
        public RestForbiddenException(string code, string message)
            : base(HttpStatusCode.Forbidden, code, message)
        {
        }
    }

    [Serializable]
    public class RestAccessDeniedException : RestForbiddenException
    {
        public RestAccessDeniedException()
            : this("Insufficient access rights to perform the operation.")
        {
        }

        /// <summary>
        /// Fixes the code to access_denied whatever message is given.
        /// </summary>
        public RestAccessDeniedException(string message)
            : base("access_denied", message)
        {
        }
    }
}
