/*
 * Wraps a stored policy record as a REST entity whose filter text decides whether requests match.
 * Filter first compiles the generated filter text into a RestEntryFilter, under a lock and only
 * once. It then keeps one optimized copy of that filter per type key built from the request. Test
 * and Match build that key from the request's type or operation plus the native type of its
 * context. Both then run the filter. Delete and commit check permissions, reject builtin policies,
 * and turn data-layer errors into REST errors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Galdezo.DAL;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Logger;

namespace Galdezo.Server.BLL
{
    public class Policy : Entity<Guid, DAL.Policy>, IEntity, IEntityName {
        /// <summary>
        /// Maps a type key to the filter optimized for it; it is never changed in place but
        /// replaced by a fresh copy under the lock, so lock-free readers always see a complete
        /// dictionary.
        /// </summary>
        volatile Dictionary<string, RestEntryFilter> _CachedGroupFilter = new Dictionary<string, RestEntryFilter>();
        /// <summary>
        /// Base filter compiled from the generated text, built lazily by Filter or eagerly by the
        /// Script setter; it is replaced to a deny-all filter if compiling fails.
        /// </summary>
        RestEntryFilter _CachedFilter;
        /// <summary>
        /// Generated filter text from the last compile; Script returns it before regenerating.
        /// </summary>
        string _CachedInput;
        /// <summary>
        /// Guards building and replacing both cached filters.
        /// </summary>
        readonly object _CachedLock = new object();

        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public string Name {
            get { return data.Name; }
            set { data.Name = value; }
        }
        [RestProperty]
        public bool Builtin {
            get { return data.Builtin; }
        }
        [RestProperty]
        public PolicyType Type {
            get { return (PolicyType)data.Type; }
        }
        [RestProperty(Searchable = true)]
        public string Description {
            get { return data.Description; }
            set { data.Description = value; }
        }
        [RestProperty(Access = RestPropertyAccessFlags.Read)]
        public virtual string Script {
            // Prefers the text from the last compile and otherwise generates from the stored
            // filter; any failure yields null instead of an exception.
            get { 
                try {
                    return _CachedInput ?? Generate(data.Filter);
                } catch {
                    return null;
                }
            }
            // The value is generated and compiled first, and data.Filter is stored only if that
            // succeeds; otherwise the request fails as a bad request and the stored filter is left
            // unchanged.
            set {
                try {
                    lock(_CachedLock)
                        _CachedFilter = new RestEntryFilter(Database.Model, _CachedInput = Generate(value));
                } catch(Exception e) {
                    throw new RestBadRequestException("Invalid filter specified: {0}", e.ToString());
                }
                data.Filter = value; 
            }
        }
        public override IEntity Parent
        {
            get
            {
                // Looks the parent up with the elevated form of the current environment; if there
                // is no current environment, null is passed instead.
                return Entities.Get(EnvironmentContext.Current?.Elevated, data.Parent);
            }
        }
        // For internal use only
        internal Guid ParentID {
            get { return data.Parent; }
            set { data.Parent = value; }
        }
        internal Policy(DAL.Policy o) : base(o)
        {           
        }

        /// <summary>
        /// Turns stored filter text into filter source; the base version returns it unchanged, and
        /// overrides in derived types change what Script, the setter and Filter compile.
        /// </summary>
        protected virtual string Generate(string input)
        {
            return input;
        }

        /// <summary>
        /// Builtin policies pass only the Edit action here, though InternalCommit still rejects any
        /// commit of a builtin policy.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // Only edition is allowed on builtin policies.
            if(Builtin && !action.Equals(PermissionActions.Edit))
                return false;

            // Delegate to default mechanism.
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Deletes the object from the database.
        /// </summary>
        protected override void InternalDelete(EnvironmentContext context)
        {
            if(!Authorized(context, PermissionActions.Delete))
                throw new RestAccessDeniedException();
            // The permission check comes first, so an unauthorized caller gets access denied even
            // on a builtin policy.
            if (Builtin)
                throw new InvalidOperationException();
            
            try
            {
                DAL.Policies.Remove(data.ID);
            }
            catch (DalException e)
            {
                // A policy still referenced elsewhere is reported by name; every other data-layer
                // error is rethrown as is.
                if(e is DalReferencedException)
                    throw new RestResourceReferencedException(Name);
                throw;
            }
        }

        /// <summary>
        /// Commits an object, inserting or updating the database record.
        /// </summary>
        /// <param name="state">State.</param>
        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // New records need Create permission and existing ones need Edit, and each state maps
            // to Add or Modify in the same way.
            if(!Authorized(context, state == DataObjectState.New ? PermissionActions.Create : PermissionActions.Edit))
                throw new RestAccessDeniedException();
            if (Builtin)
                throw new InvalidOperationException();

            try
            {
                if(state == DataObjectState.New)
                    DAL.Policies.Add(data);
                else DAL.Policies.Modify(data);
            }
            catch (DalException e)
            {
                // Only duplicate errors are translated, to a resource message; other data-layer
                // errors pass through.
                if(e is DalDuplicateException)
                    throw new RestDuplicateResourceException(Properties.Resources.PolicyDuplicateMessage);
                throw;
            }
        }

        /// <summary>
        /// Enumerates all entities that are affected by this object's removal.
        /// </summary>
        /// <returns>The affected entities.</returns>
        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<EntityPermissionUsage> GetDependents()
        {
            // Find dependencies for respective human interface.
            switch (Parent)
            {
                // Usage is read from the permissions of a Zone or System parent; any other parent,
                // including null, yields an empty array.
                case Zone zone:
                    return zone.Permissions.Usage(this, CacheBehavior.Default);
                case System sys:
                    return sys.Permissions.Usage(this, CacheBehavior.Default);
                default:
                    return new EntityPermissionUsage[0];
            }
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Policy Clone(string name, PolicyType? type = null) {
            // The target type is the given type or the current one. Team is never allowed, and
            // Role only when the source is already a Role. For example, cloning a Script as a Role
            // throws, cloning a Role as a Script is allowed, and cloning with no type keeps the
            // source type.
            if( ((type ?? Type) == PolicyType.Role && Type != PolicyType.Role) || (type ?? Type) == PolicyType.Team)
                throw new ArgumentException(string.Format(Properties.Resources.PolicyConvertMessage, type ?? Type), nameof(type));

            var newType = type ?? (PolicyType)data.Type;
            // A role clone copies the raw stored filter, while any other clone takes the generated
            // Script text, which is null if generating fails.
            var model = new DAL.Policy
            {
                Builtin = false,
                Description = data.Description,
                Type = (byte)newType,
                Name = name,
                Filter = newType == PolicyType.Role ? data.Filter : Script
            };

            // Role clones become PolicyRole and all others PolicyScript; the clone is then added
            // to the collection for this policy's parent.
            Policy rv = newType == PolicyType.Role ? (Policy)new PolicyRole(model) : new PolicyScript(model);
            Policies.Get(new Guid[] { data.Parent }).Add(rv);
            return rv;
        }

        /// <summary>
        /// Evaluates a custom request and determines whether the request
        /// matches the filter contained in the policy.
        /// </summary>
        /// <param name="request">Rest request.</param>
        /// <returns>true or false</returns>
        public bool Test(RestEntry request)
        {
            // The cache key is the request type and the context's native type joined by '#', so
            // type A on native type B gives "A#B"; the context value is expected to be a
            // RestEntry.
            request.TryGetValue(RestEntry.PROPERTY_TYPE, out object type);
            request.TryGetValue(RestEntry.PROPERTY_CONTEXT, out object ctx);
            var model = (ctx as RestEntry).NativeType;

            return Filter(request, RestFilterFlags.Default, $"{type}#{model}");
        }

        /// <summary>
        /// Lets internal callers pass the type key themselves and skip reading it from the request.
        /// </summary>
        internal bool Test(RestEntry request, string nativeType)
        {
            return Filter(request, RestFilterFlags.Default, nativeType);
        }

        /// <summary>
        /// Evaluates a custom request and determines whether the request
        /// matches the filter contained in the policy.
        /// </summary>
        /// <param name="request">Rest request.</param>
        /// <returns>true or false</returns>
        public bool Match(RestEntry request)
        {
            // Same as Test except the key starts with the request's operation rather than its
            // type.
            request.TryGetValue(RestEntry.PROPERTY_OPERATION, out object operation);
            request.TryGetValue(RestEntry.PROPERTY_CONTEXT, out object ctx);
            var model = (ctx as RestEntry).NativeType;

            return Filter(request, RestFilterFlags.Default, $"{operation}#{model}");
        }

        /// <summary>
        /// Internal form of Match that takes a prebuilt key.
        /// </summary>
        internal bool Match(RestEntry request, string nativeType)
        {
            return Filter(request, RestFilterFlags.Default, nativeType);
        }
        
        private bool Filter(RestEntry request, RestFilterFlags flags, string nativeType)
        {
            // A policy with no filter text matches every request.
            if(string.IsNullOrEmpty(data.Filter))
                return true;

            // Double-checked: the unlocked test skips the lock once the base filter exists, and
            // the inner test stops a second thread from compiling it again.
            if(_CachedFilter == null)
            {
                lock(_CachedLock)
                {
                    if(_CachedFilter == null)
                    {
                        try
                        {
                            _CachedFilter = new RestEntryFilter(Database.Model, _CachedInput = Generate(data.Filter));
                        }
                        catch(Exception e)
                        {
                            LogManager.Write(LogLevel.Warning, Properties.Resources.PolicyGenerateFailure, Name, e.ToString());
                            // A filter that cannot be generated or compiled is logged and replaced
                            // by the constant false, so the policy denies instead of failing each
                            // call.
                            _CachedFilter = new RestEntryFilter(Database.Model, "false" /* Block, i.e. DENY */);
                        }
                    }
                }   
            }

            var filter = _CachedFilter;
            
            try
            {
                // Same double-checked pattern per type key: the first request for a key builds its
                // optimized filter, and later ones read it without locking.
                if (!_CachedGroupFilter.TryGetValue(nativeType, out filter))
                {
                    lock (_CachedLock)
                    {
                        if (!_CachedGroupFilter.TryGetValue(nativeType, out filter))
                        {
                            request.TryGetValue(RestEntry.PROPERTY_INPUT, out object input);
                            request.TryGetValue(RestEntry.PROPERTY_CONTEXT, out object ctx);
                            var context = (ctx as RestEntry).NativeType;
                            // Changes go into a copy so that threads reading the old dictionary
                            // are never affected.
                            var cached = new Dictionary<string, RestEntryFilter>(_CachedGroupFilter);

                            try
                            {
                                // Specializes the base filter for an entry holding this request's
                                // context type and its input as a string.
                                var newFilter = _CachedFilter.Optimize(Database.Model.CreateEntry(new Dictionary<string, object>()
                                {
                                    [RestEntry.PROPERTY_CONTEXT] = Database.Model.CreateEntry(context),
                                    [RestEntry.PROPERTY_INPUT] = input.ToString()
                                }));
                                cached[nativeType] = filter = newFilter;
                            }
                            catch
                            {
                                // If optimizing fails, the key is mapped to the unoptimized base
                                // filter, so the failure is not retried.
                                cached[nativeType] = filter = _CachedFilter;
                            }

                            // Publishing the copy through the volatile field makes the new entry
                            // visible to later lock-free reads.
                            _CachedGroupFilter = cached;
                        }
                    }
                }
            }
            catch {}

            try
            {
                return filter.Match(request, flags);
            }
            catch
            {
                // Any error while matching counts as no match.
                return false;
            }
        }
    }
}
