/*
 * Base classes for every entity, holding the RestClient and the resource path through which an
 * entity makes its own calls. The Galdezo.Rest library reaches them through the explicit
 * IRestClientEntity members, while derived classes use the protected fields. The non-generic base
 * reports a null ID, and the generic one reports ID.ToString().
 */
using System;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Entity")]
    public abstract class Entity : IRestClientEntity
    {
        string IRestClientEntity.ID => null;

        string IRestClientEntity.Path
        {
            get { return path; }
            set { path = value; }
        }

        object IRestClientEntity.Context
        {
            get { return client; }
            // Any object that is not a RestClient sets the client to null.
            set { client = value as RestClient; }
        }

        protected RestClient client;
        protected string path;
    }

    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Entity")]
    public abstract class Entity<TID> : Entity, IRestClientEntity<TID>
    {
        [RestProperty]
        public TID ID { get; protected set; }

        /// <summary>
        /// If TID is a reference type and ID is null, this throws a NullReferenceException.
        /// </summary>
        string IRestClientEntity.ID => ID.ToString();

        protected Entity()
        {
        }

        protected Entity(TID id)
        {
            ID = id;
        }
    }
}
