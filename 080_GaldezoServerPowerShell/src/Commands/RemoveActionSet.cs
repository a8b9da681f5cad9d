/*
 * Deletes action sets one at a time, each through its own data object rather than through a
 * collection on the context root. Each deletion is confirmed separately and names the action set
 * or, if its name is blank, its type.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Remove, "GaldezoActionSet", SupportsShouldProcess = true)]
    public class RemoveActionSet : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public ActionSet[] ActionSet { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (ActionSet actionSet in ActionSet)
            {
                if (ShouldProcess(!string.IsNullOrWhiteSpace(actionSet.Name) ? actionSet.Name : actionSet.Type.ToString()))
                {
                    actionSet.GetData().Delete();
                }
            }
        }
    }
}
