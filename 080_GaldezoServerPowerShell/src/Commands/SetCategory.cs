/*
 * Updates existing categories with a partial patch. Each setter writes its value into one shared
 * API category request and records the property name in a set. ProcessRecord sends the request,
 * together with the set of bound fields, to Categories.Patch for every given category and writes
 * back each patched result.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Category = Galdezo.Server.PowerShell.Types.Category;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.Set, "GaldezoCategory", SupportsShouldProcess = true )]
    [OutputType( new[] { "Category" } )]
    public class SetCategory : BaseCmdlet
    {
        // The set holds only the names of bound parameters. For example, -Color alone leaves it
        // holding just Color, and the other request fields stay unset.
        private readonly HashSet<string> names = new HashSet<string>();
        private readonly API.Server.V3.Category request = new API.Server.V3.Category();

        #region PowerShell Properties
        private Category[] categories;
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true )]
        [ValidateNotNullOrEmpty()]
        public Category[] Category
        {
            get => categories;
            set => categories = value;
        }

        [Parameter()]
        [ValidateNotNullOrEmpty()]
        public string Name
        {
            get => request.Name;
            set 
            {
                request.Name = value;
                names.Add(nameof(Name));
            }
        }

        [Parameter()]
        [ValidateNotNullOrEmpty()]
        public string Color
        {
            get => request.Color;
            set 
            {
                request.Color = value;
                names.Add(nameof(Color));
            }
        }

        [Parameter()]
        public string Description
        {
            get => request.Description;
            set 
            {
                request.Description = value;
                names.Add(nameof(Description));
            }
        }

        [Parameter()]
        public Content Icon
        {
            get => Content.fromApi( request.Icon );
            set 
            {
                // A null Icon is stored as null and is still recorded in the set, so an explicit
                // $null reaches Patch as a bound field.
                request.Icon = value?.GetData();
                names.Add(nameof(Icon));
            }
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var c in Category )
                if( ShouldProcess( c.Name ) )
                    WriteObject( context.Root.Categories.Patch(c.ID,request,names) );
        }
    }
}
