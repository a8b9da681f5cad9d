using System.Management.Automation;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// <para type="description">Get category package.</para>
    /// <para type="description">Retrieve package from a categroy via a category object from the pipeline.</para>
    /// <para type="description">Returns the retrieved package objects to the pipeline.</para>
    /// </summary>
    /// <example>
    /// <para>Retrieve a category based on its ID</para>
    /// <code>Get-GaldezoCategory cbf70a6f-3ee5-4bdb-86b2-2a468ededefe | Get-GaldezoCategoryPackage</code>
    /// </example>
    [Cmdlet(VerbsCommon.Get, "GaldezoCategoryPackage"), OutputType("Package")]
    public class GetCategoryPackage : BaseCmdlet
    {

        /// <summary>
        /// <para type="description">The category object.</para>
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "Category", ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Types.Category[] Category { get; set; }

        /// <summary>
        /// Retrieves all the category package entities per parameter set and writes them to the pipeline.
        /// </summary>
        /// <param name="context"></param>
        protected override void ProcessRecord(GaldezoContext context)
        {
            // Get all for each category
            foreach (Types.Category entry in Category)
            {
                WriteObject(entry.GetData().Entities.List(), true);
            }
        }
    }
}
