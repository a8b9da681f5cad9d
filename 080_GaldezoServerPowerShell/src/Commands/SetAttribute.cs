/*
 * Partially updates entity attributes, changing only their Link and Settings. Bound values go into
 * one shared EntityAttribute and are recorded by property name. Each attribute's data object is
 * then patched with them, and the result is output.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Action = Galdezo.API.Server.V3.Action;
using EntityAttribute = Galdezo.API.Server.V3.EntityAttribute;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Set,"GaldezoAttribute",SupportsShouldProcess = true)]
	[OutputType("Attribute")]
	public class SetAttribute : BaseCmdlet
	{
		#region Variables
		private readonly HashSet<string> _propertiesToSend = new HashSet<string>();

		private readonly EntityAttribute _attributeToSend = new EntityAttribute();
		#endregion

		#region Parameters
		[Parameter(Position = 0,ValueFromPipeline = true,Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.Attribute[] Attribute { get; set; }

		[Parameter()]
		public Types.Entity Link
		{
			// Link is kept as an API ID reference. The getter wraps it back into a PowerShell
			// entity, and the setter reduces the given entity to its Entity<Guid> ID.
			get { return Types.Entity.NewEntity(this._attributeToSend.Link) as Types.Entity; }
			set { this._attributeToSend.Link = Types.Entity.GetID(value) as API.Server.V3.Entity<Guid>; this._propertiesToSend.Add(nameof(_attributeToSend.Link)); }
		}

		[Parameter()]
		public System.Collections.Hashtable Settings
		{
			get { return Types.Entity.ToHashtable(this._attributeToSend.Settings); }
			set { this._attributeToSend.Settings = Types.Entity.ToDictionary(value); this._propertiesToSend.Add(nameof(_attributeToSend.Settings)); }
		}
		#endregion


		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var attribute in this.Attribute)
			{
				// Attributes are confirmed by ID instead of by name, unlike the other Set cmdlets
				// here.
				if (ShouldProcess(attribute.ID))
				{
					this.WriteObject(attribute.GetData().Patch(this._attributeToSend,this._propertiesToSend));
				}
			}
		}
	}
}
