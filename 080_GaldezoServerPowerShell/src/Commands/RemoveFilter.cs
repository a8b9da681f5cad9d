/*
 * Deletes each given filter through the object returned by its GetFilter method. Every filter is
 * confirmed with ShouldProcess under its ID, since filters are identified here by ID rather than
 * by name.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoFilter", SupportsShouldProcess = true ) ]
    public class RemoveFilter :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public Filter[] Filter { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var filter in this.Filter )
            {
                if( this.ShouldProcess( filter.ID.ToString() ) )
                {
                    filter.GetFilter().Delete();
                }
            }
        }
    }
}
