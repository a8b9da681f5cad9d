/*
 * Wraps a connector resource record as a REST entity, exposing its ID, name, type, state, version,
 * catalog and icon as read-only properties, and its Properties map as a read-only dictionary. The
 * constructor builds the icon, version and catalog wrappers once from the record. The other
 * members read through to the record or to the parent connector on each access. The parent
 * connector also answers the Options function, and the Create action checks package-creation
 * rights before handing the work to the CreateResource task handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;
using Galdezo.Server.BLL.TaskHandlers;
using Galdezo.Server.Connector;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public class Resource : Entity<string>, IDictionary<string, object>
	{
		/// <summary>
		/// Connector that owns the resource; it serves options lookups and is reported as the
		/// entity's parent.
		/// </summary>
		private readonly ConnectorPull parent;
		private readonly ResourceIcon icon;
		private readonly Galdezo.Server.Connector.Resource data;

		[RestProperty]
		public override string ID => data.ID;

		[RestProperty]
		public ResourceIcon Icon => icon;

		[RestProperty( Searchable = true )]
		public string Name => data.Name;

		[RestProperty]
		public string Type => data.Type;

		[RestProperty]
		public ResourceState State => data.State;

		[RestProperty( Searchable = true )]
		public ResourceVersion Version { get; }

		[RestProperty]
		public ResourceCatalog Catalog { get; }

		internal Galdezo.Server.Connector.Resource Data => data;
		public override IEntity Parent => parent;

		/// <summary>
		/// parent must not be null here, because the ResourceIcon constructor reads connector.ID
		/// from it.
		/// </summary>
		public Resource( ConnectorPull parent, Galdezo.Server.Connector.Resource resource )
		{
			this.data = resource;
			this.icon = new ResourceIcon( parent, resource );
			this.parent = parent;

			Version = new ResourceVersion( data.Version );
			Catalog = new ResourceCatalog( data.Catalog );
		}

		/// <summary>
		/// Generic entity rights never allow Create or Set on a resource, whatever the environment
		/// grants, and all other actions fall back to the base check; the Create operation below
		/// makes its own check against the Package type instead.
		/// </summary>
		protected override internal bool IsAuthorized( EnvironmentContext environment, string action )
		{
			if ( action.Equals( "Create" ) || action.Equals( "Set" ) )
				return false;
			return base.IsAuthorized( environment, action );
		}

		[RestOperation( Type = RestOperationKind.Function )]
		public Galdezo.Server.Connector.OptionSet Options()
		{
			// Returns null when there is no parent; otherwise it asks the connector for options
			// keyed by this resource's ID, using a fresh context built on that connector.
			return this.parent?.GetOptions( new ConnectorContext( this.parent ), this.data.ID );
		}

		[RestOperation( Type = RestOperationKind.Action )]
		public Task Create(
				RestRequestContext request,
				ConnectorPackageType type = ConnectorPackageType.Default,
				PackageEntitlementStage publish = PackageEntitlementStage.Production,
				PackageEntitlementStage source = PackageEntitlementStage.Production, // does not matter, this is ignored and system always imports IN PRODUCTION
				bool update = false,
				string name = null,
				Galdezo.Server.Connector.Setting[] settings = null,
				Galdezo.Server.Connector.Entitlement[] entitlements = null,
				Guid? package = null,
				bool ignoreMissingDependencies = false // This allows importing a package that has unimportable dependencies (not recommended)
		)
		{
			// The right checked is creating a Package in the session's zone, not any right on this
			// resource itself.
			EnvironmentContext environment = request.Session as EnvironmentContext;
			if ( !environment.Authorized( environment.Zone, typeof( Package ), "Create" ) )
				throw new RestAccessDeniedException();

			// The handler takes its arguments in a different order from this method: name and
			// update come before type, and entitlements comes before settings.
			return TaskHandlers.CreateResource.Create( environment, this, name, update, type, PackageEntitlementStage.Production, publish, entitlements, settings, package, ignoreMissingDependencies );
		}

		/// <summary>
		/// The explicit dictionary indexer reads through to the record's Properties and throws on
		/// assignment; the public indexer on the next line offers the same read with no setter at
		/// all.
		/// </summary>
		object IDictionary<string, object>.this[ string key ] { get => this.data.Properties[ key ]; set => throw new NotImplementedException(); }
		public object this[ string key ] { get => this.data.Properties[ key ]; }

		/// <summary>
		/// Keys, values, lookups, counts and enumeration all cast Properties to
		/// IDictionary&lt;string, object&gt; and delegate to it, so they follow the record's
		/// current contents.
		/// </summary>
		ICollection<string> IDictionary<string, object>.Keys => ( (IDictionary<string, object>)data.Properties ).Keys;
		ICollection<object> IDictionary<string, object>.Values => ( (IDictionary<string, object>)data.Properties ).Values;
		public bool ContainsKey( string key )
		{
			return ( (IDictionary<string, object>)data.Properties ).ContainsKey( key );
		}

		/// <summary>
		/// Every mutating member here and in the ICollection part below throws
		/// NotImplementedException, which matches IsReadOnly returning true.
		/// </summary>
		void IDictionary<string, object>.Add( string key, object value )
		{
			throw new NotImplementedException();
		}

		bool IDictionary<string, object>.Remove( string key )
		{
			throw new NotImplementedException();
		}

		public bool TryGetValue( string key, out object value )
		{
			return ( (IDictionary<string, object>)data.Properties ).TryGetValue( key, out value );
		}

		int ICollection<KeyValuePair<string, object>>.Count { get => ( (IDictionary<string, object>)data.Properties ).Count; }
		bool ICollection<KeyValuePair<string, object>>.IsReadOnly => true;

		void ICollection<KeyValuePair<string, object>>.Add( KeyValuePair<string, object> item )
		{
			throw new NotImplementedException();
		}

		void ICollection<KeyValuePair<string, object>>.Clear()
		{
			throw new NotImplementedException();
		}

		bool ICollection<KeyValuePair<string, object>>.Contains( KeyValuePair<string, object> item )
		{
			return ( (IDictionary<string, object>)data.Properties ).Contains( item );
		}

		void ICollection<KeyValuePair<string, object>>.CopyTo( KeyValuePair<string, object>[] array, int arrayIndex )
		{
			( (ICollection<KeyValuePair<string, object>>)data.Properties ).CopyTo( array, arrayIndex );
		}

		bool ICollection<KeyValuePair<string, object>>.Remove( KeyValuePair<string, object> item )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Both enumerators return the underlying dictionary's enumerator, so iterating a Resource
		/// yields its property pairs.
		/// </summary>
		IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
		{
			return ( (IDictionary<string, object>)data.Properties ).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ( (IDictionary<string, object>)data.Properties ).GetEnumerator();
		}
	}
}
