/*
 * Removes package shortcuts by calling Delete on each shortcut's API data, confirming each one by
 * name or by ID.
 */
using System;
using System.Management.Automation;
using PackageShortcut = Galdezo.Server.PowerShell.Types.PackageShortcut;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.Remove, "GaldezoPackageShortcut", SupportsShouldProcess = true )]
    public class RemovePackageShortcut : BaseCmdlet
    {
        #region PowerShell Properties
        PackageShortcut[] shortcuts;
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true )]
        [ValidateNotNullOrEmpty()]
        public PackageShortcut[] Shortcut
        {
            get => shortcuts;
            set => shortcuts = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {
            // IsNullOrWhiteSpace also treats an empty or blank name as missing, so a name made
            // only of spaces makes the prompt show the ID instead.
            foreach( var s in Shortcut )
                if( ShouldProcess( !String.IsNullOrWhiteSpace(s.Name) ? s.Name : s.ID.ToString() ) )
                    s.GetData().Delete();
        }
    }
}
