using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	/// Update a existing TeamPermission object on the server.
	/// </summary>
	[Cmdlet(VerbsCommon.Set, "GaldezoTeamPermission", SupportsShouldProcess = true), OutputType("TeamPermission")]
	public class SetTeamPermission : BaseCmdlet
	{
		/// <summary>
		/// The Privilege of the TeamPermission.
		/// </summary>
		[Parameter]
		public TeamPrivilege Privilege
		{
			get => _source.Privilege;
			set
			{
				_source.Privilege = value;
				_patch.Add(nameof(TeamPermission.Privilege));
			}
		}

		/// <summary>
		/// The existing TeamPermission instance to update on the server.
		/// </summary>
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.TeamPermission[] Permission { get; set; }

		private readonly HashSet<string> _patch = new HashSet<string>();
		private readonly API.Server.V3.TeamPermission _source = new TeamPermission();

		/// <inheritdoc />
		protected override void ProcessRecord(GaldezoContext context)
		{
			if (Permission != null)
			{
				foreach (var permission in Permission)
				{
					if (ShouldProcess(permission.Identity?.DisplayName ?? permission.ID))
					{
						WriteObject(permission.GetData().Patch(_source, _patch));
					}
				}
			}
		}
	}
}
