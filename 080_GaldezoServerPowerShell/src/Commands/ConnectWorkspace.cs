/*
 * Opens a connection to a Galdezo server from a URI and credential, checks it by authenticating
 * against the root, and writes the resulting context to the pipeline. Unless -NotDefault is given,
 * the context also becomes GaldezoContext.Current for later commands, and it is cleared again if
 * connecting fails.
 */
using System;
using System.Management.Automation;
using System.Net;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommunications.Connect, "Galdezo")]
    [OutputType(typeof(GaldezoContext))]
    public class ConnectWorkspace: Cmdlet
    {
         static ConnectWorkspace() 
        {
            // Add common protocols in order (if it's not already there, this is a .NET 4.0+ specific 
            // issue but this code is backwards compatible because it will just fail the first try).
            try
            {
                const SecurityProtocolType tls13 = (SecurityProtocolType)12288;
                ServicePointManager.SecurityProtocol |= tls13 | SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;
            }
            catch (System.NotSupportedException)
            {
                // Reached when the combined value including tls13 is rejected; it retries with
                // only Tls11 and Tls12, and if those are rejected too the process-wide protocol
                // setting is left as it was.
                try
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;
                }
                catch (System.NotSupportedException)
                {
                }
            }
        }
        [Parameter(Position=0,Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public System.Uri URI { get; set; }
        [Parameter(Position=1,Mandatory = true)]
        public PSCredential Credential { get; set; }
        [Parameter]
        public SwitchParameter NotDefault { get; set; }
        protected override void ProcessRecord()
        {
            try
            {
                var context = new GaldezoContext(URI, Credential?.GetNetworkCredential());
                if (true != (bool)NotDefault)
                {
                    // Set before Authenticate runs; the catch below resets it to null on any
                    // failure, so a failed connect leaves no current context.
                    GaldezoContext.Current = context;
                }
                context.Root.Authenticate();
                WriteObject(context);
            } 
            catch
            {
                if (true != (bool)NotDefault)
                {
                    GaldezoContext.Current = null;
                }
                throw;
            }
        }
    }
}
