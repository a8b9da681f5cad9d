/*
 * Defines a cmdlet that adds one action to each action set it receives, building the action from
 * its parameters. Every parameter except ActionSet writes straight into one template action held
 * in a field. That template is reused for every action set given, whether they come as an array or
 * one per pipeline record. For each set that passes ShouldProcess, the cmdlet fetches the set's
 * server data and creates the action in its Actions collection. If Position was supplied, it then
 * moves the new action and reads it back before writing it out.
 */
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet("New", "GaldezoAction", SupportsShouldProcess = true)]
    [OutputType("Action")]
    public class NewAction : BaseCmdlet
    {
        /// <summary>
        /// Template sent to every Create call, so all created actions share the same settings;
        /// Enabled starts true, so omitting -Enabled creates an enabled action.
        /// </summary>
        private readonly API.Server.V3.Action action = new API.Server.V3.Action()
        {
            Enabled = true
        };

        /// <summary>
        /// Nullable so ProcessRecord can tell "no -Position given" apart from an explicit 0; the
        /// Position getter hides this and reports 0 in both cases.
        /// </summary>
        private int? position;

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.ActionSet[] ActionSet { get; set; }

        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Name
        {
            get => action.Name;

            set => action.Name = value;
        }

        [Parameter(Position = 2, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Type
        {
            get => action.Type;

            set => action.Type = value;
        }

        [Parameter]
        public bool Enabled
        {
            get => action.Enabled;

            set => action.Enabled = value;
        }

        [Parameter]
        public bool IgnoreErrors
        {
            get => action.IgnoreErrors;

            set => action.IgnoreErrors = value;
        }

        [Parameter]
        public Hashtable Settings
        {
            // Settings is stored in the API object's dictionary form and converted to and from a
            // Hashtable on each access, so the getter returns a new Hashtable rather than the
            // stored instance.
            get => Types.Entity.ToHashtable(action.Settings);

            set => action.Settings = Types.Entity.ToDictionary(value);
        }

        [Parameter]
        public ActionContext Context
        {
            get => action.Context;

            set => action.Context = value;
        }

        [Parameter]
        public int Position
        {
            get => position.GetValueOrDefault();

            set => position = value;
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.ActionSet actionSet in ActionSet)
            {
                // With -WhatIf this is false, so nothing is fetched or created for the set; with
                // -Confirm the user is asked once per set, by the set's name.
                if (ShouldProcess(actionSet.Name))
                {
                    API.Server.V3.ActionSet set = actionSet.GetData();

                    // The local variable shadows the field: this.action is the shared template,
                    // while action is the server's newly created copy.
                    API.Server.V3.Action action = set.Actions.Create(this.action);

                    if (position.HasValue)
                    {
                        // Runs only when -Position was bound, so by default the action keeps
                        // whatever place Create gave it.
                        set.Actions.Move(action.ID, position.Value);

                        // Re-read after the move so the object written out is the state after the
                        // move, not the one Create returned before it.
                        action = set.Actions.Get(action.ID);
                    }

                    WriteObject(action);
                }
            }
        }
    }
}
