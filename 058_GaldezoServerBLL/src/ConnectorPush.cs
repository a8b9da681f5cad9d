/*
 * Turns a package and one of its snapshots into the connector model and hands it to the push
 * backend, then records on the package what the backend returned. Update is the entry point:
 * CreatePackage builds the tree top-down (version, dependencies, action sets, actions, filter
 * sets, filters, attributes, variables), and each Update* helper returns early when its source
 * collection is null. Scoping is kept as JSON in the data record; Initialize reads it and Flush
 * writes it back. Failures are gathered into a SyncReport rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.Connector;
using Galdezo.Server.DAL;

using Connectors = Galdezo.Server.Connector;

using Action = Galdezo.Server.DAL.Action;

namespace Galdezo.Server.BLL
{
	public class ConnectorPush : Connector
	{
		/// <summary>Prefix of the attribute (followed by the connector's id) that records what was pushed of a package.</summary>
		internal const string AttributeIdentifier = "galdezo.server/push/";

		/// <summary>Setting of that attribute: the package's id at the provider.</summary>
		internal const string AttributeProviderReference = "id";

		/// <summary>Setting of that attribute: the snapshot version that was pushed.</summary>
		internal const string AttributeSnapshotVersion = "version";

		/// <summary>
		/// Starts as an empty scoping, so Scoping has a value before Initialize replaces it.
		/// </summary>
		private ConnectorScoping scoping = new ConnectorScoping();

		[RestProperty( Nullable = false )]
		public ConnectorScoping Scoping
		{
			set
			{
				scoping = value;
			}

			get
			{
				return scoping;
			}
		}

		[RestProperty]
		public ConnectorPushScopedPackages ScopedPackages
		{
			get
			{
				// Nothing is stored here: each read asks ConnectorPushScopedPackages.Instance for
				// the object tied to this connector's ID.
				return ConnectorPushScopedPackages.Instance( ID );
			}
		}

		public ConnectorPush() : base()
		{

		}

		internal ConnectorPush( Galdezo.Server.DAL.Connector c ) : base( c )
		{
			// A record whose Direction is anything other than Push is rejected, so a connector of
			// the other direction cannot be wrapped by this class.
			if( (ConnectorDirection)c.Direction != ConnectorDirection.Push )
			{
				throw new InvalidOperationException( Literal._( "createNoPushConnector" ) );
			}
		}

		protected override void Initialize()
		{
			base.Initialize();

			// A null or empty stored value yields a default scoping; otherwise the JSON is
			// deserialized with the system contract, mirroring the serialization in Flush.
			if( String.IsNullOrEmpty( data.Scoping ) )
			{
				Scoping = new ConnectorScoping();
			}
			else
			{
				Scoping = JsonSerializer.FromString<ConnectorScoping>( data.Scoping, System.Contract );
			}
		}

		protected override void Flush()
		{
			base.Flush();

			// Runs after base.Flush and writes the current Scoping back into the record as JSON,
			// so Initialize can restore it later.
			data.Scoping = JsonSerializer.ToString( Scoping, System.Contract );
		}

		/// <summary>
		/// Hides the base method and narrows the backend with "as", so it yields null when there is
		/// no backend or it is not a push backend; Update guards that case with "?.".
		/// </summary>
		protected new Galdezo.Server.Connector.ConnectorPush GetProvider()
		{
			return base.GetBackend() as Galdezo.Server.Connector.ConnectorPush;
		}

		private Galdezo.Server.Connector.Attribute CreateAttribute( ConnectorContext c, EntityAttribute a )
		{
			switch( a.Type )
			{
				case EntityType.Content:
				{
					Content content = a.Link as Content;

					// The attribute's "filename" setting is used only when it exists and is a
					// string; otherwise the content's own filename is used, e.g. a setting of 5
					// falls back to content.Filename.
					if( !( a.Settings.TryGetValue( "filename", out object filename ) && filename is String ) )
					{
						filename = content.Filename;
					}

					return new Galdezo.Server.Connector.Attribute( a.ID ) { Entity = new PushContent( content, (string)filename ), Settings = (Dictionary<string, object>)JsonSerializer.ToObject( a.Settings, System.Contract ) };
				}

				default:
				{
					// Non-content attributes carry only a typed reference to the linked entity, or
					// no entity at all when LinkID is null.
					return new Galdezo.Server.Connector.Attribute( a.ID ) { Entity = a.LinkID != null ? new Galdezo.Server.Connector.EntityReference( (Galdezo.Server.Connector.EntityType)a.Type, (Guid)a.LinkID ) : null, Settings = (Dictionary<string, object>)JsonSerializer.ToObject( a.Settings, System.Contract ) };
				}
			}
		}

		private void UpdateAttributes( ConnectorContext c, EntityAttributes collection, List<Galdezo.Server.Connector.Attribute> set )
		{
			if( collection == null )
			{
				return;
			}

			foreach( EntityAttribute a in collection.List( CacheBehavior.Stale ) )
			{
				set.Add( CreateAttribute( c, a ) );
			}
		}

		private void UpdateVariables( ConnectorContext c, Variables collection, Dictionary<String, String> dictionary )
		{
			if( collection == null )
			{
				return;
			}

			foreach( Variable v in collection.List( CacheBehavior.Stale ) )
			{
				// Only Static variables are pushed; other types are skipped, and a repeated ID
				// would make dictionary.Add throw.
				if( v.Type != VariableType.Static )
				{
					continue;
				}

				dictionary.Add( v.ID, v.Value );
			}
		}

		/// <summary>
		/// Same filtering as the overload above, but builds full connector variables that also
		/// carry the Sensitive flag.
		/// </summary>
		private void UpdateVariables( ConnectorContext c, Variables collection, Dictionary<String, Galdezo.Server.Connector.Variable> dictionary )
		{
			if( collection == null )
			{
				return;
			}

			foreach( Variable v in collection.List( CacheBehavior.Stale ) )
			{
				if( v.Type != VariableType.Static )
				{
					continue;
				}

				dictionary.Add( v.ID, new Galdezo.Server.Connector.Variable( v.ID, Galdezo.Server.Connector.VariableType.Static ) { Sensitive = v.Sensitive, Value = v.Value } );
			}
		}

		private Galdezo.Server.Connector.Filter CreateFilter( ConnectorContext c, Filter f )
		{
			Galdezo.Server.Connector.Filter connectorFilter = new Galdezo.Server.Connector.Filter( f.ID.ToString(), f.Type ) { Operator = (Galdezo.Server.Connector.FilterOperator)f.Operator, Value = f.Value, Settings = (Dictionary<string, object>)JsonSerializer.ToObject( f.Settings, System.Contract ) };

			UpdateAttributes( c, f.Attributes, connectorFilter.Attributes );

			return connectorFilter;
		}

		private void UpdateFilters( ConnectorContext c, Filters collection, List<Galdezo.Server.Connector.Filter> set )
		{
			if( collection == null )
			{
				return;
			}

			foreach( Filter f in collection.List( CacheBehavior.Stale ) )
			{
				set.Add( CreateFilter( c, f ) );
			}
		}

		private Galdezo.Server.Connector.FilterSet CreateFilterSet( ConnectorContext c, FilterSet s )
		{
			Galdezo.Server.Connector.FilterSet connectorFilterSet = new Galdezo.Server.Connector.FilterSet( s.ID.ToString() );

			UpdateFilters( c, s.Filters, connectorFilterSet.Filters );

			return connectorFilterSet;
		}

		private void UpdateFilterSets( ConnectorContext c, FilterCollectionEntity filterCollection, Galdezo.Server.Connector.Filters list )
		{
			if( filterCollection == null )
			{
				return;
			}

			// The set operator is copied even when the collection contains no sets.
			list.Operator = (Galdezo.Server.Connector.FilterSetOperator)filterCollection.Operator;

			foreach( FilterSet s in filterCollection.Sets.List( CacheBehavior.Stale ) )
			{
				list.Sets.Add( CreateFilterSet( c, s ) );
			}
		}

		private Galdezo.Server.Connector.Action CreateAction( ConnectorContext c, Action a )
		{
			Galdezo.Server.Connector.Action action = new Galdezo.Server.Connector.Action( a.ID.ToString(), a.Name, a.Type ) { Enabled = a.Enabled, Context = a.Context, IgnoreError = a.IgnoreErrors, Settings = (Dictionary<string, object>)JsonSerializer.ToObject( a.Settings, System.Contract ) };

			UpdateFilterSets( c, a.Filters, action.Filters );
			UpdateAttributes( c, a.Attributes, action.Attributes );

			return action;
		}

		private void UpdateActions( ConnectorContext c, Actions collection, List<Galdezo.Server.Connector.Action> list )
		{
			if( collection == null )
			{
				return;
			}

			List<Action> data = collection.List( CacheBehavior.Stale ).ToList();

			// Actions are pushed in Position order, e.g. positions 3, 1, 2 are sent as 1, 2, 3;
			// List.Sort is not stable, so actions with equal positions can come out in any order.
			data.Sort( ( x, y ) => x.Position.CompareTo( y.Position ) );

			foreach( Action a in data )
			{
				list.Add( CreateAction( c, a ) );
			}
		}

		private Galdezo.Server.Connector.ActionSet CreateActionSet( ConnectorContext c, ActionSet s )
		{
			Galdezo.Server.Connector.ActionSet actionSet = new Galdezo.Server.Connector.ActionSet( s.ID.ToString() ) { Name = s.Name, Collection = s.Collection, Type = (Galdezo.Server.Connector.ActionSetType)s.Type, Enabled = s.Enabled, Frequency = (Galdezo.Server.Connector.ActionSetFrequency)s.Frequency, Process = (Galdezo.Server.Connector.ActionSetProcess)s.Process };

			UpdateActions( c, s.Actions, actionSet.Actions );
			UpdateFilterSets( c, s.Filters, actionSet.Filters );

			return actionSet;
		}

		private void UpdateActionSets( ConnectorContext c, ActionSets collection, List<Galdezo.Server.Connector.ActionSet> list )
		{
			if( collection == null )
			{
				return;
			}

			foreach( ActionSet s in collection.List( CacheBehavior.Stale ) )
			{
				list.Add( CreateActionSet( c, s ) );
			}

			// Sorting happens after every set has been built, so the pushed list is ordered by set
			// type rather than by cache order.
			list.Sort( ( x, y ) => x.Type.CompareTo( y.Type ) );
		}

		private Galdezo.Server.Connector.PackageVersion CreatePackageVersion( ConnectorContext c, PackageSnapshot s )
		{
			Galdezo.Server.Connector.PackageVersion packageVersion = new Galdezo.Server.Connector.PackageVersion( s.ID.ToString(), c.ConnectorID.ToString() ) { Name = s.Name, Description = String.IsNullOrWhiteSpace( s.Description ) ? null : s.Description };

			// A dependency is listed only if it already carries this connector's push attribute
			// with a provider id; it is keyed by that id and named by its display name, or by its
			// name when the display name is empty.
			foreach( Package d in s.GetPackageDependencies( true ) )
			{
				string identifier = ( d.Attributes.Get( AttributeIdentifier + ID.ToString(), CacheBehavior.Default, CacheAccess.Read )?.Settings[AttributeProviderReference] ) as string;

				if( identifier != null && !String.IsNullOrEmpty( identifier ) )
				{
					packageVersion.Dependencies[identifier] = String.IsNullOrEmpty( d.DisplayName ) ? d.Name : d.DisplayName;
				}
			}

			UpdateActionSets( c, s.ActionSets, packageVersion.ActionSets );
			UpdateFilterSets( c, s.Filters, packageVersion.Filters );
			UpdateVariables( c, s.Variables, packageVersion.Variables );
			// The same static variables are filled twice: Variables gets plain values and
			// Variables2 gets objects that keep the Sensitive flag.
			UpdateVariables( c, s.Variables, packageVersion.Variables2 );

			return packageVersion;
		}

		private Galdezo.Server.Connector.Package CreatePackage( ConnectorContext c, SyncReport r, Package p, PackageSnapshot s )
		{
			Galdezo.Server.Connector.Package package = new Galdezo.Server.Connector.Package( p.ID.ToString(), p.Name, p.Type ) { DisplayName = String.IsNullOrWhiteSpace( p.DisplayName ) ? null : p.DisplayName, Description = String.IsNullOrWhiteSpace( p.Description ) ? null : p.Description, Enabled = p.Enabled, Offline = p.Offline, Web = p.Web, Version = CreatePackageVersion( c, s ) };

			// A failed icon read is recorded as a warning and the package is still pushed, just
			// without an icon.
			if( p.Icon != null )
			{
				try
				{
					package.Icon = p.Icon.Read();
				}
				catch( Exception e )
				{
					r.AddDetails( Galdezo.Server.Connector.EntityType.Package, SyncSeverity.Warning, Literal._( "connPushIconError" ), e );
				}
			}

			return package;
		}

		public SyncReport Update( ConnectorContext context, Package package, PackageSnapshot snapshot )
		{
			// The report starts at Info; after the backend's report is merged in, its severity
			// decides below whether the package attribute is updated.
			SyncReport report = new SyncReport() { Severity = SyncSeverity.Info };

			try
			{
				// Without a snapshot no package model is built, and the backend receives null
				// together with any stored provider id.
				Galdezo.Server.Connector.Package connectorPackage = snapshot != null ? CreatePackage( context, report, package, snapshot ) : null;

				EntityAttribute attribute = package.Attributes.Get( AttributeIdentifier + ID.ToString(), CacheBehavior.Default, CacheAccess.ReadWrite );
				// The provider reference comes from this connector's attribute and is null when
				// the package has no such attribute; with no push backend, pull is null and
				// nothing is recorded.
				SyncReport pull = GetProvider()?.Update( context, attribute?.Settings[AttributeProviderReference] as string, connectorPackage );

				if( pull != null )
				{
					report.AddReportDetails( pull );

					if( report.Severity != SyncSeverity.Error )
					{
						// Skipped when the merged report holds an error. A non-empty returned id
						// overwrites the attribute with that id and the snapshot version; an empty
						// id deletes the attribute, so the next push sends no provider reference.
						if( !String.IsNullOrEmpty( pull.Id ) )
						{
							package.Attributes.Set( AttributeIdentifier + ID.ToString(), this, new Dictionary<string, object>() { { AttributeProviderReference, pull.Id }, { AttributeSnapshotVersion, snapshot.Version } }, false );
						}
						else
						{
							package.Attributes.Get( AttributeIdentifier + ID.ToString(), CacheBehavior.Default, CacheAccess.ReadWrite )?.Delete();
						}
					}
				}
			}
			catch( Exception e )
			{
				// Any exception is logged and turned into an Error detail, so the caller always
				// receives a report.
				Galdezo.Logger.LogManager.Write( Galdezo.Logger.LogLevel.Error, e );

				report.AddDetails( Galdezo.Server.Connector.EntityType.Connector, SyncSeverity.Error, Literal._( "connPushUndefinedError" ), e.Message );
			}

			return report;
		}

		/// <summary>
		/// Adapts a stored Content for the backend: metadata is copied once at construction, and
		/// each GetStream call opens the underlying content anew.
		/// </summary>
		public class PushContent : Galdezo.Server.Connector.Content
		{
			private readonly Content content;

			public override Stream GetStream( Galdezo.Server.Connector.ConnectorContext context )
			{
				return content.Open();
			}

			public PushContent( Content content, String filename )
			{
				this.content = content;

				ID = content.ID.ToString();
				Filename = filename;
				Size = content.Size;
				Hash = content.Hash;
			}
		}

		/// <summary>
		/// A REST view that pairs a package with a snapshot, its dependencies and a scope state; ID
		/// and Parent are read through Package, so Package must be set before they are used.
		/// </summary>
		[RestResource()]
		public class PackageScope : Entity<Guid>
		{
			public override Guid ID => Package.ID;

			public override IEntity Parent => Package.Parent;

			[RestProperty]
			public PackageScopeState State { set; get; }

			[RestProperty]
			public Package Package { set; get; }

			[RestProperty]
			public PackageSnapshot Snapshot { set; get; }

			[RestProperty]
			public List<Package> Dependencies { set; get; }
		}

		public enum PackageScopeState
		{
			Synchronized,
			New,
			Changed,
			OutOfScope
		}
	}
}
