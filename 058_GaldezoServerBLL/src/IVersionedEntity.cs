namespace Galdezo.Server.BLL
{

    /// <summary>
    /// Define the base methods every versioned entity model needs to implement.
    /// </summary>
    public interface IVersionedEntity<TDataObject>
    {

        /// <summary>
        ///  Compare with another instance whether the current instance is newer.
        /// </summary>
        int CompareTo(TDataObject entity);
    }
}
