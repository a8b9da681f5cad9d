/*
 * Creates one access policy on the server from the bound parameters and writes the created object
 * to the pipeline. The parameter set picks the kind of policy. The Script set, whose switch is
 * mandatory there, yields a script policy that carries ScriptContent. The default Role set yields
 * a role policy built from Privileges.
 */
using Galdezo.API.Server.V3;
using System.Collections.Generic;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoAccessPolicy", DefaultParameterSetName = "Role", SupportsShouldProcess = true)]
    [OutputType("AccessPolicy")]
    public class NewAccessPolicy : BaseCmdlet
    {
        [Parameter(ParameterSetName = "Role")]
        public SwitchParameter Role { get; set; }
        [Parameter(ParameterSetName = "Script", Mandatory = true)]
        public SwitchParameter Script { get; set; }
        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }
        [Parameter]
        public string Description { get; set; }
        [Parameter(Mandatory = true, ParameterSetName = "Script")]
        public string ScriptContent { get; set; }
        /// <summary>
        /// Mandatory only in the Role set; its entries are copied into a HashSet when the policy is
        /// built, so duplicates such as 'a','a' collapse to one.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "Role")]
        public string[] Privileges { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(Name))
            {
                AccessPolicy apiObject = null;
                // Script is false whenever the Role set is in use, so the else branch covers both
                // an explicit -Role and no switch at all.
                if (Script)
                    apiObject = new AccessPolicyScript()
                    {
                        Name = Name,
                        Description = Description,
                        Script = ScriptContent
                    };
                else
                    apiObject = new AccessPolicyRole()
                    {
                        Name = Name,
                        Description = Description,
                        Privileges = new HashSet<string>(Privileges)
                    };
                if (apiObject != null)
                    WriteObject(context.Root.AccessPolicies.Create(apiObject));
            }
        }
    }
}
