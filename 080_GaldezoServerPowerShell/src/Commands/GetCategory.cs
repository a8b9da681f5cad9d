using System;
using System.Management.Automation;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// <para type="description">Get categories.</para>
    /// <para type="description">Retrieve categories based on ID or Name.</para>
    /// <para type="description">Returns the retrieved category objects to the pipeline.</para>
    /// </summary>
    /// <example>
    /// <para>Retrieve a category based on its ID</para>
    /// <code>Get-GaldezoCategory cbf70a6f-3ee5-4bdb-86b2-2a468ededefe</code>
    /// </example>
    /// <example>
    /// <para>Retrieve categories based on their ID, passed form the pipeline</para>
    /// <code>Get-GaldezoCategory cbf70a6f-3ee5-4bdb-86b2-2a468ededefe, bcb6cd0f-3e0c-4f46-98ce-ba7e04cd132a</code>
    /// </example>
    /// <example>
    /// <para>Retrieve a category based on its name</para>
    /// <code>Get-GaldezoCategory -Name MyCategory</code>
    /// </example>
    /// <example>
    /// <para>Retrieve a category based on a reference object from the pipeline</para>
    /// <code>64c1d0ca-7913-49dc-8c40-eb6d70e77dbe | Get-GaldezoCategory</code>
    /// </example>
    [Cmdlet(VerbsCommon.Get, "GaldezoCategory", DefaultParameterSetName = "None"), OutputType("Category")]
    public class GetCategory : BaseCmdlet
    {
        private readonly HashSet<Guid> filter = new HashSet<Guid>();

        /// <summary>
        /// <para type="description">The ID of the category.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        /// <summary>
        /// <para type="description">The entity reference of the category.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.EntityRef[] EntityRef { get; set; }

        /// <summary>
        /// <para type="description">Searches for categories based on their properties.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "Search", Mandatory = true), ValidateNotNullOrEmpty]
        public string Search { get; set; }

        /// <summary>
        /// <para type="description">The name of the category.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "Name", Mandatory = true), ValidateNotNullOrEmpty]
        public string Name { get; set; }

        /// <summary>
        /// Collects IDs to retrieve from the pipeline.
        /// </summary>
        /// <param name="context"></param>
        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ID != null)
                foreach (Guid id in ID)
                    filter.Add(id);
            if (EntityRef != null)
                foreach (Types.EntityRef entityRef in EntityRef)
                    if (entityRef.Type == Galdezo.API.Server.V3.EntityType.Category)
                        filter.Add(entityRef.ID);
        }

        /// <summary>
        /// Retrieves all the categories per parameter set and writes them to the pipeline.
        /// </summary>
        /// <param name="context"></param>
        protected override void Postprocess(GaldezoContext context)
        {
            // Declare a list to store the categories.
            List<object> collectedObjects = new List<object>(filter.Count);

            // Retrieve all categories if no references or a search string are passed.
            switch (filter.Count)
            {
                case 1:
                    collectedObjects.Add(context.Root.Categories.Get(filter.First()));
                    break;
                case var _ when filter.Count > 1:
                    foreach (API.Server.V3.Category response in context.Root.Categories.List())
                        if (filter.Contains(response.ID))
                            collectedObjects.Add(response);
                    break;
                default:
                    if (Search != null)
                    {
                        collectedObjects.AddRange(
                            context.Root.Categories.List(new Dictionary<string, object>()
                            {
                                { API.Server.V3.Category.API_SUMMARY_SORTORDER, Search }
                            })
                        );
                    }
                    else if (Name != null)
                    {
                        collectedObjects.AddRange(
                            context.Root.Categories.List(new Dictionary<string, object>()
                            {
                                { API.Server.V3.Category.API_SUMMARY_NAME, $"(?i)^{WildcardToRegex(Name.ToLower())}$" }
                            })
                        );
                    }
                    else
                        collectedObjects.AddRange(context.Root.Categories.List());
                    break;
            }

            // Write the retrieved objects to the pipeline.
            WriteObject(collectedObjects, true);
        }
    }
}
