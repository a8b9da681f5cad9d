/*
 * Keeps a zone's deployments in a dictionary keyed by ID, which ReplaceAll swaps out as a whole.
 * Get and List read that dictionary after EnsureZoneRefreshed, which can trigger a single full
 * zone refresh. RegisterAndStart lets only one deployment start run at a time, records it in task
 * and hands it to the zone's task runner. UpdateAllEnabled recomputes every cached deployment's
 * Enabled flag against one execution context built from the token.
 */
using Galdezo.Agent.BLL.TaskHandlers;
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using DeploymentInfo = Galdezo.API.ServerAgent.V1.Deployment;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Sammlung der Anwendungsverteilungen eines Zone-Agents.
    /// </summary>
    public sealed class Deployments : EntitySet<Guid, Deployment>
    {
        private readonly Zone zone;

        /// <summary>
        /// Null until the first RegisterAndStart, then always the most recently accepted start,
        /// which CurrentStart exposes.
        /// </summary>
        private volatile DeploymentStart task; // null

        private readonly object readLock = new object();
        /// <summary>
        /// Never mutated after assignment, only replaced, so a reader enumerating an older
        /// dictionary is unaffected by a concurrent ReplaceAll.
        /// </summary>
        private volatile Dictionary<Guid, Deployment> cache = new Dictionary<Guid, Deployment>();
        /// <summary>
        /// Starts true and is only ever cleared, so each instance performs at most one forced zone
        /// refresh.
        /// </summary>
        private bool forceReload = true;
        private readonly object forceReloadLock = new object();

        #region Attribute

        /// <inheritdoc/>
        public override Entity Parent
        {
            get { return zone; }
        }

        internal DeploymentStart CurrentStart
        {
            get { return task; }
        }

        #endregion
        #region Konstruktoren

        internal Deployments(Zone zone)
        {
            this.zone = zone;

            Initialize();
        }

        #endregion
        #region Autorisierung

        /// <inheritdoc/>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            switch (action)
            {
                case "Patch":
                    // Patch is refused for every environment here, before base authorization is
                    // consulted.
                    return false;

                default:
                    return base.IsAuthorized(environment, action);
            }
        }

        #endregion
        #region Aktionen

        private void Initialize()
        {

        }

        internal void ReplaceAll(ICollection<DeploymentInfo> deployments)
        {
            // An empty input leaves an empty cache; for duplicate IDs the later entry overwrites
            // the earlier one.
            var dict = new Dictionary<Guid, Deployment>(deployments.Count);

            foreach (var deployment in deployments)
            {
                dict[deployment.ID] = new Deployment(zone, deployment);
            }

            lock (readLock)
            {
                cache = dict; // Atomare Operation
            }
        }

        internal void UpdateAllEnabled(EnvironmentContextToken context)
        {
            // Iterates the dictionary referenced at call time; a ReplaceAll during the loop does
            // not affect it.
            Patch(context, cache.Values);
        }

        private void Patch(EnvironmentContextToken context, ICollection<Deployment> deployments)
        {
            var ctx = new ExecuteContext(context);

            foreach (var deployment in deployments)
            {
                deployment.UpdateEnabled(ctx);
            }
        }

        internal void RegisterAndStart(DeploymentStart task, bool wait)
        {
            lock (readLock)
            {
                // Sicherstellen, dass nur eine Aufgabe gleichzeitig ausgeführt wird
                if (this.task != null && !this.task.IsDone)
                {
                    throw new AgentException(AgentErrorCode.FailedToDeploy, "Es wird bereits eine Anwendungsverteilung verarbeitet.");
                }

                this.task = task;
            }

            // Started outside the lock, so a waiting call does not keep readLock held for the
            // whole deployment.
            zone.Tasks.Start(task, wait);
        }

        #endregion

        #region Lesen

        /// <inheritdoc/>
        public override Deployment? Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            EnsureZoneRefreshed(context);

            // An unknown ID yields null, whereas a known but unviewable deployment throws.
            if (!cache.TryGetValue(id, out var deployment))
            {
                return null;
            }

            // Auch in Entity.Get implementiert, wird aber für die Lazy-Loading-Instanz noch
            // nicht ausgewertet und muss daher hier nachgeholt werden.

            if (!deployment!.Authorized(context, BLL.Authorization.View))
            {
                throw new RestAccessDeniedException();
            }

            return deployment;
        }

        /// <inheritdoc/>
        public override IEnumerable<Deployment> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Being an iterator, this refresh check runs only when enumeration begins, not when
            // List is called.
            EnsureZoneRefreshed(context);

            // Auch in Entity.Get implementiert, wird aber für die Lazy-Loading-Instanz noch
            // nicht ausgewertet und muss daher hier nachgeholt werden.

            foreach (var entity in cache.Values)
            {
                // Deployments the caller may not view are skipped silently rather than causing an
                // error.
                if (entity.Authorized(context, BLL.Authorization.View))
                {
                    yield return entity;
                }
            }
        }

        internal void EnsureZoneRefreshed(EnvironmentContextToken? context)
        {
            var zone = context?.Zone;

            // The refresh is skipped unless it is still pending and the zone is known, has a
            // non-empty ID, is online, is an agent zone, has never been contacted, and deployment
            // mode is not Disabled; the same test is repeated under the lock.
            if (!forceReload || zone == null || zone.ID.Equals(Guid.Empty) || zone.Offline || !context!.Zone!.IsAgentZone || zone.ContactedAt != DateTime.MinValue || Agent.DeploymentMode == DeploymentMode.Disabled) // Double-Checked-Lock-Pattern
            {
                return;
            }

            lock (forceReloadLock)
            {
                if (!forceReload || zone == null || zone.ID.Equals(Guid.Empty) || zone.Offline || !context!.Zone!.IsAgentZone || zone.ContactedAt != DateTime.MinValue || Agent.DeploymentMode == DeploymentMode.Disabled) // Double-Checked-Lock-Pattern
                {
                    return;
                }

                // Cleared before Refresh, so a Refresh that throws is not retried by later calls.
                forceReload = false;

                // Der erste Zugriff auf eine Anwendungsverteilung wurde
                // vergeigt, da diese sich noch nicht verbunden hatte und daher
                // alle Ablaufpläne verworfen hat.

                LogManager.Write(LogLevel.Info, "Lade Anwendungsverteilungen nach");

                // Runs while holding forceReloadLock, so concurrent callers wait here and then
                // find forceReload already false.
                context!.Zone!.Refresh(context, ZoneRefreshType.FullRefresh);
            }
        }

        #endregion
    }
}
