using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	/// Update a existing Team object on the server.
	/// </summary>
	[Cmdlet(VerbsCommon.Set, "GaldezoTeam", SupportsShouldProcess = true), OutputType("Team")]
	public class SetTeam : BaseCmdlet
	{
		/// <summary>
		/// The Name of the Team
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public string Name
		{
			get => _source.Name;
			set
			{
				_source.Name = value;
				_patch.Add(nameof(_source.Name));
			}
		}

		/// <summary>
		/// The Description of the Team
		/// </summary>
		[Parameter]
		public string Description
		{
			get => _source.Description;
			set
			{
				_source.Description = value;
				_patch.Add(nameof(_source.Description));
			}
		}

		/// <summary>
		/// The Icon/Image file of the Team.
		/// </summary>
		[Parameter]
		public Types.Content Icon
		{
			get => Types.Content.fromApi(_source.Icon);
			set
			{
				_source.Icon = value?.GetData();
				_patch.Add(nameof(_source.Icon));
			}
		}

		/// <summary>
		/// The existing Team instance to update on the server.
		/// </summary>
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.Team[] Team { get; set; }

		private readonly HashSet<string> _patch = new HashSet<string>();
		private readonly API.Server.V3.Team _source = new Team();

		/// <inheritdoc />
		protected override void ProcessRecord(GaldezoContext context)
		{
			if (Team != null)
			{
				foreach (var team in Team)
				{
					if (ShouldProcess(team.Name))
					{
						WriteObject(context.Root.Teams.Patch(team.ID, _source, _patch));
					}
				}
			}
		}
	}
}
