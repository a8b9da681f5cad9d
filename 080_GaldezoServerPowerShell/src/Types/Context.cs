/*
 * Base wrapper for API contexts keyed by Guid. It forwards name, type, enabled flag, priority,
 * description, authenticator flag and script. ContextFilter and ContextScript extend it.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class Context : Entity<Guid>
    {
        private readonly API.Context context;

        #region Properties

        public string Name => context.Name;
        public API.ContextType Type => context.Type;
        public bool Enabled => context.Enabled;
        public int Priority => context.Priority;
        public string Description => context.Description;
        /// <summary>
        /// A bool read from the API object, not an authenticator entity.
        /// </summary>
        public bool Authenticator => context.Authenticator;
        public string Script => context.Script;

        #endregion Properties

        #region Constructors

        internal Context(API.Context value) : base(value.ID) => this.context = value;

        #endregion Constructors

        #region Methods

        internal API.Context GetData() => context;

        #endregion Methods
    }
}
