using System;
using System.Collections.Generic;

namespace Galdezo.Common
{
    /// <summary>
    /// Base of the exceptions the libraries raise: an error code beside the message.
    /// </summary>
    [Serializable]
    public class GaldezoException : Exception
    {
        private readonly string code;

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public string Code => this.code;

        public GaldezoException(string code, string message)
            : this(code, message, null, null)
        {
        }

        public GaldezoException(string code, string message, Exception innerException)
            : this(code, message, null, innerException)
        {
        }

        public GaldezoException(string code, string message, Dictionary<string, object> data, Exception innerException)
            : base(message, innerException)
        {
            this.code = code;

            if (data != null)
            {
                foreach (var entry in data)
                {
                    base.Data[entry.Key] = entry.Value;
                }
            }
        }
    }
}
