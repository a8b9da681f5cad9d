/*
 * Wraps an API action set keyed by its Guid ID. Name, collection, type, enabled flag, position,
 * process and frequency are read straight from the wrapped value with no caching or conversion.
 * Attribute.GetAttributes uses GetData to reach the set's attributes.
 */
using System;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class ActionSet : Entity<Guid>
    {
        private readonly API.Server.V3.ActionSet actionSet;

        #region Properties

        public string Name => actionSet.Name;
        public string Collection => actionSet.Collection;
        public ActionSetType Type => actionSet.Type;
        public bool Enabled => actionSet.Enabled;
        public int Position => actionSet.Position;
        public ActionSetProcess Process => actionSet.Process;
        public ActionSetFrequency Frequency => actionSet.Frequency;

        #endregion Properties

        #region Constructors

        internal ActionSet(API.Server.V3.ActionSet value) : base(value.ID) => this.actionSet = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.ActionSet GetData() => actionSet;

        #endregion Methods
    }
}
