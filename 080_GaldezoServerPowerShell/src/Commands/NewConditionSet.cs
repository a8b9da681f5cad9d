/*
 * Creates one condition set on the server: Name and Description are written into a private
 * ConditionSet, which is posted to the root collection after ShouldProcess confirms.
 */
using Galdezo.API.Server.V3;
using System;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet( VerbsCommon.New, "GaldezoConditionSet", SupportsShouldProcess = true )]
	[OutputType( "ConditionSet" )]
	public class NewConditionSet
		: BaseCmdlet
	{
		[Parameter( Position = 0, Mandatory = true )]
		[ValidateNotNullOrEmpty()]
		public String Name { get => category.Name; set => category.Name = value; }
		[Parameter]
		public String Description { get => category.Description; set => category.Description = value; }
		protected override void ProcessRecord( GaldezoContext context )
		{
			if ( ShouldProcess( category.Name ) )
				WriteObject( context.Root.ConditionSets.Create( category ) );
		}
		/// <summary>
		/// Despite its name, this field holds the ConditionSet being built.
		/// </summary>
		private readonly ConditionSet category = new ConditionSet();
	}
}
