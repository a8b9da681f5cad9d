/*
 * Creates a permission that grants an access policy to an identity under the context root, and
 * writes the created permission to the pipeline. Both mandatory arguments are converted into their
 * API forms as they are bound and are held in one request object. The getters wrap the held values
 * back into the PowerShell types.
 */
using Galdezo.API.Server.V3;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Identity = Galdezo.Server.PowerShell.Types.Identity;
using AccessPolicy = Galdezo.Server.PowerShell.Types.AccessPolicy;
using Entity = Galdezo.Server.PowerShell.Types.Entity;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoPermission", SupportsShouldProcess = true), OutputType("Permission")]
    public class NewPermission : BaseCmdlet
    {
        private readonly EntityPermission internalObject = new EntityPermission();
        
        [Parameter(Mandatory = true), ValidateNotNull]
        public Identity Identity { get { return (Identity.NewEntity(internalObject.Identity) as Identity); } set { internalObject.Identity = value?.GetIdentity(); } }

        [Parameter(Mandatory = true), ValidateNotNull]
        public AccessPolicy AccessPolicy { get { return (Entity.NewEntity(internalObject.Policy) as AccessPolicy); } set { internalObject.Policy = value?.GetData(); } }

        protected override void ProcessRecord(GaldezoContext context)
        {
            // The confirmation prompt names the identity by its Name, or by its ID when Name is
            // null.
            if (ShouldProcess(internalObject.Identity?.Name ?? internalObject.Identity.ID)) WriteObject(context.Root.Permissions.Create(internalObject));
        }
    }
}
