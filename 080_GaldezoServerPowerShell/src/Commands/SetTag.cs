using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	/// Update a existing Tag object on the server.
	/// </summary>
	[Cmdlet(VerbsCommon.Set, "GaldezoTag", SupportsShouldProcess = true), OutputType("Tag")]
	public class SetTag : BaseCmdlet
	{
		/// <summary>
		/// The Name of the Tag.
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public string Name
		{
			get => _source.Name;
			set
			{
				_source.Name = value;
				_patch.Add(nameof(API.Server.V3.Tag.Name));
			}
		}

		/// <summary>
		/// The Type of the Tag.
		/// </summary>
		[Parameter]
		[ValidateNotNull]
		public TagType Type
		{
			get => _source.Type;
			set
			{
				_source.Type = value;
				_patch.Add(nameof(API.Server.V3.Tag.Type));
			}
		}

		/// <summary>
		/// The Color of the Tag, this must be a valid hexadecimal RGB value including the leading # character.
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public string Color
		{
			get => _source.Color;
			set
			{
				_source.Color = value;
				_patch.Add(nameof(API.Server.V3.Tag.Color));
			}
		}

		/// <summary>
		/// The Description of the Tag.
		/// </summary>
		[Parameter]
		public string Description
		{
			get => _source.Description;
			set
			{
				_source.Description = value;
				_patch.Add(nameof(API.Server.V3.Tag.Description));
			}
		}

		/// <summary>
		/// The Icon/Image file of the Tag.
		/// </summary>
		[Parameter]
		public Types.Content Icon
		{
			get => Types.Content.fromApi(_source.Icon);
			set
			{
				_source.Icon = value?.GetData();
				_patch.Add(nameof(API.Server.V3.Tag.Icon));
			}
		}

		/// <summary>
		/// The existing Tag instance to update on the server.
		/// </summary>
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.Tag[] Tag { get; set; }

		private readonly HashSet<string> _patch = new HashSet<string>();
		private readonly API.Server.V3.Tag _source = new Tag();

		/// <inheritdoc />
		protected override void ProcessRecord(GaldezoContext context)
		{
			if (Tag != null)
			{
				foreach (var tag in Tag)
				{
					if (ShouldProcess(tag.Name))
					{
						WriteObject(context.Root.Tags.Patch(tag.ID, _source, _patch));
					}
				}
			}
		}
	}
}
