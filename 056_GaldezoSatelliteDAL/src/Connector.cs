/*
 * Describes a connector record that belongs to an owner through Parent and is stored in
 * Database.ConnectorTable, where the Parent and ID pair is unique.
 */
using System;
using Galdezo.DAL;
using Galdezo.Json;

namespace Galdezo.Satellite.DAL
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class Connector : DataObject<Guid>
    {
        public Guid Parent { get; set; }

        public String Name { get; set; }

        public String Type { get; set; }

        public Byte Direction { get; set; }

        public UInt64 Version { get; set; }

        public String Settings { get; set; }

        /// <summary>
        /// Creates a New record with a freshly generated ID.
        /// </summary>
        public Connector() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        /// <summary>
        /// Wraps an existing ID in the ReadOnly state.
        /// </summary>
        public Connector(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
    }
}
