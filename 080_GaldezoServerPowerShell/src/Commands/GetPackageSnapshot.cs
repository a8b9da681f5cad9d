/*
 * Retrieves the snapshots of one package and writes them to the pipeline, taking a single lookup
 * path chosen by whichever parameter set was bound. IDs and snapshot-typed entity references are
 * first merged into one set. One ID means a direct Get, and several mean listing all snapshots and
 * keeping the matches. Without IDs, the full list is filtered by snapshot type, a free-text query
 * or name filter is sent with the list request, or every snapshot is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Get, "GaldezoPackageSnapshot", DefaultParameterSetName = "None")]
    [OutputType(nameof(Types.PackageSnapshot))]
    public class GetPackageSnapshot : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNull]
        public Types.Package Package { get; set; }

        [Parameter(Position = 1, ParameterSetName = "Type", Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public PackageSnapshotType[] Type { get; set; } = new PackageSnapshotType[0];

        [Parameter(Position = 1, ParameterSetName = "ID", Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        [Parameter(Position = 1, ParameterSetName = "Reference", Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.EntityRef[] EntityRef { get; set; }

        [Parameter(Position = 1, ParameterSetName = "Search", Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Search { get; set; }

        [Parameter(Position = 1, ParameterSetName = "Name", Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            // Parse arguments into a usable collections
            var parsedID = new HashSet<Guid>();
            // ID and EntityRef feed the same set, so duplicates collapse: an ID given both
            // directly and as a reference counts once and takes the single-Get path. References of
            // any other entity type are skipped, and if none remain the set stays empty and the
            // later branches decide the result.
            foreach (var arg in ID ?? new Guid[0])
                parsedID.Add(arg);
            if (EntityRef != null)
                foreach (var arg in EntityRef)
                    if (arg.Type == EntityType.PackageSnapshot)
                        parsedID.Add(arg.ID);

            // Create result container
            var result = new List<object>(parsedID.Count);

            // Request snapshots
            var data = Package.GetData();
            // The branches are tested in order, and the first one that applies wins, so IDs take
            // precedence over Type, Search and Name.
            if (parsedID.Count == 1)
                result.Add(data.Snapshots.Get(parsedID.First()));
            else if (parsedID.Count > 1)
            {
                // For several IDs the whole list is fetched once and filtered locally instead of
                // calling Get per ID, so IDs with no matching snapshot are simply absent from the
                // result.
                foreach (var snapshot in data.Snapshots.List())
                    if (parsedID.Contains(snapshot.ID))
                        result.Add(snapshot);
            }
            else if (Type.Length > 0)
            {
                // A set gives constant-time membership checks while scanning the list.
                var filter = new HashSet<PackageSnapshotType>(Type);
                foreach (var snapshot in data.Snapshots.List())
                    if (filter.Contains(snapshot.Type))
                        result.Add(snapshot);
            }
            else if (Search != null)
                result.AddRange(data.Snapshots.List(new Dictionary<string, object>
                {
                    { "query", Search }
                }));
            else if (Name != null)
                result.AddRange(data.Snapshots.List(new Dictionary<string, object>
                {
                    {"filter", "con([Name],'" + WildcardToRegex(Name.ToLower()) + "')"}
                }));
            else
                result.AddRange(data.Snapshots.List());
            // Passing true enumerates the list, so each snapshot is written as a separate pipeline
            // object rather than one list.
            WriteObject(result, true);
        }
    }
}
