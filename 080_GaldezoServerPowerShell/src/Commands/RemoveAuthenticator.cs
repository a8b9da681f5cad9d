/*
 * Deletes each given authenticator by its ID through the root authenticator collection of the
 * resolved context, after ShouldProcess confirms it by name, so -WhatIf and -Confirm can skip
 * individual items.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Deletes an authenticator instance.
    /// </summary>
    [Cmdlet( VerbsCommon.Remove, "GaldezoAuthenticator", SupportsShouldProcess = true )]
    public class RemoveAuthenticator : BaseCmdlet
    {
        private Authenticator[] authenticator;

        /// <summary>
        /// Specifies the authenticator to delete.
        /// </summary>
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ), ValidateNotNullOrEmpty]
        public Authenticator[] Authenticator { get => authenticator; set => authenticator = value; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach ( Authenticator current in Authenticator )
            {
                // The deletion goes through context.Root rather than through the passed object, so
                // only the ID of the input is used.
                if ( ShouldProcess( current.Name ) )
                    context.Root.Authenticators.Delete( current.ID );
            }
        }
    }
}
