using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Imports a package into Galdezo.
    /// </summary>
    [Cmdlet(VerbsData.Import, "GaldezoPackage", SupportsShouldProcess = true)]
    [OutputType(nameof(API.Server.V3.Task))]
    public class ImportPackage : BaseCmdlet
    {
        /// <summary>
        /// Specifies the CML resource to import.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNull()]
        public Types.Resource Resource { get; set; } = null;

        /// <summary>
        /// Specifies the name for the new package. This parameter is required if the package doesn't contain a CML package file or when creating a package.
        /// </summary>
        [Parameter]
        public string Name { get; set; } = null;

        /// <summary>
        /// Specifies that an existing package must be updated.
        /// </summary>
        [Parameter]
        public SwitchParameter Update { get; set; } = false;

        /// <summary>
        /// Specifies the publish stage for the package.
        /// </summary>
        [Parameter]
        public API.Server.V3.PackageEntitlementStage Publish { get; set; } = API.Server.V3.PackageEntitlementStage.Development;

        /// <summary>
        /// Specifies the type of package to create if no package definition is included in the zeroconnect package.
        /// </summary>
        [Parameter]
        public API.Server.V3.ConnectorPackageType Type { get; set; }

        /// <summary>
        /// Specifies that missing dependencies don't have to exist in Galdezo.
        /// </summary>
        [Parameter]
        public SwitchParameter IgnoreMissingDependencies { get; set; } = false;

        /// <inheritdoc />
        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(Resource.Name))
                WriteObject(Resource.GetData().Create(Name, Update, Type, Publish, IgnoreMissingDependencies));
        }
    }
}
