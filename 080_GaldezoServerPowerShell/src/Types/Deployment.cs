/*
 * Wraps an API deployment keyed by Guid with name, description and enabled flag. Event.GetEvents
 * and GetAuditingEvents call GetData to reach its event collections.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
    public class Deployment : Entity<Guid>
    {
        private readonly API.Server.V3.Deployment deployment;

        #region Properties

        public string Name => deployment.Name;
        public string Description => deployment.Description;
        public bool Enabled => deployment.Enabled;

        #endregion Properties

        #region Constructors

        internal Deployment(API.Server.V3.Deployment value) : base(value.ID) => this.deployment = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.Deployment GetData() => deployment;

        #endregion Methods
    }
}
