/*
 * Links an authenticator to an identity source. Parameter setters write straight into one API link
 * object held in a field. After confirmation under the authenticator's name, ProcessRecord submits
 * that object to the identity source's collection and writes back what Create returns.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using IdentitySourceAuthenticator = Galdezo.API.Server.V3.IdentitySourceAuthenticator;
using Entity = Galdezo.Server.PowerShell.Types.Entity;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.New, "GaldezoAuthenticatorIdentitySource", SupportsShouldProcess = true)]
	[OutputType("IdentitySourceAuthenticator")]
	public class NewAuthenticatorIdentitySource : BaseCmdlet
	{
		/// <summary>
		/// One instance for the cmdlet's lifetime, so Prefix and Suffix set once stay on it for
		/// every piped authenticator.
		/// </summary>
		readonly IdentitySourceAuthenticator iAuthenticator = new IdentitySourceAuthenticator();

		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNull]
		public Types.Authenticator Authenticator
		{
			// Builds a fresh wrapper from the stored API data on each read.
			get { return Entity.NewEntity(iAuthenticator.Authenticator) as Types.Authenticator; }
			set { iAuthenticator.Authenticator = value.GetData(); }
		}

		[Parameter(Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.IdentitySource IdentitySource { get; set; }

		[Parameter()]
		public string Prefix
		{
			get { return iAuthenticator.Prefix; }
			set { iAuthenticator.Prefix = value; }
		}

		[Parameter()]
		public string Suffix
		{
			get { return iAuthenticator.Suffix; }
			set { iAuthenticator.Suffix = value; }
		}

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ShouldProcess(iAuthenticator.Authenticator.Name) == false)
				return;

			WriteObject(IdentitySource.GetIdentitySource().AuthenticatorIdentitySources.Create(iAuthenticator));
		}
	}
}
