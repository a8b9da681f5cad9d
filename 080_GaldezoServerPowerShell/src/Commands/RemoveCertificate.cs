/*
 * Deletes certificates by ID through the root Certificates collection. Each certificate is
 * confirmed separately by its subject name, and the certificates can be piped in or passed as an
 * array.
 */
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.Remove, "GaldezoCertificate", SupportsShouldProcess = true )]
    public class RemoveCertificate : BaseCmdlet
    {
        #region PowerShell Properties
        Galdezo.Server.PowerShell.Types.Certificate[] certificate;
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true )]
        [ValidateNotNullOrEmpty()]
        public Galdezo.Server.PowerShell.Types.Certificate[] Certificate
        {
            get => certificate;
            set => certificate = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {
            // Declining the prompt, or using -WhatIf, skips only that certificate, and the loop
            // goes on to the rest.
            foreach( var c in Certificate )
                if( ShouldProcess( c.SubjectName ) )
                    context.Root.Certificates.Delete(c.ID);
        }
    }
}
