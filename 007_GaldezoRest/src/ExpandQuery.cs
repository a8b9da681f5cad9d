/*
 * Serves the already-parsed options of an expand path through the RestQuery contract, so code that
 * reads options from a RestQuery can also read the options attached to an expand item. Each Parse
 * method returns the matching property of the wrapped path and does no tokenizing. No raw
 * name/value pairs are kept, so the indexer has nothing to look up.
 */
using System;
using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;

internal sealed class ExpandQuery : RestQuery
{
    /// <summary>
    /// Assigned once in the constructor after a null check, so it is never null and the Parse
    /// methods read it without checks.
    /// </summary>
    private readonly RestExpandPath path;

    /// <include file='../../../cooked-api-docs/doc-comments/RestExpandQueryParser.xml' path='RestExpandQueryParser/getItem/Docs'/>
    public override String this[String name]
    {
        // Every name yields null, the same answer RestQueryParser gives for an absent key.
        get { return null; }
    }

    internal ExpandQuery(RestExpandPath path)
    {
        // Rejecting null here keeps later property reads from failing with a
        // NullReferenceException far from the cause.
        if (path == null)
            throw new ArgumentNullException("path");

        this.path = path;
    }

    /// <include file='../../../cooked-api-docs/doc-comments/RestExpandQueryParser.xml' path='RestExpandQueryParser/ParseCount/Docs'/>
    public override Boolean ParseCount()
    {
        return path.Count;
    }

    /// <include file='../../../cooked-api-docs/doc-comments/RestExpandQueryParser.xml' path='RestExpandQueryParser/ParseFilter/Docs'/>
    public override RestFilterOption ParseFilter()
    {
        return path.Filter;
    }

    /// <include file='../../../cooked-api-docs/doc-comments/RestExpandQueryParser.xml' path='RestExpandQueryParser/ParseSearch/Docs'/>
    public override RestSearchOption ParseSearch()
    {
        return path.Search;
    }

    /// <include file='../../../cooked-api-docs/doc-comments/RestExpandQueryParser.xml' path='RestExpandQueryParser/ParseOrderBy/Docs'/>
    public override RestOrderByOption ParseOrderBy()
    {
        return path.OrderBy;
    }

    /// <include file='../../../cooked-api-docs/doc-comments/RestExpandQueryParser.xml' path='RestExpandQueryParser/ParseSelectAndExpand/Docs'/>
    public override RestSelectAndExpandOption ParseSelectAndExpand()
    {
        return path.SelectAndExpand;
    }

    /// <include file='../../../cooked-api-docs/doc-comments/RestExpandQueryParser.xml' path='RestExpandQueryParser/ParseSkip/Docs'/>
    public override Int32? ParseSkip()
    {
        return path.Skip;
    }

    /// <include file='../../../cooked-api-docs/doc-comments/RestExpandQueryParser.xml' path='RestExpandQueryParser/ParseTop/Docs'/>
    public override Int32? ParseTop()
    {
        return path.Top;
    }

    /// <include file='../../../cooked-api-docs/doc-comments/RestExpandQueryParser.xml' path='RestExpandQueryParser/ParseSkipToken/Docs'/>
    public override String ParseSkipToken()
    {
        // A blank token becomes null, matching RestQueryParser.ParseSkipToken, so callers only
        // need a null test: "  " gives null while "42" is returned as is.
        if (String.IsNullOrWhiteSpace(path.SkipToken))
            return null;
        
        return path.SkipToken;
    }
}
