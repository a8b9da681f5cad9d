/*
 * Builds a DAL error whose base message reads "DAL Exception: [ code ] - message", while the raw
 * message is kept apart as Description. The code-only and format overloads both end in the
 * two-argument constructor.
 */
using System;
using Galdezo.Common;

namespace Galdezo.DAL
{
    /// <summary>
    ///     Exception from the DAL
    /// </summary>
    [Serializable]
    public class DalException : GaldezoException
    {
        /// <summary>
        ///     description of exception
        /// </summary>
        private readonly string description_;

        /// <summary>
        ///     Human-readable description of the exception
        /// </summary>
        public string Description
        {
            get { return description_; }
        }

        /// <summary>
        /// The cast to string selects the two-argument overload rather than the params one, so
        /// Description stays null and no message part is added.
        /// </summary>
        public DalException(string code) : this(code, null as string)
        {
        }

        /// <summary>
        /// For example, code "E1" with message "x" gives "DAL Exception: [ E1 ] - x", and a null
        /// message gives "DAL Exception: [ E1 ] ".
        /// </summary>
        public DalException(string code, string message)
            : base(code,
                   string.Format("DAL Exception: [ {0} ] {1}", code, message != null ? string.Concat("- ", message) : ""))
        {
            description_ = message;
        }

        public DalException(string code, string message, Exception innerException) : base(code, string.Format("DAL Exception: [ {0} ] {1}", code, message != null ? string.Concat("- ", message) : ""), innerException)
        {
            description_ = message;
        }

        /// <summary>
        /// The arguments are formatted before chaining, so Description holds the finished text.
        /// </summary>
        public DalException(string code, string format, params object[] args)
            : this(code, string.Format(format, args))
        {
        }
    }
}
