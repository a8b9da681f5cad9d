/*
 * Holds a parent's credentials keyed by ID. They are backed by a persisted collection that is
 * rewritten under a lock, while readers use a dictionary snapshot that is swapped rather than
 * edited. ReplaceCredentials takes a server list, moves each password from link encryption to the
 * zone's local secret store and marks the entries Stored. Prompted template answers come back
 * through FromShared as template-cache entries marked Local. ExportTemplateCacheCredentials sends
 * those local entries back, re-encrypted for the link, and Get and List filter by the caller's
 * authorization.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
    public sealed class Credentials : EntitySet<Guid, Credential>
    {
        public override Entity Parent
        {
            get
            {
                return this._parent;
            }
        }

        internal Credentials(Entity parent, ICollection<Galdezo.Agent.DAL.Credential> model)
        {
            this._collection = model;
            this._parent = parent;
            this.Load(model);
        }

        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            if (action.Equals(StringDecoder.DecodeString("", 58720)))
            {
                return false;
            }
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// A fresh dictionary is built and swapped in, so a reader partway through enumeration
        /// keeps the old snapshot. A later model with a duplicate ID replaces the earlier one.
        /// </summary>
        private void Load(ICollection<Galdezo.Agent.DAL.Credential> models)
        {
            Dictionary<Guid, Credential> dictionary = new Dictionary<Guid, Credential>(models.Count);
            foreach (Galdezo.Agent.DAL.Credential item in models)
            {
                dictionary[item.ID] = new Credential(this._parent, item);
            }
            this._storage = dictionary;
        }

        internal Credential FromShared(Galdezo.Agent.Shared.Credential credential)
        {
            // An existing template-cache entry with the same ID is updated in place: the incoming
            // UserName becomes its custom user name, and both setters mark it Local. Any other
            // match, including a plain template with that ID, falls through to creating a new
            // record.
            if (this._storage.TryGetValue(credential.ID, out var value) && value.Type == CredentialType.TemplateCache)
            {
                value.CustomUserName = credential.UserName;
                value.Password = credential.Password;
                value.Commit();
                return value;
            }
            Galdezo.Agent.DAL.Credential model = new Galdezo.Agent.DAL.Credential
            {
                RequireUserName = credential.RequireUserName,
                UserName = credential.UserName,
                ID = credential.ID,
                Name = null,
                Type = (int)CredentialType.TemplateCache,
                CustomUserName = credential.CustomUserName,
                Password = this.Find<Zone>().SecretStore.Encrypt(credential.Password),
                State = (byte)CredentialState.Local
            };
            // The dictionary is copied and extended rather than edited, which keeps the snapshot
            // unchanged for readers of _storage that don't lock.
            lock (this._lock)
            {
                this._collection.Add(model);
                value = new Credential(this._parent, model);
                value.Commit();
                Dictionary<Guid, Credential> dictionary = new Dictionary<Guid, Credential>(this._storage);
                Guid key = value.ID;
                dictionary[key] = value;
                this._storage = dictionary;
            }
            return value;
        }

        internal void ReplaceCredentials(ICollection<Galdezo.API.ServerAgent.V1.Credential> collection)
        {
            lock (this._lock)
            {
                // Clearing also drops local template-cache entries, including ones not yet
                // exported, unless the server list brings them back.
                this._collection.Clear();
                Zone zone = this.Find<Zone>();
                foreach (Galdezo.API.ServerAgent.V1.Credential item in collection)
                {
                    // The password arrives encrypted for the link. It is decrypted with zone.Links
                    // and re-encrypted with the zone's secret store before it is stored.
                    Galdezo.Agent.DAL.Credential credential = new Galdezo.Agent.DAL.Credential
                    {
                        ID = item.ID,
                        Name = item.Name,
                        Type = item.Type,
                        RequireUserName = item.RequireUserName,
                        UserName = item.UserName,
                        CustomUserName = item.CustomUserName,
                        Password = zone.SecretStore.Encrypt(zone.Links.Decrypt(item.Password)),
                        State = (byte)CredentialState.Stored
                    };
                    this._collection.Add(credential);
                }
                // Loading from _collection makes the dictionary match exactly what was persisted.
                this.Load(this._collection);
            }
        }

        /// <summary>
        /// The iterator is lazy: the zone lookup, the List authorization check and each password
        /// re-encryption run only as the caller enumerates. It sends only template-cache entries
        /// still marked Local, each with its ID, type, custom user name and password.
        /// </summary>
        internal IEnumerable<Galdezo.API.ServerAgent.V1.Credential> ExportTemplateCacheCredentials(EnvironmentContextToken context)
        {
            Zone zone = this.Find<Zone>();
            foreach (Credential item in this.List(context))
            {
                if (item.Type == CredentialType.TemplateCache && item.StoredState == CredentialState.Local)
                {
                    Galdezo.API.ServerAgent.V1.Credential credential = new Galdezo.API.ServerAgent.V1.Credential();
                    credential.ID = item.ID;
                    credential.Type = (int)item.Type;
                    credential.CustomUserName = item.CustomUserName;
                    credential.Password = zone.Links.Encrypt(item.Password);
                    yield return credential;
                }
            }
        }

        public override Credential Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            Credential credential;
            if (!this._storage.TryGetValue(id, out credential))
            {
                return null;
            }
            if (!credential.Authorized(context, StringDecoder.DecodeString("", 60786)))
            {
                throw new RestAccessDeniedException();
            }
            return credential;
        }

        public override IEnumerable<Credential> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            foreach (Credential credential in this._storage.Values)
            {
                if (credential.Authorized(context, StringDecoder.DecodeString("", 60469)))
                {
                    yield return credential;
                }
            }
        }

        private readonly object _lock = new object();

        private readonly ICollection<Galdezo.Agent.DAL.Credential> _collection;

        private readonly Entity _parent;

        private volatile Dictionary<Guid, Credential> _storage = new Dictionary<Guid, Credential>();
    }
}
