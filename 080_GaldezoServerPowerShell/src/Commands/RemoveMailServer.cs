/*
 * Deletes mail servers from the context root's MailServers collection by ID, and each one is
 * confirmed by name through ShouldProcess. An array argument is handled in one call, while piped
 * servers usually arrive one per ProcessRecord call.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoMailServer", SupportsShouldProcess = true ) ]
    public class RemoveMailServer :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public MailServer[] MailServer { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var mailServer in this.MailServer )
            {
                if( this.ShouldProcess( mailServer.Name ) )
                {
                    context.Root.MailServers.Delete( mailServer.ID );
                }
            }
        }
    }
}
