/*
 * Adds a shortcut to a package snapshot. ID, Name, Description and Enabled are bound into one API
 * shortcut object. ProcessRecord creates that object through the Shortcuts collection of the piped
 * snapshot's API data and writes what Create returns.
 */
using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using PackageShortcut = Galdezo.Server.PowerShell.Types.PackageShortcut;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.New, "GaldezoPackageShortcut", SupportsShouldProcess = true )]
    [OutputType( new[] { "Attribute" } )]
    public class NewPackageShortcut : BaseCmdlet
    {
        // No field is preset here, so Enabled keeps the API type's initial value unless -Enabled
        // is given.
        private readonly global::Galdezo.API.Server.V3.PackageShortcut shortcut = new global::Galdezo.API.Server.V3.PackageShortcut();

        #region PowerShell Properties
        private Galdezo.Server.PowerShell.Types.PackageSnapshot snapshot;
        [Parameter( ValueFromPipeline = true, Position = 0, Mandatory = true )]
        [ValidateNotNull()]
        public Galdezo.Server.PowerShell.Types.PackageSnapshot Snapshot
        {
            get => snapshot;
            set => snapshot = value;
        }

        [Parameter( Position = 1, Mandatory = true )]
        [ValidateNotNullOrEmpty()]
        public string ID
        {
            get => shortcut.ID;
            set => shortcut.ID = value;
        }

        [Parameter( Position = 2, Mandatory = true )]
        [ValidateNotNullOrEmpty()]
        public string Name
        {
            get => shortcut.Name;
            set => shortcut.Name = value;
        }

        [Parameter()]
        public string Description
        {
            get => shortcut.Description;
            set => shortcut.Description = value;
        }

        [Parameter()]
        public bool Enabled
        {
            get => shortcut.Enabled;
            set => shortcut.Enabled = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {
            // Name and ID are both mandatory and non-empty, so the prompt normally shows the name,
            // and the ID is used only when the name is null. The same shortcut object is created
            // under every piped snapshot.
            if( ShouldProcess(shortcut.Name ?? shortcut.ID) )
                WriteObject( Snapshot.GetData().Shortcuts.Create(shortcut) );
        }
    }
}
