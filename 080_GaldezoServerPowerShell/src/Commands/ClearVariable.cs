/*
 * Deletes variables on a Galdezo server: either the given variable objects themselves, or
 * variables named by ID inside snapshots, inside contexts or, when neither is given, in the
 * connection's root. ProcessRecord first deletes any piped variable objects. It then gathers the
 * ID names into a set and deletes each name from every confirmed snapshot and context. Piped
 * variables, snapshots and contexts each pass through ShouldProcess, so -WhatIf and -Confirm apply
 * to each of them.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Clear, "GaldezoVariable", DefaultParameterSetName = "None", SupportsShouldProcess = true)]
    public class ClearVariable: BaseCmdlet
    {
        [Parameter(ParameterSetName="Variable",ValueFromPipeline=true,Position = 0,Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Variable[] Variable { get; set; }
        [Parameter(ParameterSetName = "Snapshot", ValueFromPipeline = true,Position = 0, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public PackageSnapshot[] Snapshot { get; set; }
        [Parameter(ParameterSetName = "Context", ValueFromPipeline = true,Position = 0, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Context[] Context { get; set; }
        [Parameter(ParameterSetName = "None", Position = 0, Mandatory = true)]
        [Parameter(ParameterSetName = "Snapshot", Position = 1, Mandatory = true)]
        [Parameter(ParameterSetName = "Context", Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string[] ID { get; set; }
        protected override void ProcessRecord(GaldezoContext context)
        {
            if (Variable != null)
            {
                foreach (var v in Variable)
                {
                    if (ShouldProcess(v.ID))
                    {
                        var vv = v.GetData();
                        {
                            vv.Delete();
                        }
                    }
                }

            }
            // The set drops duplicate IDs, so each name is deleted once per target; in the
            // Variable parameter set no ID is bound and the set stays empty.
            var names = new HashSet<string>();
            if (ID != null)
            {
                foreach (var id in ID)
                {
                    names.Add(id);
                }
            }
            if (Snapshot != null)
            {
                foreach (var snap in Snapshot)
                {
                    if (ShouldProcess(snap.ID.ToString()))
                    {
                        foreach (var name in names)
                        {
                            snap.GetData().Variables.Delete(name);
                        }
                    }
                }
            }
            if (Context != null)
            {
                foreach (var con in Context)
                {
                    if (ShouldProcess(con.ID.ToString()))
                    {
                        foreach (var name in names)
                        {
                                con.GetData().Variables.Delete(name);
                        }
                    }
                }
            }
            // Only the None parameter set reaches this loop with names, so a bare -ID a,b deletes
            // a and b from the root; in the Variable set the name set is empty and the loop does
            // nothing.
            if (Context == null && Snapshot == null)
            {
                foreach (var name in names)
                {
                            context.Root.Variables.Delete(name);
                }
            }
        }
    }
}
