/*
 * Gathers resource IDs and identity-reference IDs from all pipeline records into one set, then
 * fetches permissions for them after input ends. ProcessRecord only collects. Postprocess chooses
 * how to query based on how many distinct IDs were gathered.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using IdentityRef = Galdezo.Server.PowerShell.Types.IdentityRef;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// <para type="synopsis">The Get-GaldezoPermission cmdlet requests user/group permissions from the Galdezo server.</para>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GaldezoPermission", DefaultParameterSetName = "None")]
    [OutputType("Permission")]
    public class GetPermission : BaseCmdlet
    {
        /// <summary>
        /// Shared by ProcessRecord and Postprocess. It holds plain IDs and IdentityRef IDs
        /// together, with duplicates removed across records.
        /// </summary>
        private readonly HashSet<string> _ids = new HashSet<string>();

        #region Properties

        /// <summary>
        /// <para type="description">The ID of the resource.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ParameterSetName = "ID",
            ValueFromPipeline = true,
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public string[] ID { get; set; }

        /// <summary>
        /// <para type="description">A reference to an identity.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ParameterSetName = "Reference",
            ValueFromPipeline = true,
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public IdentityRef[] IdentityRef { get; set; }

        #endregion

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ID != null)
                foreach (string id in ID)
                    _ids.Add(id);

            // An identity reference adds only its ID, so it is looked up exactly like a plain ID
            // string.
            if (IdentityRef != null)
                foreach(IdentityRef identity in IdentityRef)
                    _ids.Add(identity.ID);
        }

        protected override void Postprocess(GaldezoContext context)
        {
            List<object> results = new List<object>(_ids.Count);

            // With no IDs, every permission is listed, and one ID uses a direct Get. More than one
            // ID lists all permissions once and keeps those whose ID is in the set. Example:
            // piping "x", "y", "x" leaves two IDs, so the filtered-list path runs.
            if (_ids.Count == 0)
                results.AddRange(context.Root.Permissions.List());
            else if (_ids.Count == 1)
                results.Add(context.Root.Permissions.Get(_ids.First()));
            else if (_ids.Count > 1)
                foreach (EntityPermission result in context.Root.Permissions.List())
                    if (_ids.Contains(result.ID))
                        results.Add(result);

            // Write the output
            WriteObject(results, true);
        }
    }
}
