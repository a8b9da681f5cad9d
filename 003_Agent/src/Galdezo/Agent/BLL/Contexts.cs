/*
 * Keeps a parent entity's contexts indexed by ID and marks one of them as primary. The constructor
 * and ReplaceContexts both go through Load, which builds a new dictionary and swaps it in whole,
 * so Get and List read a complete snapshot without taking the lock. ReplaceContexts rebuilds the
 * set from a server-supplied list, but writes back to the persisted collection only the entries
 * flagged offline. Get and List check the caller's authorization on each context before returning
 * it.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
    public sealed class Contexts : EntitySet<Guid, Context>
    {
        public override Entity Parent
        {
            get
            {
                return this._parent;
            }
        }

        /// <summary>
        /// Set only by Load, to the first model it enumerated; null when the set is empty.
        /// </summary>
        public Context Primary
        {
            get
            {
                return this._primary;
            }
            private set
            {
                this._primary = value;
            }
        }

        /// <summary>
        /// The collection is kept so ReplaceContexts can rewrite it in place, and it is loaded at
        /// once so Primary and lookups are ready after construction.
        /// </summary>
        internal Contexts(Entity parent, ICollection<DAL.Context> model)
        {
            this._collection = model;
            this._parent = parent;
            this.Load(model);
        }

        /// <summary>
        /// One action is refused for the whole set whoever the caller is; every other action defers
        /// to the base rules.
        /// </summary>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            if (action.Equals(StringDecoder.DecodeString("", 62784)))
            {
                return false;
            }
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// The primary comes from enumeration order rather than from any flag, so callers must put
        /// the intended primary first. If two models share an ID, the dictionary keeps the later
        /// one.
        /// </summary>
        private void Load(ICollection<DAL.Context> models)
        {
            Context primary = null;
            Dictionary<Guid, Context> dictionary = new Dictionary<Guid, Context>(models.Count);
            foreach (DAL.Context item in models)
            {
                Context created = new Context(this._parent, item);
                if (primary == null)
                {
                    primary = created;
                }
                dictionary[item.ID] = created;
            }
            this.Primary = primary;
            this._storage = dictionary;
            // The debug dump is built only when that level is enabled. It lists each context's
            // name, ID and whether it is the primary, and the parent's type picks the header
            // wording.
            if (LogManager.HasLogLevel(LogLevel.Debug))
            {
                List<string> list = new List<string> { StringDecoder.DecodeString("", 61936) + ((this._parent is Zone) ? StringDecoder.DecodeString("", 59130) : StringDecoder.DecodeString("", 57915)) + StringDecoder.DecodeString("", 63724) };
                foreach (KeyValuePair<Guid, Context> item in dictionary)
                {
                    list.Add(string.Concat(new string[] { StringDecoder.DecodeString("", 62876), item.Value.Name, StringDecoder.DecodeString("", 57426), item.Key.ToString(), StringDecoder.DecodeString("", 58546), (item.Value.ID == primary.ID).ToString(), StringDecoder.DecodeString("", 61866) }));
                }
                LogManager.Write(LogLevel.Debug, list);
            }
        }

        /// <summary>
        /// Warnings are written when the primary appears, disappears or changes ID compared with
        /// the current one; the replacement goes ahead in every case.
        /// </summary>
        internal void ReplaceContexts(ICollection<API.ServerAgent.V1.Context> collection, API.ServerAgent.V1.Context primary)
        {
            if (primary == null && this.Primary != null)
            {
                LogManager.Write(LogLevel.Warning, ((this._parent is Zone) ? StringDecoder.DecodeString("", 59341) : StringDecoder.DecodeString("", 62088)) + StringDecoder.DecodeString("", 58677));
            }
            else if (primary != null && this.Primary == null)
            {
                LogManager.Write(LogLevel.Warning, string.Concat(new string[] { (this._parent is Zone) ? StringDecoder.DecodeString("", 59341) : StringDecoder.DecodeString("", 62088), StringDecoder.DecodeString("", 58439), primary.Name, StringDecoder.DecodeString("", 60831), primary.ID.ToString(), StringDecoder.DecodeString("", 62458) }));
            }
            else if (primary != null && this.Primary != null && !primary.ID.Equals(this.Primary.ID))
            {
                LogManager.Write(LogLevel.Warning, string.Concat(new string[] { (this._parent is Zone) ? StringDecoder.DecodeString("", 59341) : StringDecoder.DecodeString("", 62088), StringDecoder.DecodeString("", 58439), primary.Name, StringDecoder.DecodeString("", 60831), primary.ID.ToString(), StringDecoder.DecodeString("", 62458) }));
            }
            // list feeds the in-memory set and gets every entry, while _collection, the persisted
            // set, gets only offline ones. For example, a primary plus two others, where only the
            // second of the others is offline, leaves three loaded contexts but one persisted
            // record.
            List<DAL.Context> list = new List<DAL.Context>();
            lock (this._lock)
            {
                this._collection.Clear();
                // Adding the primary first is what makes Load choose it as Primary.
                if (primary != null)
                {
                    DAL.Context context = new DAL.Context
                    {
                        ID = primary.ID,
                        Name = primary.Name
                    };
                    if (primary.Offline)
                    {
                        this._collection.Add(context);
                    }
                    list.Add(context);
                }
                foreach (API.ServerAgent.V1.Context source in collection)
                {
                    DAL.Context model = new DAL.Context
                    {
                        ID = source.ID,
                        Name = source.Name
                    };
                    if (source.Offline)
                    {
                        this._collection.Add(model);
                    }
                    list.Add(model);
                }
                // Load runs inside the lock, so two concurrent replacements cannot interleave
                // their writes to _collection.
                this.Load(list);
            }
        }

        public override Context Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            Context found;
            // An unknown ID yields null, while a known but unauthorized one throws, so callers can
            // tell the two cases apart.
            if (!this._storage.TryGetValue(id, out found))
            {
                return null;
            }
            if (!found.Authorized(context, StringDecoder.DecodeString("", 61346)))
            {
                throw new RestAccessDeniedException();
            }
            return found;
        }

        public override IEnumerable<Context> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            foreach (Context item in this._storage.Values)
            {
                if (item.Authorized(context, StringDecoder.DecodeString("", 60904)))
                {
                    yield return item;
                }
            }
        }

        private readonly object _lock = new object();

        private readonly ICollection<DAL.Context> _collection;

        private readonly Entity _parent;

        /// <summary>
        /// The dictionary is replaced whole rather than changed in place, and volatile makes the
        /// new reference visible to readers that don't lock.
        /// </summary>
        private volatile Dictionary<Guid, Context> _storage = new Dictionary<Guid, Context>();

        private Context _primary;
    }
}
