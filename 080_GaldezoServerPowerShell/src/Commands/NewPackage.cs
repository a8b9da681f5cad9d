/*
 * Fills one Package object from parameters, starting with Enabled set to true, then creates it on
 * the server after ShouldProcess and writes the created package. With WithSnapshot, a Development
 * snapshot is then added to the package that Create returned, so creation must come first; the
 * snapshot itself is not written. Icon converts between the PowerShell Content wrapper and the API
 * content data.
 */
using System.Management.Automation;

using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

using Content = Galdezo.Server.PowerShell.Types.Content;
using Package = Galdezo.API.Server.V3.Package;
using PackageSnapshot = Galdezo.API.Server.V3.PackageSnapshot;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet("New", "GaldezoPackage", SupportsShouldProcess = true)]
	[OutputType(new []{"Package"})]
	public class NewPackage : BaseCmdlet
	{
		private readonly Package package = new Package { Enabled = true };

		[Parameter(Position = 0, Mandatory = true)][ValidateNotNullOrEmpty]
		public string Name
		{
			get => package.Name;
			set => package.Name = value;
		}

		// ValidateNotNull allows an empty string here, unlike the NotNullOrEmpty check on Name.
		[Parameter(Position = 1, Mandatory = true)][ValidateNotNull]
		public string Type
		{
			get => package.Type;
			set => package.Type = value;
		}

		[Parameter]
		public string DisplayName
		{
			get => package.DisplayName;
			set => package.DisplayName = value;
		}

		[Parameter]
		public string Excerpt
		{
			get => package.Excerpt;
			set => package.Excerpt = value;
		}

		[Parameter]
		public string Description
		{
			get => package.Description;
			set => package.Description = value;
		}

		[Parameter]
		public string Notes
		{
			get => package.Notes;
			set => package.Notes = value;
		}

		[Parameter]
		public string Website
		{
			get => package.Website;
			set => package.Website = value;
		}

		[Parameter]
		public int Priority
		{
			get => package.Priority;
			set => package.Priority = value;
		}

		[Parameter]
		public bool Enabled
		{
			get => package.Enabled;
			set => package.Enabled = value;
		}

		[Parameter]
		public bool Offline
		{
			get => package.Offline;
			set => package.Offline = value;
		}

		[Parameter]
		public bool AutoLaunchable
		{
			get => package.AutoLaunchable;
			set => package.AutoLaunchable = value;
		}

		[Parameter]
		public bool Featured
		{
			get => package.Featured;
			set => package.Featured = value;
		}

		[Parameter]
		public bool Web
		{
			get => package.Web;
			set => package.Web = value;
		}

		[Parameter]
		public Content Icon
		{
			get => Content.fromApi(package.Icon);
			// A null Icon clears package.Icon rather than throwing, because of the
			// null-conditional call.
			set => package.Icon = value?.GetData();
		}

		[Parameter]
		public SwitchParameter WithSnapshot { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (ShouldProcess(package.Name))
			{
				// Snapshots is reached on the returned pack, not on the local package object that
				// was sent.
				var pack = context.Root.Packages.Create(package);

				if (WithSnapshot)
					pack.Snapshots.Create(new PackageSnapshot(PackageSnapshotType.Development));

				WriteObject(pack);
			}
		}
	}
}
