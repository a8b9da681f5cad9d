/*
 * Deletes servers from the context root's Servers collection by ID, after ShouldProcess approves
 * each by name.
 */
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoServer", SupportsShouldProcess = true ) ]
    public class RemoveServer :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public Types.Server[] Server { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var server in this.Server )
            {
                if( this.ShouldProcess( server.Name ) )
                {
                    context.Root.Servers.Delete( server.ID );
                }
            }
        }
    }
}
