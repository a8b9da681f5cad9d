/*
 * Wraps one step of a deployment, keyed by Guid, with its type, enabled flag, position and error
 * handling. The linked package is turned into a Package wrapper once at construction.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class DeploymentAction : Entity<Guid>
    {
        private readonly API.DeploymentAction deploymentAction;
        private readonly Package package;

        #region Properties

        public API.DeploymentActionType Type => deploymentAction.Type;
        public bool Enabled => deploymentAction.Enabled;
        public int Position => deploymentAction.Position;
        public bool IgnoreErrors => deploymentAction.IgnoreErrors;
        /// <summary>
        /// Despite its name, this is an action-set type value, not an ActionSet wrapper.
        /// </summary>
        public API.ActionSetType ActionSet => deploymentAction.ActionSet;
        public Package Package => package;

        #endregion Properties

        #region Constructors

        internal DeploymentAction(API.DeploymentAction value) : base(value.ID)
        {
            this.deploymentAction = value;

            // The as cast gives null if NewEntity returns anything other than a Package, so
            // Package may be null.
            this.package = Entity.NewEntity(value.Package) as Package;
        }

        #endregion Constructors

        #region Methods

        internal API.DeploymentAction GetData() => deploymentAction;

        #endregion Methods
    }
}
