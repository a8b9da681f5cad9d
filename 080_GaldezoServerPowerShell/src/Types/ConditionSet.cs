/*
 * Wraps an API condition set keyed by Guid, with only its name and description.
 * Event.GetAuditingEvents calls GetData to reach its auditing events.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class ConditionSet : Entity<Guid>
    {
        private readonly API.ConditionSet conditionSet;

        #region Properties

        public string Name => conditionSet.Name;
        public string Description => conditionSet.Description;

        #endregion Properties

        #region Constructors

        internal ConditionSet(API.ConditionSet value) : base(value.ID) => this.conditionSet = value;

        #endregion Constructors

        #region Methods

        internal API.ConditionSet GetData() => conditionSet;

        #endregion Methods
    }
}
