using System;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Represents a query component, this will process the query component when invoked, though, the options
    /// created on each call are not tied to one another, it is treated as a logical element.
    /// </summary>
    public abstract class RestQuery
    {
        /// <include file='../../../cooked-api-docs/doc-comments/RestQuery.xml' path='RestQuery/getItem/Docs'/>
        public abstract String this[String name] { get; }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQuery.xml' path='RestQuery/ParseOrderBy/Docs'/>
        public abstract RestOrderByOption ParseOrderBy();

        /// <include file='../../../cooked-api-docs/doc-comments/RestQuery.xml' path='RestQuery/ParseFilter/Docs'/>
        public abstract RestFilterOption ParseFilter();

        /// <include file='../../../cooked-api-docs/doc-comments/RestQuery.xml' path='RestQuery/ParseSearch/Docs'/>
        public virtual RestSearchOption ParseSearch()
        {
            return null;
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQuery.xml' path='RestQuery/ParseSelectAndExpand/Docs'/>
        public abstract RestSelectAndExpandOption ParseSelectAndExpand();

        /// <include file='../../../cooked-api-docs/doc-comments/RestQuery.xml' path='RestQuery/ParseSkipToken/Docs'/>
        public abstract String ParseSkipToken();

        /// <include file='../../../cooked-api-docs/doc-comments/RestQuery.xml' path='RestQuery/ParseCount/Docs'/>
        public abstract Boolean ParseCount();

        /// <include file='../../../cooked-api-docs/doc-comments/RestQuery.xml' path='RestQuery/ParseTop/Docs'/>
        public abstract Int32? ParseTop();

        /// <include file='../../../cooked-api-docs/doc-comments/RestQuery.xml' path='RestQuery/ParseSkip/Docs'/>
        public abstract Int32? ParseSkip();
    }
}
