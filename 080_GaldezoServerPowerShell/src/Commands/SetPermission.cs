/*
 * Grants one access policy to a set of identities or existing permissions by patching the
 * permission record for each of them. The AccessPolicy parameter is stored in a shared
 * EntityPermission patch and marks Policy as the only field to update. ProcessRecord handles
 * whichever of Identity or Permission is bound, confirms each item with ShouldProcess, and writes
 * out the patched permission the Patch call returns.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoPermission", SupportsShouldProcess = true, DefaultParameterSetName = "Permission")]
    [OutputType(nameof(Permission))]
    public class SetPermission : BaseCmdlet
    {
        /// <summary>
        /// Each block is guarded by a null check because only one parameter set is bound. The
        /// Identity path patches by identity ID, and the Permission path patches by permission ID,
        /// using the identity name of that permission as the confirmation label.
        /// </summary>
        protected override void ProcessRecord(GaldezoContext context)
        {
            // Update permissions
            if (Identity != null)
                foreach (Types.Identity identity in Identity)
                    if (ShouldProcess(identity.Name))
                        WriteObject(context.Root.Permissions.Patch(identity.ID, patch, propertiesToUpdate));

            // Update permissions
            if (Permission != null)
                foreach (Types.Permission permission in Permission)
                    if (ShouldProcess(permission.Identity.Name))
                        WriteObject(context.Root.Permissions.Patch(permission.ID, patch, propertiesToUpdate));
        }

        // Gets or sets the identities to update
        [Parameter(Mandatory = true, ValueFromPipeline = true, ParameterSetName = "Identity")]
        [ValidateNotNull]
        public Types.Identity[] Identity { get; set; }

        // Gets or sets the permissions to update
        [Parameter(Mandatory = true, ValueFromPipeline = true, ParameterSetName = "Permission")]
        [ValidateNotNull]
        public Types.Permission[] Permission { get; set; }

        // Gets or sets the access policy to grant
        [Parameter(Mandatory = true)]
        [ValidateNotNull]
        public Types.AccessPolicy AccessPolicy
        {
            // The getter rebuilds a wrapper from the stored policy data through NewEntity, and the
            // as cast yields null if that wrapper is not an AccessPolicy.
            get { return Types.Entity.NewEntity(patch.Policy) as Types.AccessPolicy; }
            set
            {
                // The patch keeps the underlying API data of the policy, not the wrapper object.
                patch.Policy = value?.GetData();
                propertiesToUpdate.Add("Policy");
            }
        }

        private readonly HashSet<string> propertiesToUpdate = new HashSet<string>();
        private readonly EntityPermission patch = new EntityPermission();
    }
}
