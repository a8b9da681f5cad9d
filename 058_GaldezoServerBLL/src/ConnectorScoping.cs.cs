/*
 * Describes which identities a push connector is scoped to, or that it is unscoped at a chosen
 * entitlement stage (Production by default); every public member is serialized unless it opts out.
 */
using System;

using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	[JsonObject( MemberSerialization = MemberSerialization.OptOut )]
	[RestResource()]
	public class ConnectorScoping
	{		
		[RestProperty]
		public bool Unscoped { set; get; }

		[RestProperty]
		public PackageEntitlementStage UnscopedStage { set; get; } = PackageEntitlementStage.Production;

		[RestProperty]
		public String[] Identities { set; get; } = new String[0];

		[RestProperty]
		[JsonProperty( Ignore = IgnoreCondition.WhenReading )]
		public IdentityRef[] IdentityRefs
		{
			get
			{
				IdentityRef[] identityRefs = new IdentityRef[Identities.Length];

				for( int i = 0; i < Identities.Length; i++ )
				{
					identityRefs[i] = IdentityRef.Get( EnvironmentContext.System, Identities[i], IdentityRefType.Full, Cache.CacheBehavior.Stale );
				}

				return identityRefs;
			}
		}
	}
}
