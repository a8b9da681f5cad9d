/*
 * Lists the variables of a package snapshot, a context, or the server root, and hides inherited
 * variables unless -Inherited is given. Each pipeline record is answered directly in
 * ProcessRecord, so every piped snapshot or context produces its own output. Postprocess does
 * nothing. Requested IDs are deduplicated, then choose between listing everything, a direct Get
 * for one ID, or local filtering of the full list.
 */
using System.Linq;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Gets variables from Galdezo Server.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GaldezoVariable", DefaultParameterSetName = ParameterSet.None)]
    [OutputType(nameof(API.Server.V3.Variable))]
    public class GetVariable : BaseCmdlet
    {
        /// <summary>
        /// Specifies the parent to obtain variables from.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.Context, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.Context Context { get; set; }

        /// <summary>
        /// Specifies the parent to obtain variables from.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.Snapshot, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.PackageSnapshot Snapshot { get; set; }

        /// <summary>
        /// Specifies the ID of the variable to return.
        /// </summary>
        [Parameter(Position = 1), ValidateNotNullOrEmpty]
        public string[] ID { get; set; }

        /// <summary>
        /// Specifies that inherited variables must be included as well.
        /// </summary>
        [Parameter]
        public SwitchParameter Inherited { get; set; }

        /// <inheritdoc />
        protected override void ProcessRecord(GaldezoContext context)
        {
            // Duplicate IDs collapse, so the branch below depends on the count of distinct IDs.
            System.Collections.Generic.HashSet<string> idFilter = new System.Collections.Generic.HashSet<string>();
            if (ID != null)
            {
                foreach (string id in ID)
                    idFilter.Add(id);
            }
            System.Collections.Generic.List<object> result = new System.Collections.Generic.List<object>(idFilter.Count);
            // Snapshot is checked before Context. If neither is set or neither yields variables,
            // the root variable collection is used.
            API.Server.V3.Variables variables = (Snapshot?.GetData()?.Variables ?? Context?.GetData()?.Variables) ?? context.Root.Variables;
            if (idFilter.Count == 0)
            {
                foreach (API.Server.V3.Variable item in variables.List())
                {
                    // An own variable is always kept here. An inherited one is kept only when
                    // -Inherited is set.
                    if (!item.Inherited || Inherited)
                        result.Add(item);
                }
            }
            else if (idFilter.Count == 1)
            {
                // A single ID is fetched directly with Get instead of scanning the list.
                API.Server.V3.Variable item = variables.Get(idFilter.First());
                // An inherited match without -Inherited is hidden. The still-empty list is
                // written, which outputs nothing, and the method returns early.
                if (item.Inherited && !Inherited)
                {
                    WriteObject(result, true);
                    return;
                }
                result.Add(item);
            }
            else if (idFilter.Count > 1)
            {
                // Several IDs filter one full listing, skipping IDs with no match. The inherited
                // rule is applied to each match as well.
                foreach (API.Server.V3.Variable item in variables.List())
                {
                    if (idFilter.Contains(item.ID))
                    {
                        if (!item.Inherited || Inherited)
                            result.Add(item);
                    }
                }
            }
            // Passing true unrolls the list, so each variable is a separate pipeline object.
            WriteObject(result, true);
        }

        /// <inheritdoc />
        protected override void Postprocess(GaldezoContext context)
        {
        }
    }
}
