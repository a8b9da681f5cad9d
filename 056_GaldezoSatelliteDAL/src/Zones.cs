using Galdezo.DAL;
using Galdezo.Json;
using System;

namespace Galdezo.Satellite.DAL
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class Zone : DataObject<Guid>
    {
        public Guid ZoneID { get; set; }
        public Guid ServerID { get; set; }
        public String Name { get; set; }
        public bool Enabled { get; set; }
        public bool Managed { get; set; }
        public bool ConnectorSupport { get; set; } = true;
        public bool ContentSupport { get; set; }
        public String URL { get; set; }
        public byte[] Secret { get; set; }
        public Zone() : base(DataObjectState.New, SequentialGuid.NewGuid()) { }
        public Zone(Guid id) : base(DataObjectState.ReadOnly, id) { }
    }
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]

    public class ZoneContent : DataObject<Guid>
    {
        public Guid Parent { get; set; }
        public Guid Content { get; set; }
        public String Filename { get; set; }
        public DateTime? Modified { get; set; }
        public DateTime? AccessedAt { get; set; }
        public ZoneContent() : base(DataObjectState.New, SequentialGuid.NewGuid()) { }
        public ZoneContent(Guid id) : base(DataObjectState.ReadOnly, id) { }
    }
}
