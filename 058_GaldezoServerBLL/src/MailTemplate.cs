/*
 * MailTemplateGenerator holds three chains of compiled templates and renders one of them, feeding
 * the output of each template into the next under the key "$". MailTemplate is a stored entity
 * whose per-language content lives as JSON in data.Settings: Initialize parses it into Config and
 * binds the languages to their parent, and Flush writes it back before a commit. Builtin templates
 * allow only the modify action through IsAuthorized. The parent resolves to the system database
 * when the stored parent ID matches it, and to a zone otherwise.
 */
using System;
using System.Collections.Generic;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using Galdezo.Template;

namespace Galdezo.Server.BLL
{
	internal class MailTemplateGenerator
	{
		private readonly Templater[][] templaters;

		internal MailTemplateGenerator( Templater subject, IEnumerable< Templater > contentHTML, IEnumerable< Templater > contentText )
		{
			// The array is ordered subject, text, HTML, so casting MailTemplateGenerateType to int
			// must give 0, 1 and 2 in that order to pick the right chain.
			templaters = new Templater[][] { new Templater[] { subject }, global::System.Linq.Enumerable.ToArray( contentText ), global::System.Linq.Enumerable.ToArray( contentHTML ) };
		}

		internal string Generate( MailTemplateGenerateType type, Dictionary< string, object > context )
		{
			Templater[] chain = templaters[ (int)type ];
			string data = chain[ 0 ].Generate( context, type == MailTemplateGenerateType.ContentHTML ? TemplateEncodingType.HTML : TemplateEncodingType.Plaintext );

			for( int i = 1; i < chain.Length; i++ )
				data = chain[ i ]?.Generate( new Dictionary< string, object >( context ) { { "$", data } }, type == MailTemplateGenerateType.ContentHTML ? TemplateEncodingType.HTML : TemplateEncodingType.Plaintext ) ?? data;

			return data;
		}
	}

	public class MailTemplate : Entity< global::System.Guid, Galdezo.Server.DAL.MailTemplate >
	{
		[ JsonObject( MemberSerialization = MemberSerialization.OptIn ) ]
		private class Config
		{
			public EmbeddedEntitySet< string, MailTemplateLanguage > languages = new EmbeddedEntitySet< string, MailTemplateLanguage >();
		}

		protected internal override AuthorizationType Authorization => AuthorizationType.Self;

		[ RestProperty ]
		public bool Builtin => data.Builtin;

		[ RestProperty( Nullable= false, Required = true, Access=RestPropertyAccessFlags.Default ) ]
		public string Type { get { return data.Type; } set { data.Type = value; } }

		[ RestProperty ]
		public string Base { get { return data.Base; } set { data.Base = value; } }

		[ RestProperty( Searchable = true ) ]
		public string Description { get { return data.Description; } set { data.Description = value; } }

		[ RestProperty ]
		public EmbeddedEntitySet< string, MailTemplateLanguage > Languages => config.languages;

		[ RestProperty ]
		public EntityRef Source => EntityRef.Get( EnvironmentContext.Current.Elevated, data.Parent );

		public override IEntity Parent
		{
			get
			{
				global::System.Guid parent_id = data.Parent;

				if( parent_id.Equals( Database.System.ID ) ) return Database.System;
				
				return Entities.GetEntity( EnvironmentContext.Current?.Elevated, EntityType.Zone, data.Parent );
			}
		}
		
		internal global::System.Guid ParentID { get => data.Parent; set => data.Parent = value; }

		/// <summary>
		/// A new entity starts with an empty Config; Initialize replaces it once stored settings
		/// exist.
		/// </summary>
		private Config config = new Config();

		public MailTemplate() : base( new Galdezo.Server.DAL.MailTemplate() )
		{}

		internal MailTemplate( Galdezo.Server.DAL.MailTemplate data ) : base( data )
        {
			if( data.ObjectState == DataObjectState.New ) return;

			Initialize();
		}

		protected internal override bool IsAuthorized( EnvironmentContext environment, string action )
		{
			// A builtin template refuses every action but modify, before base checks are
			// consulted.
			if( Builtin && !action.Equals( "modify" ) )
                return false;

			return base.IsAuthorized( environment, action );
		}

		protected void Initialize()
		{
			// Empty or missing settings give an empty language set instead of a parse error.
			if( string.IsNullOrEmpty( data.Settings ) ) config = new Config();

			else config = JsonSerializer.FromString< Config >( data.Settings, System.Contract );

			// The languages are linked back to this template each time Config is rebuilt, whether
			// freshly made or parsed.
			config.languages.SetParent( this );
		}

		protected void Flush()
		{
			data.Settings = JsonSerializer.ToString( config, System.Contract );
		}

		protected internal override void InternalCommit( EnvironmentContext context, DataObjectState state )
		{
			if( !Authorized( context, state == DataObjectState.New ? "create" : "modify" ) ) throw new RestAccessDeniedException();

			// Serializing before the write makes sure the stored Settings reflect the current
			// Languages.
			Flush();

			try
			{
				// After an add, Initialize rebuilds Config from the Settings just written and
				// links the languages again.
				if( state == DataObjectState.New ) { DAL.MailTemplates.Add( data ); Initialize(); } else DAL.MailTemplates.Modify( data );
			}
			catch( DalException e )
			{
				if( e is DalDuplicateException ) throw new RestDuplicateResourceException( "Mail template with same name already exists." );
				else                             throw;
			}
		}

		protected sealed override void InternalDelete( EnvironmentContext context )
		{
			if( !Authorized( context, "delete" ) ) throw new RestAccessDeniedException();

			try
			{
				Galdezo.Server.DAL.MailTemplates.Remove( data.ID );
			}
			catch( DalException e )
			{
				// Deletion blocked by a reference is reported with the template's Type as the
				// resource name.
				if( e is DalReferencedException ) throw new RestResourceReferencedException( Type );
				else								  throw;
			}
		}
	}
}
