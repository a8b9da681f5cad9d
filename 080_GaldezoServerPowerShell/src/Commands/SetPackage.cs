using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoPackage", SupportsShouldProcess = true)]
    [OutputType(nameof(Package))]
    public class SetPackage : BaseCmdlet
    {
        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.Package package in Package)
            {
                if (!ShouldProcess(package.Name))
                    continue;

                // Request API
                WriteObject(context.Root.Packages.Patch(package.ID, patch, propertiesToUpdate));
            }
        }

        // Packages to update
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.Package[] Package { get; set; }

        // Gets or sets the name of the object
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Name
        {
            get { return patch.Name; }
            set
            {
                patch.Name = value;
                propertiesToUpdate.Add("Name");
            }
        }

        // Gets or sets the type of the object
        [Parameter]
        [ValidateNotNull]
        public string Type
        {
            get { return patch.Type; }
            set
            {
                patch.Type = value;
                propertiesToUpdate.Add("Type");
            }
        }

        // Gets or sets the display name
        [Parameter]
        public string DisplayName
        {
            get { return patch.DisplayName; }
            set
            {
                patch.DisplayName = value;
                propertiesToUpdate.Add("DisplayName");
            }
        }

        // Get or sets the excerpt of the package (short description)
        [Parameter]
        public string Excerpt
        {
            get { return patch.Excerpt; }
            set
            {
                patch.Excerpt = value;
                propertiesToUpdate.Add("Excerpt");
            }
        }

        // Gets or sets the description of the package
        [Parameter]
        public string Description
        {
            get { return patch.Description; }
            set
            {
                patch.Description = value;
                propertiesToUpdate.Add("Description");
            }
        }

        // Gets or sets the release notes of the package
        [Parameter]
        public string Notes
        {
            get { return patch.Notes; }
            set
            {
                patch.Notes = value;
                propertiesToUpdate.Add("Notes");
            }
        }

        // Gets or sets the website address of the package
        [Parameter]
        public string Website
        {
            get { return patch.Website; }
            set
            {
                patch.Website = value;
                propertiesToUpdate.Add("Website");
            }
        }

        // Gets or sets the priority of the package
        [Parameter]
        public int Priority
        {
            get { return patch.Priority; }
            set
            {
                patch.Priority = value;
                propertiesToUpdate.Add("Priority");
            }
        }

        // Gets or sets if the package is enabled
        [Parameter]
        public bool Enabled
        {
            get { return patch.Enabled; }
            set
            {
                patch.Enabled = value;
                propertiesToUpdate.Add("Enabled");
            }
        }

        // Gets or sets if the package is offline (not integrated into the portal)
        [Parameter]
        public bool Offline
        {
            get { return patch.Offline; }
            set
            {
                patch.Offline = value;
                propertiesToUpdate.Add("Offline");
            }
        }

        // Gets or sets if the package is auto launchable
        [Parameter]
        public bool AutoLaunchable
        {
            get { return patch.AutoLaunchable; }
            set
            {
                patch.AutoLaunchable = value;
                propertiesToUpdate.Add("AutoLaunchable");
            }
        }

        // Gets or sets if the package is featured
        [Parameter]
        public bool Featured
        {
            get { return patch.Featured; }
            set
            {
                patch.Featured = value;
                propertiesToUpdate.Add("Featured");
            }
        }

        // Gets or sets if the package is a web package
        [Parameter]
        public bool Web
        {
            get { return patch.Web; }
            set
            {
                patch.Web = value;
                propertiesToUpdate.Add("Web");
            }
        }

        // Gets or sets the default icon to use instead of generated package icon
        [Parameter]
        public Types.Content Icon
        {
            get { return Types.Content.fromApi(patch.Icon); }
            set
            {
                patch.Icon = value?.GetData();
                propertiesToUpdate.Add("Icon");
            }
        }

        private readonly HashSet<string> propertiesToUpdate = new HashSet<string>();
        private readonly API.Server.V3.Package patch = new API.Server.V3.Package();
    }
}
