/*
 * Deletes each given connector by its ID from the root Connectors collection, confirming each one
 * by name. Connectors can be passed as an array or piped in.
 */
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.Remove, "GaldezoConnector", SupportsShouldProcess = true )]
    public class RemoveConnector : BaseCmdlet
    {
        #region PowerShell Properties
        private Galdezo.Server.PowerShell.Types.Connector[] connectors;
        [Parameter(ValueFromPipeline = true, Position = 0, Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public Galdezo.Server.PowerShell.Types.Connector[] Connector
        {
            get => connectors;
            set => connectors = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {
            // Each element is confirmed and deleted on its own, so declining one still lets the
            // others be processed.
            foreach( var c in Connector )
                if( ShouldProcess( c.Name ) )
                    context.Root.Connectors.Delete(c.ID);
        }
    }
}
