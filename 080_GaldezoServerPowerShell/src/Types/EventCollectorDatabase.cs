/*
 * Database event collector wrapper. It keeps a second reference to the API EventCollector its base
 * wraps and returns it from GetData, while Event.GetAuditingEvents reaches the object through
 * GetCollector.
 */
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class EventCollectorDatabase : EventCollector
    {
        private readonly API.Server.V3.EventCollector eventCollectorDatabase;

        #region Constructors

        internal EventCollectorDatabase(API.Server.V3.EventCollector value) : base(value) => this.eventCollectorDatabase = value;

        #endregion Constructors

        #region Methods

        internal API.Server.V3.EventCollector GetData() => eventCollectorDatabase;

        #endregion Methods
    }
}
