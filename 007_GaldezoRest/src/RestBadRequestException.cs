/*
 * Builds 400 Bad Request errors. The code defaults to bad_request, and the message can be passed
 * directly, left to a default, or composed with string.Format from a format and arguments.
 */
using System;
using System.Net;

namespace Galdezo.Rest
{
    [Serializable]
    public class RestBadRequestException : RestException
    {
        public RestBadRequestException()
            : this("Bad request.")
        {
        }

        public RestBadRequestException(string message)
            : this("bad_request", message)
        {
        }

        public RestBadRequestException(string format, params object[] args)
            : this(string.Format(format, args))
        {
        }

        /// <summary>
        /// Protected, so a subclass can supply its own code while keeping status 400.
        /// </summary>
        protected RestBadRequestException(string code, string message)
            : base(HttpStatusCode.BadRequest, code, message)
        {
        }
    }
}
