/*
 * Exposes a directory of users, groups and other identities through the REST layer, and keeps
 * in-memory copies of them. The IdentitySource entity stores its settings in a DAL record. Flush
 * turns three policy objects into JSON before each commit, and Initialize reads them back after a
 * load or a create. Identity reads go through a shared SynchronizerContext, whose callback
 * rebuilds a dictionary from a full listing or applies a delta listing from the subclass hooks.
 * ContactSynchronizer derives a filtered contact dictionary from that identity list. IdentitySet
 * and ContactSet are the REST collections that read these caches and drop items the caller may not
 * view.
 */
using System;
using System.Threading;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;

using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Template;
using Galdezo.Server.Config;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// REST entity for one directory source. Subclasses supply the real lookups by overriding the
    /// protected Get, List, DeltaList and CreateDeltaContext hooks and the authentication methods.
    /// The defaults here return nothing, so a plain instance always lists an empty directory. A
    /// source whose ID is Guid.Empty is the zone-level source: it cannot be created, and its
    /// settings are written to the parent zone instead of its own record.
    /// </summary>
    public class IdentitySource : Entity<Guid, Galdezo.Server.DAL.IdentitySource>
    {
        /// <summary>
        /// Shared per zone or per source through Instance, so every entity object for the same
        /// source reads the same identity snapshot.
        /// </summary>
        private readonly IdentitySource.SynchronizerContext synchronizer;
        /// <summary>
        /// Shared in the same way as the identity synchronizer, keyed by the same zone-or-ID rule.
        /// </summary>
        private readonly ContactSynchronizer contactSynchronizer;

        /// <summary>
        /// Identity kinds that every synchronization pass requests from List or DeltaList.
        /// </summary>
        private static readonly IdentityType UserTypes = IdentityType.User | IdentityType.Group | IdentityType.Device | IdentityType.DeviceCollection | IdentityType.Context;
        /// <summary>
        /// Second-level cache for single lookups that miss the synchronized snapshot. It is keyed
        /// by the ID with any prefix up to and including the first backslash removed.
        /// </summary>
        private readonly CacheDictionary<string, Identity> idToObjects = new CacheDictionary<string, Identity>(10, true);

        /// <summary>
        /// These three objects are the live copies; the matching data fields hold only their JSON
        /// form until Flush writes them back.
        /// </summary>
        private ContactConfig filters = new ContactConfig();
        private AccountLockoutPolicy accountLockout = new AccountLockoutPolicy();
        private PasswordPolicy passwordPolicy = new PasswordPolicy();

        [RestProperty]
        public Content Icon
        {
            get
            {
                Guid? icon = this.data.Icon;
                // No icon stored means null is returned without touching the content store.
                if (icon == null)
                {
                    return null;
                }

                return Contents.GetById(EnvironmentContext.Current, this.data.Icon.Value, CacheBehavior.Stale, CacheAccess.Read);
            }
            set
            {
                Content content = value;
                // Parsed as (!value?.Image) ?? (content != null). For a null value the left side
                // is null, so the result falls to content != null, which is false: no throw, and
                // the icon is cleared. For non-null content the check throws only when Image is
                // false.
                if (!value?.Image ?? content != null)
                {
                    throw new RestBadRequestException("invalid_argument object=image");
                }

                this.data.Icon = value?.ID;
            }
        }

        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public string Name
        {
            get
            {
                return this.data.Name;
            }
            set
            {
                this.data.Name = value;
            }
        }

        [RestProperty]
        public bool Enabled
        {
            get
            {
                return this.data.Enabled;
            }
            set
            {
                this.data.Enabled = value;
            }
        }

        [RestProperty(Searchable = true)]
        public string DisplayName
        {
            get
            {
                return this.data.DisplayName;
                
            }
            set
            {
                this.data.DisplayName = value;
            }
        }

        [RestProperty]
        public bool Hidden
        {
            get
            {
                return this.data.Hidden;
            }
            set
            {
                this.data.Hidden = value;
            }
        }

        [RestProperty(Searchable = true)]
        public string Description
        {
            get
            {
                return this.data.Description;
            }
            set
            {
                this.data.Description = value;
            }
        }
        
        [RestProperty]
        public string Type
        {
            get
            {
                return this.data.Type;
            }
        }

        [RestProperty(Nullable = false)]
        public ContactConfig ContactFilters
        {
            get
            {
                return this.filters;
            }
            set
            {
                this.filters = value;
            }
        }

        [RestProperty(Nullable = false)]
        public AccountLockoutPolicy AccountLockoutPolicy
        {
            get
            {
                return this.accountLockout;
            }
            set
            {
                this.accountLockout = value;
            }
        }

        [RestProperty(Nullable = false)]
        public PasswordPolicy PasswordPolicy
        {
            get
            {
                return this.passwordPolicy;
            }
            set
            {
                this.passwordPolicy = value;
            }
        }

        /// <summary>
        /// Resolved with the elevated context so that the zone can be read even when the current
        /// caller could not view it.
        /// </summary>
        public override IEntity Parent
        {
            get
            {
                return Entities.Get<Zone>((EnvironmentContext)EnvironmentContext.Current?.Elevated, this.data.Parent, CacheBehavior.Default, CacheAccess.Read);
            }
        }

        internal Guid ZoneID
        {
            get
            {
                return this.data.Parent;
            }
            set
            {
                this.data.Parent = value;
            }
        }

        [RestProperty]
        public IdentitySourceAuthenticator Authenticator
        {
            // Looked up by this source's ID; the setter ignores its value, and an authenticator is
            // attached through Set instead.
            get
            {
                return AuthenticatorIdentitySources.Get2(this.data.ID, CacheBehavior.Default, CacheAccess.Default);
            }
            set
            {
            }
        }

        [RestProperty]
        public IdentitySet<User> Users
        {
            get;
            private set;
        }

        [RestProperty]
        public IdentitySet<Group> Groups
        {
            get;
            private set;
        }

        [RestProperty]
        public IdentitySet<Identity> Identities
        {
            get;
            private set;
        }

        [RestProperty]
        public ContactSet Contacts
        {
            get;
            private set;
        }

        [RestProperty]
        public virtual AuthenticationMethod[] Methods
        {
            get
            {
                return new AuthenticationMethod[0];
            }
            set
            {
            }
        }

        protected internal IdentitySource(Galdezo.Server.DAL.IdentitySource data) : base(data)
        {
            // The constructor runs for new records too, so both synchronizers exist before the
            // first commit.
            this.synchronizer = SynchronizerContext.Instance(data.ID, data.Parent);
            this.contactSynchronizer = ContactSynchronizer.Instance(data.ID, data.Parent);

            // A new record has no stored JSON or collections yet; InternalCommit calls Initialize
            // after the Add succeeds.
            if (data.ObjectState != Galdezo.DAL.DataObjectState.New)
            {
                this.Initialize();
            }
        }

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // The zone-level source is never created through the REST layer; any other action
            // falls through to the normal check.
            if (this.ID.Equals(Guid.Empty))
            {
                if (action.Equals("create"))
                {
                    return false;
                }
            }

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Rebuilds the policy objects from their JSON fields, falling back to defaults when a
        /// field is null or empty. It then hands the current object version to both synchronizers,
        /// which discard their cached data when the version is newer than the one they last built
        /// from. Finally it creates the REST collections, which stay null until this has run.
        /// </summary>
        protected virtual void Initialize()
        {
            if (string.IsNullOrEmpty(this.data.Filters))
            {
                this.ContactFilters = new ContactConfig();
            }
            else
            {
                this.ContactFilters = JsonSerializer.FromString<ContactConfig>(this.data.Filters, System.Contract);
            }

            if (string.IsNullOrEmpty(data.AccountLockoutPolicy))
            {
                this.AccountLockoutPolicy = new AccountLockoutPolicy();
            }
            else
            {
                this.AccountLockoutPolicy = JsonSerializer.FromString<AccountLockoutPolicy>(data.AccountLockoutPolicy, System.Contract);
            }

            if (string.IsNullOrEmpty(data.PasswordPolicy))
            {
                this.PasswordPolicy = new PasswordPolicy();
            }
            else
            {
                this.PasswordPolicy = JsonSerializer.FromString<PasswordPolicy>(data.PasswordPolicy, System.Contract);
            }
            // Run after every load, as Flush also does after serialization.
            this.PasswordPolicy.Update();

            // Also refreshes the zone stored by the shared synchronizers, since the first caller
            // of Instance fixed it.
            synchronizer.Initialize(this.data.Parent, this.data.ObjectVersion);
            this.contactSynchronizer.Initialize(this.data.Parent, this.data.ObjectVersion);

            this.Users = new IdentitySet<User>(this);
            this.Groups = new IdentitySet<Group>(this);
            this.Identities = new IdentitySet<Identity>(this);
            this.Contacts = new ContactSet(this);
        }

        /// <summary>
        /// Writes the live policy objects back into the data record; it must run before any DAL
        /// write, or edits made through the properties would be lost.
        /// </summary>
        protected virtual void Flush()
        {
            this.data.Filters = JsonSerializer.ToString<ContactConfig>(this.ContactFilters, System.Contract);
            this.data.AccountLockoutPolicy = JsonSerializer.ToString<AccountLockoutPolicy>(this.AccountLockoutPolicy, System.Contract);
            this.data.PasswordPolicy = JsonSerializer.ToString<PasswordPolicy>(this.PasswordPolicy, System.Contract);

            this.PasswordPolicy.Update();
        }

        /// <summary>
        /// Null means "no delta support": the synchronizer then always does a full List pass.
        /// </summary>
        protected virtual object CreateDeltaContext()
        {
            return null;
        }
 
        /// <summary>
        /// Attaching an Authenticator only stamps this source's ID onto it; the authenticator
        /// entity itself is stored elsewhere. Any other entity type under that segment throws, and
        /// other segments go to the base handler.
        /// </summary>
        protected internal override void Set(EnvironmentContext context, string segment, IRestEntity entity)
        {
            if (string.Equals(segment, "Authenticator", StringComparison.OrdinalIgnoreCase))
            {
                if (entity is IdentitySourceAuthenticator)
                {
                    (entity as IdentitySourceAuthenticator).IdentitySourceID = this.data.ID;
                    return;
                }

                throw new NotImplementedException();
            }

            base.Set(context, segment, entity);
        }

        /// <summary>
        /// Removes the DAL record after a delete authorization check. A reference error from the
        /// DAL becomes a REST "referenced" error naming this source; other DAL errors pass through
        /// unchanged.
        /// </summary>
        protected sealed override void InternalDelete(EnvironmentContext context)
        {
            if (!this.Authorized(context, "delete"))
            {
                throw new RestAccessDeniedException();
            }

            try
            {
                DAL.IdentitySources.Remove(this.data.ID);
            }
            catch (Galdezo.DAL.DalException ex)
            {
                if (ex is Galdezo.DAL.DalReferencedException)
                {
                    throw new RestResourceReferencedException(this.Name);
                }

                throw;
            }
        }

        /// <summary>
        /// Saves the entity in one of three ways. A new record is added and then initialized. An
        /// existing record with a real ID is modified. The zone-level source, with an empty ID,
        /// copies its fields into the parent zone's settings instead. Flush runs before any of
        /// these, so all three ways see current JSON.
        /// </summary>
        protected internal sealed override void InternalCommit(EnvironmentContext context, Galdezo.DAL.DataObjectState state)
        {
            if (!this.Authorized(context, state == Galdezo.DAL.DataObjectState.New ? "create" : "update"))
            {
                throw new RestAccessDeniedException();
            }

            this.Flush();

            try
            {
                // "System" in any letter case is reserved for the zone-level source; a named
                // source with that name is rejected before any write.
                if (!data.ID.Equals(Guid.Empty) && string.Equals(data.Name, "System", StringComparison.OrdinalIgnoreCase))
                {
                    throw new RestDuplicateResourceException("forbidden_name name=System");
                }

                if (state == Galdezo.DAL.DataObjectState.New)
                {
                    DAL.IdentitySources.Add(data);
                    // Initialize is deferred to here because the constructor skipped it for new
                    // records.
                    this.Initialize();
                }
                else if (!data.ID.Equals(Guid.Empty))
                {
                    DAL.IdentitySources.Modify(data);
                }
                else
                {
                    Zone parent = this.Parent as Zone;
                    // The zone setting holds the inverse of Hidden: Hidden = false stores true.
                    parent.Settings.SetValue(EnvironmentContext.System, "directory_identity_source_display_name", !data.Hidden);
                    parent.Settings.SetValue(EnvironmentContext.System, "directory_identity_source_contact_config", data.Filters);
                    parent.Settings.SetValue(EnvironmentContext.System, "directory_identity_source_lockout", data.AccountLockoutPolicy);
                    parent.Settings.SetValue(EnvironmentContext.System, "directory_identity_source_password", data.PasswordPolicy);
                }
            }
            catch (Galdezo.DAL.DalException ex)
            {
                // A DAL duplicate becomes a RestDuplicateResourceException; other DAL errors
                // propagate.
                if (ex is Galdezo.DAL.DalDuplicateException)
                {
                    throw new RestDuplicateResourceException("forbidden_name name=System");
                }

                throw;
            }
        }
        
        /// <summary>
        /// Finds one identity by ID, or returns null when the source is disabled. Bypass reads and
        /// ReadWrite access go straight to the subclass Get. Otherwise the full ID is tried in the
        /// synchronized snapshot, and only a miss falls back to the per-ID cache.
        /// </summary>
        protected Identity Get(EnvironmentContext context, EntityType type, string id, CacheBehavior behavior, CacheAccess access)
        {
            if (!data.Enabled)
            {
                return null;
            }

            // The ambient cache scope may override the requested behavior, so the branch below
            // tests the adjusted value.
            Galdezo.DAL.CacheScope.Process(ref behavior);

            Identity identity = null;
            if (behavior == CacheBehavior.Bypass || access == CacheAccess.ReadWrite)
            {
                // The prefix is stripped up to the first backslash: "CORP\alice" has the backslash
                // at index 4, so Substring(5) gives "alice". With no backslash, IndexOf returns -1
                // and the whole ID is kept.
                identity = Get(type, id.Substring(id.IndexOf('\\') + 1));
            }
            else
            {
                if (!synchronizer.TryGetValue(id, out identity, behavior))
                {
                    string sid = id.Substring(id.IndexOf('\\') + 1);
                    // The subclass Get runs only when the stripped ID is not already cached.
                    identity = idToObjects.GetOrAdd(sid, () =>
                    {
                        return Get(type, sid);
                    });
                }
            }

            return identity;
        }

        /// <summary>
        /// An iterator, so the Enabled check and cache-scope adjustment happen when enumeration
        /// starts, not when this is called. Bypass streams the subclass List directly. Otherwise
        /// the snapshot is filtered to identities whose Type shares at least one flag bit with the
        /// requested flags.
        /// </summary>
        protected IEnumerable<Identity> List(EnvironmentContext context, IdentityType flags, CacheBehavior behavior)
        {
            if (!this.data.Enabled)
            {
                yield break;
            }

            Galdezo.DAL.CacheScope.Process(ref behavior);

            if (behavior == CacheBehavior.Bypass)
            {
                foreach (Identity identity in this.List(flags, behavior))
                {
                    yield return identity;
                }

                yield break;
            }

            foreach(Identity identity in this.synchronizer.Value(behavior).Values)
            {
                if ((identity.Type & flags) != IdentityType.Unknown)
                {
                    yield return identity;
                }
            }
        }

        /// <summary>
        /// Used by IdentitySet.Add; without an override, adding an identity always throws.
        /// </summary>
        public virtual void Add(Identity identity)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Hook for a direct lookup by ID without prefix; null means not found.
        /// </summary>
        protected virtual Identity Get(EntityType type, string id)
        {
            return null;
        }

        /// <summary>
        /// Hook for a full enumeration, used for bypass reads and by full synchronization passes.
        /// </summary>
        protected virtual IEnumerable<Identity> List(IdentityType flags, CacheBehavior behavior)
        {
            yield break;
        }

        /// <summary>
        /// Hook for incremental enumeration against the context from CreateDeltaContext. A
        /// DeletedIdentity in the result removes that ID from the snapshot.
        /// </summary>
        protected virtual IEnumerable<Identity> DeltaList(object context, IdentityType flags)
        {
            yield break;
        }

        public virtual User Authenticate(AuthenticationMethod method, string username)
        {
            // Passes a null password to the three-argument overload.
            return this.Authenticate(method, username, null);
        }

        public virtual User Authenticate(AuthenticationMethod method, string username, string password)
        {
            // By default every password sign-in is rejected as a bad request.
            throw new RestBadRequestException("invalid_argument object=password");
        }

        public virtual Uri Authorize(string username, Dictionary<string, string> parameters)
        {
            return null;
        }

        public virtual User VerifyAuthorizationCode(string code)
        {
            return null;
        }

        public virtual User VerifyAuthorizationAccessToken(string accessToken)
        {
            return null;
        }

        public virtual Uri Logout(string username)
        {
            return null;
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Task Synchronize(RestRequestContext request)
        {
            // REST action: queues a background synchronization task for this source under the
            // caller's session.
            return TaskHandlers.IdentitySourceSync.Create(request.Session as EnvironmentContext, this);
        }

        internal void RefreshIntrinsics()
        {
            // The zone-level source has no DAL record to refresh.
            if (!this.data.ID.Equals(Guid.Empty))
            {
                DAL.IdentitySources.Refresh(this.data.ID);
            }
        }

        /// <summary>
        /// Cancels any pass already running, then asks the cache for a fresh one.
        /// </summary>
        public void Synchronize()
        {
            synchronizer.Delta(true);
        }

        public void ExpireCache()
        {
            synchronizer.Expire();
        }

        /// <summary>
        /// Keeps a contact dictionary built from the users of one identity source, filtered by its
        /// ContactConfig. It is rebuilt through the CacheSynchronizer callback and also records
        /// which contact fields are switched off.
        /// </summary>
        internal class ContactSynchronizer
        {
            private Guid id;
            private Guid zone;
            /// <summary>
            /// Object version of the source the disabled-field set was last built from; 0 until the
            /// first successful callback.
            /// </summary>
            private ulong needsUpdate;
            private readonly CacheSynchronizer<Dictionary<string, Contact>> synchronizer;

            private HashSet<string> disableFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            internal ContactSynchronizer(Guid id, Guid parent)
            {
                this.id = id;
                this.zone = parent;

                // The first timing value is smaller for the zone-level source than for a source
                // with a real ID; the other two are the same for both.
                synchronizer = new CacheSynchronizer<Dictionary<string, Contact>>(null, this.SynchronizeCallback,
                    id.Equals(Guid.Empty) ? 2000 : 900000, 
                    60 * 60 * 24, 1000 * 60 * 60 * 24);
            }

            internal static ContactSynchronizer Instance(Guid id, Guid zone)
            {
                // All sources with an empty ID in one zone share one instance; each real ID gets
                // its own. The id and zone captured here come from whichever caller creates the
                // instance first.
                Guid key = id.Equals(Guid.Empty) ? zone : id;
                return Singleton<Guid, ContactSynchronizer>.Instance(key, c =>
                {
                    return new ContactSynchronizer(id, zone);
                });
            }

            internal void Initialize(Guid zone, ulong version)
            {
                this.zone = zone;

                // Example: the record is saved and reaches version 5 while the last build saw
                // version 4, so the cached contacts are cleared. Equal or older versions keep
                // them.
                if (version > this.needsUpdate)
                {
                    synchronizer.Clear();
                }
            }

            internal IReadOnlyDictionary<string, Contact> Values(CacheBehavior behavior = CacheBehavior.Stale)
            {
                return synchronizer.Value(behavior);
            }

            internal bool TryGetValue(string id, out Contact value, CacheBehavior behavior = CacheBehavior.Stale)
            {
                Dictionary<string, Contact> values;
                // Fails when the synchronizer has no dictionary to offer for the given behavior,
                // in which case the contact is reported as absent.
                if (!synchronizer.TryGetValue(ref behavior, out values))
                {
                    value = null;
                    return false;
                }

                return values.TryGetValue(id, out value);
            }

            /// <summary>
            /// Rebuilds the whole contact dictionary from the source's current users. It re-reads
            /// the source with Expired so that config edits are seen. A missing source, a disabled
            /// source or disabled contacts all give an empty dictionary. Any exception returns the
            /// previous dictionary, or an empty one when there was none.
            /// </summary>
            private Dictionary<string, Contact> SynchronizeCallback(object context, Dictionary<string, Contact> value)
            {
                try
                {
                    Zone parent = Database.System.Zones.Get(EnvironmentContext.System, this.zone, CacheBehavior.Stale, CacheAccess.Read);
                    IdentitySource source = parent?.IdentitySources.Get(EnvironmentContext.System, this.id, CacheBehavior.Expired, CacheAccess.Read);
                    if (source == null)
                    {
                        return new Dictionary<string, Contact>();
                    }

                    ContactConfig config = source.ContactFilters;
                    if (!source.Enabled || !config.Enabled)
                    {
                        return new Dictionary<string, Contact>();
                    }

                    // The disabled-field set is rebuilt only when the source's version has changed
                    // since the last build.
                    if (source.ObjectVersion != this.needsUpdate)
                    {
                        this.disableFilter = new HashSet<string>(config.DisableFields, StringComparer.OrdinalIgnoreCase);
                        this.needsUpdate = source.ObjectVersion;
                    }

                    // Sized from the previous result when one exists, else 1024.
                    Dictionary<string, Contact> values = new Dictionary<string, Contact>(value?.Count ?? 1024);

                    // Hver gang vi synce'er, skal vi konstruere et øjeblikssbillede af alle kontakter:

                    HashSet<string> memberFilter = null;
                    // A RequireGroup that names a group which cannot be found gives an empty
                    // member set. Every user is then skipped and the result is empty. No
                    // RequireGroup leaves memberFilter null, and then no group filter applies.
                    Group group = string.IsNullOrEmpty(config.RequireGroup) ? null : source.Get(EnvironmentContext.System, EntityType.Group, config.RequireGroup, CacheBehavior.Stale, CacheAccess.Read) as Group;
                    if (group != null)
                    {
                        memberFilter = new HashSet<string>(group.Users);
                    }
                    else if (!string.IsNullOrEmpty(config.RequireGroup))
                    {
                        memberFilter = new HashSet<string>();
                    }

                    foreach (Identity identity in source.List(EnvironmentContext.System, IdentityType.User, CacheBehavior.Stale))
                    {
                        User user = identity as User;
                        if (user != null)
                        {
                            // Membership is tested against identity.ID, so the group's Users
                            // entries must be in the same ID form.
                            if (memberFilter != null && !memberFilter.Contains(identity.ID))
                            {
                                continue;
                            }

                            if (config.RequireMail && string.IsNullOrEmpty(user.Mail))
                            {
                                continue;
                            }

                            // Add throws on a repeated ID; the catch below then returns the
                            // previous dictionary instead of a partial one.
                            values.Add(user.ID, new Contact(this, user));
                        }
                    }

                    return values;
                }
                catch (Exception)
                {
                    return value ?? new Dictionary<string, Contact>();
                }
            }

            /// <summary>
            /// Case-insensitive check against the DisableFields from the last build; empty until
            /// the first build succeeds.
            /// </summary>
            public bool Disabled(string field)
            {
                return this.disableFilter.Contains(field);
            }
        }

        /// <summary>
        /// REST collection of the contacts held by the owning source's ContactSynchronizer. The
        /// cache behavior and access arguments are ignored, and every read uses the synchronizer's
        /// stale default.
        /// </summary>
        public class ContactSet : EntitySet<string, Contact>
        {
            private readonly IdentitySource source;

            protected override IEntity Parent
            {
                get
                {
                    return source;
                }
            }

            internal protected ContactSet(IdentitySource source)
            {
                this.source = source;
            }

            public override Contact Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
            {
                Contact contact;
                if (!source.contactSynchronizer.TryGetValue(id, out contact))
                {
                    return null;
                }

                // A contact that exists but may not be viewed raises an access error rather than
                // looking absent.
                if (!contact.Authorized(context, "view"))
                {
                    throw new RestAccessDeniedException();
                }

                return contact;
            }

            public override IEnumerable<Contact> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
            {
                foreach (KeyValuePair<string, Contact> kvp in this.source.contactSynchronizer.Values())
                {
                    Contact contact = kvp.Value;
                    // Unlike Get, listing silently skips contacts the caller may not view.
                    if (!contact.Authorized(context, "view"))
                    {
                        continue;
                    }

                    yield return contact;
                }
            }
        }

        /// <summary>
        /// Holds the synchronized identity dictionary for one source and runs the sync passes that
        /// fill it. Its cancellation source is live only while a pass is running, so Delta can stop
        /// that pass.
        /// </summary>
        internal class SynchronizerContext
        {
            /// <summary>
            /// Object version the current delta context was created for; a different version forces
            /// a new context and a fresh snapshot.
            /// </summary>
            private ulong needsUpdate = 0;

            private Guid id;
            private Guid zone;
            private CancellationTokenSource cancellation;
            private readonly CacheSynchronizer<Dictionary<string, Identity>> synchronizer;

            private SynchronizerContext(Guid id, Guid zone)
            {
                this.needsUpdate = 0;
                this.id = id;
                this.zone = zone;

                // The zone-level source gets smaller timing values in all three positions than a
                // source with a real ID.
                if (id.Equals(Guid.Empty))
                {
                    this.synchronizer = new CacheSynchronizer<Dictionary<string, Identity>>(null, this.SynchronizeCallback,
                        1000 * 60 * 2, 60 * 60 * 5, 1000 * 60 * 3);
                }
                else
                {
                    this.synchronizer = new CacheSynchronizer<Dictionary<string, Identity>>(null, this.SynchronizeCallback,
                        1000 * 60 * 15, 60 * 60 * 24, 1000 * 60 * 60 * 8);
                }
            }

            internal static SynchronizerContext Instance(Guid id, Guid zone)
            {
                // Keyed the same way as ContactSynchronizer.Instance: by zone for the empty ID,
                // otherwise by the source ID.
                Guid key = id.Equals(Guid.Empty) ? zone : id;
                return Singleton<Guid, SynchronizerContext>.Instance(key, c => 
                {
                    return new SynchronizerContext(id, zone);
                });
            }

            internal void Initialize(Guid zone, ulong version)
            {
                this.zone = zone;

                // Clears the cache when the entity version is newer than the one the last pass
                // saw; the next read then triggers a rebuild.
                if (version > this.needsUpdate)
                {
                    synchronizer.Clear();
                }
            }

            internal IReadOnlyDictionary<string, Identity> Value(CacheBehavior behavior = CacheBehavior.Stale)
            {
                return synchronizer.Value(behavior);
            }

            internal bool TryGetValue(string id, out Identity value, CacheBehavior behavior = CacheBehavior.Stale)
            {
                Dictionary<string, Identity> values;
                if (!synchronizer.TryGetValue(ref behavior, out values))
                {
                    value = null;
                    return false;
                }

                return values.TryGetValue(id, out value);
            }

            internal void Delta(bool cancelRunning = false)
            {
                if (cancelRunning)
                {
                    try
                    {
                        // The token source may be null, or disposed by the pass's finally block at
                        // the same moment; any exception from Cancel is ignored so that the
                        // refresh still runs.
                        this.cancellation?.Cancel();
                    }
                    catch
                    {
                    }
                }

                synchronizer.Refresh();
            }

            internal void Expire()
            {
                synchronizer.Expire();
            }

            /// <summary>
            /// Builds the next identity dictionary. Passes `context` as the stored delta context
            /// and `values` as the previous result, both possibly null. With a delta context and a
            /// previous result it copies the old entries and applies the changes; otherwise it
            /// starts empty and takes everything the listing returns. A failure keeps the previous
            /// result when there is one.
            /// </summary>
            private Dictionary<string, Identity> SynchronizeCallback(object context, Dictionary<string, Identity> values)
            {
                // All DAL reads during the pass share a read-only cache scope.
                using (Galdezo.DAL.CacheScope scope = new Galdezo.DAL.CacheScope(CacheBehavior.Default, CacheAccess.Default, Galdezo.DAL.QueryOptions.ReadOnly))
                {
                    Zone parent = Database.System.Zones.Get(EnvironmentContext.System, this.zone, CacheBehavior.Stale, CacheAccess.Read);
                    // Expired forces a fresh read of the source, so that Enabled and ObjectVersion
                    // reflect the latest save.
                    IdentitySource source = parent?.IdentitySources.Get(EnvironmentContext.System, this.id, CacheBehavior.Expired, CacheAccess.Read);
                    if (source == null)
                    {
                        return new Dictionary<string, Identity>();
                    }

                    if (!source.Enabled)
                    {
                        LogManager.Write(LogLevel.Info, "directory_synchronize_abort identity_source={0} identity_source_id={1}", source.Name, source.ID);
                        return new Dictionary<string, Identity>();
                    }

                    // Stored in a field so that Delta(true) from another caller can cancel this
                    // pass.
                    this.cancellation = new CancellationTokenSource();
                    try
                    {
                        CancellationToken token = this.cancellation.Token;
                        token.ThrowIfCancellationRequested();

                        if (source.ObjectVersion != this.needsUpdate)
                        {
                            // Dropping the context after a config change makes the pass below
                            // start from a new context and an empty dictionary.
                            context = null;
                            this.needsUpdate = source.ObjectVersion;
                        }

                        LogManager.Write(LogLevel.Info, "directory_synchronize_snapshot_begin identity_source={0} identity_source_id={1}", source.Name, source.ID);

                        if (context == null)
                        {
                            // Stored on the synchronizer so that the next callback receives it as
                            // `context`; a null result keeps later passes on full listings.
                            this.synchronizer.Context = context = source.CreateDeltaContext();
                        }

                        // Hvis vi returnerer en tom collection synces der IKKE.
                        Dictionary<string, Identity> identities;
                        if (context != null && values != null)
                        {
                            LogManager.Write(LogLevel.Info, "directory_synchronize_delta_begin identity_source={0} identity_source_id={1}", source.Name, source.ID);
                            // Case-insensitive copy, so deltas can overwrite or remove entries
                            // whose ID differs only in case.
                            identities = new Dictionary<string, Identity>(values, StringComparer.OrdinalIgnoreCase);
                        }
                        else
                        {
                            // Also case-insensitive; sized from the previous result when one
                            // exists, else 256.
                            identities = new Dictionary<string, Identity>(values?.Count ?? 256, StringComparer.OrdinalIgnoreCase);
                        }

                        token.ThrowIfCancellationRequested();
                        try
                        {
                            LogManager.Write(LogLevel.Info, "directory_synchronize_enumerate_begin identity_source={0} identity_source_id={1}", source.Name, source.ID);

                            if (context != null)
                            {
                                int changes = 0;
                                // With no previous result this delta listing acts as the first
                                // snapshot, which the log line below reports as such.
                                foreach (Identity identity in source.DeltaList(context, UserTypes))
                                {
                                    token.ThrowIfCancellationRequested();
                                    if (identity is DeletedIdentity)
                                    {
                                        // Tombstones only remove; Remove on a missing ID is a
                                        // no-op.
                                        identities.Remove(identity.ID);
                                    }
                                    else
                                    {
                                        identities[identity.ID] = identity;
                                    }

                                    // Counts every change from the listing, including removals of
                                    // IDs that were not present.
                                    ++changes;
                                }

                                if (values == null)
                                {
                                    LogManager.Write(LogLevel.Info, "directory_synchronize_enumerate_snapshot identity_source={0} identity_source_id={1} identities=[{2}]", source.Name, source.ID, identities.Count);
                                }
                                else
                                {
                                    LogManager.Write(LogLevel.Info, "directory_synchronize_enumerate_delta identity_source={0} identity_source_id={1} changes=[{2}]", source.Name, source.ID, changes);
                                }
                            }
                            else
                            {
                                foreach (Identity identity in source.List(UserTypes, CacheBehavior.Stale))
                                {
                                    token.ThrowIfCancellationRequested();
                                    // The indexer keeps the last entry when IDs repeat, so
                                    // duplicates do not throw here.
                                    identities[identity.ID] = identity;
                                }

                                LogManager.Write(LogLevel.Info, "directory_synchronize_enumerate_snapshot identity_source={0} identity_source_id={1} identities=[{2}]", source.Name, source.ID, identities.Count);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A cancellation is rethrown after logging, so the synchronizer does
                            // not receive a result from this pass.
                            if (ex is OperationCanceledException)
                            {
                                LogManager.Write(LogLevel.Warning, "directory_synchronize_aborted identity_source={0} identity_source_id={1}", source.Name, source.ID);
                                throw;
                            }

                            LogManager.Write(LogLevel.Warning, "directory_synchronize_enumerate_failed identity_source={0} identity_source_id={1} exception=[{2}]", source.Name, source.ID, ex);

                            // With no earlier result there is nothing to fall back on, so the
                            // error goes to the synchronizer.
                            if (values == null)
                            {
                                LogManager.Write(LogLevel.Error, "directory_synchronize_complete identity_source={0} identity_source_id={1} exception=[{2}]", source.Name, source.ID, ex);
                                throw;
                            }

                            LogManager.Write(LogLevel.Warning, "directory_synchronize_enumerate_fallback identity_source={0} identity_source_id={1} identities=[{2}]", source.Name, source.ID, values.Count);
                            // Returning the old dictionary keeps the last good state; a partly
                            // applied delta is discarded with the local copy.
                            return values;
                        }

                        return identities;
                    }
                    finally
                    {
                        // Reset to null so that a later Delta(true) does not cancel a disposed
                        // source.
                        this.cancellation?.Dispose();
                        this.cancellation = null;
                    }
                }
            }
        }

        /// <summary>
        /// REST collection over one source, limited by T: User maps to user identities, Group to
        /// groups, Identity to all synced kinds, and any other T gets Unknown. Reads go through the
        /// source's cached Get and List and apply the view check.
        /// </summary>
        [RestResource(Name = "Galdezo.Server.BLL.IdentitySource.Identities")]
        public class IdentitySet<T> : EntitySet<string, T> where T : Identity
        {
            private readonly EntityType type;
            private readonly IdentityType flags;
            private readonly IdentitySource source;
            private readonly bool local;

            protected override IEntity Parent
            {
                get
                {
                    return source;
                }
            }

            internal protected IdentitySet(IdentitySource source)
            {
                this.source = source;
                // True for the zone-level source, which gets a bypass retry on lookup misses and
                // keeps Expired reads on listing.
                this.local = this.source.ID.Equals(Guid.Empty);

                if (typeof(T) == typeof(User))
                {
                    this.type = EntityType.User;
                    this.flags = IdentityType.User;
                }
                else if (typeof(T) == typeof(Group))
                {
                    this.type = EntityType.Group;
                    this.flags = IdentityType.Group;
                }
                else if (typeof(T) == typeof(Identity))
                {
                    this.type = EntityType.Unknown;
                    this.flags = IdentityType.User | IdentityType.Group | IdentityType.Device | IdentityType.DeviceCollection | IdentityType.Context;
                }
                else
                {
                    this.type = EntityType.Unknown;
                    this.flags = IdentityType.Unknown;
                }
            }

            public override void Add(EnvironmentContext context, T entity)
            {
                // Delegates to the source, whose default Add throws NotImplementedException.
                this.source.Add(entity);
            }

            /// <summary>
            /// Any exception inside, including the access error thrown for an identity the caller
            /// may not view, is caught and returned as null.
            /// </summary>
            public override T Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
            {
                try
                {
                    Galdezo.DAL.CacheScope.Process(ref behavior, ref access);
                    // Expired is downgraded so that a single lookup serves the current snapshot
                    // instead of forcing a rebuild.
                    if (behavior == CacheBehavior.Expired)
                    {
                        behavior = CacheBehavior.Stale;
                    }

                    T identity = this.source.Get(context, this.type, id, behavior, access) as T;
                    // For the zone-level source, an ID missing from the snapshot is retried
                    // straight against the subclass Get.
                    if (this.local && identity == null && behavior != CacheBehavior.Bypass)
                    {
                        identity = this.source.Get(context, this.type, id, CacheBehavior.Bypass, access) as T;
                    }

                    if (identity == null)
                    {
                        return null;
                    }

                    if (!identity.Authorized(context, "view"))
                    {
                        throw new RestAccessDeniedException();
                    }

                    return identity;
                }
                catch
                {
                    return null;
                }
            }

            public override IEnumerable<T> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
            {
                // Behavior is adjusted only when the caller passed Default; explicit values are
                // used as given.
                if (behavior == CacheBehavior.Default)
                {
                    Galdezo.DAL.CacheScope.Process(ref behavior);
                    if (!local)
                    {
                        // Non-local sources read the stale snapshot instead of waiting for an
                        // expired one to rebuild.
                        if (behavior == CacheBehavior.Expired)
                        {
                            behavior = CacheBehavior.Stale;
                        }
                    }
                }

                // Results are collected eagerly, so an exception part-way through returns whatever
                // was gathered until then.
                List<T> identities = new List<T>(256);
                try
                {
                    foreach (Identity identity in this.source.List(context, this.flags, behavior))
                    {
                        if (!identity.Authorized(context, "view"))
                        {
                            continue;
                        }

                        // An identity whose runtime type does not match T is added as null.
                        identities.Add(identity as T);
                    }
                }
                catch
                {
                }

                return identities;
            }
        }

        /// <summary>
        /// Marker returned by DeltaList to say that an ID was removed. It carries only the ID;
        /// name, display name and parent are null, its type is Unknown, and setting a name throws.
        /// </summary>
        protected class DeletedIdentity : Identity
        {
            private readonly string id;

            public override string Name
            {
                get
                {
                    return null;
                }
                set
                {
                    throw new NotImplementedException();
                }
            }

            public override string DisplayName
            {
                get
                {
                    return null;
                }
                set
                {
                    throw new NotImplementedException();
                }
            }

            public override IdentityType Type
            {
                get
                {
                    return IdentityType.Unknown;
                }
            }

            public override string ID
            {
                get
                {
                    return this.id;
                }
            }

            public override IEntity Parent
            {
                get
                {
                    return null;
                }
            }

            public DeletedIdentity(string id)
            {
                this.id = id;
            }
        }
    }
}
