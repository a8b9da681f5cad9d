/*
 * Deletes scheduled tasks from the context root's ScheduledTasks collection by ID, and each one is
 * confirmed by name through ShouldProcess. Under -WhatIf, or when a -Confirm prompt is declined,
 * that task is skipped and the loop continues.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoScheduledTask", SupportsShouldProcess = true ) ]
    public class RemoveScheduledTask :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public ScheduledTask[] ScheduledTask { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var scheduledTask in this.ScheduledTask )
            {
                if( this.ShouldProcess( scheduledTask.Name ) )
                {
                    context.Root.ScheduledTasks.Delete( scheduledTask.ID );
                }
            }
        }
    }
}
