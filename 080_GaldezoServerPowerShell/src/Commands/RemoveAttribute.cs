/*
 * Deletes each given attribute through its own data object. Unlike the other removal commands, it
 * uses the attribute ID as the confirmation target rather than a name. A declined prompt or
 * -WhatIf skips only that attribute.
 */
using System;
using System.Collections.Generic;
using Galdezo.API;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Remove, "GaldezoAttribute", SupportsShouldProcess = true)]
    public class RemoveAttribute : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.Attribute[] Attribute { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.Attribute attribute in Attribute)
            {
                if (ShouldProcess(attribute.ID)) attribute.GetData().Delete();
            }
        }
    }
}
