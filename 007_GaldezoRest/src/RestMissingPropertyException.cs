/*
 * Raises a 500 Internal Server Error; its only constructor takes no arguments, so callers supply
 * no code or message.
 */
using System;
using System.Net;

namespace Galdezo.Rest
{
    [Serializable]
    public class RestMissingPropertyException : RestException
    {
        public RestMissingPropertyException()
            : base(HttpStatusCode.InternalServerError, "", "")
        {
        }
    }
}
