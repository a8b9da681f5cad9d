/*
 * Deletes each given team permission by calling Delete on the permission's own API data object,
 * rather than through a collection on the context. Each delete is guarded by ShouldProcess.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Action = Galdezo.API.Server.V3.Action;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove,"GaldezoTeamPermission",SupportsShouldProcess = true)]
	public class RemoveTeamPermission : BaseCmdlet
	{
		#region Parameters
		[Parameter(Position = 0,ValueFromPipeline = true,Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public TeamPermission[] Permission { get; set; }

		#endregion


		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var permission in this.Permission)
			{
				// The identity's display name is the confirmation label; when Identity or its
				// DisplayName is null, the permission ID is used instead.
				if (ShouldProcess(permission.Identity?.DisplayName ?? permission.ID))
				{
					permission.GetData().Delete();
				}
			}
		}
	}
}
