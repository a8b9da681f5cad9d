/*
 * Implements Get-GaldezoLicensePackage, which writes each piped license's packages to the pipeline
 * as that license arrives, with no buffering until the end.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System.Collections.Generic;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoLicensePackage")]
    [OutputType(new[] { "Package" })]
    public class GetLicensePackage : BaseCmdlet
    {
        #region Parameters

        [Parameter(Position = 0, ParameterSetName = "License", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.License[] License { get; set; }

        #endregion Parameters

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.License license in License)
            {
                // Each package is written separately; a license without packages adds nothing.
                WriteObject(license.GetLicense().Packages.List(), true);
            }
        }
    }
}
