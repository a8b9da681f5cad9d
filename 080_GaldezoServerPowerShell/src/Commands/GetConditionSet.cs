using System;
using System.Management.Automation;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// <para type="description">Get condition sets.</para>
    /// <para type="description">Retrieve condition sets based on ID or Name.</para>
    /// <para type="description">Returns the retrieved condition set objects to the pipeline.</para>
    /// </summary>
    /// <example>
    /// <para>Retrieve a condition set based on its ID</para>
    /// <code>Get-GaldezoConditionSet 95d34101-bc8c-4257-a055-b612bc3cf1bf</code>
    /// </example>
    /// <example>
    /// <para>Retrieve condition set based on their ID, passed form the pipeline</para>
    /// <code>Get-GaldezoConditionSet 95d34101-bc8c-4257-a055-b612bc3cf1bf, 1bf7c840-9b49-46a6-b15f-fb7a586008e6</code>
    /// </example>
    /// <example>
    /// <para>Retrieve a condition set based on its name</para>
    /// <code>Get-GaldezoConditionSet -Name MyConditionSet</code>
    /// </example>
    /// <example>
    /// <para>Retrieve a condition set based on a reference object from the pipeline</para>
    /// <code>95d34101-bc8c-4257-a055-b612bc3cf1bf | Get-GaldezoConditionSet</code>
    /// </example>
    [Cmdlet(VerbsCommon.Get, "GaldezoConditionSet", DefaultParameterSetName = "None"), OutputType("ConditionSet")]
    public class GetConditionSet : BaseCmdlet
    {
        private readonly HashSet<Guid> filter = new HashSet<Guid>();

        /// <summary>
        /// <para type="description">The ID of the condition set.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "ID", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        /// <summary>
        /// <para type="description">The entity reference of the condition set.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "Reference", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.EntityRef[] EntityRef { get; set; }

        /// <summary>
        /// <para type="description">Searches for condition sets based on their properties.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "Search", Mandatory = true), ValidateNotNullOrEmpty]
        public string Search { get; set; }

        /// <summary>
        /// <para type="description">The name of the condition set.</para>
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
                    if (entityRef.Type == Galdezo.API.Server.V3.EntityType.FilterCollection)
                        filter.Add(entityRef.ID);
        }

        /// <summary>
        /// Retrieves all the condition sets per parameter set and writes them to the pipeline.
        /// </summary>
        /// <param name="context"></param>
        protected override void Postprocess(GaldezoContext context)
        {
            // Declare a list to store the condition sets.
            List<object> collectedObjects = new List<object>(filter.Count);

            // Retrieve all condition sets if no references or a search string are passed.
            switch (filter.Count)
            {
                case 1:
                    collectedObjects.Add(context.Root.ConditionSets.Get(filter.First()));
                    break;
                case var _ when filter.Count > 1:
                    foreach (API.Server.V3.ConditionSet response in context.Root.ConditionSets.List())
                        if (filter.Contains(response.ID))
                            collectedObjects.Add(response);
                    break;
                default:
                    if (Search != null)
                    {
                        collectedObjects.AddRange(
                            context.Root.ConditionSets.List(new Dictionary<string, object>()
                            {
                                { API.Server.V3.ConditionSet.API_SUMMARY_COMMENT, Search }
                            })
                        );
                    }
                    else if (Name != null)
                    {
                        collectedObjects.AddRange(
                            context.Root.ConditionSets.List(new Dictionary<string, object>()
                            {
                                { API.Server.V3.ConditionSet.API_INFO_NAME, $"(?i)^{WildcardToRegex(Name.ToLower())}$" }
                            })
                        );
                    }
                    else
                        collectedObjects.AddRange(context.Root.ConditionSets.List());
                    break;
            }

            // Write the retrieved objects to the pipeline.
            WriteObject(collectedObjects, true);
        }
    }
}
