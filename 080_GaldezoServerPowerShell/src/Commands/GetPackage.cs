/*
 * Collects package IDs, users and groups from every pipeline record, then queries the server once
 * after input ends and writes the packages found. ProcessRecord only adds to the instance lists,
 * and Postprocess reads them, so IDs piped one at a time are all served together. Postprocess uses
 * exactly one source, in priority order: explicit IDs, then users' effective packages, then
 * groups' effective packages, then a plain list of all packages. The filter built from Search and
 * Name goes to every branch except the ID lookup.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using EntityRef = Galdezo.Server.PowerShell.Types.EntityRef;
using User = Galdezo.Server.PowerShell.Types.User;
using Group = Galdezo.Server.PowerShell.Types.Group;
using Package = Galdezo.API.Server.V3.Package;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// <para type="synopsis">The Get-GaldezoPackage cmdlet requests packages from the Galdezo server.</para>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GaldezoPackage", DefaultParameterSetName = "None")]
    [OutputType("Package")]
    public class GetPackage : BaseCmdlet
    {
        /// <summary>
        /// These lists are filled across pipeline records by ProcessRecord and read once in
        /// Postprocess. Package IDs from both the ID parameter and package-typed EntityRef values
        /// end up in _ids.
        /// </summary>
        private List<Guid> _ids = new List<Guid>();
        private List<User> _users = new List<User>();
        private List<Group> _groups = new List<Group>();
        private Dictionary<string, Array> _dict = new Dictionary<string, Array>();

        #region Properties

        /// <summary>
        /// <para type="description">The ID of the package.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ParameterSetName = "ID",
            ValueFromPipeline = true,
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        /// <summary>
        /// <para type="description">The user for which to retrieve effective packages.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ParameterSetName = "User",
            ValueFromPipeline = true,
            Mandatory = false
        )]
        [ValidateNotNullOrEmpty]
        public User[] User { get; set; }

        /// <summary>
        /// <para type="description">The group for which to retrieve effective packages.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ParameterSetName = "Group",
            ValueFromPipeline = true,
            Mandatory = false
        )]
        [ValidateNotNullOrEmpty]
        public Group[] Group { get; set; }

        /// <summary>
        /// <para type="description">A reference to an package.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ParameterSetName = "Reference",
            ValueFromPipeline = true,
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public EntityRef[] EntityRef { get; set; }

        /// <summary>
        /// <para type="description">The type.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ParameterSetName = "Type",
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public string[] Type { get; set; } = new string[] { };

        /// <summary>
        /// <para type="description">The search keyword.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ParameterSetName = "Search",
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public string Search { get; set; }

        /// <summary>
        /// <para type="description">The name of the package.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ParameterSetName = "Name",
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        #endregion

        /// <summary>
        /// Runs once per pipeline record and only gathers input, making no server call. Each field
        /// is replaced by what AddToList returns for the current record's array and the list
        /// gathered so far.
        /// </summary>
        protected override void ProcessRecord(GaldezoContext context)
        {
            _ids = AddToList(ID, _ids);
            _users = AddToList(User, _users);
            _groups = AddToList(Group, _groups);

            // Only references whose type is Package add their ID, and references of any other
            // entity type are skipped. If every reference is skipped, _ids stays empty and
            // Postprocess falls through to the later branches.
            if (EntityRef != null)
                foreach (EntityRef entity in EntityRef)
                    if (entity.Type == EntityType.Package)
                        _ids.Add(entity.ID);
        }

        protected override void Postprocess(GaldezoContext context)
        {
            List<object> results = new List<object>(_ids.Count); // The results

            Packages packages = context.Root.Packages;
            Dictionary<string, object> filter = new Dictionary<string, object>();

            // Search is bound only in the Search parameter set; when it is null, the filter has no
            // Search key.
            if (Search != null)
            {
                filter["Search"] = Search;
            }

            // GetQuery receives _dict, the filter so far and Name. Its result becomes the filter
            // for the user, group and list-all queries below.
            filter = GetQuery(_dict, filter, Name);

            // IDs take precedence: once any ID is collected, users, groups and the filter are not
            // consulted, and each ID costs one Get call. Example: three piped GUIDs give three Get
            // calls and three results in input order.
            if (_ids.Count > 0)
            {
                // Get each individual package by ID
                foreach (Guid id in _ids)
                    results.Add(packages.Get(id));
            }
            else if (_users.Count > 0)
            {
                // Get effective packages for each user
                foreach (User user in _users)
                {
                    // Each user's effective packages are fetched separately with the same filter,
                    // so a package returned for two users appears twice in the output.
                    IEnumerable<Package> effectivePackages = user.GetIdentity().GetEffectivePackages(
                        filter
                    );

                    // Filter packages if we need to
                    if (_ids.Count > 0)
                        effectivePackages = effectivePackages.Where(x => _ids.Contains(x.ID)).ToList();

                    results.AddRange(effectivePackages);
                }
            }
            else if (_groups.Count > 0)
            {
                // Get effective packages for each group
                foreach (Group group in _groups)
                {
                    // Groups are handled like users, one request per group with the shared filter,
                    // and their results are concatenated in group order.
                    IEnumerable<Package> effectivePackages = group.GetIdentity().GetEffectivePackages(
                        filter
                    );

                    // Filter packages if we need to
                    if (_ids.Count > 0)
                        effectivePackages = effectivePackages.Where(x => _ids.Contains(x.ID)).ToList();

                    results.AddRange(effectivePackages);
                }
            }
            else
            {
                // Get all
                results.AddRange(packages.List(filter));
            }

            // Write the output
            WriteObject(results, true);
        }
    }
}
