/*
 * Deletes each given identity source authenticator by calling Delete on its underlying data
 * object, after ShouldProcess confirms it.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Deletes an authenticator identity source instance.
    /// </summary>
    [Cmdlet( VerbsCommon.Remove, "GaldezoAuthenticatorIdentitySource", SupportsShouldProcess = true )]
    public class RemoveAuthenticatorIdentitySource : BaseCmdlet
    {
        private IdentitySourceAuthenticator[] identitySourceAuthenticator;

        /// <summary>
        /// Specifies the identity source authenticator to delete.
        /// </summary>
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ), ValidateNotNullOrEmpty]
        public IdentitySourceAuthenticator[] IdentitySourceAuthenticator { get => identitySourceAuthenticator; set => identitySourceAuthenticator = value; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            // Each array element is handled on its own, so declining one does not stop the rest.
            foreach ( IdentitySourceAuthenticator current in IdentitySourceAuthenticator )
            {
                // The confirmation target is the text of IdentitySourceRef rather than a name, so
                // that is what -WhatIf and -Confirm show for each item.
                if ( ShouldProcess( current.IdentitySourceRef.ToString( ) ) )
                    current.GetData().Delete( );
            }
        }
    }
}
