/*
 * Creates a zone through the system-level zone collection, then sets up the zone's admin user with
 * the given user name and password, and only then writes the zone to the pipeline. The order
 * matters because the admin call is made on the zone object that the create call returns.
 */
using System;
using Galdezo.API.Server.V3;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Zone = Galdezo.API.Server.V3.Zone;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoZone", SupportsShouldProcess = true), OutputType("Zone")]
    public class NewZone : BaseCmdlet
    {
        readonly Zone internalObject = new Zone
        {
            Enabled = true
        };
        
        [Parameter(Position = 0, Mandatory = true), ValidateNotNullOrEmpty]
        public string Name { get { return internalObject.Name; } set { internalObject.Name = value; } }

        [Parameter(Position = 1, Mandatory = true), ValidateNotNullOrEmpty]
        public string VirtualHost { get { return internalObject.VirtualHost; } set { internalObject.VirtualHost = value; } }

        [Parameter]
        public bool Enabled { get { return internalObject.Enabled; } set { internalObject.Enabled = value; } }

        [Parameter]
        public string Description { get { return internalObject.Description; } set { internalObject.Description = value; } }

        /// <summary>
        /// Defaults to the name of the account running the session, read from Environment.UserName.
        /// </summary>
        [Parameter, ValidateNotNullOrEmpty]
        public string UserName { get; set; } = Environment.UserName;

        [Parameter(Mandatory = true), ValidateNotNullOrEmpty]
        public string Password { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(internalObject.Name))
            {
                Zone zone = context.System.Zones.Create(internalObject);
                // If this call throws, the zone already exists on the server but is not written to
                // the pipeline.
                zone.RecoverAdminUser(UserName, Password, true, false);
                WriteObject(zone);
            }
        }
    }
}
