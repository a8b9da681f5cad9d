/*
 * Fills one MailServer object from parameters, starting with Enabled set to true, then creates it
 * on the server after ShouldProcess and writes the result. A port left at 0 is replaced just
 * before creation.
 */
using System.Management.Automation;

using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet("New", "GaldezoMailServer", SupportsShouldProcess = true)]
	[OutputType(new []{"Package"})]
	public class NewMailServer : BaseCmdlet
	{
		private readonly MailServer server = new MailServer { Enabled = true };

		[Parameter(Position = 0, Mandatory = true)][ValidateNotNullOrEmpty]
		public string Name
		{
			get => server.Name;
			set => server.Name = value;
		}

		[Parameter(Mandatory = true)][ValidateNotNullOrEmpty]
		public string From
		{
			get => server.From;
			set => server.From = value;
		}

		[Parameter]
		public bool Secure
		{
			get => server.Secure;
			set => server.Secure = value;
		}

		[Parameter(Mandatory = true)][ValidateNotNullOrEmpty]
		public string Server
		{
			get => server.Server;
			set => server.Server = value;
		}

		[Parameter]
		public int Port
		{
			get => server.Port;
			set => server.Port = value;
		}

		[Parameter]
		public int Priority
		{
			get => server.Priority;
			set => server.Priority = value;
		}

		[Parameter]
		public PSCredential Credential
		{
			// Reading returns only the stored user name, with a null password.
			get => new PSCredential(server.Username, null);
			set
			{
				server.Username = value.UserName;
				// The secure password is turned into plain text through NetworkCredential and
				// stored that way on the server object.
				server.Password = value.GetNetworkCredential().Password;
			}
		}

		[Parameter]
		public string Description
		{
			get => server.Description;
			set => server.Description = value;
		}

		[Parameter]
		public bool Enabled
		{
			get => server.Enabled;
			set => server.Enabled = value;
		}

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ShouldProcess(server.Name))
			{
				// Zero, whether omitted or passed, takes its default from Secure: Secure true
				// gives 587, false gives 25.
				if (server.Port == 0)
					server.Port = server.Secure ? 587 : 25;

				WriteObject(context.Root.MailServers.Create(server));
			}
		}
	}
}
