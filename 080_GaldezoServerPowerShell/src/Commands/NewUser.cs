/*
 * Creates a local user in a given identity source. Name, password, display name and mail are
 * written directly into a single API user object. After confirmation, ProcessRecord passes that
 * object to the source's Users collection and writes the created user.
 */
using System.Management.Automation;
using System.Net;
using System.Security;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.New, "GaldezoUser", SupportsShouldProcess = true)]
	[OutputType("User")]
	public class NewUser : BaseCmdlet
	{
		readonly Galdezo.API.Server.V3.IdentitySourceLocal.User iUser = new Galdezo.API.Server.V3.IdentitySourceLocal.User();

		[Parameter(Position = 0, Mandatory = true)]
		public Types.IdentitySource Source { get; set; }

		[Parameter(Position = 1, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public string Name
		{
			get { return iUser.Name; }
			set { iUser.Name = value; }
		}

		[Parameter(Position = 2, Mandatory = true, ParameterSetName = "PasswordSecure")]
		[ValidateNotNullOrEmpty]
		public SecureString SecurePassword
		{
			// NetworkCredential turns the SecureString into a plain string, because the API user
			// holds the password as text.
			set { iUser.Password = new NetworkCredential(string.Empty, value).Password; }
		}

		[Parameter(Position = 2, Mandatory = true, ParameterSetName = "PasswordPlain")]
		[ValidateNotNullOrEmpty]
		public string Password
		{
			// Both parameter sets end in the same field, and both properties are write-only, so
			// the password cannot be read back from the cmdlet.
			set { iUser.Password = value; }
		}

		[Parameter()]
		public string DisplayName
		{
			get { return iUser.DisplayName; }
			set { iUser.DisplayName = value; }
		}

		[Parameter()]
		public string Mail
		{
			get { return iUser.Mail; }
			set { iUser.Mail = value; }
		}

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ShouldProcess(iUser.Name) == false)
				return;

			WriteObject(Source.GetIdentitySource().Users.Create(iUser));
		}
	}
}
