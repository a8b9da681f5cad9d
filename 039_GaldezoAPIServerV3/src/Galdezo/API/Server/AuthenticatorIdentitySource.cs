/* *****************************************************************************
 * AUTO GENERATED CODE - Changes can be lost overtime, move function to base
 * file or custom file if no longer auto-generated.
 * Generator: GALDEZO API V4 C# CLIENT GENERATOR (API v4.0.3090)
 * Generated: 11/27/2018 3:20:08 PM
 * >> REGENERATE CODE FOR UPDATES <<
 * ********************************************************************************/
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
namespace Galdezo.API.Server
{
	namespace V3
	{
		[RestResourceAttribute (Type= RestResourceType.Entity , Name="Galdezo.Server.BLL.IdentitySourceAuthenticator" )]
		public class AuthenticatorIdentitySource : Entity<Guid>
		{
			[RestProperty]
			public Authenticator Authenticator { get; set; }
	
			[RestProperty]
			public IdentitySource IdentitySource { get; set; }
	
			[RestProperty]
			public string Prefix { get; set; }
	
			[RestProperty]
			public string Suffix { get; set; }
	
			public AuthenticatorIdentitySource () : base () {}
			public AuthenticatorIdentitySource (Guid id) : base (id) {}
	
			public AuthenticatorIdentitySource Patch(HashSet<string> changes)
			{ 
				return Patch(this, changes);
			}
	
			// Patch only specified properties
			public AuthenticatorIdentitySource Patch(AuthenticatorIdentitySource data, HashSet<string> changes)
			{
				return client.Patch<AuthenticatorIdentitySource>(path + c.fq("",61591), data, changes.ToArray());
			}

			public void Delete()
			{
				client.Delete (path);
			}
		}
	}
}
