namespace Galdezo.Rest
{
    /// <summary>
    /// A named value written beside an entry, a property or a collection.
    /// </summary>
    public interface IRestAnnotation
    {
        string Name { get; }

        object Value { get; }
    }

    /// <summary>
    /// A resource whose type other types extend (<see cref="RestResourceAttribute.Extends"/>).
    /// </summary>
    public interface IRestExtendable
    {
        RestExtensionManager Extensions { get; }
    }

    /// <summary>
    /// A resource read through <see cref="RestClient"/>: it keeps its path and the client it came from.
    /// </summary>
    public interface IRestClientEntity
    {
        string ID { get; }

        string Path { get; set; }

        object Context { get; set; }
    }

    public interface IRestClientEntity<TID> : IRestClientEntity
    {
        new TID ID { get; }
    }
}
