using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Rest.QueryParser;

namespace Galdezo.Rest
{
    /// <summary>
    /// A collection of entities the REST service lists and looks up by key.
    /// </summary>
    public interface IRestReadOnlyEntityCollection
    {
        IRestEntity Get(RestRequestContext request, string id);

        IEnumerable<IRestEntity> List(RestRequestContext request);

        IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request, Type type);
    }

    /// <summary>
    /// A set that owns its entities: POST creates them (from an entry or a raw stream).
    /// </summary>
    public interface IRestEntitySet : IRestReadOnlyEntityCollection
    {
        IRestEntity Add(RestRequestContext request, IRestEntity entity);

        IRestEntity Create(RestRequestContext request, Stream stream);
    }

    public interface IRestEntitySet<TID, TEntity> : IRestEntitySet
    {
    }

    /// <summary>
    /// A collection of links to entities owned elsewhere: $ref adds and removes them.
    /// </summary>
    public interface IRestEntityCollection : IRestReadOnlyEntityCollection
    {
        void Add(RestRequestContext request, IRestEntity entity);

        void Remove(RestRequestContext request, IRestEntity entity);
    }

    public interface IRestEntityCollection<TID, TEntity> : IRestEntityCollection
    {
    }

    /// <summary>
    /// A collection that applies the query options itself (when <see cref="UseQuery"/>) and tells the full count.
    /// </summary>
    public interface IRestQueryable
    {
        bool UseQuery { get; }

        IEnumerable<IRestEntity> List(RestRequestContext request, RestQuery query, out int count);
    }
}
