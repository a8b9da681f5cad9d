/*
 * Detaches entities from a tag. For each supplied entity it asks ShouldProcess, then turns the
 * entity into its ID reference and removes it from the Entities collection of the tag's API data
 * object.
 */
using System;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Action = Galdezo.API.Server.V3.Action;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove,"GaldezoTagEntity",SupportsShouldProcess = true)]
	public class RemoveTagEntity : BaseCmdlet
	{
		#region Parameters
		[Parameter(Position = 0,ValueFromPipeline = true,Mandatory = true)]
		[ValidateNotNull]
		public Tag Tag { get; set; }

		[Parameter(Position = 1,ValueFromPipelineByPropertyName = true,Mandatory = true)]
		[ValidateNotNull]
		public Entity[] Entity { get; set; }

		#endregion


		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var entity in this.Entity)
			{
				// The confirmation target is the entity's Guid ID as text. It is null when the
				// entity isn't an Entity<Guid>, because the `as` cast yields null.
				if (ShouldProcess((entity as Types.Entity<Guid>)?.ID.ToString()))
				{
					this.Tag.GetData().Entities.Remove(Types.Entity.GetID(entity) as API.Server.V3.Entity<Guid>);
				}
			}
		}
	}
}
