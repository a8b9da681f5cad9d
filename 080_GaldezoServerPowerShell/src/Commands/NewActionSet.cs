/*
 * Defines a cmdlet that creates one action set inside a package snapshot from its parameters. The
 * parameters fill a template action set that starts as enabled, Distribute, OncePerDevice and
 * Sequential. The Frequency setter also records that a frequency was chosen explicitly.
 * ProcessRecord uses that flag to choose the default frequency from the type, then creates the set
 * in the snapshot's ActionSets collection. If Position was given, it moves the new set and reads
 * it back before writing it out.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet("New", "GaldezoActionSet", SupportsShouldProcess = true)]
    [OutputType("ActionSet")]
    public class NewActionSet : BaseCmdlet
    {
        private readonly API.Server.V3.ActionSet actionSet = new API.Server.V3.ActionSet()
        {
            Enabled = true,
            Type = ActionSetType.Distribute,
            Frequency = ActionSetFrequency.OncePerDevice,
            Process = ActionSetProcess.Sequential
        };

        /// <summary>
        /// Set only by the Frequency setter, so ProcessRecord can tell an explicit -Frequency
        /// OncePerDevice apart from the template default.
        /// </summary>
        private bool frequencyAssigned;

        /// <summary>
        /// Null until -Position is bound; the getter reports 0 when unset, but ProcessRecord checks
        /// HasValue so an unset position triggers no move.
        /// </summary>
        private int? position;

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNull]
        public Types.PackageSnapshot Snapshot { get; set; }

        [Parameter]
        public string Name
        {
            get => actionSet.Name;

            set => actionSet.Name = value;
        }

        [Parameter]
        public string Collection
        {
            get => actionSet.Collection;

            set => actionSet.Collection = value;
        }

        [Parameter(Position = 1, Mandatory = true)]
        public ActionSetType Type
        {
            get => actionSet.Type;

            set => actionSet.Type = value;
        }

        [Parameter]
        public bool Enabled
        {
            get => actionSet.Enabled;

            set => actionSet.Enabled = value;
        }

        [Parameter]
        public ActionSetFrequency Frequency
        {
            get => actionSet.Frequency;

            set
            {
                actionSet.Frequency = value;

                frequencyAssigned = true;
            }
        }

        [Parameter]
        public ActionSetProcess Process
        {
            get => actionSet.Process;

            set => actionSet.Process = value;
        }

        [Parameter]
        public int Position
        {
            get => position.GetValueOrDefault();

            set => position = value;
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            // The confirmation target is the Name parameter, which is optional, so the prompt can
            // show an empty name.
            if (ShouldProcess(actionSet.Name))
            {
                // An explicit -Frequency always wins. Otherwise Launch and Install sets switch to
                // Always. For example, -Type Install with no -Frequency is created with Always,
                // while -Type Distribute keeps OncePerDevice.
                if (!frequencyAssigned)
                {
                    if (actionSet.Type == ActionSetType.Launch || actionSet.Type == ActionSetType.Install)
                    {
                        // This writes into the template field itself, so the adjusted frequency
                        // also applies to later pipeline records.
                        actionSet.Frequency = ActionSetFrequency.Always;
                    }
                }

                API.Server.V3.PackageSnapshot s = Snapshot.GetData();

                API.Server.V3.ActionSet set = s.ActionSets.Create(actionSet);

                if (position.HasValue)
                {
                    // Move is followed by Get so the written set shows the state after the move,
                    // not the one Create returned before it.
                    s.ActionSets.Move(set.ID, position.Value);

                    set = s.ActionSets.Get(set.ID);
                }

                WriteObject(set);
            }
        }
    }
}
