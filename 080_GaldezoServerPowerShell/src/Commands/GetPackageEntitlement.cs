/*
 * Lists the entitlements of one package per pipeline record, optionally narrowed to given
 * entitlement IDs, and writes them as separate output objects. Each record is handled entirely
 * inside ProcessRecord, with no state kept between records.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using PackageEntitlement = Galdezo.API.Server.V3.PackageEntitlement;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// <para type="synopsis">The Get-GaldezoPackageEntitlement cmdlet requests package entitlements from the Galdezo server.</para>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "GaldezoPackageEntitlement", DefaultParameterSetName = "None")]
    [OutputType("PackageEntitlement")]
    public class GetPackageEntitlement : BaseCmdlet
    {
        #region Properties

        /// <summary>
        /// <para type="description">The package for which to retrieve entitlements.</para>
        /// </summary>
        [Parameter(
            Position = 0,
            ValueFromPipeline = true,
            Mandatory = true
        )]
        [ValidateNotNull]
        public Types.Package Package { get; set; }

        /// <summary>
        /// <para type="description">The ID of the package entitlement.</para>
        /// </summary>
        [Parameter(
            Position = 1,
            ParameterSetName = "ID",
            Mandatory = true
        )]
        [ValidateNotNullOrEmpty]
        public string[] ID { get; set; }

        #endregion

        protected override void ProcessRecord(GaldezoContext context)
        {
            // The set removes duplicate IDs, so the branch chosen below depends on distinct IDs:
            // passing "a","a" counts as one and uses a single Get.
            HashSet<string> IDs = new HashSet<string>();

            if (ID != null)
                foreach (string id in ID)
                    IDs.Add(id);

            List<object> results = new List<object>(IDs.Count);
            API.Server.V3.Package package = Package.GetData();

            // Zero IDs returns every entitlement, and one ID uses a direct Get. Two or more fetch
            // the full list once and keep the matches, so an ID with no matching entitlement is
            // dropped without error.
            if (IDs.Count == 0)
                results.AddRange(package.Entitlements.List());
            else if (IDs.Count == 1)
                results.Add(package.Entitlements.Get(IDs.First()));
            else if (IDs.Count > 1)
                foreach (PackageEntitlement result in package.Entitlements.List())
                    if (IDs.Contains(result.ID))
                        results.Add(result);

            // Write the output
            WriteObject(results, true);
        }
    }
}
