/*
 * Business entity for a stored connector record: it exposes the record's name, type, direction,
 * version and settings as REST properties, lazily builds the runtime connector, and persists
 * changes through the data layer. Settings are held as a dictionary parsed from the record's JSON
 * text and turned back into text on commit. EnsureConnector creates the runtime instance from
 * direction and type, deserializes the settings into its configuration type, initializes it once
 * and caches it, and ExecuteWith forwards calls through it. The validation visitors walk a
 * package's filters and action sets, passing each attribute list to the overridable Default hook.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.Connector;
using System;
using System.Collections.Generic;

namespace Galdezo.Satellite.BLL {
    public class Connector : Entity<Guid, DAL.Connector> {
        /// <summary>
        /// Set only after Initialize returns, so a failed configuration attempt is retried on the
        /// next call while reusing the instance already created.
        /// </summary>
        private bool initialized;
        private global::Galdezo.Server.Connector.Connector _instance;
        private readonly JsonObjectContract contract;

        protected override AuthorizationType Authorization {
            get { return AuthorizationType.Self; }
        }

        [RestProperty]
        public string Name {
            get { return data.Name; }
        }
        [RestProperty]
        public string Type {
            get { return data.Type; }
        }
        [RestProperty]
        public ConnectorDirection Direction {
            get { return ( ConnectorDirection ) data.Direction; }
        }
        [RestProperty]
        public ulong Version {
            get { return data.Version; }
        }

        [RestProperty]
        public Dictionary<string, object> Settings { get; private set; }

        public override Entity Parent {
            // Resolved on every access through the zone cache with the current environment
            // context, rather than stored.
            get { return Zones.Resolve( EnvironmentContext.Current, data.Parent, CacheBehavior.Default, CacheAccess.ReadWrite ); }
        }

        protected Connector( DAL.Connector data ) : base( data ) {
            // The contract writes enums as numbers and routes reference ids through
            // TransformHandler.
            contract = new JsonObjectContract( Database.Contract ) { EnumFormat = EnumFormat.Numeric, Transform = new JsonObjectContract.TransformFunc( TransformHandler ) };
            // A new record has nothing stored yet, so Settings stays null until Commit parses it
            // after the insert.
            if ( data.ObjectState != DataObjectState.New )
                ParseSettings();
        }

        internal global::Galdezo.Server.Connector.Connector EnsureConnector() {
            if ( initialized )
                return _instance;

            // Creation is kept apart from initialization, so a retry after a configuration error
            // does not create a second instance.
            if ( _instance == default( global::Galdezo.Server.Connector.Connector ) )
                _instance = Connectors.CreateConnector( Direction, Type );

            object config = null;
            try {
                config = JsonSerializer.FromJSON( _instance.ConfigType, Settings, contract );
            } catch ( JsonParserException ex ) {
                throw new SystemException( $@"Failed to transform json data to configuration", ex );
            }

            _instance.Initialize( config );
            initialized = true;
            return _instance;
        }

        private void ParseSettings() {
            // Empty or missing text yields an empty dictionary; JSON that is not an object yields
            // null through the as cast.
            if ( string.IsNullOrEmpty( data.Settings ) )
                this.Settings = new Dictionary<string, object>();
            else
                this.Settings = JsonSerializer.FromString( data.Settings ) as Dictionary<string, object>;
        }

        private object TransformHandler( JsonDirection direction, Type type, ref string path, object id ) {
            Zone parent = Parent as Zone;
            // When deserializing, a non-null id is resolved within the parent zone's scope and
            // key; serialization and null ids pass through unchanged.
            if ( direction == JsonDirection.Deserialize && id != null )
                return ReferenceFormatter.Resolve( parent.Scope, parent.Key, id.ToString() );

            return id;
        }

        #region Connector Validation

        /// <summary>
        /// Does nothing here; it is called once for each attribute list found in a package, and
        /// derived classes may override it.
        /// </summary>
        internal virtual void Default( ZonedConnectorContext context, List<global::Galdezo.Server.Connector.Attribute> attributes ) {
        }

        private void VisitAttributes( ZonedConnectorContext context, Filters filters ) {
            foreach ( FilterSet set in filters.Sets ) {
                foreach ( Filter filter in set.Filters ) {
                    Default( context, filter.Attributes );
                }
            }
        }

        /// <summary>
        /// Each action's attributes are visited before its filters, then the set-level filters if
        /// present.
        /// </summary>
        private void VisitAttributes( ZonedConnectorContext context, ActionSet set ) {
            foreach ( global::Galdezo.Server.Connector.Action action in set.Actions ) {
                Default( context, action.Attributes );
                VisitAttributes( context, action.Filters );
            }
            if ( set.Filters != null )
                VisitAttributes( context, set.Filters );
        }

        internal void ProcessPackage( ZonedConnectorContext context, Package package ) {
            if ( package.Version.Filters != null )
                VisitAttributes( context, package.Version.Filters );
            foreach ( var set in package.Version.ActionSets )
                VisitAttributes( context, set );
        }
        #endregion

        #region Connector Methods

        internal object ExecuteWith( ZonedConnectorContext context, string method, Dictionary<string, object> parameters, ICollection<global::Galdezo.Server.Connector.Content> contents ) {
            return EnsureConnector().Execute( context, method, parameters, contents );
        }
        #endregion

        #region DAL

        public override void Commit( EnvironmentContext context, DataObjectState state ) {
            // New records need the add permission and existing ones the modify permission; the
            // check runs before the record is touched.
            if ( !Authorized( context, state == DataObjectState.New ? Connectors.Permission.Add : Connectors.Permission.Modify ) )
                throw new RestAccessDeniedException();

            // The settings dictionary is serialized back into the record before writing, so edits
            // to it are what get saved.
            data.Settings = JsonSerializer.ToString( Settings, Database.Contract );

            try {
                if ( state == DataObjectState.New ) {
                    DAL.Connectors.Add( data );
                    // Reparsing after the insert replaces Settings with a dictionary read from the
                    // text just written.
                    ParseSettings();
                } else {
                    DAL.Connectors.Modify( data );
                }
            } catch ( DalException ex ) {
                // Only duplicate errors become a REST error; any other data error propagates
                // unchanged.
                if ( ex is DalDuplicateException )
                    throw new RestDuplicateResourceException( @"A connector with that name already exits" );
                throw;
            }
        }

        public override void Delete( EnvironmentContext context ) {
            if ( !Authorized( context, Connectors.Permission.Remove ) )
                throw new RestAccessDeniedException();

            // Removal is keyed by both the parent zone and the connector ID.
            DAL.Connectors.Remove( data.Parent, base.data.ID );
        }
        #endregion
    }
}
