/*
 * Creates one content item on the server from Path and writes the created result once
 * ShouldProcess approves; Resize passes ContentCreateFlags.Resize, otherwise 0, meaning no flags.
 */
using System.Management.Automation;

using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet("New", "GaldezoContent", SupportsShouldProcess = true)]
	[OutputType(new []{"Content"})]
	public class NewContent : BaseCmdlet
	{
		[Parameter(Position = 0, Mandatory = true)][ValidateNotNullOrEmpty]
		public string Path { get; set; }

		// Optional; when omitted, null is passed to Create.
		[Parameter][ValidateNotNullOrEmpty]
		public string FileName { get; set; }

		[Parameter]
		public SwitchParameter Resize { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ShouldProcess(Path, "Create content"))
				WriteObject(context.Root.Contents.Create(Path, Resize ? ContentCreateFlags.Resize : 0, FileName));
		}
	}
}
