/*
 * Creates one category on the server from cmdlet parameters. Each parameter writes straight into a
 * private API Category object, which ProcessRecord sends to the root Categories collection once
 * ShouldProcess confirms.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Management.Automation;
using Content = Galdezo.Server.PowerShell.Types.Content;
using Category = Galdezo.API.Server.V3.Category;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet( VerbsCommon.New, "GaldezoCategory", SupportsShouldProcess = true )]
	[OutputType( "Category" )]
	public class NewCategory
		: BaseCmdlet
	{
		[Parameter( Position = 0, Mandatory = true )]
		[ValidateNotNullOrEmpty()]
		public String Name { get => category.Name; set => category.Name = value; }
		[Parameter]
		[ValidateNotNullOrEmpty()]
		public String Color { get => category.Color; set => category.Color = value; }
		[Parameter]
		public String Description { get => category.Description; set => category.Description = value; }
		/// <summary>
		/// Converts between the PowerShell Content wrapper and the API icon; a null Icon stores
		/// null.
		/// </summary>
		[Parameter]
		public Content Icon { get => Content.fromApi( category.Icon ); set => category.Icon = value?.GetData(); }
		protected override void ProcessRecord( GaldezoContext context )
		{
			if ( ShouldProcess( category.Name ) )
				WriteObject( context.Root.Categories.Create( category ) );
		}
		/// <summary>
		/// Built once with the cmdlet and filled by the parameter setters before ProcessRecord
		/// runs.
		/// </summary>
		private readonly Category category = new Category();
	}
}
