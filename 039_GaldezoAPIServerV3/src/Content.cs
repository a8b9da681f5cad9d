/*
 * Describes stored content metadata (hash, size, modification time and file name) and exposes the
 * bytes through a property that asks the entity's client for a stream.
 */
using Galdezo.Rest;
using System;
using System.IO;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Content")]
    public class Content : Entity<Guid>
    {
        [RestProperty]
        public string Hash { get; protected set; }
        [RestProperty]
        public long Size { get; protected set; }
        [RestProperty]
        public DateTime Modified { get; protected set; }
        [RestProperty]
        public string FileName { get; protected set; }
        public Content() { }
        /// <summary>
        /// Each read of Data makes a new client.Get call for this entity, so keep the returned
        /// stream rather than reading the property repeatedly.
        /// </summary>
        public Stream Data => client.Get<Content>(this);
    }
}
