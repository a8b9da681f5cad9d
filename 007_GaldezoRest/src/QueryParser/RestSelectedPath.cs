using Galdezo.Rest;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// A selected path is a representation of a path in an OData query's $select
    /// option, there can be multiple paths.
    /// </summary>
    public class RestSelectedPath
    {
        private readonly RestPath path;

        /// <summary>
        /// Gets the path for the selected path.
        /// </summary>
        public RestPath Path { get { return this.path; } }

        internal RestSelectedPath(RestPath path)
        {
            this.path = path;
        }
    }
}
