using System;
using System.Collections.Specialized;
using System.Threading;
using Galdezo.Rest.Model;

namespace Galdezo.Rest
{
    /// <summary>
    /// Initiated for every REST request receives and provides context to the response.
    /// </summary>
    public abstract class RestRequestContext : IDisposable
    {
        #region - Members -

        static readonly AsyncLocal<RestRequestContext> _current = new AsyncLocal<RestRequestContext>();

        readonly RestRequestContext _previous;

        #endregion

        #region - Construction -

        protected RestRequestContext()
        {
            _previous = _current.Value;
            _current.Value = this;
        }

        #endregion

        #region - Properties -

        public RestRequestContext Previous => _previous;

        public static RestRequestContext Current => _current.Value;

        #endregion

        #region - Public Members -

        public abstract RestMethodType Method { get; }
        public abstract Galdezo.Rest.QueryParser.RestPath Path { get; }
        public abstract NameValueCollection Headers { get; }
        public abstract object Session { get; }
        public abstract NameValueCollection Query { get; }
        public abstract ODataMetadataLevel Metadata { get; }
        public abstract bool ReadOnly { get; }
        public abstract RestModel Model { get; }

        /// <summary>
        /// Gets the active database transaction for this request.
        /// </summary>
        /// <value>
        /// A <see cref="RestTransaction" /> indicating the database transaction for this request.
        /// </value>
        public abstract RestTransaction Transaction { get; }

        public abstract void SetData<T>(string name, T data);
        public abstract T GetData<T>(string name);

        /// <summary>
        /// Disposes the current instance
        /// </summary>
        public void Dispose()
        {
            if (ReferenceEquals(this, _current.Value))
            {
                _current.Value = _previous;
            }
        }

        #endregion
    }
}
