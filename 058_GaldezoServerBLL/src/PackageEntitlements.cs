/*
 * Exposes the entitlements of one package as a cached, authorization-checked entity set, and
 * merges the entitlements that a zone's identities resolve to into per-package results. Each
 * package id maps to one instance through Singleton, and each instance wraps data-layer rows in
 * BLL entities through its own cache; the static helpers reach that cache through
 * Instance(u.Parent). Add and Set stamp the owning package onto entities that arrive with an empty
 * Package. The static merges share one rule: across a package's entries the highest Publish value
 * and the lowest Stage win, and icon flags are combined so a true flag stays true.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.Connector;
using Galdezo.Server.DAL;
using Galdezo.Template;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Server.BLL
{
	public partial class PackageEntitlements : EntitySet<string, PackageEntitlement>
	{
		/// <summary>
		/// Id of the owning package, fixed at construction and stamped onto entities written
		/// through this set.
		/// </summary>
		private readonly Guid Package;
		/// <summary>
		/// Returns the one shared instance for a package id, creating it on first request.
		/// </summary>
		internal static PackageEntitlements Instance(Guid key)
		{
			return Singleton<Guid, PackageEntitlements>.Instance(key, k => new PackageEntitlements(k));
		}

		/// <summary>
		/// The parent package is read with the elevated form of the current context, or with a null
		/// context when no current context exists.
		/// </summary>
		protected override IEntity Parent => Entities.Get<Package>(EnvironmentContext.Current?.Elevated, this.Package, CacheBehavior.Default, CacheAccess.Default);
		private readonly EntityCache<string, Galdezo.Server.DAL.PackageEntitlement, PackageEntitlement> cache = new EntityCache<string, Galdezo.Server.DAL.PackageEntitlement, PackageEntitlement>(14400, 8);
		protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

		PackageEntitlements(Guid package)
		{
			this.Package = package;
		}

		/// <summary>
		/// Entities must arrive without a package: one already bound, even to this same package, is
		/// rejected rather than moved; otherwise the id is stamped before Commit.
		/// </summary>
		public override void Add(EnvironmentContext context, PackageEntitlement entity)
		{
			if (!entity.Package.Equals(Guid.Empty))
			{
				throw new ArgumentException(Properties.Resources.ARGUMENT_EXCEPTION_ENTITY_INVALID_MODIFICATION, nameof(entity));
			}
			entity.Package = this.Package;
			entity.Commit(context);
		}

		/// <summary>
		/// A blank id is reported as not found, while an id with no stored row returns null; a
		/// found row is wrapped through the cache and must pass the read check, or access is
		/// denied.
		/// </summary>
		public override PackageEntitlement Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
		{
			if (string.IsNullOrWhiteSpace(id))
			{
				throw new RestResourceNotFoundException(id);
			}
			var entityObject = Galdezo.Server.DAL.PackageEntitlements.Get(this.Package, id, behavior, access);
			if (entityObject == null)
			{
				return null;
			}
			var entity = cache.Get(entityObject);
			if (!entity.Authorized(context, Galdezo.Server.BLL.Properties.Resources.ACTION_READ))
			{
				throw new RestAccessDeniedException();
			}	
			return entity;
		}

		/// <summary>
		/// Each incoming entitlement is bound to this package, checked against SetAction and
		/// written in array order; a denial stops the loop, and items before it stay written.
		/// </summary>
		[RestOperation(Type = RestOperationKind.Action)]
		public void Set(RestRequestContext request, Entitlement[] entitlements)
		{
			var context = request.Session as EnvironmentContext;
			for (var i = 0; i < entitlements.Length; ++i)
			{
				var entitlement = new PackageEntitlement(entitlements[i])
				{
					Package = this.Package
				};
				if (!entitlement.Authorized(context, PackageEntitlement.SetAction))
				{
					throw new RestAccessDeniedException();
				}
				entitlement.UpdateInternal();
			}
		}

		/// <summary>
		/// No authorization check is made here; the empty-package rule from Add applies, but the
		/// entity is written with UpdateInternal instead of Commit.
		/// </summary>
		public void Set(PackageEntitlement entitlement)
		{
			if (!entitlement.Package.Equals(Guid.Empty))
			{
				throw new ArgumentException(Properties.Resources.ARGUMENT_EXCEPTION_ENTITY_INVALID_MODIFICATION, nameof(entitlement));
			}
			entitlement.Package = this.Package;
			entitlement.UpdateInternal();
		}

		/// <summary>
		/// Lazy: the data-layer index is read only when enumeration starts, and entities failing
		/// the read check are left out without raising an error.
		/// </summary>
		public override IEnumerable<PackageEntitlement> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			var index = Galdezo.Server.DAL.PackageEntitlements.List(this.Package, behavior, access);
			foreach (var entity in Authorized(context, Properties.Resources.ACTION_READ, this.cache.List(index)))
			{
				yield return entity;
			}
		}

		/// <summary>
		/// Builds one Summary per package and event type in two passes. The first pass merges
		/// Publish and Stage per package in p and records every event in l; the second keeps only
		/// events from entitlements at the package's lowest stage, copies the merged Publish and
		/// approval onto them, and collapses entries that share a key. Example: a package with
		/// entitlements at stage 1 and stage 2 keeps only the stage 1 events.
		/// </summary>
		internal static IEnumerable<Summary> Summarize(EnvironmentContext c, CacheBehavior b = CacheBehavior.Default)
		{
			var l = new List<Summary>();
			var p = new Dictionary<Guid, Summary>(16);
			foreach (var u in Galdezo.Server.DAL.PackageEntitlements.Resolve(c.Zone.ID, c.Identities, b))
			{
				var e = PackageEntitlements.Instance(u.Parent).cache.Get(u);
				if (!p.TryGetValue(e.Package, out Summary package))
				{
					p.Add(e.Package, package = new Summary()
					{
						ID = e.Package,
						Stage = e.Stage,
					});
				}
				if ((byte)e.Publish > package.Publish)
				{
					package.Publish = (byte)e.Publish;
				}
				if (e.Stage < package.Stage)
				{
					package.Stage = e.Stage;
				}
				foreach (var v in e.Events)
				{
					// Only Launch events carry a shortcut id, an empty string when the event has
					// no Collection; other action sets leave it null.
					l.Add(new Summary()
					{
						ID = e.Package,
						ActionSet = v.ActionSet,
						ShortcutID = v.ActionSet != ActionSetType.Launch ? null : v.Collection ?? "",
						Type = v.Type,
						Stage = e.Stage,
					});
				}
			}
			var approvals = new HashSet<Guid>(Galdezo.Server.DAL.PackageEntitlements.Approvals(p.Keys, b));
			var summary = new Dictionary<string, Summary>(16);
			foreach (var entry in l)
			{
				if (!p.TryGetValue(entry.ID, out Summary package)
					|| entry.Stage != package.Stage)
				{
					continue;
				}
				entry.Publish = package.Publish;
				entry.Approval = approvals.Contains(package.ID);
				// From here package holds the kept summary for this key, not the package totals.
				// The first entry for an id:type key is kept as is, including its ShortcutID;
				// later ones only raise its ActionSet to the highest value seen.
				var key = entry.ID.ToString() + ":" + entry.Type.ToString();
				if (!summary.TryGetValue(key, out package))
				{
					summary[key] = entry;
				}
				else
				{
					if (entry.ActionSet > package.ActionSet)
					{
						package.ActionSet = entry.ActionSet;
					}
				}
			}
			return summary.Values;
		}

		/// <summary>
		/// Lazily yields the package id of each resolved entry flagged as approver, without
		/// removing repeats when several entries share a package.
		/// </summary>
		internal static IEnumerable<Guid> GetApprovals(EnvironmentContext c, CacheBehavior b = CacheBehavior.Default)
		{
			foreach (var e in Galdezo.Server.DAL.PackageEntitlements.Resolve(c.Zone.ID, c.Identities, b))
			{
				if (e.Approver == false)
				{
					continue;
				}
				yield return e.Parent;
			}
			yield break;
		}

		/// <summary>
		/// Returns on the first approver entry, so the remaining entries are not read.
		/// </summary>
		internal static bool GetApprover(EnvironmentContext c, CacheBehavior b = CacheBehavior.Default)
		{
			foreach (var e in Galdezo.Server.DAL.PackageEntitlements.Resolve(c.Zone.ID, c.Identities, b))
			{
				if (e.Approver == false)
				{
					continue;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Merges every resolved entry of the given package into one ItemInput, or returns null
		/// when the caller has none. The full resolved list is wrapped through this package's cache
		/// before filtering by package. Enabled is set once any entry is not Hidden, and approval
		/// counts only when the merged Publish equals Catalog.
		/// </summary>
		internal static ItemInput Get(EnvironmentContext context, Guid package, CacheBehavior behavior)
		{
			ItemInput summary = null;
			var zone = context.Zone.ID;
			foreach (var e in PackageEntitlements.Instance(package).cache.List(Galdezo.Server.DAL.PackageEntitlements.Resolve(zone, context.Identities, behavior)))
			{
				if (package.Equals(e.Package))
				{
					if (summary == null)
					{
						summary = new ItemInput()
						{
							ID = package,
							Stage = (byte)e.Stage,
						};
					}
					if ((byte)e.Publish > summary.Publish)
					{
						summary.Publish = (byte)e.Publish;
					}
					if ((byte)e.Stage < summary.Stage)
					{
						summary.Stage = (byte)e.Stage;
					}
					if (e.Publish != PackageEntitlementPublish.Hidden)
					{
						summary.Enabled = true;
					}
					if (e.Icons.Desktop)
					{
						summary.Desktop = true;
					}
					if (e.Icons.Taskbar)
					{
						summary.Taskbar = true;
					}
					if (e.Icons.StartMenu)
					{
						summary.StartMenu = true;
					}
				}
			}
			if (summary == null)
			{
				return null;
			}
			var approvals = new HashSet<Guid>(Galdezo.Server.DAL.PackageEntitlements.Approvals(new Guid[] { package }, behavior));
			summary.Approval = (summary.Publish == (int)PackageEntitlementPublish.Catalog)
				? approvals.Contains(package)
				: false;
			// The package entity is read with the caller's own context, not the elevated one.
			summary.Entity = Entities.Get<Package>(context, package, behavior, CacheAccess.Default);
			return summary;
		}

		/// <summary>
		/// Collapses resolved entries to the distinct package ids they belong to.
		/// </summary>
		public static IEnumerable<Guid> Resolve(Guid zone, ICollection<string> identities)
		{
			var ps = new HashSet<Guid>();
			foreach (var u in Galdezo.Server.DAL.PackageEntitlements.Resolve(zone, identities, CacheBehavior.Default))
			{
				ps.Add(u.Parent);
			}
			return ps;
		}

		/// <summary>
		/// identities[0] is taken as the caller's own identity: an entry from it marks the package
		/// not shared, while entries only from other identities mark it shared.
		/// </summary>
		internal static Dictionary<Guid, Unlocken> GetUnlocked(Guid zone, string[] identities, CacheBehavior behavior = CacheBehavior.Default)
		{
			var unlocked = new Dictionary<Guid, Unlocken>();
			if (identities.Length == 0)
			{
				return unlocked;
			}
			foreach (var u in Galdezo.Server.DAL.PackageEntitlements.Resolve(zone, identities, behavior))
			{
				// Example: with identities user then group, a group entry seen first creates a
				// shared record for group; a later user entry switches it to unshared with the
				// user's identity and Managed value. Stage still drops to the lowest seen.
				if (unlocked.TryGetValue(u.Parent, out Unlocken package))
				{
					if (package.Shared
						&& string.Equals(identities[0], u.ID, StringComparison.OrdinalIgnoreCase))
					{
						package.Shared = false;
						package.Identity = u.ID;
						package.Managed = u.Managed;
					}
					if (u.Stage < (int)package.Stage)
					{
						package.Stage = (PackageEntitlementStage)u.Stage;
					}
				}
				else
				{
					unlocked[u.Parent] = new Unlocken(u.Parent)
					{
						Shared = !string.Equals(identities[0], u.ID, StringComparison.OrdinalIgnoreCase),
						Identity = u.ID,
						Managed = u.Managed,
						Stage = (PackageEntitlementStage)u.Stage,
					};
				}
			}
			return unlocked;
		}

		/// <summary>
		/// Lazy iterator: resolution runs only when enumerated. Packages whose entity or stage
		/// snapshot cannot be found yield nothing.
		/// </summary>
		internal static IEnumerable<ItemInput> Summarize(EnvironmentContext c, bool shortcut, CacheBehavior b, CacheAccess access = CacheAccess.Default)
		{
			var update = new Dictionary<Guid, ItemInput>(16);
			var zone = c.Zone;
			foreach (var u in Galdezo.Server.DAL.PackageEntitlements.Resolve(zone.ID, c.Identities, b))
			{
				var e = PackageEntitlements.Instance(u.Parent).cache.Get(u);

				if (!update.TryGetValue(e.Package, out ItemInput package))
				{
					update.Add(e.Package, package = new ItemInput()
					{
						ID = e.Package,
						Stage = (byte)e.Stage,
					});
				}
				if ((byte)e.Publish > package.Publish)
				{
					package.Publish = (byte)e.Publish;
				}
				if (package.Stage > (byte)e.Stage)
				{
					package.Stage = (byte)e.Stage;
				}
				if (e.Publish != PackageEntitlementPublish.Hidden)
				{
					package.Enabled = true;
				}
				if (e.Icons.Desktop)
				{
					package.Desktop = true;
				}
				if (e.Icons.Taskbar)
				{
					package.Taskbar = true;
				}
				if (e.Icons.StartMenu)
				{
					package.StartMenu = true;
				}
			}
			// Approval needs Catalog publish plus a stored approval; Sequence is set for every
			// other publish value.
			var approvals = new HashSet<Guid>(Galdezo.Server.DAL.PackageEntitlements.Approvals(update.Keys, b));
			var result = new Dictionary<string, ItemInput>(16);
			foreach (var solve in update)
			{
				update[solve.Key].Approval = update[solve.Key].Publish == (int)PackageEntitlementPublish.Catalog && approvals.Contains(solve.Key);
				update[solve.Key].Sequence = update[solve.Key].Publish != (int)PackageEntitlementPublish.Catalog;
				update[solve.Key].Internal = false;
				update[solve.Key].Type = Galdezo.Server.Connector.EntityType.Zone;
				update[solve.Key].Entity = zone.Packages.Get(
					c.Elevated
					, solve.Key
					, CacheBehavior.Default
					, access);
				if (update[solve.Key].Entity == null)
				{
					continue;
				}
				// The snapshot matching the merged stage is read fresh rather than from cache.
				update[solve.Key].Ladder = update[solve.Key].Entity.Snapshots.Select(
					c.Elevated
					, (PackageEntitlementStage)update[solve.Key].Stage
					, CacheBehavior.Fresh
					, access);
				if (update[solve.Key].Ladder == null)
				{
					continue;
				}
				// With shortcut set, one clone is yielded per shortcut of the snapshot, so a
				// snapshot with no shortcuts yields nothing, and a disabled shortcut clears the
				// clone's icons and Enabled flag; without it the merged item is yielded once with
				// an empty ShortcutID.
				if (shortcut)
				{
					foreach (var s in update[solve.Key].Ladder.Shortcuts.List(CacheBehavior.Default, access))
					{
						var u = update[solve.Key].Clone();
						if (s.Enabled == false)
						{
							u.Desktop = false;
							u.Taskbar = false;
							u.StartMenu = false;
							u.Enabled = false;
						}
						u.Shortcut = s;
						u.ShortcutID = s.ID;
						yield return u;
					}
					continue;
				}
				update[solve.Key].ShortcutID = "";
				yield return update[solve.Key];
			}
			yield break;
		}
	}
}
