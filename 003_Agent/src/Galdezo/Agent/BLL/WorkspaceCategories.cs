/*
 * Holds a workspace's categories as a map from ID to wrapper objects, rebuilt in full whenever the
 * category data changes. ReplaceCategories rewrites the shared data collection under a lock and
 * then swaps in a new map. Get, List and GetContentRefs read the map without locking. Get throws
 * when access is denied, while List silently skips entries the caller may not see.
 */
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Cache;
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL
{
    public sealed class WorkspaceCategories : EntitySet<Guid, WorkspaceCategory>
    {
        private readonly Workspace m_Parent;
        private readonly ICollection<DAL.WorkspaceCategory> m_Groups;

        public override Entity Parent => m_Parent;

        private readonly object m_SyncRoot = new();
        /// <summary>
        /// Volatile so that readers without the lock see the reference swapped in by
        /// UpdateGroupMap. A published dictionary is never modified afterwards.
        /// </summary>
        private volatile Dictionary<Guid, WorkspaceCategory> m_Entities = [];

        internal WorkspaceCategories(Workspace parent, ICollection<DAL.WorkspaceCategory> groups)
        {
            m_Parent = parent;
            m_Groups = groups;

            UpdateGroupMap(groups);
        }

        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            // Creating categories through this set is always refused; categories only change in
            // bulk through ReplaceCategories.
            if (action.Equals(BLL.Authorization.Create)) return false;

            return base.IsAuthorized(environment, action);
        }

        private void UpdateGroupMap(ICollection<DAL.WorkspaceCategory> groups)
        {
            // Anmerkung:
            // Die Eintrags-Änderungen sind verhältnismäßig "teuer", deswegen wird das Dictionary
            // komplett neu erstellt anstatt änderungen zu den alten Eintrags-Objekten zu übertragen.

            Dictionary<Guid, WorkspaceCategory> entries = new(groups.Count);

            foreach (DAL.WorkspaceCategory entity in groups)
            {
                entries[entity.ID] = new WorkspaceCategory(m_Parent, entity);
            }

            // The map is filled completely before this single assignment, so readers never see a
            // half-built dictionary. If an ID appears twice, the later entry wins.
            m_Entities = entries;
        }

        internal void ReplaceCategories(ICollection<Category> data)
        {
            lock (m_SyncRoot)
            {
                // The collection handed in by the constructor is cleared and refilled in place
                // rather than replaced. The lock keeps two replacements from interleaving.
                m_Groups.Clear();

                foreach (Category group in data)
                {
                    var entity = new DAL.WorkspaceCategory
                    {
                        ID = group.ID,
                        Name = group.Name,
                        Icon = EntityRef.Create(group.Icon),
                        Color = group.Color,
                        Description = group.Description
                    };

                    m_Groups.Add(entity);
                }

                UpdateGroupMap(m_Groups);
            }
        }

        public override WorkspaceCategory? Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // An unknown ID returns null, but a known ID the caller may not read throws instead.
            if (!m_Entities.TryGetValue(id, out WorkspaceCategory? found))
                return null;

            if (!found.Authorized(context, nameof(Get)))
                throw new RestAccessDeniedException();

            return found;
        }

        public override IEnumerable<WorkspaceCategory> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            foreach (WorkspaceCategory found in m_Entities.Values)
            {
                if (!found.Authorized(context, nameof(List))) continue;

                yield return found;
            }
        }

        public IEnumerable<WorkspaceCategory> List(EnvironmentContextToken context, ICollection<Guid> categories, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Keeps only authorized categories whose ID is in categories. IDs without a match are
            // ignored, and an empty collection yields nothing.
            foreach (WorkspaceCategory category in List(context, behavior, access))
            {
                if (!categories.Contains(category.ID)) continue;

                yield return category;
            }
        }

        internal IEnumerable<ContentRef> GetContentRefs(ExecuteContext context, bool read)
        {
            // Collects icon references from every category without authorization checks, passing
            // read through unchanged.
            foreach (WorkspaceCategory category in m_Entities.Values)
            {
                foreach (ContentRef workspace in category.GetIconRefs(context, read))
                {
                    yield return workspace;
                }
            }
        }
    }
}
