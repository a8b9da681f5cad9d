/*
 * Read-only wrapper over an API agent, keyed by Guid, exposing name, platform and format. The API
 * alias declared inside the namespace points at the server V3 types.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class Agent : Entity<Guid>
    {
        private readonly API.Agent agent;

        #region Properties

        public string Name => agent.Name;
        public API.AgentPlatform Platform => agent.Platform;
        public API.AgentFormat Format => agent.Format;

        #endregion Properties

        #region Constructors

        /// <summary>
        /// value must not be null, because its ID is read first.
        /// </summary>
        internal Agent(API.Agent value) : base(value.ID) => this.agent = value;

        #endregion Constructors

        #region Methods

        internal API.Agent GetData() => agent;

        #endregion Methods
    }
}
