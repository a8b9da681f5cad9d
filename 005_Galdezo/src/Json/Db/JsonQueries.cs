using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Json.Db
{
    /// <summary>
    /// Matches the objects that match any of the queries.
    /// </summary>
    internal sealed class JsonDisjunctionQuery : JsonQuery
    {
        private readonly JsonQuery[] queries;

        internal JsonDisjunctionQuery( JsonQuery[] queries ) : base( null )
        {
            this.queries = queries;
        }

        internal override IEnumerable<JsonDataObject> Filter( IEnumerable<JsonDataObject> objects )
        {
            var list = objects.ToList();
            var matches = new HashSet<JsonDataObject>();
            foreach ( var query in this.queries )
            {
                matches.UnionWith( query.Filter( list ) );
            }

            return list.Where( matches.Contains );
        }
    }

    /// <summary>
    /// Matches the objects that match all of the queries.
    /// </summary>
    internal sealed class JsonConjunctionQuery : JsonQuery
    {
        private readonly JsonQuery[] queries;

        internal JsonConjunctionQuery( JsonQuery[] queries ) : base( null )
        {
            this.queries = queries;
        }

        internal override IEnumerable<JsonDataObject> Filter( IEnumerable<JsonDataObject> objects )
        {
            foreach ( var query in this.queries )
            {
                objects = query.Filter( objects );
            }

            return objects;
        }
    }

    /// <summary>
    /// Matches the objects whose field equals the value.
    /// </summary>
    internal sealed class JsonFieldCompareQuery : JsonQuery
    {
        private readonly object value;

        internal JsonFieldCompareQuery( string field, object value ) : base( field )
        {
            this.value = value;
        }

        internal override IEnumerable<JsonDataObject> Filter( IEnumerable<JsonDataObject> objects )
        {
            return objects.Where( o => o.Compare( this.field, this.value ) );
        }
    }

    /// <summary>
    /// Matches the objects whose field does not equal the value.
    /// </summary>
    internal sealed class JsonFieldNotCompareQuery : JsonQuery
    {
        private readonly object value;

        internal JsonFieldNotCompareQuery( string field, object value ) : base( field )
        {
            this.value = value;
        }

        internal override IEnumerable<JsonDataObject> Filter( IEnumerable<JsonDataObject> objects )
        {
            return objects.Where( o => !o.Compare( this.field, this.value ) );
        }
    }

    /// <summary>
    /// Matches the objects whose field equals one of the values.
    /// </summary>
    internal sealed class JsonFieldContainsQuery : JsonQuery
    {
        private readonly object[] values;

        internal JsonFieldContainsQuery( string field, object[] values ) : base( field )
        {
            this.values = values;
        }

        internal override IEnumerable<JsonDataObject> Filter( IEnumerable<JsonDataObject> objects )
        {
            return objects.Where( o => o.Contains( this.field, this.values ) );
        }
    }

    /// <summary>
    /// Matches the objects whose field equals none of the values.
    /// </summary>
    internal sealed class JsonFieldNotContainsQuery : JsonQuery
    {
        private readonly object[] values;

        internal JsonFieldNotContainsQuery( string field, object[] values ) : base( field )
        {
            this.values = values;
        }

        internal override IEnumerable<JsonDataObject> Filter( IEnumerable<JsonDataObject> objects )
        {
            return objects.Where( o => !o.Contains( this.field, this.values ) );
        }
    }
}
