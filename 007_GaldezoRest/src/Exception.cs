/*
 * Defines three REST error types that pass a fixed HTTP status, a code, a message and a data
 * dictionary to the RestException base. Duplicates map to 409 Conflict, missing resources to 404
 * Not Found, and still-referenced resources to 400 Bad Request. The single-argument constructors
 * supply a default code and message and store the offending name in the data dictionary.
 */
using System;
using System.Net;
using System.Collections.Generic;

namespace Galdezo.Rest
{
    [Serializable]
    public class RestDuplicateResourceException : RestException
    {
        #region - Construction -

        /// <summary>
        /// Uses the code "resource-duplicate" and also records the property as Target, which the
        /// internal constructor does not do on its own.
        /// </summary>
        public RestDuplicateResourceException(string property)
            : this("resource-duplicate", $"One or more resources with the provided value for '{property}' already exist.", new Dictionary<string, object>
            {
                { "target_property", property }
            })
        {
            this.Target = property;
        }

        /// <summary>
        /// Builds the same data shape as the one-argument form, but with the caller's message and
        /// the shorter code "duplicate".
        /// </summary>
        public RestDuplicateResourceException(string message, string property)
            : this("duplicate", message, new Dictionary<string, object>
            {
                { "target_property", property }
            })
        {
            this.Target = property;
        }

        internal RestDuplicateResourceException(string code, string message, Dictionary<string, object> data)
            : base(HttpStatusCode.Conflict, code, message, data)
        {
        }

        #endregion
    }

    [Serializable]
    public class RestResourceNotFoundException : RestException
    {
        #region - Construction -

        /// <summary>
        /// The segment is stored in the data under "resource"; no Target is set here.
        /// </summary>
        public RestResourceNotFoundException(string segment)
            : this("resource-notfound", "The specified resource could not be found.", new Dictionary<string, object>
            {
                { "resource", segment }
            })
        {

        }

        public RestResourceNotFoundException(string code, string message, Dictionary<string, object> data)
            : base(HttpStatusCode.NotFound, code, message, data)
        {

        }

        #endregion
    }

    [Serializable]
    public class RestResourceReferencedException : RestException
    {
        #region - Construction -

        public RestResourceReferencedException(string segment)
            : this("resource-referenced", "Resource cannot be deleted because it is referenced.", new Dictionary<string, object>
            {
                { "resource", segment }
            })
        {
        }

        public RestResourceReferencedException(string code, string message, Dictionary<string, object> data)
            : base(HttpStatusCode.BadRequest, code, message, data)
        {
        }

        #endregion
    }
}
