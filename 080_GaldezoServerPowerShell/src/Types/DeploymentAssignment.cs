/*
 * Wraps the assignment of a deployment to an identity, keyed by a string ID. It pairs an Identity
 * wrapper, built once, with the entitlement stage.
 */
namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class DeploymentAssignment : Entity<string>
    {
        private readonly API.DeploymentAssignment deploymentAssignment;
        private readonly Identity identity;

        #region Properties

        public Identity Identity => identity;
        public API.PackageEntitlementStage Stage => deploymentAssignment.Stage;

        #endregion Properties

        #region Constructors

        internal DeploymentAssignment(API.DeploymentAssignment value) : base(value.ID)
        {
            deploymentAssignment = value;

            // Qualified as Types.Identity because the bare name Identity here means this class's
            // property. The as cast leaves identity null when the result is not an Identity.
            identity = Types.Identity.NewEntity(value.Identity) as Identity;
        }

        #endregion Constructors

        #region Methods

        internal API.DeploymentAssignment GetData() => deploymentAssignment;

        #endregion Methods
    }
}
