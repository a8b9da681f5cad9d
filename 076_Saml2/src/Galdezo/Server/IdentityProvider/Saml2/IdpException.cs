/*
 * Exception that carries an HTTP status for REST errors; its title is "Invalid request" for 400
 * and "Internal error" for any other status.
 */
using System;
using System.Net;
using Galdezo.Rest;

namespace Galdezo.Server.IdentityProvider.Saml2
{
    [Serializable()]    
    public class IdpException : RestException
    {
        public IdpException(System.Net.HttpStatusCode status, string message) : base(status, status == HttpStatusCode.BadRequest ? "Invalid request" : "Internal error", message) {
        }

        /// <summary>
        /// Formats message with args first, so literal braces in message must be doubled.
        /// </summary>
        public IdpException(System.Net.HttpStatusCode status, string message, params object[] args) : this (status, string.Format(message, args)) {
        }
    }
}
