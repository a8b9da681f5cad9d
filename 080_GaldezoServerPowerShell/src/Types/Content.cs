/*
 * Wraps API content metadata keyed by Guid, exposing its hash, modification time and size in bytes
 * as given.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
    public class Content : Entity<Guid>
    {
        private readonly API.Server.V3.Content content;

        #region Properties

        public string Hash => content.Hash;
        public DateTime Modified => content.Modified;
        public long Size => content.Size;

        #endregion Properties

        #region Constructors

        internal Content(API.Server.V3.Content value) : base(value.ID) => this.content = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.Content GetData() => content;

        /// <summary>
        /// Returns null for a null input. Category relies on this so a missing icon stays null
        /// instead of failing on value.ID.
        /// </summary>
        internal static Content fromApi(API.Server.V3.Content value) => value != null ? new Content(value) : null;

        #endregion Methods
    }
}
