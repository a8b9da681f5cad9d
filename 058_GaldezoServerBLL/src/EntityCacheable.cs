namespace Galdezo.Server.BLL
{
    /// <summary>
    /// The cached entry of the entity index: which kind of entity an id belongs to.
    /// </summary>
    internal sealed class EntityCacheable : Entity<global::System.Guid, Galdezo.Server.DAL.Entity>
    {
        internal EntityType Type => (EntityType)data.Type;

        public override IEntity Parent => null;

        internal EntityCacheable(Galdezo.Server.DAL.Entity data) : base(data)
        {
        }
    }
}
