/*
 * Describes a content record stored in Database.ContentTable, where the Size and Hash pair is
 * unique and is used to detect duplicates.
 */
using System;
using Galdezo.DAL;
using Galdezo.Json;

namespace Galdezo.Satellite.DAL
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class Content : DataObject<Guid>
    {
        public Byte State { get; set; }

        public Int64 Size { get; set; }

        public Byte[] Hash { get; set; }

        public DateTime Modified { get; set; }

        /// <summary>
        /// Creates a New record with a freshly generated ID.
        /// </summary>
        public Content() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        public Content(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
    }
}
