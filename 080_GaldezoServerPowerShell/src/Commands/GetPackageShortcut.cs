/*
 * Returns the shortcuts of the package snapshot given in each pipeline record, chosen by ID,
 * search keyword or name pattern, or all of them when none is given. Every record is handled
 * independently inside ProcessRecord, which uses the first criterion that applies, in the order
 * ID, Search, Name.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using PackageSnapshot = Galdezo.Server.PowerShell.Types.PackageSnapshot;
using PackageShortcut = Galdezo.API.Server.V3.PackageShortcut;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// <para type="synopsis">The Get-GaldezoPackageShortcut cmdlet requests package shortcuts from the Galdezo server.</para>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GaldezoPackageShortcut", DefaultParameterSetName = "None")]
    [OutputType("PackageShortcut")]
    public class GetPackageShortcut : BaseCmdlet
    {
        #region Properties

        /// <summary>
        /// <para type="description">The package snapshot for which to retrieve shortcuts .</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ValueFromPipeline = true,
            Mandatory = true
        )]
        [ValidateNotNull]
        public PackageSnapshot Snapshot { get; set; }

        /// <summary>
        /// <para type="description">The ID.</para>
        /// </summary>
        [Parameter(
            Position = 1,
            ParameterSetName = "ID",
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public string[] ID { get; set; }

        /// <summary>
        /// <para type="description">The search keyword.</para>
        /// </summary>
        [Parameter(
            Position = 1,
            ParameterSetName = "Search",
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public string Search { get; set; }

        /// <summary>
        /// <para type="description">The name.</para>
        /// </summary>
        [Parameter(
            Position = 1,
            ParameterSetName = "Name",
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        #endregion

        /// <summary>
        /// Search is sent to the server as a Search filter. Name is lowercased, passed through
        /// WildcardToRegex, then wrapped as (?i)^...$, so the pattern must match the whole shortcut
        /// name, ignoring case. Example: Name "Word" becomes "(?i)^", then the converted "word",
        /// then "$".
        /// </summary>
        protected override void ProcessRecord(GaldezoContext context)
        {
            // Duplicate IDs collapse here, and the count of distinct IDs decides between a single
            // Get and a filtered full list.
            HashSet<string> IDs = new HashSet<string>();

            // ID is null outside the ID parameter set, so the set stays empty and the Search, Name
            // or list-all branches run instead.
            if (ID != null)
                foreach (string id in ID)
                    IDs.Add(id);

            List<object> results = new List<object>(IDs.Count);
            API.Server.V3.PackageSnapshot snapshot = Snapshot.GetData();

            // One distinct ID means one direct Get. Two or more are matched locally against the
            // full list, which keeps list order and drops unknown IDs.
            if (IDs.Count == 1)
                results.Add(snapshot.Shortcuts.Get(IDs.First()));
            else if (IDs.Count > 1)
            {
                foreach (PackageShortcut result in snapshot.Shortcuts.List())
                    if (IDs.Contains(result.ID))
                        results.Add(result);
            }
            else if (Search != null)
                results.AddRange(snapshot.Shortcuts.List(new Dictionary<string, object>()
                {
                    {"Search", Search}
                }));
            else if (Name != null)
                results.AddRange(snapshot.Shortcuts.List(new Dictionary<string, object>()
                {
                    {"Name", "(?i)^" + WildcardToRegex(Name.ToLower()) + "$" }
                }));
            else
                results.AddRange(snapshot.Shortcuts.List());

            // Passing true enumerates the list, so each shortcut is written to the pipeline as a
            // separate object.
            WriteObject(results, true);
        }
    }
}
