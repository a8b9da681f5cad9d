using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Installs a zone license in Galdezo Server.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Install, "GaldezoZoneLicense", SupportsShouldProcess = true)]
    [OutputType(nameof(API.Server.V3.Task))]
    public class InstallZoneLicense : BaseCmdlet
    {
        /// <summary>
        /// Specifies the zone to install the license in.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.Zone[] Zone { get; set; }

        /// <summary>
        /// Specifies the JWT key validation string from the Galdezo zone license email.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true), ValidateNotNullOrEmpty]
        public string Key { get; set; }

        /// <inheritdoc />
        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.Zone item in Zone)
            {
                if (ShouldProcess(item.Name))
                    WriteObject(item.GetData().InstallLicense(Key));
            }
        }
    }
}
