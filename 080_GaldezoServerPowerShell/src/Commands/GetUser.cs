/*
 * Retrieves users from a given identity source or from the server root, selected by ID, identity
 * reference, search pattern or exact wildcard name. ProcessRecord runs once per pipeline input and
 * only gathers user IDs into the shared onlyIDs set. Postprocess then makes a single query over
 * everything gathered and writes the result. Gathered IDs take priority over Search and Name, and
 * with no filter at all every user is returned.
 */
using System.Linq;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Gets users from Galdezo Server.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GaldezoUser", DefaultParameterSetName = ParameterSet.None)]
    [OutputType(nameof(API.Server.V3.User))]
    public class GetUser : BaseCmdlet
    {
        /// <summary>
        /// Specifies the ID of the user to return.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.ID, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public string[] ID { get; set; }

        /// <summary>
        /// Specifies the reference to filter on.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.Reference, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.IdentityRef[] IdentityRef { get; set; }

        /// <summary>
        /// Specifies the wildcard search string on the (SAM)name.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.Search, Mandatory = true), ValidateNotNullOrEmpty]
        public string Search { get; set; }

        /// <summary>
        /// Specifies the name of the user to return.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = ParameterSet.Name, Mandatory = true), ValidateNotNullOrEmpty]
        public string Name { get; set; }

        /// <summary>
        /// Specifies the source of the users.
        /// </summary>
        [Parameter(Position = 1)]
        public Types.IdentitySource Source { get; set; } = null;

        /// <inheritdoc />
        protected override void ProcessRecord(GaldezoContext context)
        {
            // IDs from every piped record accumulate in onlyIDs, so the query waits until
            // Postprocess.
            if (ID != null)
            {
                foreach (string id in ID)
                    onlyIDs.Add(id);
            }
            // References of any type other than User are dropped. A reference list with no users
            // leaves onlyIDs empty, and because Search and Name are unset in that parameter set,
            // Postprocess then lists all users.
            if (IdentityRef != null)
            {
                foreach(Types.IdentityRef identityRef in IdentityRef)
                {
                    if (identityRef.Type == API.Server.V3.IdentityType.User)
                        onlyIDs.Add(identityRef.ID);
                }
            }
        }

        /// <inheritdoc />
        protected override void Postprocess(GaldezoContext context)
        {
            System.Collections.Generic.List<object> result = new System.Collections.Generic.List<object>(onlyIDs.Count);
            // The source's user collection is used when -Source resolves to one. Otherwise,
            // including when Source is null, the root users are used.
            API.Server.V3.Users users = Source?.GetIdentitySource()?.Users ?? context.Root.Users;
            // Checks run in order: the ID set, then Search passed as given, then Name. Name is
            // lowercased, run through WildcardToRegex and anchored with ^ and $, so it must match
            // the whole SAMName.
            if (onlyIDs.Count == 1)
                result.Add(users.Get(onlyIDs.First()));
            else if (onlyIDs.Count > 1)
            {
                // Several IDs are matched against one full listing rather than a Get per ID. IDs
                // with no matching user are skipped.
                foreach(API.Server.V3.User user in users.List())
                {
                    if (onlyIDs.Contains(user.ID))
                        result.Add(user);
                }
            }
            else if (Search != null)
                result.AddRange(users.List(new System.Collections.Generic.Dictionary<string, dynamic>() { { "SAMName", Search } }));
            else if (Name != null)
                result.AddRange(users.List(new System.Collections.Generic.Dictionary<string, dynamic>() { { "SAMName", (@"^" + WildcardToRegex(Name.ToLower()) + @"$") } }));
            else
                result.AddRange(users.List());
            // Passing true unrolls the list, so each user is written as its own pipeline object.
            WriteObject(result, true);
        }

        /// <summary>
        /// Filled across all ProcessRecord calls and read once in Postprocess. The HashSet drops
        /// duplicates coming from both ID and IdentityRef input.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> onlyIDs = new System.Collections.Generic.HashSet<string>();
    }
}
