/*
 * Reads resources through the pull connector given in each pipeline record and writes those chosen
 * by ID, type, search keyword or name, or all of them. Each record is processed on its own, and
 * the first criterion that applies wins, in the order ID, Type, Search, Name.
 */
using Galdezo.API.Server.V3;
using Galdezo.Rest;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using ConnectorPull = Galdezo.Server.PowerShell.Types.ConnectorPull;
using Resource = Galdezo.API.Server.V3.Resource;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// <para type="synopsis">The Get-GaldezoResource cmdlet requests resources from the Galdezo server (using pull connector).</para>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GaldezoResource", DefaultParameterSetName = "None")]
    [OutputType("Resource")]
    public class GetResource : BaseCmdlet
    {
        #region Properties

        /// <summary>
        /// <para type="description">The connector for which to retrieve resources.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ValueFromPipeline = true,
            Mandatory = true
        )]
        [ValidateNotNull]
        public ConnectorPull Connector { get; set; }

        /// <summary>
        /// <para type="description">The type.</para>
        /// </summary>
        [Parameter(
            Position = 1,
            ParameterSetName = "Type",
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public string[] Type { get; set; } = new string[] { };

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

        protected override void ProcessRecord(GaldezoContext context)
        {
            // Only distinct IDs are kept: one ID leads to a single Get, and several lead to one
            // full list filtered locally.
            HashSet<string> IDs = new HashSet<string>();

            if (ID != null)
                foreach (string id in ID)
                    IDs.Add(id);

            List<object> results = new List<object>(IDs.Count);
            // GetData yields the API connector object whose Resources collection every branch
            // below queries.
            API.Server.V3.ConnectorPull pull = Connector.GetData();

            if (IDs.Count == 1)
                results.Add(pull.Resources.Get(IDs.First()));
            else if (IDs.Count > 1)
            {
                foreach (Resource resource in pull.Resources.List())
                    if (IDs.Contains(resource.ID))
                        results.Add(resource);
            }
            else if (Type.Length > 0)
            {
                // Type defaults to an empty array, so the Length test above needs no null check.
                // Matching is exact and case-sensitive on resource.Type, applied after listing
                // every resource from the connector.
                HashSet<string> types = new HashSet<string>(Type);

                foreach (Resource resource in pull.Resources.List())
                    if (types.Contains(resource.Type))
                        results.Add(resource);
            }
            else if (Search != null)
                results.AddRange(pull.Resources.List(new Dictionary<string, object>()
                {
                    {"Search", Search}
                }));
            else if (Name != null)
            {
                // The first request anchors the converted pattern at both ends and ignores case,
                // so it requires a whole-name match.
                try
                {
                    results.AddRange(pull.Resources.List(new Dictionary<string, object>()
                    {
                        {"Name", "(?i)^" + WildcardToRegex(Name.ToLower()) + "$" }
                    }));
                }
                catch (RestException)
                {
                    // If that request throws a RestException, the lowercased name is sent without
                    // wildcard conversion and anchored only at the end, so it matches names ending
                    // with the text. Example: Name "Report" sends "(?i)report$", which also
                    // matches "DailyReport". An exception from this retry is not caught.
                    results.AddRange(pull.Resources.List(new Dictionary<string, object>()
                    {
                        {"Name", "(?i)" + Name.ToLower() + "$" }
                    }));
                }
            }
            else
                results.AddRange(pull.Resources.List());

            // Passing true enumerates the list, so each resource is written to the pipeline as a
            // separate object.
            WriteObject(results, true);
        }
    }
}
