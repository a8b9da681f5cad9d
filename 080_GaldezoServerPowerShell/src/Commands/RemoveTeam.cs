/*
 * Deletes each given team on the server by ID through context.Root.Teams. Each delete is first
 * passed through ShouldProcess with the team name, so -WhatIf and -Confirm act per team.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Action = Galdezo.API.Server.V3.Action;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove,"GaldezoTeam",SupportsShouldProcess = true)]
	public class RemoveTeam : BaseCmdlet
	{
		#region Parameters
		[Parameter(Position = 0,ValueFromPipeline = true,Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Team[] Team { get; set; }

		#endregion


		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var team in this.Team)
			{
				if (ShouldProcess(team.Name))
				{
					context.Root.Teams.Delete(team.ID);
				}
			}
		}
	}
}
