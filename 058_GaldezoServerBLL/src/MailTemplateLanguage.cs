/*
 * Holds one language variant of a mail template, with a subject, plain-text content and HTML
 * content, all serialized as JSON. GetTemplater compiles the requested part on first use and keeps
 * it in a three-slot array indexed by the generate type, using a lock so that parallel callers
 * compile each slot once.
 */
using System;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Template;

namespace Galdezo.Server.BLL
{
	public class MailTemplateLanguage : EmbeddedEntity< string >
	{
		private readonly Templater[] templaters = new Templater[ 3 ];
		private readonly object      templaterLock = new object();
		
		[ JsonProperty ]
		[ RestProperty( Nullable=false, Required=true, Access=RestPropertyAccessFlags.Default ) ]
		public string ID { get => id; set => id = value; }

		private string subject;

		[ JsonProperty ]
		[ RestProperty( Required=true ) ]
		public String Subject        { get => subject;  set => subject = value; }

		private string content;

		[ JsonProperty ]
		[ RestProperty ]
		public String Content        { get => content;  set => content = value; }

		private string contentHTML;

		[ JsonProperty ]
		[ RestProperty ]
		public String ContentHTML    { get => contentHTML;  set => contentHTML = value; }

		internal Templater GetTemplater( MailTemplateGenerateType type )
		{
			Templater templater = templaters[ (int)type ];

			if( templater == null )
			{
				string content = null;

				switch( type )
				{
					case MailTemplateGenerateType.Subject:     content =    Subject; break;
					case MailTemplateGenerateType.ContentHTML: content = ContentHTML; break;
					// ContentText and any unlisted type both render from Content.
					case MailTemplateGenerateType.ContentText:	default: content =    Content; break;
				}
				// A missing part yields null and stores nothing, so it is checked again on every
				// call.
				if( content == null ) return null;

				lock( templaterLock )
				{
					// The slot is checked again inside the lock because another thread may have
					// compiled it after the unlocked read.
					if( templaters[ (int)type ] == null )
						templaters[ (int)type ] = Templater.Compile( content );

					templater = templaters[ (int) type ];
				}
			}

			return templater;
		}
	}
}
