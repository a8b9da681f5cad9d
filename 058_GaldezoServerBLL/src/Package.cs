/*
 * Wraps a DAL.Package record as a REST-exposed package entity: most scalar properties read and
 * write the record directly, and child collections (entitlements, snapshots, tags, messages, media
 * and more) are built from the package ID on each access. The Metadata JSON is parsed on first
 * use, kept in mMetadata, and written back to the record only during commit. Commit and delete
 * first check authorization, then call DAL.Packages, turning duplicate and referenced DAL errors
 * into REST exceptions. Insights are loaded by Initialize only once the record exists: in the
 * constructor for stored records, or right after Add in InternalCommit.
 */
using System;
using System.Collections.Generic;

using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Json;
using Galdezo.Cache;

namespace Galdezo.Server.BLL
{
	public class Package : Entity<Guid, DAL.Package>, IEntity, IEntityName, IEntityIcon, IEntityTags, IEntityArchive
	{
		[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
		public class MetadataStats
		{
			public float TrendingScore;
			public float PopularScore;
		}
        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class PackageMetadata
        {
            /// <summary>
            /// Initialized so that metadata created with new, as happens when the record has no
            /// stored metadata, starts with a non-null Stats.
            /// </summary>
            public MetadataStats Stats { get; set; } = new MetadataStats();
        }

		/// <summary>
		/// Stays null until Metadata is read or set; InternalCommit writes data.Metadata only when
		/// this is non-null, so metadata that was never touched keeps its stored text.
		/// </summary>
		private PackageMetadata mMetadata = null;
		internal PackageMetadata Metadata
		{
			get
			{
				if (mMetadata != null)
					return mMetadata;

				// Parsed once and cached, so later changes to data.Metadata are not seen until
				// mMetadata is reset.
				if (data.Metadata != null)
				{
					mMetadata = JsonSerializer.FromString<PackageMetadata>(data.Metadata, System.Contract);
					return mMetadata;
				}
				else
				{
					mMetadata = new PackageMetadata();
					return mMetadata;
				}
			}
			set
			{
				// Assigning null makes the next read re-parse data.Metadata and makes commit skip
				// writing metadata.
				this.mMetadata = value;
			}
		}

		[RestProperty]
		public Content Icon
		{
			get
			{
				if (!data.Icon.HasValue)
					return null;

				// The record holds only the content ID; the content is looked up on every read.
				return Contents.GetById(EnvironmentContext.Current, data.Icon.Value, CacheBehavior.Default, CacheAccess.Read);
			}
			set
			{
				// A null value passes this check and clears the icon; only non-image content is
				// rejected.
				if (value?.Image == false)
					throw new RestBadRequestException("IconNotImage");

				data.Icon = value?.ID;
			}
		}


		[RestProperty(Required = true, Nullable = false, Searchable = true)]
		public string Name
		{
			get { return data.Name; }
			set { data.Name = value; }
		}

		[RestProperty(Required = true, Nullable = false, Searchable = true)]
		public string Type
		{
			get { return data.Type; }
			set
			{
				// Types starting with a dot are rejected, e.g. ".zip" throws while "zip" is
				// stored.
				if (value.StartsWith("."))
					throw new ArgumentException("PackageTypeBadCharacters", "PackageType");
				data.Type = value;
			}
		}

		[RestProperty]
		public bool Enabled
		{
			get { return data.Enabled; }
			set { data.Enabled = value; }
		}


		[RestProperty(Searchable = true)]
		public string DisplayName
		{
			get { return data.DisplayName; }
			set
			{
				// Empty values should be unset
				data.DisplayName = !String.IsNullOrWhiteSpace(value) ? value : null;
			}
		}

		[RestProperty(Searchable = true)]
		public string Excerpt
		{
			get { return data.Excerpt; }
			set { data.Excerpt = value; }
		}

		[RestProperty(Searchable = true, Markdown = true)]
		public string Description
		{
			get { return data.Description; }
			set { data.Description = value; }
		}

		[RestProperty(Searchable = true)]
		public string Notes
		{
			get { return data.Notes; }
			set { data.Notes = value; }
		}

		[RestProperty(Searchable = true)]
		public string Website
		{
			get { return data.Website; }
			set { data.Website = value; }
		}

		[RestProperty]
		public DateTime CreatedAt
		{
			get { return data.CreatedAt; }
		}

		[RestProperty]
		public bool Web
		{
			get { return data.Web; }
			set { data.Web = value; }
		}

		[RestProperty]
		public bool Offline
		{
			get { return data.Offline; }
			set { data.Offline = value; }
		}

		[RestProperty]
		public int Priority
		{
			get { return data.Priority; }
			set { data.Priority = value; }
		}

		/// <summary>
		/// Derived from DeletedAt rather than stored, and not marked as a REST property.
		/// </summary>
		public bool Archived
		{
			get { return data.DeletedAt != null; }
		}

		[RestProperty]
		public bool AutoLaunchable
		{
			get { return data.AutoLaunchable; }
			set { data.AutoLaunchable = value; }
		}

		[RestProperty]
		public bool Featured
		{
			get { return data.Featured; }
			set { data.Featured = value; }
		}

		[RestProperty]
		public DateTime? DeletedAt
		{
			get { return data.DeletedAt; }
		}

		[RestProperty]
		public Identity DeletedBy
		{
			get
			{
				if (data.DeletedBy == null)
					return null;
				// Resolved through the package's Zone with the cache bypassed; null when no
				// deleting identity is recorded.
				return Find<Zone>().Identities.Get(data.DeletedBy, CacheBehavior.Bypass, CacheAccess.Default);
			}
		}

		[RestProperty]
		public IdentityRef DeletedByRef
		{
			get
			{
				if (data.DeletedBy == null)
					return null;
				// Looked up under the system context rather than the caller's.
				return IdentityRef.Get(EnvironmentContext.System, data.DeletedBy, IdentityRefType.Full, CacheBehavior.Bypass);
			}
		}

		[RestProperty]
		public PackageEntitlements Entitlements
		{
			get { return PackageEntitlements.Instance(ID); }
		}

		[RestProperty]
		public PackageSnapshots Snapshots
		{
			get { return PackageSnapshots.Create(ID); }
		}

		[RestProperty]
		public EntityTags Tags
		{
			get { return EntityTags.Instance(ID, tagTypes); }
		}
		/// <summary>
		/// Limits the tags exposed through Tags to the workspace and management types.
		/// </summary>
		readonly TagType[] tagTypes = new TagType[] { TagType.Workspace, TagType.Management };

		[RestProperty]
		public EntityAttributes Attributes
		{
			get { return EntityAttributes.Instance(ID); }
		}

		[RestProperty]
		public PackageLicenses Licenses
		{
			get { return PackageLicenses.GetInstance(ID); }
		}

		[RestProperty]
		public Messages<MessageQuestion> Questions
		{
			get { return Messages<MessageQuestion>.GetInstance(ID); }
		}

		[RestProperty]
		public Messages<MessageReview> Reviews
		{
			get { return Messages<MessageReview>.GetInstance(ID); }
		}

		[RestProperty]
		public Messages<MessageProblem> Problems
		{
			get { return Messages<MessageProblem>.GetInstance(ID); }
		}

		public Messages<Message> Messages
		{
			get { return Messages<Message>.GetInstance(ID); }
		}

		[RestProperty]
		public Events Events
		{
			// Filters events by this package's zone and ID, leaving the other filters unset.
			get { return BLL.Events.Filter(this.Find<Zone>().ID, null, ID, null); }
		}

		[RestProperty]
		public PackageMediaCollection Media
		{
			get { return PackageMediaCollection.Instance(ID); }
		}

		public override IEntity Parent
		{
			// Resolved with the elevated form of the current context; with no current context the
			// null-conditional passes null.
			get { return BLL.Entities.Get(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Default, CacheAccess.Read); }
		}

		internal Guid parent { get { return data.Parent; } set { data.Parent = value; } }

		[RestProperty]
		public PackageInsights Insights
		{
			get
			{
				return insights;
			}
			private set
			{
				this.insights = value;
			}
		}

		private PackageInsights insights;

		/// <summary>
		/// New packages default to priority 1000 and auto-launchable; since the record is new,
		/// Insights stays null until the first commit.
		/// </summary>
		public Package() :
			this(new DAL.Package() { Priority = 1000, AutoLaunchable = true })
		{
		}

		internal Package(DAL.Package data)
			: base(data)
		{
			// Insights are keyed by ID, so they are loaded only for records that already exist.
			if (data.ObjectState != DataObjectState.New)
				Initialize();
		}

		/// <summary>
		/// Archived packages refuse "Edit" whatever the base rules say; every other action falls
		/// through to the base check.
		/// </summary>
		protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// Don't let deleted packages be editable
			if (action.Equals("Edit") && data.DeletedAt != null)
				return false;

			// Default behavior
			return base.IsAuthorized(environment, action);
		}

		private void Initialize()
		{
			this.Insights = EntityInsights.Instance<PackageInsights>(ID);
		}

		protected override void InternalDelete(EnvironmentContext context)
		{
			if (!Authorized(context, "Delete"))
				throw new RestAccessDeniedException();
			try
			{
				// Passes whether the package is still unarchived, and the acting user's ID, which
				// is null when there is no context or user.
				DAL.Packages.Remove(ID, data.DeletedAt == null, context?.User?.ID);
			}
			catch (DalException e)
			{
				// A reference error surfaces with the package name; any other DAL error is
				// rethrown unchanged.
				if (e is DalReferencedException)
					throw new RestResourceReferencedException(Name);
				throw;
			}
		}

		/// <summary>
		/// Releases the package from management in three steps: delete the managed attribute, clear
		/// Managed on each managed entitlement, and clear it on managed shortcuts of development
		/// snapshots only. Each changed item is committed on its own.
		/// </summary>
		public void Unmanage(EnvironmentContext context)
		{
			var attr = Attributes.Get(context, "galdezo.server/managed", CacheBehavior.Default, CacheAccess.ReadWrite);
			if (attr != null)
				attr.Delete(context);

			// The attribute is deleted with the caller's context, but entitlement and shortcut
			// changes use its elevated form.
			var elevated = context.Elevated;

			foreach (var entitlement in Entitlements.List(elevated, CacheBehavior.Default, CacheAccess.ReadWrite))
				if (entitlement.Managed)
				{
					entitlement.Managed = false;
					entitlement.Commit(elevated);
				}

			foreach (var snapshot in Snapshots.List(elevated, CacheBehavior.Default, CacheAccess.Read))
				if (snapshot.Type == PackageSnapshotType.Development)
					foreach (var shortcut in snapshot.Shortcuts.List(elevated, CacheBehavior.Default, CacheAccess.ReadWrite))
						if (shortcut.Managed)
						{
							shortcut.Managed = false;
							shortcut.Commit(elevated);
						}
		}

		[RestOperation(Type = RestOperationKind.Action)]
		public void Unmanage(RestRequestContext request)
		{
			var context = request.Session as EnvironmentContext;
			Unmanage(context);
		}

		/// <summary>
		/// Restore an archived package. Supports specifying a new name at the same time to help prevent restore conflicts.
		/// </summary>
		/// <param name="request"></param>
		/// <param name="name"></param>
		[RestOperation(Type = RestOperationKind.Action)]
		public void Restore(RestRequestContext request, string name = null)
		{
			// Restoring is gated on the "Delete" permission, the same right needed to archive.
			var context = request.Session as EnvironmentContext;

			// Expect DELETEd
			if (!Authorized(context, "Delete"))
				throw new RestAccessDeniedException();

			// Restore package
			DAL.Packages.Restore(ID, name);
		}

		/// <summary>
		/// Determine list of all entities that depend on this entity
		/// </summary>
		/// <returns></returns>
		[RestOperation(Type = RestOperationKind.Function)]
		public IEnumerable<EntityDependency> GetDependents()
		{
			// Dependents are found through entity attributes that point at this package.
			return EntityAttributes.Dependents(this, CacheBehavior.Default);
		}

		/// <summary>
		/// Determine list of all dependencies of the package
		/// </summary>
		/// <returns></returns>
		[RestOperation(Type = RestOperationKind.Function)]
		public IEnumerable<EntityDependency> GetDependencies()
		{
			// Collects the dependencies of every snapshot and prefixes each Tree with a name
			// reference to its snapshot, e.g. a snapshot "v2" whose dependency tree is [X] yields
			// [v2, X].
			List<EntityDependency> dependencies = new List<EntityDependency>();
			// The system scope covers the whole loop, so snapshot listing and dependency lookups
			// run under the system environment.
			using (new EnvironmentScope(EnvironmentContext.System))
			foreach (var s in Snapshots.List(CacheBehavior.Default, CacheAccess.Read))
			{
				var r = EntityRef.Get(s, EntityRefType.Name);
				foreach (var sd in s.GetDependencies(false))
				{
					sd.Tree.Insert(0, r);
					dependencies.Add(sd);
				}
			}
			return dependencies;
		}

		protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
		{
			// New records need "Add" and existing ones "Edit", which IsAuthorized refuses for
			// archived packages.
			if (!Authorized(context, state == DataObjectState.New ? "Add" : "Edit"))
				throw new RestAccessDeniedException();

			try
			{
				// Metadata is serialized before Add or Modify, so it is saved in the same write as
				// the other fields.
				if (mMetadata != null)
					data.Metadata = JsonSerializer.ToString(mMetadata, System.Contract);

				if (state == DataObjectState.New)
				{
					DAL.Packages.Add(data);
					// Loads Insights now that the record is stored, since the constructor skipped
					// this for the new record.
					Initialize();
				}
				else
					DAL.Packages.Modify(data);
			}
			catch (DalException e)
			{
				// A duplicate error is reported as a package name conflict; other DAL errors are
				// rethrown.
				if (e is DalDuplicateException)
					throw new RestDuplicateResourceException("PackageWithNameExists");
				throw;
			}
		}

	}
}
