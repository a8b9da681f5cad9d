/*
 * Base classes that adapt read-only domain wrappers to the REST interfaces. Entity implements
 * IRestEntity explicitly, exposes its key as a string and rejects delete, patch and set with
 * NotSupportedException. EntityCollection turns a REST Get or List into calls to the protected Get
 * and List that subclasses supply. It converts the text id to the key type and passes the request
 * session on as the environment context.
 */
#region

using System;
using System.Collections.Generic;
using System.Runtime;
using Galdezo.Cache;
using Galdezo.Rest;

#endregion

namespace Galdezo.Server.BLL.Service
{
    [ RestResource( Name = "Galdezo.Server.BLL.Service.Entity" ) ]
    public abstract class Entity< TKey >
        : IRestEntity< TKey >
    {
        [ RestProperty ]
        public abstract TKey ID
        {
            get;
        }

        string IRestEntity.ID
        {
            get
            {
                // For value-type keys such as Guid this check never matches; it applies only to
                // reference keys such as string.
                var id = this.ID;

                if( id == null )
                    return null;

                return ID.ToString();
            }
        }


        void IRestEntity.Delete( RestRequestContext request )
        {
            throw new NotSupportedException();
        }


        IEnumerable< IRestAnnotation > IRestEntity.GetAnnotations( RestRequestContext request )
        {
            yield break;
        }


        IRestEntity IRestEntity.Patch( RestRequestContext request, RestEntry input )
        {
            throw new NotSupportedException();
        }


        void IRestEntity.Set( RestRequestContext request, string segment, IRestEntity entity )
        {
            throw new NotSupportedException();
        }
    }


    [ RestResource ]
    public abstract class EntityCollection< TKey, TEntity >
        : IRestEntityCollection< TKey, TEntity >
        where TEntity : Entity< TKey >
    {
        protected abstract TEntity Get( EnvironmentContext context, TKey id, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) );
        
        
        protected abstract IEnumerable< TEntity > List( EnvironmentContext context, CacheBehavior behavior = default( CacheBehavior ), CacheAccess access = default( CacheAccess ) );
        
        
        void IRestEntityCollection.Add( RestRequestContext request, IRestEntity entity )
        {
            throw new NotSupportedException();
        }


        void IRestEntityCollection.Remove( RestRequestContext request, IRestEntity entity )
        {
            throw new NotSupportedException();
        }


        IEnumerable<IRestAnnotation> IRestReadOnlyEntityCollection.GetAnnotations( RestRequestContext request, Type type )
        {
            yield break;
        }


        IRestEntity IRestReadOnlyEntityCollection.Get( RestRequestContext request, string id )
        {
            // Converts the text id by key type: Guid uses Guid.Parse, which throws FormatException
            // on malformed text, and string is passed as is. Any other type goes through
            // Convert.ChangeType, so "42" for an int key becomes 42. The session must be an
            // EnvironmentContext, because the as cast gives null otherwise and the implementations
            // read context.Elevated.
            return Get( request.Session as EnvironmentContext, typeof(TKey) == typeof(Guid) ? (TKey)(object)Guid.Parse(id) : (typeof( TKey ) == typeof(String) ? (TKey)(object)id : (TKey)Convert.ChangeType( id, typeof(TKey) )), default( CacheBehavior ) );
        }


        IEnumerable< IRestEntity > IRestReadOnlyEntityCollection.List( RestRequestContext request )
        {
            // The collection is returned as the subclass produced it, so a lazy subclass runs its
            // query only when the REST layer enumerates it.
            return List( request.Session as EnvironmentContext, default( CacheBehavior ) );
        }
    }
}
