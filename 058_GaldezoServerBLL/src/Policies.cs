/*
 * Serves the policy records stored for one environment as Policy objects, and holds a static table
 * that maps API action names to arrays of Pc values. Instances come from Get, which keys each
 * instance by the first GUID given; that GUID becomes the owning environment and all GUIDs form
 * the set passed to the data layer. Records are converted through an EntityCache whose factory is
 * Create, which picks a subclass from the record's Type. Instance lookups keep only Role and
 * Script policies and check "read" on the caller's context, while the static Find and List use a
 * second, shared cache. Register and GetRolePrivileges write and read the same static table.
 */
using Galdezo.Common;
using Galdezo.Json.Rpc;
using Galdezo.Rest;
using Galdezo.Server.Config;
using Galdezo.Server.Connector;
using Galdezo.Server.DAL;
using Galdezo.Template;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security.Claims;
using System.Xml.Serialization;
using Galdezo.Cache;

namespace Galdezo.Server.BLL {
    /// <summary>
    /// Entity set of policies keyed by Guid; the environment it belongs to also limits which
    /// actions IsAuthorized lets through.
    /// </summary>
    public class Policies : EntitySet<Guid, Policy> {

        /// <summary>
        /// Returns the live static dictionary, not a copy, so changes made through it or through
        /// Register show up everywhere the table is read.
        /// </summary>
        internal static IDictionary<String, Pc[]> Privileges {
            get {
                return privileges;
            }
        }

        /// <summary>
        /// Each key is an action name and each value holds one or more Pc entries built from two
        /// strings, for example "api.download" has two entries ("Certificate"/"Write" and
        /// "Authentication"/"Write"). Because the entries use index initializers, each one calls
        /// the indexer setter, so a key written twice keeps its last value instead of throwing.
        /// </summary>
        private static readonly Dictionary<String, Pc[]> privileges = new Dictionary<String, Pc[]> {
            ["api.azurestorage.live"] = new [] { new Pc("Template", "Write") },
            ["api.azurestorage.page"] = new [] { new Pc("Template", "Write") },
            ["api.azurestorage.file"] = new [] { new Pc("Template", "Write") },
            ["api.azurestorage.delete"] = new [] { new Pc("Template", "Write"), new Pc("Endpoint", "Write") },
            ["api.check"] = new [] { new Pc("Certificate", "Write") },
            ["api.confirm"] = new [] { new Pc("Certificate", "Write") },
            ["api.csr"] = new [] { new Pc("Certificate", "Write") },
            ["api.delete"] = new [] { new Pc("Certificate", "Write") },
            ["api.download"] = new [] { new Pc("Certificate", "Write"), new Pc("Authentication", "Write") },
            ["api.find"] = new [] { new Pc("Certificate", "Write") },
            ["api.new"] = new [] { new Pc("Certificate", "Write") },
            ["api.pipeline.get"] = new [] { new Pc("Certificate", "Write") },
            ["api.pipeline.new"] = new [] { new Pc("Certificate", "Write") },
            ["api.pipeline.restart"] = new [] { new Pc("Certificate", "Write") },
            ["api.pipeline.stop"] = new [] { new Pc("Certificate", "Write") },
            ["api.renew"] = new [] { new Pc("Certificate", "Write") },
            ["api.reset"] = new [] { new Pc("Certificate", "Write") },
            ["api.reset.private_key"] = new [] { new Pc("Certificate", "Write") },
            ["api.response"] = new [] { new Pc("Certificate", "Write") },
            ["api.revoke"] = new [] { new Pc("Certificate", "Write") },
            ["api.solve"] = new [] { new Pc("Certificate", "Write") },
            ["api.validate"] = new [] { new Pc("Certificate", "Write") },
            ["api.configuration.get"] = new [] { new Pc("CertificateConfiguration", "Read") },
            ["api.configuration.import"] = new [] { new Pc("CertificateConfiguration", "Write") },
            ["api.configuration.patch"] = new [] { new Pc("CertificateConfiguration", "Write") },
            ["api.configuration.set"] = new [] { new Pc("CertificateConfiguration", "Write") },
            ["api.requests"] = new [] { new Pc("CertificateRequest", "Read") },
            ["api.accept"] = new [] { new Pc("CertificateRevocation", "Write") },
            ["api.reject"] = new [] { new Pc("CertificateRevocation", "Write") },
            ["api.backup"] = new [] { new Pc("Backup", "Write") },
            ["api.backup.export"] = new [] { new Pc("Backup", "Write") },
            ["api.backup.import"] = new [] { new Pc("Backup", "Write") },
            ["api.backup.download"] = new [] { new Pc("Backup", "Write") },
            ["api.backup.list"] = new [] { new Pc("Backup", "Write") },
            ["api.activedirectory.domain.get"] = new [] { new Pc("Domain", "Read") },
            ["api.activedirectory.domain.new"] = new [] { new Pc("Domain", "Write") },
            ["api.activedirectory.domain.set"] = new [] { new Pc("Domain", "Read") },
            ["api.activedirectory.domain.remove"] = new [] { new Pc("Domain", "Write") },
            ["api.activedirectory.domain.sync"] = new [] { new Pc("Domain", "Read") },
            ["api.activedirectory.domain.groups"] = new [] { new Pc("Domain", "Read") },
            ["api.activedirectory.domain.users"] = new [] { new Pc("Domain", "Read") },
            ["api.activedirectory.group.get"] = new [] { new Pc("Group", "Read") },
            ["api.activedirectory.group.set"] = new [] { new Pc("Group", "Read") },
            ["api.activedirectory.user.get"] = new [] { new Pc("User", "Read") },
            ["api.activedirectory.user.set"] = new [] { new Pc("User", "Read") },
            ["api.activedirectory.user.changepassword"] = new [] { new Pc("User", "Read") },
            ["api.backup_frequency.get"] = new [] { new Pc("RetentionPolicy", "Read") },
            ["api.backup_frequency.set"] = new [] { new Pc("RetentionPolicy", "Write") },
            ["api.storageprovider.list"] = new [] { new Pc("Job", "Read") },
            ["api.storageprovider.get"] = new [] { new Pc("Job", "Read") },
            ["api.storageprovider.set"] = new [] { new Pc("Job", "Read") },
            ["api.generatecsr"] = new [] { new Pc("Infra", "Write") },
            ["api.generateselfsigned"] = new [] { new Pc("Infra", "Write") },
            ["api.distribution.settings.list"] = new [] { new Pc("InstallSettings", "Read") },
            ["api.distribution.settings.get"] = new [] { new Pc("InstallSettings", "Read") },
            ["api.distribution.settings.set"] = new [] { new Pc("InstallSettings", "Read") },
            ["api.bundling.queue.list"] = new [] { new Pc("Job", "Read") },
            ["api.bundling.queue.kill_all"] = new [] { new Pc("Job", "Read") },
            ["api.datatransferobject.list"] = new [] { new Pc("Job", "Read") },
            ["api.datatransferobject.get"] = new [] { new Pc("Job", "Read") },
            ["api.datatransferobject.set"] = new [] { new Pc("Job", "Read") },
            ["api.datatransferobject.status"] = new [] { new Pc("Job", "Read") },
            ["api.job.worker.list"] = new [] { new Pc("Job", "Write") },
            ["api.job.list"] = new [] { new Pc("Job", "Read") },
            ["api.job.get"] = new [] { new Pc("Job", "Read") },
            ["api.job.cancelled"] = new [] { new Pc("Job", "Read") },
            ["api.job.new"] = new [] { new Pc("Job", "Write") },
            ["api.job.kill"] = new [] { new Pc("Job", "Write") },
            ["api.job.start"] = new [] { new Pc("Job", "Write") },
            ["api.job.stop"] = new [] { new Pc("Job", "Write") },
            ["api.job.step.list"] = new [] { new Pc("Job", "Read") },
            ["api.job.step.log"] = new [] { new Pc("Job", "Read") },
            ["api.logging.registration.list"] = new [] { new Pc("Log", "Read") },
            ["api.logging.registration.new"] = new [] { new Pc("Log", "Write") },
            ["api.logging.registration.get"] = new [] { new Pc("Log", "Read") },
            ["api.logging.registration.set"] = new [] { new Pc("Log", "Write") },
            ["api.logging.registration.remove"] = new [] { new Pc("Log", "Write") },
            ["api.realm.api_key"] = new [] { new Pc("Share", "Read") },
            ["api.realm.regenerate_api_key"] = new [] { new Pc("Share", "Write") },
            ["api.network.list"] = new [] { new Pc("Network", "Read") },
            ["api.network.new"] = new [] { new Pc("Network", "Write") },
            ["api.network.get"] = new [] { new Pc("Network", "Read") },
            ["api.network.set"] = new [] { new Pc("Network", "Read") },
            ["api.network.regenerate_api_key"] = new [] { new Pc("Network", "Write"), new Pc("WebLog", "Write") },
            ["api.network.settings"] = new [] { new Pc("Network", "Write") },
            ["api.scheduler.list"] = new [] { new Pc("Scheduler", "Read") },
            ["api.scheduler.get"] = new [] { new Pc("Scheduler", "Read") },
            ["api.scheduler.set"] = new [] { new Pc("Scheduler", "Write") },
            ["api.scheduler.new"] = new [] { new Pc("Scheduler", "Write") },
            ["api.scheduler.remove"] = new [] { new Pc("Scheduler", "Write") },
            ["api.certificate.status"] = new [] { new Pc("Status", "Read") },
            ["api.tasks.status"] = new [] { new Pc("Status", "Read") },
            ["api.tasks.cancel"] = new [] { new Pc("Status", "Read") },
            ["api.certificate_cache.transaction.get"] = new [] { new Pc("Transaction", "Read") },
            ["api.transaction.serviceaccounts"] = new [] { new Pc("Transaction", "Read") },
            ["api.transaction.get"] = new [] { new Pc("Transaction", "Read") },
            ["api.transaction.new"] = new [] { new Pc("Transaction", "Write") },
            ["api.transaction.resubmit"] = new [] { new Pc("Transaction", "Read") },
            ["api.transaction.cancel"] = new [] { new Pc("Transaction", "Read") },
            ["api.transaction.log"] = new [] { new Pc("Transaction", "Read") },
            ["api.transaction.log.remove"] = new [] { new Pc("Transaction", "Write") },
            ["api.wls.platform.get"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.set"] = new [] { new Pc("WLS", "Read") },
            ["api.activedirectory.domain.users"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.machine.update"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.license.select"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.license.authenticate"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.license.authenticated"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.license.confirm"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.license.configure"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.machine.register"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.machine.share"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.machine.ping"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.tenant.get"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.tenant.set"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.tenant.machine.get"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.tenant.machine.set"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.platform.tenant.utilization"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.list"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.new"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.get"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.set"] = new [] { new Pc("WLS", "Read"), new Pc("Instruction", "Read") },
            ["api.wls.subscription.key_set.remove"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.option.resource_group.new"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.option.list"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.option.further_use_allowed"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.option.new"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.option.machine.get"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.option.machine.set"] = new [] { new Pc("WLS", "Read"), new Pc("Endpoint", "Read") },
            ["api.wls.subscription.option.remove"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.option.accept"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.option.push"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.option.set"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.utilization"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.machine.new"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.machine.count"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.machine.get"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.machine.set"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.machine.add"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.machine.remove"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.machine.since_registration"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.subscription.machine.since_inventory"] = new [] { new Pc("WLS", "Read") },
            ["api.wls.inventory.archive.set"] = new [] { new Pc("WLS", "Write") },
            ["api.fingerprint.clean"] = new [] { new Pc("Endpoint", "Write") },
            ["api.fingerprint.content"] = new [] { new Pc("Endpoint", "Write") },
            ["api.fingerprint.new"] = new [] { new Pc("Endpoint", "Write") },
            ["api.fingerprint.download"] = new [] { new Pc("Endpoint", "Write") },
            ["api.listen.pipeline.get"] = new [] { new Pc("Instruction", "Write") },
            ["api.listen.pipeline.new"] = new [] { new Pc("Instruction", "Write") },
            ["api.listen.pipeline.restart"] = new [] { new Pc("Instruction", "Write") },
            ["api.listen.pipeline.stop"] = new [] { new Pc("Instruction", "Write") },
            ["api.fingerprints"] = new [] { new Pc("Instruction", "Write") },
            ["api.task.poll"] = new [] { new Pc("Instruction", "Write") },
            ["api.task.status"] = new [] { new Pc("Instruction", "Write") },
            ["api.counter.set"] = new [] { new Pc("Instruction", "Write") },
            ["api.inventory.set"] = new [] { new Pc("Instruction", "Write") },
            ["api.web.gate_keeper"] = new [] { new Pc("Instruction", "Write") },
            ["api.endpoint_license.list"] = new [] { new Pc("Endpoint", "Write") }
        };

        /// <summary>
        /// Owning environment ID, always the first GUID passed to the constructor.
        /// </summary>
        private readonly Guid environment;
        /// <summary>
        /// Every GUID passed to the constructor, the first one included, with duplicates collapsed
        /// by the set; it is handed to the data layer on each list and lookup.
        /// </summary>
        private readonly HashSet<Guid> policies;

        /// <summary>
        /// Indexed by the record's Type in Create: 0 gives PolicyScript, 1 gives PolicyRole, and 2,
        /// being null, falls back to the base Policy.
        /// </summary>
        private static readonly Type[] types = new Type[] { typeof(PolicyScript), typeof(PolicyRole), null };

        /// <summary>
        /// The instance is keyed by guids[0] alone, so the factory lambda builds from the whole
        /// array while the remaining GUIDs play no part in the key; an empty array throws
        /// IndexOutOfRangeException before any lookup.
        /// </summary>
        internal static Policies Get(Guid[] guids) {
            return Singleton<Guid, Policies>.Instance(guids[0], e => new Policies(guids));
        }

        /// <summary>
        /// Resolves the owning environment entity through the elevated form of the current context,
        /// or null when there is no current context, using default cache behavior and read access.
        /// </summary>
        protected override IEntity Parent {
            get {
                return Entities.Get(EnvironmentContext.Current?.Elevated,
                    environment,
                    Cache.CacheBehavior.Default,
                    Cache.CacheAccess.Read);
            }
        }

        /// <summary>
        /// Per-instance cache that turns data-layer records into Policy objects with Create as its
        /// factory.
        /// </summary>
        private readonly EntityCache<Guid, Galdezo.Server.DAL.Policy, Policy> entities = new EntityCache<Guid, DAL.Policy, Policy>(24 * 3600, 8, Create);

        /// <summary>
        /// For input [A, B, A], environment becomes A and the policy set becomes {A, B}.
        /// </summary>
        private Policies(Guid[] environment) {
            this.environment = environment[0];
            this.policies = new HashSet<Guid>(environment);
        }

        /// <summary>
        /// Applies an extra gate before the base check whenever this set belongs to the system
        /// environment.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, String action) {
            // On the system environment only the exact, case-sensitive action "impersonate"
            // reaches the base check, so "read" or "write" there returns false. The action is only
            // dereferenced in that case, because && short-circuits when the environment is not the
            // system one.
            if (this.environment.Equals(Database.System.ID) && !action.Equals("impersonate"))
                return false;
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Factory for both caches: builds the subclass named by the record's Type and falls back
        /// to a plain Policy otherwise.
        /// </summary>
        private static Policy Create(DAL.Policy def) {
            // A Type at or beyond the table length (3 or more), or one that lands on the null
            // slot, skips reflection and yields a plain Policy.
            if (def.Type < types.Length && types[def.Type] != null) {
                // Looks for an instance constructor, public or not, that takes exactly one
                // DAL.Policy; when none exists the code falls through to the plain Policy.
                var constructor = types[def.Type].GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.CreateInstance,
                    null, new[] { typeof(DAL.Policy) }, null);
                // Only reflection's wrapper exception is caught; anything else the constructor
                // throws propagates unchanged.
                try {
                    if (constructor != null)
                        return (Policy)constructor.Invoke(new Object[] { def });
                } catch (global::System.Reflection.TargetInvocationException ex) {
                    // Rethrows the constructor's own exception with its original stack trace in
                    // place of the TargetInvocationException wrapper, and rethrows the wrapper
                    // itself when it has no inner exception.
                    if (ex.InnerException != null)
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    else
                        throw;
                }
            }
            // Reached for unknown types and for types lacking the expected constructor, since a
            // successful Invoke returns above and every catch path throws.
            return new Policy(def);
        }

        /// <summary>
        /// Accepts only a new, detached subclass instance, attaches it to this environment and
        /// commits it through the caller's context.
        /// </summary>
        public override void Add(EnvironmentContext context, Policy entity) {
            // The exact-type test lets PolicyScript or PolicyRole through and rejects a plain
            // Policy; a null entity throws NullReferenceException here instead of an
            // ArgumentException.
            if (entity.GetType() == typeof(Policy))
                throw new global::System.ArgumentException(Properties.Resources.ARGUMENT_EXCEPTION_ENTITY_INVALID_MODIFICATION, nameof(entity));
            // An entity whose ParentID is already set is rejected with the same message as above,
            // so Add never moves a policy from one parent to another.
            if (!entity.ParentID.Equals(Guid.Empty))
                throw new global::System.ArgumentException(Properties.Resources.ARGUMENT_EXCEPTION_ENTITY_INVALID_MODIFICATION, nameof(entity));
            // The parent must be assigned before Commit so the stored record belongs to this
            // environment.
            entity.ParentID = environment;
            entity.Commit(context);
        }

        /// <summary>
        /// Static cache shared by Find and the static List, so conversions done there are
        /// independent of any instance's own cache.
        /// </summary>
        private static readonly EntityCache<Guid, Galdezo.Server.DAL.Policy, Policy> conversion = new EntityCache<Guid, DAL.Policy, Policy>(24 * 3600, 256, Create);

        /// <summary>
        /// Looks a policy up by ID alone, with no environment or policy-set filter and no
        /// Role/Script type filter.
        /// </summary>
        internal static Policy Find(EnvironmentContext context, Guid id, Galdezo.Cache.CacheBehavior behavior, Galdezo.Cache.CacheAccess access) {
            // Only the first converted record is examined: it is returned if the context may read
            // it, otherwise access is denied; an empty result returns null.
            foreach (var entity in conversion.List(Galdezo.Server.DAL.Policies.Get(new Guid[] { id }, behavior, access))) {
                if (entity.Authorized(context, "read"))
                    return entity;
                else
                    throw new Galdezo.Rest.RestAccessDeniedException();
            }
            return null;
        }

        /// <summary>
        /// Finds a Role or Script policy by exact, case-sensitive name and returns the first match
        /// in data-layer order, or null. It takes no context, so no read check is made on the
        /// result.
        /// </summary>
        public Policy Get(String name, Galdezo.Cache.CacheBehavior behavior, Galdezo.Cache.CacheAccess access) {
            // name is compared only once a Role or Script record is reached, so a null name throws
            // NullReferenceException then, and returns null quietly when no such record exists.
            foreach (var entity in this.entities.List(Galdezo.Server.DAL.Policies.List(this.environment, this.policies, behavior, access))) {
                if (entity.Type == PolicyType.Role || entity.Type == PolicyType.Script) {
                    if (name.Equals(entity.Name))
                        return entity;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null both when the ID is not found and when it belongs to a policy of another
        /// type, but throws when a Role or Script policy exists and the context may not read it.
        /// </summary>
        public override Policy Get(EnvironmentContext context, Guid id, Galdezo.Cache.CacheBehavior behavior = Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess access = Cache.CacheAccess.Default) {
            // The data layer receives the environment, the full policy set and the ID together,
            // and the result is converted through this instance's cache.
            var entity = this.entities.Get(Galdezo.Server.DAL.Policies.Get(environment, this.policies, id, behavior, access));
            if (entity != null) {
                // The type test comes before the authorization test, so a policy of another type
                // yields null even for a context that could not read it.
                if (entity.Type == PolicyType.Role || entity.Type == PolicyType.Script) {
                    if (entity.Authorized(context, "read"))
                        return entity;
                    else
                        throw new Galdezo.Rest.RestAccessDeniedException();
                }
            }
            return null;
        }

        /// <summary>
        /// Converts the records for the given IDs through the shared cache, with no type filter and
        /// no authorization check.
        /// </summary>
        public static IEnumerable<Policy> List(HashSet<Guid> policies, Galdezo.Cache.CacheBehavior behavior, Galdezo.Cache.CacheAccess access) {
            return conversion.List(Galdezo.Server.DAL.Policies.Get(policies, behavior, access));
        }

        /// <summary>
        /// Iterator method: the data-layer call runs only when enumeration begins, and runs again
        /// on each fresh enumeration.
        /// </summary>
        public override IEnumerable<Policy> List(EnvironmentContext context, Galdezo.Cache.CacheBehavior behavior = Cache.CacheBehavior.Default, Cache.CacheAccess access = Cache.CacheAccess.Default) {
            // Unlike the single-ID Get, a Role or Script policy the context may not read is
            // skipped silently instead of raising an access-denied error.
            foreach (var entity in this.entities.List(Galdezo.Server.DAL.Policies.List(this.environment, this.policies, behavior, access))) {
                if (entity.Type == PolicyType.Role || entity.Type == PolicyType.Script) {
                    if (entity.Authorized(context, "read"))
                        yield return entity;
                }
            }
        }

        /// <summary>
        /// Exposed as a REST function returning every action name in the privilege table.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<String> GetRolePrivileges() {
            // Keys is a live view, so names added later by Register appear in it, and changing the
            // dictionary while a caller enumerates the view makes that enumeration throw
            // InvalidOperationException.
            return privileges.Keys;
        }

        /// <summary>
        /// Adds an entry or replaces the whole existing one with a single Pc. For example,
        /// Register("api.download", "Certificate", "Write") would drop the second entry that
        /// "api.download" starts with.
        /// </summary>
        public static void Register(String id, String type, String compare) {
            privileges[id] = new[] { new Pc(type, compare) };
        }
    }
}
