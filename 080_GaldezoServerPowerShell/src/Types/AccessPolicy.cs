/*
 * Wraps an API access policy as a read-only object keyed by its Guid ID and forwards each property
 * to the wrapped value. GetData returns that same API object to internal callers such as
 * Event.GetAuditingEvents.
 */
using System;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class AccessPolicy : Entity<Guid>
    {
        private readonly API.Server.V3.AccessPolicy accessPolicy;

        #region Properties

        public string Name => accessPolicy.Name;
        public AccessPolicyType Type => accessPolicy.Type;
        public bool Builtin => accessPolicy.Builtin;
        public string Description => accessPolicy.Description;
        public string Script => accessPolicy.Script;

        #endregion Properties

        #region Constructors

        /// <summary>
        /// value must not be null, since value.ID is read for the base before the field is set.
        /// </summary>
        internal AccessPolicy(API.Server.V3.AccessPolicy value) : base(value.ID) => this.accessPolicy = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.AccessPolicy GetData() => accessPolicy;

        #endregion Methods
    }
}
