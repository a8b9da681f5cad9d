/*
 * Embedded entities are stored in their parent entity's dictionary instead of on their own. Each
 * one is claimed once by a parent and the dictionary holding it; committing or deleting it edits
 * that dictionary and then commits the parent. EmbeddedEntitySet owns such a dictionary and claims
 * each child when its parent is set or the child is added. The set also implements the non-generic
 * IDictionary, and that interface is what children receive. Their later writes go through it back
 * into the same dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public abstract class EmbeddedEntity<TID> : Entity<TID>
    {
        [JsonProperty]
        protected TID id;

        public override TID ID {
            get { return id; }
        }

        private IDictionary entitySet;
        private Entity parent;
        public override IEntity Parent { get { return parent; } }

        /// <summary>
        /// Claiming is one-time: a second call throws even with the same parent. PostParentSet runs
        /// only after both references are stored, so overrides can rely on them.
        /// </summary>
        public void Claim(Entity parent, IDictionary entitySet)
        {
            if (this.parent != null)
            {
                throw new Exception("Object has already been claimed");
            }

            this.parent = parent;
            this.entitySet = entitySet;

            PostParentSet();
        }

        protected override void InternalCommit(EnvironmentContext context)
        {
            if (parent == null)
            {
                throw new Exception("Object has not been claimed");
            }

            // Writing through the indexer either replaces the entry under this ID or adds it. The
            // parent commit then persists the whole collection, since the child has no storage of
            // its own.
            entitySet[ID] = this;
            parent.Commit();
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            if (parent == null)
            {
                throw new Exception("Object has not been claimed");
            }

            // Removal has effect only once the parent is committed; removing an ID that is absent
            // just leads to a parent commit.
            entitySet.Remove(ID);
            parent.Commit();
        }

        protected virtual void PostParentSet()
        {
        }

    }

    /// <summary>
    /// Generic lookups are answered from the dictionary. The explicit IDictionary members forward
    /// to the same dictionary through its non-generic interface, so writes made there by children
    /// show up in Get and List.
    /// </summary>
    public class EmbeddedEntitySet<TID, TEmbeddedEntity>
        : EntitySet<TID, TEmbeddedEntity>, IDictionary
        where TEmbeddedEntity : EmbeddedEntity<TID>
    {
        private readonly Dictionary<TID, TEmbeddedEntity> dictionary;

        private Entity parent;
        protected override IEntity Parent { get { return parent; } }

        protected internal override AuthorizationType Authorization
        {
            get { return AuthorizationType.Parent; }
        }

        int ICollection.Count { get { return dictionary.Count; } }
        bool IDictionary.IsReadOnly { get { return false; } }
        ICollection IDictionary.Keys { get { return dictionary.Keys; } }
        ICollection IDictionary.Values { get { return dictionary.Values; } }
        bool IDictionary.IsFixedSize { get { return ((IDictionary)dictionary).IsFixedSize; } }
        object ICollection.SyncRoot { get { return ((IDictionary)dictionary).SyncRoot; } }
        bool ICollection.IsSynchronized { get { return ((IDictionary)dictionary).IsSynchronized; } }
        object IDictionary.this[object key] { get { return ((IDictionary)dictionary)[key]; } set { ((IDictionary)dictionary)[key] = value; } }

        /// <summary>
        /// Starts empty and without a parent; SetParent must be called before Add, which commits
        /// the parent.
        /// </summary>
        public EmbeddedEntitySet()
        {
            this.dictionary = new Dictionary<TID, TEmbeddedEntity>();
        }

        public EmbeddedEntitySet(Entity parent, Dictionary<TID, TEmbeddedEntity> store)
        {
            this.dictionary = store;
            SetParent(parent);
        }

        /// <summary>
        /// Claims every child already in the store. Calling it again on a set with children throws,
        /// because each child refuses a second claim.
        /// </summary>
        public void SetParent(Entity parent)
        {
            this.parent = parent;
            foreach (TEmbeddedEntity child in dictionary.Values)
            {
                child.Claim(parent, this);
            }
        }

        /// <summary>
        /// Answered from memory only: the context, cache behavior and access arguments are ignored,
        /// and no authorization check runs.
        /// </summary>
        public override TEmbeddedEntity Get(EnvironmentContext context, TID id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            TEmbeddedEntity result;
            return dictionary.TryGetValue(id, out result) ? result : null;
        }

        public override IEnumerable<TEmbeddedEntity> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            // Returns the dictionary's live Values collection, so later changes show up in it
            // while the caller enumerates.
            return dictionary.Values;
        }

        public override void Add(EnvironmentContext context, TEmbeddedEntity entity)
        {
            // Checked before the claim, so a rejected duplicate is left unclaimed and can be added
            // elsewhere.
            if (dictionary.ContainsKey(entity.ID))
            {
                throw new RestDuplicateResourceException("An entity with the same identifier already exists in the set");
            }

            entity.Claim(parent, this);
            dictionary[entity.ID] = entity;

            // Unlike the child's own commit, this passes the caller's context to the parent
            // commit.
            parent.Commit(context);
        }
        
        void IDictionary.Clear()
        {
            dictionary.Clear();
        }

        /// <summary>
        /// The non-generic enumerator yields KeyValuePair entries, not the entities themselves.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return dictionary.GetEnumerator();
        }

        bool IDictionary.Contains(object key)
        {
            return ((IDictionary)dictionary).Contains(key);
        }

        /// <summary>
        /// Goes through the non-generic dictionary interface, so a key or value of the wrong type
        /// throws instead of being stored. Values added this way are not claimed and do not commit
        /// the parent.
        /// </summary>
        void IDictionary.Add(object key, object value)
        {
            ((IDictionary)dictionary).Add(key, value);
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return ((IDictionary)dictionary).GetEnumerator();
        }

        void IDictionary.Remove(object key)
        {
            ((IDictionary)dictionary).Remove(key);
        }
        void ICollection.CopyTo(Array array, int index)
        {
            ((IDictionary)dictionary).CopyTo(array, index);
        }
    }
}
