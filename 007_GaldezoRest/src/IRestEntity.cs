using System.Collections.Generic;

namespace Galdezo.Rest
{
    /// <summary>
    /// A resource the REST service addresses by key: it answers PATCH, DELETE, navigation links and annotations.
    /// </summary>
    public interface IRestEntity
    {
        string ID { get; }

        IRestEntity Patch(RestRequestContext request, RestEntry input);

        void Set(RestRequestContext request, string segment, IRestEntity input);

        void Delete(RestRequestContext request);

        IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request);
    }

    public interface IRestEntity<TID> : IRestEntity
    {
        new TID ID { get; }
    }
}
