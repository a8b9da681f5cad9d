using System.Collections.Generic;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Generates a new self-signed Certificate on Galdezo Server.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "GaldezoCertificate", SupportsShouldProcess = true)]
    [OutputType(nameof(API.Server.V3.Certificate))]
    public class NewCertificate : BaseCmdlet
    {
        /// <summary>
        /// Specifies the name of the Certificate to create.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true), ValidateNotNullOrEmpty]
        public string CommonName { get; set; } = null;

        /// <summary>
        /// Specifies the description of the new Certificate.
        /// </summary>
        [Parameter, ValidateNotNull]
        public string Description { get; set; } = "";

        /// <summary>
        /// Specifies the number of days the Certificate remains valid.
        /// </summary>
        [Parameter, ValidateRange(1, 7300)]
        public uint DaysValid { get; set; } = 365;

        /// <summary>
        /// Specifies the number of bits in the key.
        /// </summary>
        [Parameter, ValidateSet("512", "1024", "2048", "4096", "8192")]
        public int KeySize { get; set; } = 2048;

        /// <inheritdoc />
        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(CommonName))
            {
                Dictionary<string, dynamic> jsnRequest = new Dictionary<string, dynamic>()
            {
                { "CommonName", CommonName },
                { "Description", Description },
                { "DaysValid", DaysValid },
                { "KeySize", KeySize },
            };
                WriteObject(context.Root.Certificates.CreateSelfSigned(jsnRequest));
            }
        }
    }
}
