/*
 * Wraps an API action as a read-only object keyed by Guid. It passes through name, type, enabled
 * flag, position, error handling and context, and exposes its settings as a Hashtable.
 */
using System;
using System.Collections;

namespace Galdezo.Server.PowerShell.Types
{
    public class Action : Entity<Guid>
    {
        private readonly API.Server.V3.Action action;

        #region Properties

        public string Name => action.Name;
        public string Type => action.Type;
        public bool Enabled => action.Enabled;
        public int Position => action.Position;
        public bool IgnoreErrors => action.IgnoreErrors;
        public API.Server.V3.ActionContext Context => action.Context;
        /// <summary>
        /// Converted by Entity.ToHashtable on every read rather than stored, so each access
        /// reflects the current API settings.
        /// </summary>
        public Hashtable Settings => Entity.ToHashtable(action.Settings);

        #endregion Properties

        #region Constructors

        internal Action(API.Server.V3.Action value) : base(value.ID) => this.action = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.Action GetData() => action;

        #endregion Methods
    }
}
