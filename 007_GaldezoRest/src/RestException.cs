/*
 * The base REST error, carrying an HTTP status, an error code, an optional target and an optional
 * data dictionary. Every constructor chains to the six-argument one. That constructor passes the
 * code, message and data to GaldezoException, stores the status, target and data, and fills {key}
 * placeholders in the message from the data, so Message returns the filled-in text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

using Galdezo.Common;

namespace Galdezo.Rest
{
    [Serializable]
    public class RestException : GaldezoException
    {
        private HttpStatusCode status;
        private string target;
        private readonly string message;
        private readonly IDictionary data;

        public HttpStatusCode StatusCode
        {
            get => status;
            set => status = value;
        }

        public string Target
        {
            get => target;
            set => target = value;
        }

        /// <summary>
        /// Returns the message after placeholder substitution, not the text passed to the base
        /// class.
        /// </summary>
        public override string Message => this.message;

        /// <summary>
        /// Unlike Exception.Data, this is null when no dictionary was given.
        /// </summary>
        public override IDictionary Data => this.data;

        public RestException(HttpStatusCode status, string code, string message)
            : this(status, code, message, null, null)
        {
        }

        public RestException(HttpStatusCode status, string code, string message, Exception innerException)
            : this(status, code, message, null, null, innerException)
        {
        }

        public RestException(HttpStatusCode status, string code, string message, string target)
            : this(status, code, message, target, null)
        {
        }

        public RestException(HttpStatusCode status, string code, string message, Dictionary<string, object> data)
            : this(status, code, message, null, data)
        {
        }

        public RestException(HttpStatusCode status, string code, string message, string target, Dictionary<string, object> data)
            : this(status, code, message, target, data, null)
        {
        }

        public RestException(HttpStatusCode status, string code, string message, string target, Dictionary<string, object> data, Exception innerException)
            : base(code, message, data, innerException)
        {
            this.StatusCode = status;
            this.Target = target;
            this.data = data;

            // With message "Item {id} not found." and data {id: 42}, Message becomes "Item 42 not
            // found."; placeholders with no matching key stay as written, and a null message stays
            // null.
            if(this.Data != null)
            {
                var s = message;

                foreach(DictionaryEntry entry in this.Data)
                {
                    // Entries are applied in dictionary order, so a value that itself contains
                    // "{other}" can be replaced by a later entry. A null value removes its
                    // placeholder, since string.Replace treats a null replacement as empty.
                    s = s?.Replace("{" + entry.Key?.ToString() + "}", entry.Value?.ToString());
                }

                this.message = s;
            }
            else
            {
                this.message = message;
            }
        }
    }
}
