/*
 * Exports server certificates to a file in the chosen format, defaulting to pfx with an empty
 * password and no chain, and writes a FileInfo for each export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Certificate = Galdezo.Server.PowerShell.Types.Certificate;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsData.Export, "GaldezoCertificate", SupportsShouldProcess = true)]
    [OutputType(typeof(FileInfo))]
    public class ExportCertificate: BaseCmdlet
    {
        [Parameter(Position=0,ValueFromPipeline=true,Mandatory=true)]
        [ValidateNotNullOrEmpty]
        public Certificate[] Certificate { get; set; }
        [Parameter(Position=1,Mandatory=true)]
        [ValidateNotNullOrEmpty]
        public string Path { get; set; }
        [Parameter]
        [ValidateSet("pfx", "pem", "key", "der", IgnoreCase = true)]
        public string Type { get; set; } = "pfx";
        [Parameter]
        public string Password { get; set; } = "";
        [Parameter]
        public bool IncludeChain { get; set; } = false;
        protected override void ProcessRecord(GaldezoContext context)
        {
            // The export options are built once per record and shared by every certificate in it;
            // the keys type, includechain and password carry the matching parameters.
            var eco = new Dictionary<string, object>();
            eco.Add("type", Type);
            eco.Add("includechain", IncludeChain);
            eco.Add("password", Password);
            foreach (var cert in Certificate)
            {
                if (ShouldProcess(cert.SubjectName))
                {
                // Both using blocks close the server stream and the file before the FileInfo below
                // is written, so the copied bytes are in the file by then.
                using (var stream = context.Root.Certificates.Export(cert.ID, eco)) 
                using (var file = System.IO.File.Create(Path))
                {
                    stream.CopyTo(file);
                }
                WriteObject(new FileInfo(Path));
                }
            }
        }
    }
}
